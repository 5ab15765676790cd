using SOLROTIA.ControlServer.AutoUpdateService;

namespace SOLROTIA.AutoUpdate.AutoUpdateService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class AutoUpdateClient : System.ServiceModel.ClientBase<IAutoUpdate>, IAutoUpdate {
        
        public AutoUpdateClient() {
        }
        
        public AutoUpdateClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public AutoUpdateClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AutoUpdateClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AutoUpdateClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public byte[] GetUpdaterFile2() {
            return base.Channel.GetUpdaterFile2();
        }
        
        public byte[] GetTrayAppUpdaterFile2(string currentVersion) {
            return base.Channel.GetTrayAppUpdaterFile2(currentVersion);
        }
    }
}
