namespace SOLROTIA.ControlServer.ProfileService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ProfileClient : System.ServiceModel.ClientBase<SOLROTIA.ControlServer.ProfileService.IProfile>, SOLROTIA.ControlServer.ProfileService.IProfile {
        
        public ProfileClient() {
        }
        
        public ProfileClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ProfileClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ProfileClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ProfileClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public SOLROTIA.ControlServer.ProfileService.RegisterUserResult RegisterUser3(string username, string password, string email, string referrer) {
            return base.Channel.RegisterUser3(username, password, email, referrer);
        }
        
        public void UpdateMachine5(SOLROTIA.ControlServer.ProfileService.MachineData5 md) {
            base.Channel.UpdateMachine5(md);
        }
        
        public SOLROTIA.ControlServer.ProfileService.RegisterMachineResult RegisterMachine2(string userName, string token) {
            return base.Channel.RegisterMachine2(userName, token);
        }
        
        public byte[][] UpdateName2() {
            return base.Channel.UpdateName2();
        }
        
        public byte[][] UpdateName(string machineStorageName) {
            return base.Channel.UpdateName(machineStorageName);
        }
        
        public SOLROTIA.ControlServer.ProfileService.UpdateStatus UpdateDrive(SOLROTIA.ControlServer.ProfileService.DriveData2[] dd) {
            return base.Channel.UpdateDrive(dd);
        }
        
        public void MachineHeartbeat(bool allowStorage, bool isSipOk, bool isPaused) {
            base.Channel.MachineHeartbeat(allowStorage, isSipOk, isPaused);
        }
        
        public void SetUninstalled() {
            base.Channel.SetUninstalled();
        }
        
        public bool VerifyCredentials(string uName, string pWord) {
            return base.Channel.VerifyCredentials(uName, pWord);
        }
        
        public SOLROTIA.ControlServer.ProfileService.VerifyCredentialsResponse VerifyCredentials2(string uName, string pWord) {
            return base.Channel.VerifyCredentials2(uName, pWord);
        }
        
        public void LogActivity(string username, string email, int machineID, int activityID) {
            base.Channel.LogActivity(username, email, machineID, activityID);
        }
        
        public void InstallEnd(SOLROTIA.ControlServer.ProfileService.InstallStatus status, SOLROTIA.ControlServer.ProfileService.InstallMessage[] messages) {
            base.Channel.InstallEnd(status, messages);
        }
        
        public void LogFileDownload(string username, string password, string token, string userAgent) {
            base.Channel.LogFileDownload(username, password, token, userAgent);
        }
        
        public void LogFileDownloadFB(string signedRequest, string fbToken, string token, string userAgent) {
            base.Channel.LogFileDownloadFB(signedRequest, fbToken, token, userAgent);
        }
        
        public SOLROTIA.ControlServer.ProfileService.UserStatus2 RegisterUser2(string email, string password) {
            return base.Channel.RegisterUser2(email, password);
        }
        
        public bool VerifyFBCredentials(string signedRequest, string token) {
            return base.Channel.VerifyFBCredentials(signedRequest, token);
        }
        
        public SOLROTIA.ControlServer.ProfileService.RegisterMachineResult2 RegisterMachine3(string userName, string password, string friendlyName, bool noteBook) {
            return base.Channel.RegisterMachine3(userName, password, friendlyName, noteBook);
        }
        
        public SOLROTIA.ControlServer.ProfileService.AccountStatus2 GetAccountStatus2() {
            return base.Channel.GetAccountStatus2();
        }
        
