namespace SOLROTIA.ControlServer.RestoreService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServerRestoreRequest2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    [System.SerializableAttribute()]
    public class ServerRestoreRequest2 : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DestinationMachineFriendlyNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DestinationMachineIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid DestinationMachineNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int RestoreRequestIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int RestoreRequestStateIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private char RestoreTypeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SourceMachineFriendlyNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid SourceMachineNameField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DestinationMachineFriendlyName {
            get {
                return this.DestinationMachineFriendlyNameField;
            }
            set {
                if ((object.ReferenceEquals(this.DestinationMachineFriendlyNameField, value) != true)) {
                    this.DestinationMachineFriendlyNameField = value;
                    this.RaisePropertyChanged("DestinationMachineFriendlyName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DestinationMachineID {
            get {
                return this.DestinationMachineIDField;
            }
            set {
                if ((this.DestinationMachineIDField.Equals(value) != true)) {
                    this.DestinationMachineIDField = value;
                    this.RaisePropertyChanged("DestinationMachineID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid DestinationMachineName {
            get {
                return this.DestinationMachineNameField;
            }
            set {
                if ((this.DestinationMachineNameField.Equals(value) != true)) {
                    this.DestinationMachineNameField = value;
                    this.RaisePropertyChanged("DestinationMachineName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int RestoreRequestID {
            get {
                return this.RestoreRequestIDField;
            }
            set {
                if ((this.RestoreRequestIDField.Equals(value) != true)) {
                    this.RestoreRequestIDField = value;
                    this.RaisePropertyChanged("RestoreRequestID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int RestoreRequestStateID {
            get {
                return this.RestoreRequestStateIDField;
            }
            set {
                if ((this.RestoreRequestStateIDField.Equals(value) != true)) {
                    this.RestoreRequestStateIDField = value;
                    this.RaisePropertyChanged("RestoreRequestStateID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public char RestoreType {
            get {
                return this.RestoreTypeField;
            }
            set {
                if ((this.RestoreTypeField.Equals(value) != true)) {
                    this.RestoreTypeField = value;
                    this.RaisePropertyChanged("RestoreType");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SourceMachineFriendlyName {
            get {
                return this.SourceMachineFriendlyNameField;
            }
            set {
                if ((object.ReferenceEquals(this.SourceMachineFriendlyNameField, value) != true)) {
                    this.SourceMachineFriendlyNameField = value;
                    this.RaisePropertyChanged("SourceMachineFriendlyName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid SourceMachineName {
            get {
                return this.SourceMachineNameField;
            }
            set {
                if ((this.SourceMachineNameField.Equals(value) != true)) {
                    this.SourceMachineNameField = value;
                    this.RaisePropertyChanged("SourceMachineName");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServerSourceFile2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    [System.SerializableAttribute()]
    public class ServerSourceFile2 : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ContentHashField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte ContentHashTypeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DriveVSNField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<short> ErasureCountField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte FileStateIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime FileStateModifiedDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte ProcessStateIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<short> ReliabilityRatingField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long SizeBytesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<short> SourceCountField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SourceNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<short> SplitCountField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid StorageNameField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ContentHash {
            get {
                return this.ContentHashField;
            }
            set {
                if ((object.ReferenceEquals(this.ContentHashField, value) != true)) {
                    this.ContentHashField = value;
                    this.RaisePropertyChanged("ContentHash");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte ContentHashType {
            get {
                return this.ContentHashTypeField;
            }
            set {
                if ((this.ContentHashTypeField.Equals(value) != true)) {
                    this.ContentHashTypeField = value;
                    this.RaisePropertyChanged("ContentHashType");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DriveVSN {
            get {
                return this.DriveVSNField;
            }
            set {
                if ((object.ReferenceEquals(this.DriveVSNField, value) != true)) {
                    this.DriveVSNField = value;
                    this.RaisePropertyChanged("DriveVSN");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<short> ErasureCount {
            get {
                return this.ErasureCountField;
            }
            set {
                if ((this.ErasureCountField.Equals(value) != true)) {
                    this.ErasureCountField = value;
                    this.RaisePropertyChanged("ErasureCount");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte FileStateID {
            get {
                return this.FileStateIDField;
            }
            set {
                if ((this.FileStateIDField.Equals(value) != true)) {
                    this.FileStateIDField = value;
                    this.RaisePropertyChanged("FileStateID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime FileStateModifiedDate {
            get {
                return this.FileStateModifiedDateField;
            }
            set {
                if ((this.FileStateModifiedDateField.Equals(value) != true)) {
                    this.FileStateModifiedDateField = value;
                    this.RaisePropertyChanged("FileStateModifiedDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte ProcessStateID {
            get {
                return this.ProcessStateIDField;
            }
            set {
                if ((this.ProcessStateIDField.Equals(value) != true)) {
                    this.ProcessStateIDField = value;
                    this.RaisePropertyChanged("ProcessStateID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<short> ReliabilityRating {
            get {
                return this.ReliabilityRatingField;
            }
            set {
                if ((this.ReliabilityRatingField.Equals(value) != true)) {
                    this.ReliabilityRatingField = value;
                    this.RaisePropertyChanged("ReliabilityRating");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long SizeBytes {
            get {
                return this.SizeBytesField;
            }
            set {
                if ((this.SizeBytesField.Equals(value) != true)) {
                    this.SizeBytesField = value;
                    this.RaisePropertyChanged("SizeBytes");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<short> SourceCount {
            get {
                return this.SourceCountField;
            }
            set {
                if ((this.SourceCountField.Equals(value) != true)) {
                    this.SourceCountField = value;
                    this.RaisePropertyChanged("SourceCount");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SourceName {
            get {
                return this.SourceNameField;
            }
            set {
                if ((object.ReferenceEquals(this.SourceNameField, value) != true)) {
                    this.SourceNameField = value;
                    this.RaisePropertyChanged("SourceName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<short> SplitCount {
            get {
                return this.SplitCountField;
            }
            set {
                if ((this.SplitCountField.Equals(value) != true)) {
                    this.SplitCountField = value;
                    this.RaisePropertyChanged("SplitCount");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid StorageName {
            get {
                return this.StorageNameField;
            }
            set {
                if ((this.StorageNameField.Equals(value) != true)) {
                    this.StorageNameField = value;
                    this.RaisePropertyChanged("StorageName");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
