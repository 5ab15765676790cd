namespace SOLROTIA.ControlServer.BackupService {
    using System;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="BackupService.IBackup")]
    public interface IBackup {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBackup/GetErasureCodeCounts", ReplyAction="http://tempuri.org/IBackup/GetErasureCodeCountsResponse")]
        SOLROTIA.ControlServer.BackupService.ErasureCodeCount[] GetErasureCodeCounts();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBackup/GetStorageTargets", ReplyAction="http://tempuri.org/IBackup/GetStorageTargetsResponse")]
        SOLROTIA.ControlServer.BackupService.StorageTarget2[] GetStorageTargets();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBackup/UpdateSourceFiles3", ReplyAction="http://tempuri.org/IBackup/UpdateSourceFiles3Response")]
        void UpdateSourceFiles3(ServerSourceFile2[] sourceFiles);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBackup/UpdateBackupStatus2", ReplyAction="http://tempuri.org/IBackup/UpdateBackupStatus2Response")]
        void UpdateBackupStatus2(BackupStatusData2 backupstatusData, FileDecayStatusData filedecaystatusData);
    }
}
