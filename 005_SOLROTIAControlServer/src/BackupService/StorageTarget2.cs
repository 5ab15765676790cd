namespace SOLROTIA.ControlServer.BackupService {
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A machine the control server offers this machine to store its frags on.
    /// </summary>
    [DataContract(Name="StorageTarget2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public class StorageTarget2 {
        [DataMember]
        public Guid MachineGuid { get; set; }
    }

    /// <summary>
    /// The count of source files stored with one erasure count.
    /// </summary>
    [DataContract(Name="ErasureCodeCount", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public class ErasureCodeCount {
        [DataMember]
        public short ErasureCount { get; set; }

        [DataMember]
        public int FileCount { get; set; }
    }

    /// <summary>
    /// A source file as the control server keeps it (the same record as the Restore service's).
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
}
