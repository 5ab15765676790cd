namespace SOLROTIA.ControlServer.AutoUpdateService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="AutoUpdateService.IAutoUpdate")]
    public interface IAutoUpdate {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IAutoUpdate/GetUpdaterFile2", ReplyAction="http://tempuri.org/IAutoUpdate/GetUpdaterFile2Response")]
        byte[] GetUpdaterFile2();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IAutoUpdate/GetTrayAppUpdaterFile2", ReplyAction="http://tempuri.org/IAutoUpdate/GetTrayAppUpdaterFile2Response")]
        byte[] GetTrayAppUpdaterFile2(string currentVersion);
    }

}