        public void SetPartnerID(int partnerID) {
            base.Channel.SetPartnerID(partnerID);
        }
    }
}
namespace SOLROTIA.ControlServer.ProfileService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="AccountStatus2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    [System.SerializableAttribute()]
    public class AccountStatus2 : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int FreeSpaceField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int FreeTimeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int MachineStatusTypeIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string MessageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime StartDateUTCField;
        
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
        public int FreeSpace {
            get {
                return this.FreeSpaceField;
            }
            set {
                if ((this.FreeSpaceField.Equals(value) != true)) {
                    this.FreeSpaceField = value;
                    this.RaisePropertyChanged("FreeSpace");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int FreeTime {
            get {
                return this.FreeTimeField;
            }
            set {
                if ((this.FreeTimeField.Equals(value) != true)) {
                    this.FreeTimeField = value;
                    this.RaisePropertyChanged("FreeTime");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int MachineStatusTypeID {
            get {
                return this.MachineStatusTypeIDField;
            }
            set {
                if ((this.MachineStatusTypeIDField.Equals(value) != true)) {
                    this.MachineStatusTypeIDField = value;
                    this.RaisePropertyChanged("MachineStatusTypeID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message {
            get {
                return this.MessageField;
            }
            set {
                if ((object.ReferenceEquals(this.MessageField, value) != true)) {
                    this.MessageField = value;
                    this.RaisePropertyChanged("Message");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime StartDateUTC {
            get {
                return this.StartDateUTCField;
            }
            set {
                if ((this.StartDateUTCField.Equals(value) != true)) {
                    this.StartDateUTCField = value;
                    this.RaisePropertyChanged("StartDateUTC");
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
    [System.Runtime.Serialization.DataContractAttribute(Name="InstallMessage", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    [System.SerializableAttribute()]
    public struct InstallMessage : System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SOLROTIA.ControlServer.ProfileService.InstallMessageLevel LevelField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string MessageField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SOLROTIA.ControlServer.ProfileService.InstallMessageLevel Level {
            get {
                return this.LevelField;
            }
            set {
                if ((this.LevelField.Equals(value) != true)) {
                    this.LevelField = value;
                    this.RaisePropertyChanged("Level");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message {
            get {
                return this.MessageField;
            }
            set {
                if ((object.ReferenceEquals(this.MessageField, value) != true)) {
                    this.MessageField = value;
                    this.RaisePropertyChanged("Message");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        private void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RegisterMachineResult2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Common.Data")]
    [System.SerializableAttribute()]
    public struct RegisterMachineResult2 : System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ControlServerNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[][] CryptoDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string MachinePasswordField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SOLROTIA.ControlServer.ProfileService.RegisterMachineStatus2 MachineStatusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid MachineStorageNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SOLROTIA.ControlServer.ProfileService.UserStatus2 UserStatusField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ControlServerName {
            get {
                return this.ControlServerNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ControlServerNameField, value) != true)) {
                    this.ControlServerNameField = value;
                    this.RaisePropertyChanged("ControlServerName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[][] CryptoData {
            get {
                return this.CryptoDataField;
            }
            set {
                if ((object.ReferenceEquals(this.CryptoDataField, value) != true)) {
                    this.CryptoDataField = value;
                    this.RaisePropertyChanged("CryptoData");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MachinePassword {
            get {
                return this.MachinePasswordField;
            }
            set {
                if ((object.ReferenceEquals(this.MachinePasswordField, value) != true)) {
                    this.MachinePasswordField = value;
                    this.RaisePropertyChanged("MachinePassword");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SOLROTIA.ControlServer.ProfileService.RegisterMachineStatus2 MachineStatus {
            get {
                return this.MachineStatusField;
            }
            set {
                if ((this.MachineStatusField.Equals(value) != true)) {
                    this.MachineStatusField = value;
                    this.RaisePropertyChanged("MachineStatus");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid MachineStorageName {
            get {
                return this.MachineStorageNameField;
            }
            set {
                if ((this.MachineStorageNameField.Equals(value) != true)) {
                    this.MachineStorageNameField = value;
                    this.RaisePropertyChanged("MachineStorageName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SOLROTIA.ControlServer.ProfileService.UserStatus2 UserStatus {
            get {
                return this.UserStatusField;
            }
            set {
                if ((this.UserStatusField.Equals(value) != true)) {
                    this.UserStatusField = value;
                    this.RaisePropertyChanged("UserStatus");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        private void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
