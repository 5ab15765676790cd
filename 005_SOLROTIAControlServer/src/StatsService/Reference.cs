namespace SOLROTIA.ControlServer.StatsService {
    using System.Runtime.Serialization;
    
    
    /// <summary>
    /// Based on http://schemas.datacontract.org/2004/07/DrareRen.Server.StatControllers
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="StatTypes", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.StatControllers")]
    public enum StatTypes : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EraseAhead = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SendPackage = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReceivePackage = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RSV = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        P2P = 5,
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class StatsClient : System.ServiceModel.ClientBase<SOLROTIA.ControlServer.StatsService.IStats>, SOLROTIA.ControlServer.StatsService.IStats {
        
        public StatsClient() {
        }
        
        public StatsClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public StatsClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public StatsClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public StatsClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void UploadStats(SOLROTIA.ControlServer.StatsService.StatTypes statType, byte[][] stats) {
            base.Channel.UploadStats(statType, stats);
        }
    }
}

namespace SOLROTIA.ControlServer.SpeedTestService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class SpeedTestClient : System.ServiceModel.ClientBase<SOLROTIA.ControlServer.SpeedTestService.ISpeedTest>, SOLROTIA.ControlServer.SpeedTestService.ISpeedTest {
        
        public SpeedTestClient() {
        }
        
        public SpeedTestClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public SpeedTestClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SpeedTestClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SpeedTestClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public bool UploadTestReady() {
            return base.Channel.UploadTestReady();
        }

        public bool UploadTest(byte[] bytes) {
            return base.Channel.UploadTest(bytes);
        }

        public byte[] DownloadTest(int requestSize) {
            return base.Channel.DownloadTest(requestSize);
        }
        
        public void UpdateBandwidthSpeed(int uploadSpeed, int downloadSpeed) {
            base.Channel.UpdateBandwidthSpeed(uploadSpeed, downloadSpeed);
        }
    }
}
