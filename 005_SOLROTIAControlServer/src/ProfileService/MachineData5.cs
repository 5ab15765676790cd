namespace SOLROTIA.ControlServer.ProfileService {
    using System;
    using System.Runtime.Serialization;
    using SOLROTIA.Common.Computer;

    /// <summary>
    /// This machine's profile as the control server keeps it.
    /// </summary>
    [DataContract(Name="MachineData5", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public class MachineData5 {
        public MachineData5(LocalMachine machine, string storageName, int sourceFileCount, int firewallType,
                            string udpFirewallType, int uploadBW, int downloadBW) {
            MachineStorageName = storageName;
            MachineName = Environment.MachineName;
            HardwareRating = LocalMachine.HardwareRating;
            SourceFileCount = sourceFileCount;
            FirewallType = firewallType;
            UdpFirewallType = udpFirewallType;
            UploadBW = uploadBW;
            DownloadBW = downloadBW;
        }

        [DataMember] public string MachineStorageName { get; set; }
        [DataMember] public string MachineName { get; set; }
        [DataMember] public double HardwareRating { get; set; }
        [DataMember] public int SourceFileCount { get; set; }
        [DataMember] public int FirewallType { get; set; }
        [DataMember] public string UdpFirewallType { get; set; }
        [DataMember] public int UploadBW { get; set; }
        [DataMember] public int DownloadBW { get; set; }
    }

    /// <summary>
    /// One drive of this machine as reported to the control server.
    /// </summary>
    [DataContract(Name="DriveData2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public class DriveData2 {
        public DriveData2() {
        }

        public DriveData2(LifeboatDrive drive) {
            DriveType = DriveTypes.Lifeboat;
            DriveState = drive.IsReady ? DriveStates.Connected : DriveStates.NotConnected;
            VolumeSerialNumber = drive.VolumeSerialNumber;
            Caption = drive.Caption;
            Size = drive.Size;
            FreeSpace = drive.FreeSpaceReal;
            StorageSize = drive.StorageSize;
            WorkingSize = drive.WorkingSize;
        }

        [DataMember] public DriveTypes DriveType { get; set; }
        [DataMember] public DriveStates DriveState { get; set; }
        [DataMember] public string VolumeSerialNumber { get; set; }
        [DataMember] public string Caption { get; set; }
        [DataMember] public long Size { get; set; }
        [DataMember] public long FreeSpace { get; set; }
        [DataMember] public long StorageSize { get; set; }
        [DataMember] public long WorkingSize { get; set; }
    }

    [DataContract(Name="DriveTypes", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public enum DriveTypes : int {
        [EnumMember] Lifeboat = 1,
    }

    /// <summary>
    /// What the control server did with a drive report.
    /// </summary>
    [DataContract(Name="UpdateStatus", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public enum UpdateStatus : int {
        [EnumMember] Add = 0,
        [EnumMember] Update = 1,
    }

    [DataContract(Name="InstallMessageLevel", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public enum InstallMessageLevel : int {
        [EnumMember] Info = 0,
        [EnumMember] Warning = 1,
        [EnumMember] Error = 2,
    }

    [DataContract(Name="RegisterUserResult", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Common.Data")]
    public class RegisterUserResult {
        [DataMember] public UserStatus2 UserStatus { get; set; }
    }

    [DataContract(Name="RegisterMachineResult", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Common.Data")]
    public class RegisterMachineResult {
        [DataMember] public RegisterMachineStatus MachineStatus { get; set; }
        [DataMember] public string ControlServerName { get; set; }
        [DataMember] public Guid MachineStorageName { get; set; }
        [DataMember] public string MachinePassword { get; set; }
        [DataMember] public byte[][] CryptoData { get; set; }
    }

    [DataContract(Name="VerifyCredentialsResponse", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Common.Data")]
    public class VerifyCredentialsResponse {
        [DataMember] public UserStatus2 UserStatus { get; set; }
    }
}
