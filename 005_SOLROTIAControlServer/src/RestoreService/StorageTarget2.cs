namespace SOLROTIA.ControlServer.RestoreService {
    using System.Runtime.Serialization;

    /// <summary>
    /// A machine that stores frags of the machine being restored.
    /// </summary>
    [DataContract(Name="StorageTarget2", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public class StorageTarget2 {
        [DataMember]
        public string StorageName { get; set; }
    }

    /// <summary>
    /// A machine of the account whose files can be restored here.
    /// </summary>
    [DataContract(Name="RestoreCandidate", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public class RestoreCandidate {
        [DataMember]
        public string StorageName { get; set; }

        [DataMember]
        public string MachineName { get; set; }
    }
}
