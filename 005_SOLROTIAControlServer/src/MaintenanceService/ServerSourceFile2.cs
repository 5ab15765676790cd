namespace SOLROTIA.ControlServer.MaintenanceService {
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A source file this machine reported to the control server, as it is handed back for
    /// rebuilding the backup database.
    /// </summary>
    [DataContract(Name="ServerSourceFile2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public class ServerSourceFile2 {
        [DataMember] public string ContentHash { get; set; }
        [DataMember] public byte ContentHashType { get; set; }
        [DataMember] public string DriveVSN { get; set; }
        [DataMember] public short? ErasureCount { get; set; }
        [DataMember] public byte FileStateID { get; set; }
        [DataMember] public DateTime FileStateModifiedDate { get; set; }
        [DataMember] public bool? IsCompressed { get; set; }
        [DataMember] public byte ProcessStateID { get; set; }
        [DataMember] public short? ReliabilityRating { get; set; }
        [DataMember] public long SizeBytes { get; set; }
        [DataMember] public short? SourceCount { get; set; }
        [DataMember] public string SourceName { get; set; }
        [DataMember] public short? SplitCount { get; set; }
        [DataMember] public Guid StorageName { get; set; }
    }

    /// <summary>
    /// Whether this machine takes frags from others.
    /// </summary>
    [DataContract(Name="StorageState", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public enum StorageState : int {
        [EnumMember] Active = 1,
        [EnumMember] Unavailable = 2,
    }
}
