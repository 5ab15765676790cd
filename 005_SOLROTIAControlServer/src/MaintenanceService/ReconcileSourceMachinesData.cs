/*
 * Carries two arrays of machine Guids, one named inactive and one orphaned, as a data contract
 * with change-notifying setters. Unlike the numeric contracts, these setters compare array
 * references, not contents, which decides when PropertyChanged fires.
 */
namespace SOLROTIA.ControlServer.MaintenanceService {
    [global::System.Runtime.Serialization.DataContractAttribute(Name="ReconcileSourceMachinesData", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ReconcileSourceMachinesData : object, global::System.Runtime.Serialization.IExtensibleDataObject, global::System.ComponentModel.INotifyPropertyChanged {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// Starts null, and stays null when the payload omits it, so readers must handle null as
        /// well as an empty array.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid[] InactiveMachinesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid[] OrphanedMachinesField;

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid[] InactiveMachines {
            get {
                // Returns the stored array itself, so a caller that edits its elements changes
                // this object's state without any PropertyChanged event.
                return this.InactiveMachinesField;
            }
            set {
                // Reference check: assigning a new array holding the same Guids still raises the
                // event, while writing into the existing array raises nothing. Listeners only hear
                // of a change when the array is replaced.
                if ((object.ReferenceEquals(this.InactiveMachinesField, value) != true)) {
                    this.InactiveMachinesField = value;
                    this.RaisePropertyChanged("InactiveMachines");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid[] OrphanedMachines {
            get {
                return this.OrphanedMachinesField;
            }
            set {
                // Nothing stops the same Guid from appearing in both arrays, or twice in one.
                if ((object.ReferenceEquals(this.OrphanedMachinesField, value) != true)) {
                    this.OrphanedMachinesField = value;
                    this.RaisePropertyChanged("OrphanedMachines");
                }
            }
        }

        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
