namespace SOLROTIA.ControlServer.BackupService {
    using System.Diagnostics;
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class BackupClient : System.ServiceModel.ClientBase<IBackup>, IBackup {
        
        public BackupClient() {
        }
        
        public BackupClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public BackupClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public BackupClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public BackupClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public SOLROTIA.ControlServer.BackupService.ErasureCodeCount[] GetErasureCodeCounts() {
            return base.Channel.GetErasureCodeCounts();
        }
        
        public SOLROTIA.ControlServer.BackupService.StorageTarget2[] GetStorageTargets() {
            return base.Channel.GetStorageTargets();
        }
        
        public void UpdateSourceFiles3(SOLROTIA.ControlServer.BackupService.ServerSourceFile2[] sourceFiles) {
            base.Channel.UpdateSourceFiles3(sourceFiles);
        }
        
        public void UpdateBackupStatus2(SOLROTIA.ControlServer.BackupService.BackupStatusData2 backupstatusData, SOLROTIA.ControlServer.BackupService.FileDecayStatusData filedecaystatusData) {
            base.Channel.UpdateBackupStatus2(backupstatusData, filedecaystatusData);
        }
    }
}
