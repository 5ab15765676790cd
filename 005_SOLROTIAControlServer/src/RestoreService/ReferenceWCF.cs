namespace SOLROTIA.ControlServer.RestoreService {
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RestoreSummaryData3", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public class RestoreSummaryData3 : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long bytesAlreadyExistField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long bytesNeededField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long bytesRecoveredField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long bytesTransferredField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int chunksNeededField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int chunksRebuiltField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int chunksTransferedField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int contactedPeerCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime endDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int errorContactingPeerCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int filesAlreadyExistField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int filesFailedRebuildField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int filesNeededField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int filesRecoveredField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime firstPackageReceivedField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime firstRequestSentField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime rebuildCompleteField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] restoreDestinationsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime startDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int storagePeerCountField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long totalBytesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int totalFilesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime transferCompleteField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int transferCompletePeerCountField;
        
        private System.ComponentModel.PropertyChangedEventHandler PropertyChangedField;
        
        [System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long BytesAlreadyExist {
            get {
                return this.bytesAlreadyExistField;
            }
            set {
                if ((this.bytesAlreadyExistField.Equals(value) != true)) {
                    this.bytesAlreadyExistField = value;
                    this.RaisePropertyChanged("BytesAlreadyExist");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long BytesNeeded {
            get {
                return this.bytesNeededField;
            }
            set {
                if ((this.bytesNeededField.Equals(value) != true)) {
                    this.bytesNeededField = value;
                    this.RaisePropertyChanged("BytesNeeded");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long BytesRecovered {
            get {
                return this.bytesRecoveredField;
            }
            set {
                if ((this.bytesRecoveredField.Equals(value) != true)) {
                    this.bytesRecoveredField = value;
                    this.RaisePropertyChanged("BytesRecovered");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long BytesTransferred {
            get {
                return this.bytesTransferredField;
            }
            set {
                if ((this.bytesTransferredField.Equals(value) != true)) {
                    this.bytesTransferredField = value;
                    this.RaisePropertyChanged("BytesTransferred");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ChunksNeeded {
            get {
                return this.chunksNeededField;
            }
            set {
                if ((this.chunksNeededField.Equals(value) != true)) {
                    this.chunksNeededField = value;
                    this.RaisePropertyChanged("ChunksNeeded");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ChunksRebuilt {
            get {
                return this.chunksRebuiltField;
            }
            set {
                if ((this.chunksRebuiltField.Equals(value) != true)) {
                    this.chunksRebuiltField = value;
                    this.RaisePropertyChanged("ChunksRebuilt");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ChunksTransfered {
            get {
                return this.chunksTransferedField;
            }
            set {
                if ((this.chunksTransferedField.Equals(value) != true)) {
                    this.chunksTransferedField = value;
                    this.RaisePropertyChanged("ChunksTransfered");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ContactedPeerCount {
            get {
                return this.contactedPeerCountField;
            }
            set {
                if ((this.contactedPeerCountField.Equals(value) != true)) {
                    this.contactedPeerCountField = value;
                    this.RaisePropertyChanged("ContactedPeerCount");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime EndDate {
            get {
                return this.endDateField;
            }
            set {
                if ((this.endDateField.Equals(value) != true)) {
                    this.endDateField = value;
                    this.RaisePropertyChanged("EndDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ErrorContactingPeerCount {
            get {
                return this.errorContactingPeerCountField;
            }
            set {
                if ((this.errorContactingPeerCountField.Equals(value) != true)) {
                    this.errorContactingPeerCountField = value;
                    this.RaisePropertyChanged("ErrorContactingPeerCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int FilesAlreadyExist {
            get {
                return this.filesAlreadyExistField;
            }
            set {
                if ((this.filesAlreadyExistField.Equals(value) != true)) {
                    this.filesAlreadyExistField = value;
                    this.RaisePropertyChanged("FilesAlreadyExist");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int FilesFailedRebuild {
            get {
                return this.filesFailedRebuildField;
            }
            set {
                if ((this.filesFailedRebuildField.Equals(value) != true)) {
                    this.filesFailedRebuildField = value;
                    this.RaisePropertyChanged("FilesFailedRebuild");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int FilesNeeded {
            get {
                return this.filesNeededField;
            }
            set {
                if ((this.filesNeededField.Equals(value) != true)) {
                    this.filesNeededField = value;
                    this.RaisePropertyChanged("FilesNeeded");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int FilesRecovered {
            get {
                return this.filesRecoveredField;
            }
            set {
                if ((this.filesRecoveredField.Equals(value) != true)) {
                    this.filesRecoveredField = value;
                    this.RaisePropertyChanged("FilesRecovered");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime FirstPackageReceived {
            get {
                return this.firstPackageReceivedField;
            }
            set {
                if ((this.firstPackageReceivedField.Equals(value) != true)) {
                    this.firstPackageReceivedField = value;
                    this.RaisePropertyChanged("FirstPackageReceived");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime FirstRequestSent {
            get {
                return this.firstRequestSentField;
            }
            set {
                if ((this.firstRequestSentField.Equals(value) != true)) {
                    this.firstRequestSentField = value;
                    this.RaisePropertyChanged("FirstRequestSent");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime RebuildComplete {
            get {
                return this.rebuildCompleteField;
            }
            set {
                if ((this.rebuildCompleteField.Equals(value) != true)) {
                    this.rebuildCompleteField = value;
                    this.RaisePropertyChanged("RebuildComplete");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] RestoreDestinations {
            get {
                return this.restoreDestinationsField;
            }
            set {
                if ((object.ReferenceEquals(this.restoreDestinationsField, value) != true)) {
                    this.restoreDestinationsField = value;
                    this.RaisePropertyChanged("RestoreDestinations");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime StartDate {
            get {
                return this.startDateField;
            }
            set {
                if ((this.startDateField.Equals(value) != true)) {
                    this.startDateField = value;
                    this.RaisePropertyChanged("StartDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int StoragePeerCount {
            get {
                return this.storagePeerCountField;
            }
            set {
                if ((this.storagePeerCountField.Equals(value) != true)) {
                    this.storagePeerCountField = value;
                    this.RaisePropertyChanged("StoragePeerCount");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long TotalBytes {
            get {
                return this.totalBytesField;
            }
            set {
                if ((this.totalBytesField.Equals(value) != true)) {
                    this.totalBytesField = value;
                    this.RaisePropertyChanged("TotalBytes");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalFiles {
            get {
                return this.totalFilesField;
            }
            set {
                if ((this.totalFilesField.Equals(value) != true)) {
                    this.totalFilesField = value;
                    this.RaisePropertyChanged("TotalFiles");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime TransferComplete {
            get {
                return this.transferCompleteField;
            }
            set {
                if ((this.transferCompleteField.Equals(value) != true)) {
                    this.transferCompleteField = value;
                    this.RaisePropertyChanged("TransferComplete");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TransferCompletePeerCount {
            get {
                return this.transferCompletePeerCountField;
            }
            set {
                if ((this.transferCompletePeerCountField.Equals(value) != true)) {
                    this.transferCompletePeerCountField = value;
                    this.RaisePropertyChanged("TransferCompletePeerCount");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add {
                System.ComponentModel.PropertyChangedEventHandler propertyChangedHandler = this.PropertyChangedField;
                System.ComponentModel.PropertyChangedEventHandler prevPropertyChangedHandler;
                do {
                    prevPropertyChangedHandler = propertyChangedHandler;
                    System.ComponentModel.PropertyChangedEventHandler newPropertyChangedHandler = ((System.ComponentModel.PropertyChangedEventHandler)(System.Delegate.Combine(prevPropertyChangedHandler, value)));
                    propertyChangedHandler = System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedField, newPropertyChangedHandler, prevPropertyChangedHandler);
                }
                    while ((object.ReferenceEquals(propertyChangedHandler, prevPropertyChangedHandler) != true));
            }
            remove {
                System.ComponentModel.PropertyChangedEventHandler propertyChangedHandler = this.PropertyChangedField;
                System.ComponentModel.PropertyChangedEventHandler prevPropertyChangedHandler;
                do {
                    prevPropertyChangedHandler = propertyChangedHandler;
                    System.ComponentModel.PropertyChangedEventHandler newPropertyChangedHandler = ((System.ComponentModel.PropertyChangedEventHandler)(System.Delegate.Remove(prevPropertyChangedHandler, value)));
                    propertyChangedHandler = System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedField, newPropertyChangedHandler, prevPropertyChangedHandler);
                }
                    while ((object.ReferenceEquals(propertyChangedHandler, prevPropertyChangedHandler) != true));
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChangedField;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

namespace SOLROTIA.ControlServer.RestoreService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class RestoreClient : System.ServiceModel.ClientBase<SOLROTIA.ControlServer.RestoreService.IRestore>, SOLROTIA.ControlServer.RestoreService.IRestore {
        public RestoreClient() {
        }
        
        public RestoreClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public RestoreClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RestoreClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RestoreClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public SOLROTIA.ControlServer.RestoreService.ServerRestoreRequest2 CreateFullRestoreRequest(System.Guid SourceMachineStorageName) {
            return base.Channel.CreateFullRestoreRequest(SourceMachineStorageName);
        }
        
        public SOLROTIA.ControlServer.RestoreService.RestoreCandidate[] GetRestoreCandidates2() {
            return base.Channel.GetRestoreCandidates2();
        }
        
        public SOLROTIA.ControlServer.RestoreService.StorageTarget2[] GetAllStorageTargets2(string machineStorageName) {
            return base.Channel.GetAllStorageTargets2(machineStorageName);
        }
        
        public SOLROTIA.ControlServer.RestoreService.StorageTarget2[] GetOnlineStorageTargets2(string machineStorageName) {
            return base.Channel.GetOnlineStorageTargets2(machineStorageName);
        }
        
        public SOLROTIA.ControlServer.RestoreService.ServerSourceFile2[] GetStoredFiles2(System.Guid sourceMachineStorageName, int restoreRequestID, System.Guid startingPoint) {
            return base.Channel.GetStoredFiles2(sourceMachineStorageName, restoreRequestID, startingPoint);
        }
        
        public SOLROTIA.ControlServer.RestoreService.ServerRestoreRequest2 GetRestoreRequest2() {
            return base.Channel.GetRestoreRequest2();
        }
        
        public void UpdateRestoreRequest(int restoreRequestID, int restoreRequestStateID) {
            base.Channel.UpdateRestoreRequest(restoreRequestID, restoreRequestStateID);
        }
        
        public void RestoreHeartbeat3(System.Guid sourceMachine, SOLROTIA.ControlServer.RestoreService.RestoreSummaryData3 summary, int restoreRequestID) {
            base.Channel.RestoreHeartbeat3(sourceMachine, summary, restoreRequestID);
        }
        
        public void SubmitRestoreDB(byte[] restoreDB, int restoreRequestID) {
            base.Channel.SubmitRestoreDB(restoreDB, restoreRequestID);
        }
    }
}
