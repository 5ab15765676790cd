using System;
using System.Runtime.Serialization;

namespace SOLROTIA.Common.DataTypes
{
    /// <summary>
    /// The counts of the user's files and bytes that the client shows, sent over the local pipe.
    /// </summary>
    [DataContract]
    public class SimpleBackupStats
    {
        [DataMember]
        public long TotalFiles { get; set; }

        [DataMember]
        public long ProtectedFiles { get; set; }

        [DataMember]
        public long UnprotectableFiles { get; set; }

        [DataMember]
        public long TotalBytes { get; set; }

        [DataMember]
        public long ProtectedBytes { get; set; }
    }
}

namespace SOLROTIA.Common.DataTypes.FileExplorerDataModel
{
    /// <summary>
    /// Whether one of the user's files is protected, as the client's file explorer shows it.
    /// </summary>
    [DataContract]
    public class FileData
    {
        public FileData(Guid storageName, string fullPath, bool isProtected, bool isUnprotectable)
        {
            StorageName = storageName;
            FullPath = fullPath;
            IsProtected = isProtected;
            IsUnprotectable = isUnprotectable;
        }

        [DataMember]
        public Guid StorageName { get; private set; }

        [DataMember]
        public string FullPath { get; private set; }

        [DataMember]
        public bool IsProtected { get; private set; }

        [DataMember]
        public bool IsUnprotectable { get; private set; }
    }
}
