namespace SOLROTIA.ControlServer.RestoreService {
    using System;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="RestoreService.IRestore")]
    public interface IRestore {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRestore/CreateFullRestoreRequest", ReplyAction="http://tempuri.org/IRestore/CreateFullRestoreRequestResponse")]
        SOLROTIA.ControlServer.RestoreService.ServerRestoreRequest2 CreateFullRestoreRequest(System.Guid SourceMachineStorageName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRestore/GetRestoreCandidates2", ReplyAction="http://tempuri.org/IRestore/GetRestoreCandidates2Response")]
        SOLROTIA.ControlServer.RestoreService.RestoreCandidate[] GetRestoreCandidates2();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRestore/GetAllStorageTargets2", ReplyAction="http://tempuri.org/IRestore/GetAllStorageTargets2Response")]
        SOLROTIA.ControlServer.RestoreService.StorageTarget2[] GetAllStorageTargets2(string machineStorageName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRestore/GetOnlineStorageTargets2", ReplyAction="http://tempuri.org/IRestore/GetOnlineStorageTargets2Response")]
        SOLROTIA.ControlServer.RestoreService.StorageTarget2[] GetOnlineStorageTargets2(string machineStorageName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRestore/GetStoredFiles2", ReplyAction="http://tempuri.org/IRestore/GetStoredFiles2Response")]
        SOLROTIA.ControlServer.RestoreService.ServerSourceFile2[] GetStoredFiles2(System.Guid sourceMachineStorageName, int restoreRequestID, System.Guid startingPoint);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRestore/GetRestoreRequest2", ReplyAction="http://tempuri.org/IRestore/GetRestoreRequest2Response")]
        SOLROTIA.ControlServer.RestoreService.ServerRestoreRequest2 GetRestoreRequest2();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRestore/UpdateRestoreRequest", ReplyAction="http://tempuri.org/IRestore/UpdateRestoreRequestResponse")]
        void UpdateRestoreRequest(int restoreRequestID, int restoreRequestStateID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRestore/RestoreHeartbeat3", ReplyAction="http://tempuri.org/IRestore/RestoreHeartbeat3Response")]
        void RestoreHeartbeat3(System.Guid sourceMachine, RestoreSummaryData3 summary, int restoreRequestID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRestore/SubmitRestoreDB", ReplyAction="http://tempuri.org/IRestore/SubmitRestoreDBResponse")]
        void SubmitRestoreDB(byte[] restoreDB, int restoreRequestID);
    }
}
