namespace SOLROTIA.Logging.ClientLogsService
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LogInfo", Namespace="http://schemas.datacontract.org/2004/07/SOLROTIA.Server.LogServer.Data")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SOLROTIA.Logging.ClientLogsService.LogFatal))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SOLROTIA.Logging.ClientLogsService.LogError))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SOLROTIA.Logging.ClientLogsService.LogWarn))]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class LogInfo : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalField()]
        private System.DateTime DateField;
        
        [System.Runtime.Serialization.OptionalField()]
        private string ExtraDataField;
        
        [System.Runtime.Serialization.OptionalField()]
        private int KeyField;
        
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
        public System.DateTime Date {
            get {
                return this.DateField;
            }
            set {
                if ((this.DateField.Equals(value) != true)) {
                    this.DateField = value;
                    this.RaisePropertyChanged("Date");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ExtraData {
            get {
                return this.ExtraDataField;
            }
            set {
                if ((object.ReferenceEquals(this.ExtraDataField, value) != true)) {
                    this.ExtraDataField = value;
                    this.RaisePropertyChanged("ExtraData");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Key {
            get {
                return this.KeyField;
            }
            set {
                if ((this.KeyField.Equals(value) != true)) {
                    this.KeyField = value;
                    this.RaisePropertyChanged("Key");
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

        protected string[] Parts
        {
            get;
            private set;
        }

        public LogInfo(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new System.ArgumentException("data");
            }

            this.Parts = data.Split('\t');
            if (Parts.Length != 6)
            {
                throw new System.ArgumentException("data");
            }

            Date = System.Convert.ToDateTime(Parts[0]).ToUniversalTime();
            Key = (int)StringEnum.Parse(typeof(Logging.LogKey), Parts[2]);
            ExtraData = Parts[3] ?? "";
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LogWarn", Namespace="http://schemas.datacontract.org/2004/07/SOLROTIA.Server.LogServer.Data")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SOLROTIA.Logging.ClientLogsService.LogFatal))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SOLROTIA.Logging.ClientLogsService.LogError))]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class LogWarn : SOLROTIA.Logging.ClientLogsService.LogInfo {
        
        [System.Runtime.Serialization.OptionalField()]
        private string OccurringExceptionField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OccurringException {
            get {
                return this.OccurringExceptionField;
            }
            set {
                if ((object.ReferenceEquals(this.OccurringExceptionField, value) != true)) {
                    this.OccurringExceptionField = value;
                    this.RaisePropertyChanged("OccurringException");
                }
            }
        }
        public LogWarn(string data) : base(data)
        {
            OccurringException = Parts[4] ?? "";
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LogError", Namespace="http://schemas.datacontract.org/2004/07/SOLROTIA.Server.LogServer.Data")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SOLROTIA.Logging.ClientLogsService.LogFatal))]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class LogError : SOLROTIA.Logging.ClientLogsService.LogWarn {
        
        [System.Runtime.Serialization.OptionalField()]
        private string StackTraceField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string StackTrace {
            get {
                return this.StackTraceField;
            }
            set {
                if ((object.ReferenceEquals(this.StackTraceField, value) != true)) {
                    this.StackTraceField = value;
                    this.RaisePropertyChanged("StackTrace");
                }
            }
        }
        public LogError(string data) : base(data)
        {
            StackTrace = Parts[5] ?? "";
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LogFatal", Namespace="http://schemas.datacontract.org/2004/07/SOLROTIA.Server.LogServer.Data")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class LogFatal : SOLROTIA.Logging.ClientLogsService.LogError {
        public LogFatal(string data) : base(data)
        {
        }
    }
}
