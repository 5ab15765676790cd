#pragma warning disable 1591

namespace SOLROTIA.ControlServer.MaintenanceService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class MaintenanceClient : System.ServiceModel.ClientBase<SOLROTIA.ControlServer.MaintenanceService.IMaintenance>, SOLROTIA.ControlServer.MaintenanceService.IMaintenance {
        
        public MaintenanceClient() {
        }
        
        public MaintenanceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public MaintenanceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public MaintenanceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public MaintenanceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void SetStorageState2(StorageState storageState) {
            base.Channel.SetStorageState2(storageState);
        }
        
        public SOLROTIA.ControlServer.MaintenanceService.FragCleaningInstruction[] GetFragCleaningInstructions() {
            return base.Channel.GetFragCleaningInstructions();
        }
        
        public void DeleteSourceFiles(System.Guid[] sourceFileList) {
            base.Channel.DeleteSourceFiles(sourceFileList);
        }
        
        public void AddStorageMachines(System.Guid[] newStorageMachines) {
            base.Channel.AddStorageMachines(newStorageMachines);
        }
        
        public void AddSourceMachines(System.Guid[] newSourceMachines) {
            base.Channel.AddSourceMachines(newSourceMachines);
        }
        
        public System.Guid[] GetAllCurrentStorageTargetsOnline() {
            return base.Channel.GetAllCurrentStorageTargetsOnline();
        }
        
        public System.Guid[] ReconcileStorageMachines2(System.Guid[] storageNames) {
            return base.Channel.ReconcileStorageMachines2(storageNames);
        }

        public System.Guid[] GetSourceFileGuidList(System.Guid startingPoint)
        {
            return base.Channel.GetSourceFileGuidList(startingPoint);
        }

        public long GetSourceFilesCheckSum()
        {
            return base.Channel.GetSourceFilesCheckSum();
        }
        
        public SOLROTIA.ControlServer.MaintenanceService.ReconcileSourceMachinesData ReconcileSourceMachines2(System.Guid[] sourceNames) {
            return base.Channel.ReconcileSourceMachines2(sourceNames);
        }

        public ServerSourceFile2[] GetAllSourceFiles(System.Guid startingPoint)
        {
            return base.Channel.GetAllSourceFiles(startingPoint);
        }
    }
}
#pragma warning restore 1591
