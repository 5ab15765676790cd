namespace SOLROTIA.ControlServer.SpeedTestService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SpeedTestService.ISpeedTest")]
    public interface ISpeedTest {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISpeedTest/UploadTestReady", ReplyAction="http://tempuri.org/ISpeedTest/UploadTestReadyResponse")]
        bool UploadTestReady();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISpeedTest/UploadTest", ReplyAction="http://tempuri.org/ISpeedTest/UploadTestResponse")]
        bool UploadTest(byte[] bytes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISpeedTest/DownloadTest", ReplyAction="http://tempuri.org/ISpeedTest/DownloadTestResponse")]
        byte[] DownloadTest(int requestSize);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISpeedTest/UpdateBandwidthSpeed", ReplyAction="http://tempuri.org/ISpeedTest/UpdateBandwidthSpeedResponse")]
        void UpdateBandwidthSpeed(int uploadSpeed, int downloadSpeed);
    }
}
