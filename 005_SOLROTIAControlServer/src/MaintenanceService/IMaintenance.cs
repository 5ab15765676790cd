namespace SOLROTIA.ControlServer.MaintenanceService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="MaintenanceService.IMaintenance")]
    public interface IMaintenance {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/SetStorageState2", ReplyAction="http://tempuri.org/IMaintenance/SetStorageState2Response")]
        void SetStorageState2(StorageState storageState);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/GetFragCleaningInstructions", ReplyAction="http://tempuri.org/IMaintenance/GetFragCleaningInstructionsResponse")]
        FragCleaningInstruction[] GetFragCleaningInstructions();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/DeleteSourceFiles", ReplyAction="http://tempuri.org/IMaintenance/DeleteSourceFilesResponse")]
        void DeleteSourceFiles(System.Guid[] sourceFileList);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/AddStorageMachines", ReplyAction="http://tempuri.org/IMaintenance/AddStorageMachinesResponse")]
        void AddStorageMachines(System.Guid[] newStorageMachines);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/AddSourceMachines", ReplyAction="http://tempuri.org/IMaintenance/AddSourceMachinesResponse")]
        void AddSourceMachines(System.Guid[] newSourceMachines);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/GetAllCurrentStorageTargetsOnline", ReplyAction="http://tempuri.org/IMaintenance/GetAllCurrentStorageTargetsOnlineResponse")]
        System.Guid[] GetAllCurrentStorageTargetsOnline();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/ReconcileStorageMachines2", ReplyAction="http://tempuri.org/IMaintenance/ReconcileStorageMachines2Response")]
        System.Guid[] ReconcileStorageMachines2(System.Guid[] storageNames);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/GetSourceFileGuidList", ReplyAction="http://tempuri.org/IMaintenance/GetSourceFileGuidListResponse")]
        System.Guid[] GetSourceFileGuidList(System.Guid startingPoint);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/GetSourceFilesCheckSum", ReplyAction="http://tempuri.org/IMaintenance/GetSourceFilesCheckSumResponse")]
        long GetSourceFilesCheckSum();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/ReconcileSourceMachines2", ReplyAction="http://tempuri.org/IMaintenance/ReconcileSourceMachines2Response")]
        SOLROTIA.ControlServer.MaintenanceService.ReconcileSourceMachinesData ReconcileSourceMachines2(System.Guid[] sourceNames);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMaintenance/GetAllSourceFiles", ReplyAction="http://tempuri.org/IMaintenance/GetAllSourceFilesResponse")]
        SOLROTIA.ControlServer.MaintenanceService.ServerSourceFile2[] GetAllSourceFiles(System.Guid startingPoint);
    }
}
