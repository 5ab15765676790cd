namespace SOLROTIA.ControlServer.ProfileService {
    using System.Runtime.Serialization;
    using System;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ProfileService.IProfile")]
    public interface IProfile {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/RegisterUser3", ReplyAction="http://tempuri.org/IProfile/RegisterUser3Response")]
        SOLROTIA.ControlServer.ProfileService.RegisterUserResult RegisterUser3(string username, string password, string email, string referrer);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/UpdateMachine5", ReplyAction="http://tempuri.org/IProfile/UpdateMachine5Response")]
        void UpdateMachine5(MachineData5 md);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/RegisterMachine2", ReplyAction="http://tempuri.org/IProfile/RegisterMachine2Response")]
        RegisterMachineResult RegisterMachine2(string userName, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/UpdateName2", ReplyAction="http://tempuri.org/IProfile/UpdateName2Response")]
        byte[][] UpdateName2();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/UpdateName", ReplyAction="http://tempuri.org/IProfile/UpdateNameResponse")]
        byte[][] UpdateName(string machineStorageName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/UpdateDrive", ReplyAction="http://tempuri.org/IProfile/UpdateDriveResponse")]
        UpdateStatus UpdateDrive(SOLROTIA.ControlServer.ProfileService.DriveData2[] dd);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/MachineHeartbeat", ReplyAction="http://tempuri.org/IProfile/MachineHeartbeatResponse")]
        void MachineHeartbeat(bool allowStorage, bool isSipOk, bool isPaused);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/SetUninstalled", ReplyAction="http://tempuri.org/IProfile/SetUninstalledResponse")]
        void SetUninstalled();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/VerifyCredentials", ReplyAction="http://tempuri.org/IProfile/VerifyCredentialsResponse")]
        bool VerifyCredentials(string uName, string pWord);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/VerifyCredentials2", ReplyAction="http://tempuri.org/IProfile/VerifyCredentials2Response")]
        VerifyCredentialsResponse VerifyCredentials2(string uName, string pWord);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/LogActivity", ReplyAction="http://tempuri.org/IProfile/LogActivityResponse")]
        void LogActivity(string username, string email, int machineID, int activityID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/InstallEnd", ReplyAction="http://tempuri.org/IProfile/InstallEndResponse")]
        void InstallEnd(InstallStatus status, InstallMessage[] messages);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/LogFileDownload", ReplyAction="http://tempuri.org/IProfile/LogFileDownloadResponse")]
        void LogFileDownload(string username, string password, string token, string userAgent);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/LogFileDownloadFB", ReplyAction="http://tempuri.org/IProfile/LogFileDownloadFBResponse")]
        void LogFileDownloadFB(string signedRequest, string fbToken, string token, string userAgent);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/RegisterUser2", ReplyAction="http://tempuri.org/IProfile/RegisterUser2Response")]
        UserStatus2 RegisterUser2(string email, string password);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/VerifyFBCredentials", ReplyAction="http://tempuri.org/IProfile/VerifyFBCredentialsResponse")]
        bool VerifyFBCredentials(string signedRequest, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/RegisterMachine3", ReplyAction="http://tempuri.org/IProfile/RegisterMachine3Response")]
        RegisterMachineResult2 RegisterMachine3(string userName, string password, string friendlyName, bool noteBook);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/GetAccountStatus2", ReplyAction="http://tempuri.org/IProfile/GetAccountStatus2Response")]
        AccountStatus2 GetAccountStatus2();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IProfile/SetPartnerID", ReplyAction="http://tempuri.org/IProfile/SetPartnerIDResponse")]
        void SetPartnerID(int partnerID);
    }
    
    /// <summary>
    /// Based on http://schemas.datacontract.org/2004/07/DrareRen.Server.Data
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DriveStates", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public enum DriveStates : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Connected = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotConnected = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DirectorVerificationFailed = 3,
    }
    
    /// <summary>
    /// Based on http://schemas.datacontract.org/2004/07/DrareRen.Server.Data
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="InstallStatus", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public enum InstallStatus : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Pending = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Fail = 3,
    }
    
    /// <summary>
    /// Based on http://schemas.datacontract.org/2004/07/DrareRen.Server.Common.Data
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RegisterMachineStatus", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Common.Data")]
    public enum RegisterMachineStatus : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Fail = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Registered = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExpiredToken = 2,
    }
    
    /// <summary>
    /// Based on http://schemas.datacontract.org/2004/07/DrareRen.Server.Common.Data
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RegisterMachineStatus2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Common.Data")]
    public enum RegisterMachineStatus2 : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MachineRegistered = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LimitExtendedForRestoreMachineRegistered = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AuthenticationFailed = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnknownError = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MachineLimitReached = 4,
    }
    
    /// <summary>
    /// Based on http://schemas.datacontract.org/2004/07/DrareRen.Server.Common.Data
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="UserStatus2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Common.Data")]
    public enum UserStatus2 : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnknownError = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Exists = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidUserPassword = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Registered = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AccountLocked = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DoesNotExist = 5,
    }
}
