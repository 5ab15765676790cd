/*
 * Carries decay statistics as a data contract: a decayed byte total and count, plus three rating
 * bands (0 to 33, 34 to 67 and 68 to 100), each with a long byte total and an int count. Setters
 * store the value and raise PropertyChanged only when it differs from the stored one. None of them
 * places data in a band or checks that the bands add up to anything. ExtensionData carries members
 * the class does not declare through a round trip.
 */
namespace SOLROTIA.ControlServer.BackupService {
    /// <summary>
    /// The namespace string is the same one the other contracts use, so within it the Name value is
    /// what tells this contract apart on the wire.
    /// </summary>
    [global::System.Runtime.Serialization.DataContractAttribute(Name="FileDecayStatusData", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class FileDecayStatusData : object, global::System.Runtime.Serialization.IExtensibleDataObject, global::System.ComponentModel.INotifyPropertyChanged {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// Every field defaults to 0, so a band the sender left out is indistinguishable from an
        /// empty band.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long DecayedBytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DecayedCountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long Rating0to33BytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Rating0to33CountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long Rating34to67BytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Rating34to67CountField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long Rating68to100BytesField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Rating68to100CountField;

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
        public long DecayedBytes {
            get {
                return this.DecayedBytesField;
            }
            set {
                // Equality guard: assigning the value already stored changes nothing and raises no
                // event.
                if ((this.DecayedBytesField.Equals(value) != true)) {
                    this.DecayedBytesField = value;
                    this.RaisePropertyChanged("DecayedBytes");
                }
            }
        }
        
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
        
        /// <summary>
        /// The band limits exist only in the property names. Nothing here reads a rating, so which
        /// band an item counts toward is decided by whoever sets these values.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long Rating0to33Bytes {
            get {
                return this.Rating0to33BytesField;
            }
            set {
                if ((this.Rating0to33BytesField.Equals(value) != true)) {
                    this.Rating0to33BytesField = value;
                    this.RaisePropertyChanged("Rating0to33Bytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Rating0to33Count {
            get {
                return this.Rating0to33CountField;
            }
            set {
                if ((this.Rating0to33CountField.Equals(value) != true)) {
                    this.Rating0to33CountField = value;
                    this.RaisePropertyChanged("Rating0to33Count");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long Rating34to67Bytes {
            get {
                return this.Rating34to67BytesField;
            }
            set {
                if ((this.Rating34to67BytesField.Equals(value) != true)) {
                    this.Rating34to67BytesField = value;
                    this.RaisePropertyChanged("Rating34to67Bytes");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Rating34to67Count {
            get {
                return this.Rating34to67CountField;
            }
            set {
                if ((this.Rating34to67CountField.Equals(value) != true)) {
                    this.Rating34to67CountField = value;
                    this.RaisePropertyChanged("Rating34to67Count");
                }
            }
        }
        
        /// <summary>
        /// No invariant ties the three bands to DecayedBytes. Each setter writes one field, so the
        /// sum of Rating0to33Bytes, Rating34to67Bytes and Rating68to100Bytes may be more than, less
        /// than or equal to it.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long Rating68to100Bytes {
            get {
                return this.Rating68to100BytesField;
            }
            set {
                if ((this.Rating68to100BytesField.Equals(value) != true)) {
                    this.Rating68to100BytesField = value;
                    this.RaisePropertyChanged("Rating68to100Bytes");
                }
            }
        }
        
        /// <summary>
        /// Like the other counts this is an int, capped at 2,147,483,647, while its byte partner is
        /// a long.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Rating68to100Count {
            get {
                return this.Rating68to100CountField;
            }
            set {
                if ((this.Rating68to100CountField.Equals(value) != true)) {
                    this.Rating68to100CountField = value;
                    this.RaisePropertyChanged("Rating68to100Count");
                }
            }
        }

        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            // The local copy keeps a concurrent unsubscribe from nulling the delegate between the
            // test and the call.
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
