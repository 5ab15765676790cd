/*
 * Carries a snapshot of backup status as a data contract. Most figures come in pairs of a long
 * byte total and an int item count, for states such as decayed, deleted, excluded, modified,
 * pending, protected and unable to process, plus one int forecast in megabytes. Every property
 * setter compares the new value with its backing field and, only when they differ, stores it and
 * calls RaisePropertyChanged, which raises PropertyChanged with that property's name so bound
 * views can refresh. No setter derives, checks or adjusts any other figure, so totals and
 * categories hold whatever the sender put in. ExtensionData keeps wire members this class does not
 * declare, so they can go back out when the object is serialized again.
 */
namespace SOLROTIA.ControlServer.BackupService {
    /// <summary>
    /// The serializer matches XML by this contract name and namespace, not by the class name.
    /// Editing either string breaks compatibility with peers that still use the old values, while
    /// renaming the class alone does not.
    /// </summary>
    [global::System.Runtime.Serialization.DataContractAttribute(Name="BackupStatusData2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class BackupStatusData2 : object, global::System.Runtime.Serialization.IExtensibleDataObject, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Kept out of [Serializable] binary formatting. The data contract serializer reaches this
        /// bag through the ExtensionData property instead, and the field stays null until something
        /// assigns it.
        /// </summary>
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// OptionalField lets binary payloads that lack this field still deserialize, leaving it at
        /// 0. Every backing field below carries the same attribute, and DataMember's default
        /// IsRequired of false does the same for data contract payloads, so any figure the sender
        /// omitted reads as 0 instead of failing.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long DecayedBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DecayedCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long DeletedBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DeletedCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long ExcludedBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ExcludedCountField;
        
        /// <summary>
        /// The only figure stored in megabytes instead of bytes, and it is an int, so its ceiling
        /// is 2,147,483,647. A long narrowed into it with an unchecked cast wraps instead of
        /// throwing.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ForcastNeededMBField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long ModifiedBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ModifiedCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long NoSpaceBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int NoSpaceCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long PendingBackupBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PendingBackupCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long PendingRepairBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PendingRepairCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long PendingRepairTransferBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PendingRepairTransferCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long PendingTransferBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PendingTransferCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long ProtectedBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ProtectedCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long TotalBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TotalCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long TotalPrincipleBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TotalPrincipleCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long UnableToProcessBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int UnableToProcessCountField;

        /// <summary>
        /// Browsable(false) hides the bag from property grids. Unlike the data members, the setter
        /// takes any value, including null, with no change check and no PropertyChanged event.
        /// </summary>
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// With no Name given, the element on the wire is named after the property, so renaming
        /// DecayedBytes changes the contract just as editing the DataContract strings would.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long DecayedBytes {
            get {
                return this.DecayedBytesField;
            }
            set {
                // Equality guard: setting DecayedBytes to 500 when it already holds 500 stores
                // nothing and raises no event. Listeners therefore fire once per real change, and
                // a repeated assignment costs only the comparison.
                if ((this.DecayedBytesField.Equals(value) != true)) {
                    this.DecayedBytesField = value;
                    // Listeners compare against this literal string, so a property rename must
                    // update it too, or bound controls stop refreshing for that property.
                    this.RaisePropertyChanged("DecayedBytes");
                }
            }
        }
        
        /// <summary>
        /// Counts are int while byte totals are long, so a count tops out at 2,147,483,647 items.
        /// Each setter writes only its own field, so updating DecayedBytes without DecayedCount
        /// leaves the two out of step.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int DecayedCount {
            get {
                return this.DecayedCountField;
            }
            set {
                if ((this.DecayedCountField.Equals(value) != true)) {
                    this.DecayedCountField = value;
                    this.RaisePropertyChanged("DecayedCount");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long DeletedBytes {
            get {
                return this.DeletedBytesField;
            }
            set {
                if ((this.DeletedBytesField.Equals(value) != true)) {
                    this.DeletedBytesField = value;
                    this.RaisePropertyChanged("DeletedBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int DeletedCount {
            get {
                return this.DeletedCountField;
            }
            set {
                if ((this.DeletedCountField.Equals(value) != true)) {
                    this.DeletedCountField = value;
                    this.RaisePropertyChanged("DeletedCount");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long ExcludedBytes {
            get {
                return this.ExcludedBytesField;
            }
            set {
                if ((this.ExcludedBytesField.Equals(value) != true)) {
                    this.ExcludedBytesField = value;
                    this.RaisePropertyChanged("ExcludedBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int ExcludedCount {
            get {
                return this.ExcludedCountField;
            }
            set {
                if ((this.ExcludedCountField.Equals(value) != true)) {
                    this.ExcludedCountField = value;
                    this.RaisePropertyChanged("ExcludedCount");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int ForcastNeededMB {
            get {
                return this.ForcastNeededMBField;
            }
            set {
                if ((this.ForcastNeededMBField.Equals(value) != true)) {
                    this.ForcastNeededMBField = value;
                    this.RaisePropertyChanged("ForcastNeededMB");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long ModifiedBytes {
            get {
                return this.ModifiedBytesField;
            }
            set {
                if ((this.ModifiedBytesField.Equals(value) != true)) {
                    this.ModifiedBytesField = value;
                    this.RaisePropertyChanged("ModifiedBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int ModifiedCount {
            get {
                return this.ModifiedCountField;
            }
            set {
                if ((this.ModifiedCountField.Equals(value) != true)) {
                    this.ModifiedCountField = value;
                    this.RaisePropertyChanged("ModifiedCount");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long NoSpaceBytes {
            get {
                return this.NoSpaceBytesField;
            }
            set {
                if ((this.NoSpaceBytesField.Equals(value) != true)) {
                    this.NoSpaceBytesField = value;
                    this.RaisePropertyChanged("NoSpaceBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int NoSpaceCount {
            get {
                return this.NoSpaceCountField;
            }
            set {
                if ((this.NoSpaceCountField.Equals(value) != true)) {
                    this.NoSpaceCountField = value;
                    this.RaisePropertyChanged("NoSpaceCount");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long PendingBackupBytes {
            get {
                return this.PendingBackupBytesField;
            }
            set {
                if ((this.PendingBackupBytesField.Equals(value) != true)) {
                    this.PendingBackupBytesField = value;
                    this.RaisePropertyChanged("PendingBackupBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int PendingBackupCount {
            get {
                return this.PendingBackupCountField;
            }
            set {
                if ((this.PendingBackupCountField.Equals(value) != true)) {
                    this.PendingBackupCountField = value;
                    this.RaisePropertyChanged("PendingBackupCount");
                }
            }
        }
        
        /// <summary>
        /// PendingRepair and PendingRepairTransfer are separately stored pairs. Nothing here makes
        /// one part of the other, and neither feeds PendingBackup or PendingTransfer.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long PendingRepairBytes {
            get {
                return this.PendingRepairBytesField;
            }
            set {
                if ((this.PendingRepairBytesField.Equals(value) != true)) {
                    this.PendingRepairBytesField = value;
                    this.RaisePropertyChanged("PendingRepairBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int PendingRepairCount {
            get {
                return this.PendingRepairCountField;
            }
            set {
                if ((this.PendingRepairCountField.Equals(value) != true)) {
                    this.PendingRepairCountField = value;
                    this.RaisePropertyChanged("PendingRepairCount");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long PendingRepairTransferBytes {
            get {
                return this.PendingRepairTransferBytesField;
            }
            set {
                if ((this.PendingRepairTransferBytesField.Equals(value) != true)) {
                    this.PendingRepairTransferBytesField = value;
                    this.RaisePropertyChanged("PendingRepairTransferBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int PendingRepairTransferCount {
            get {
                return this.PendingRepairTransferCountField;
            }
            set {
                if ((this.PendingRepairTransferCountField.Equals(value) != true)) {
                    this.PendingRepairTransferCountField = value;
                    this.RaisePropertyChanged("PendingRepairTransferCount");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long PendingTransferBytes {
            get {
                return this.PendingTransferBytesField;
            }
            set {
                if ((this.PendingTransferBytesField.Equals(value) != true)) {
                    this.PendingTransferBytesField = value;
                    this.RaisePropertyChanged("PendingTransferBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int PendingTransferCount {
            get {
                return this.PendingTransferCountField;
            }
            set {
                if ((this.PendingTransferCountField.Equals(value) != true)) {
                    this.PendingTransferCountField = value;
                    this.RaisePropertyChanged("PendingTransferCount");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long ProtectedBytes {
            get {
                return this.ProtectedBytesField;
            }
            set {
                if ((this.ProtectedBytesField.Equals(value) != true)) {
                    this.ProtectedBytesField = value;
                    this.RaisePropertyChanged("ProtectedBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int ProtectedCount {
            get {
                return this.ProtectedCountField;
            }
            set {
                if ((this.ProtectedCountField.Equals(value) != true)) {
                    this.ProtectedCountField = value;
                    this.RaisePropertyChanged("ProtectedCount");
                }
            }
        }
        
        /// <summary>
        /// TotalBytes is stored as sent, not summed from the category fields above, so it need not
        /// equal any combination of them. A reader wanting a sum has to compute it.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long TotalBytes {
            get {
                return this.TotalBytesField;
            }
            set {
                if ((this.TotalBytesField.Equals(value) != true)) {
                    this.TotalBytesField = value;
                    this.RaisePropertyChanged("TotalBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalCount {
            get {
                return this.TotalCountField;
            }
            set {
                if ((this.TotalCountField.Equals(value) != true)) {
                    this.TotalCountField = value;
                    this.RaisePropertyChanged("TotalCount");
                }
            }
        }
        
        /// <summary>
        /// TotalPrincipleBytes is another independent stored figure, with no rule linking it to
        /// TotalBytes, so either may be the larger.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long TotalPrincipleBytes {
            get {
                return this.TotalPrincipleBytesField;
            }
            set {
                if ((this.TotalPrincipleBytesField.Equals(value) != true)) {
                    this.TotalPrincipleBytesField = value;
                    this.RaisePropertyChanged("TotalPrincipleBytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalPrincipleCount {
            get {
                return this.TotalPrincipleCountField;
            }
            set {
                if ((this.TotalPrincipleCountField.Equals(value) != true)) {
                    this.TotalPrincipleCountField = value;
                    this.RaisePropertyChanged("TotalPrincipleCount");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long UnableToProcessBytes {
            get {
                return this.UnableToProcessBytesField;
            }
            set {
                if ((this.UnableToProcessBytesField.Equals(value) != true)) {
                    this.UnableToProcessBytesField = value;
                    this.RaisePropertyChanged("UnableToProcessBytes");
                }
            }
        }
        
        /// <summary>
        /// Last of the data members. Any new member follows the same shape: an OptionalField
        /// backing field, a DataMember property with the equality guard, and a RaisePropertyChanged
        /// call whose string matches the property name.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int UnableToProcessCount {
            get {
                return this.UnableToProcessCountField;
            }
            set {
                if ((this.UnableToProcessCountField.Equals(value) != true)) {
                    this.UnableToProcessCountField = value;
                    this.RaisePropertyChanged("UnableToProcessCount");
                }
            }
        }

        /// <summary>
        /// This delegate holds listeners by strong reference, so a subscribed view stays reachable
        /// as long as this object does, unless it unsubscribes.
        /// </summary>
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Protected so derived classes can announce their own properties. The name is passed
        /// through unchecked, so a null or misspelled name is delivered as given.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName) {
            // Copying the delegate to a local first means an unsubscribe on another thread between
            // the null test and the call cannot null the field mid-way and throw
            // NullReferenceException.
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            // With no subscribers this is a no-op. The setter has already stored the value, so the
            // state change never depends on anyone listening.
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
