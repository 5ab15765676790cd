/*
 * Carries a fragment cleaning instruction as a data contract: a day count and a file state
 * identifier, both plain ints with setters that raise PropertyChanged only on a real change.
 * Neither value is validated here, so zero, negative or unrecognised identifiers pass through as
 * sent.
 */
namespace SOLROTIA.ControlServer.MaintenanceService {
    [global::System.Runtime.Serialization.DataContractAttribute(Name="FragCleaningInstruction", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class FragCleaningInstruction : object, global::System.Runtime.Serialization.IExtensibleDataObject, global::System.ComponentModel.INotifyPropertyChanged {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// Defaults to 0 when the payload omits it, so a missing value reads the same as an
        /// explicit zero days.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DaysBeforeDeleteField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int FileStateIDField;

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
        public int DaysBeforeDelete {
            get {
                return this.DaysBeforeDeleteField;
            }
            set {
                if ((this.DaysBeforeDeleteField.Equals(value) != true)) {
                    this.DaysBeforeDeleteField = value;
                    this.RaisePropertyChanged("DaysBeforeDelete");
                }
            }
        }
        
        /// <summary>
        /// Any int is accepted, since this class holds no list of valid state identifiers. Setting
        /// the current value again raises no PropertyChanged.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int FileStateID {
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

        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            // Copying the handler first guards against an unsubscribe racing the null check. With
            // no subscribers, the setter's store still stands.
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
