/*
 * Stores the state of a restore as one versioned binary file in the common application data
 * folder. Load returns the notes built from that file when it exists, or fresh defaults from
 * InitVPO when it does not; Save writes to the same path. InternalInitialize must read fields in
 * exactly the order WriteInternalData writes them. Fields added in versions 3 and 4 are read only
 * when the file's version is high enough, and older files get defaults for them. Writing always
 * produces the full version-4 layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Security.Principal;
using SOLROTIA.IO.Persistence;
namespace SOLROTIA.Restore.Notes
{
    /// <summary>
    /// Restore Notes
    /// Version 4 adds RestoreComplete, OwnerSID
    /// Version 3 adds SourceMachineName and DestinationMachineName to be stored in the notes
    /// </summary>
    class RestoreNotesVPO : VersionedPersistedObject
    {
        /// <summary>
        /// Every static member combines this name with AppData, so Load, Save, RestoreNotesExists
        /// and DeleteRestoreNotes all use one file.
        /// </summary>
        private const string FileName = "RestoreNotes.dat";

        /// <summary>
        /// Computed once, when the type is first used: the common application data folder with a
        /// fixed subfolder appended after a backslash.
        /// </summary>
        private static string AppData = string.Format(CultureInfo.InvariantCulture, "{0}{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "\\TormeTec");


        public long BytesTransferred { get; set; }
        /// <summary>
        /// Two byte arrays, each written with a length prefix; WriteInternalData indexes [0] and
        /// [1], so both must be present and non-null.
        /// </summary>
        public Byte[][] CryptoData { get; set; }
        public DateTime FirstPackageReceived { get; set; }
        public DateTime FirstRequestSent { get; set; }
        public string FriendlyMachineName { get; set; }
        public bool IsRestoreFilesSubsetChosen { get; set; }
        public bool IsRestoreFilesTableInitialized { get; set; }
        public bool IsStorageTargetsTableInitialized { get; set; }
        public Guid MachineStorageName { get; set; }
        public DateTime RebuildComplete { get; set; }
        public string RestoreEmail { get; set; }
        public int RestoreTypeID { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime TransferComplete { get; set; }
        public int RestoreRequestID { get; set; }
        public long TotalRestoreSize { get; set; }
        /// <summary>
        /// Written as a count followed by each string, and read back the same way.
        /// </summary>
        public List<string> RestoredToDrives { get; set; }
        public string SourceMachineName { get; set; }
        public string DestinationMachineName { get; set; }
        public DateTime RestoreComplete { get; set; }
        public string OwnerSID { get; set; }

        protected override ushort ObjectVersion
        {
            get 
            { 
                // InternalInitialize compares FileVersion against 2 and 3 to decide which trailing
                // fields exist. Raising this value needs a matching branch there and matching
                // writes in WriteInternalData.
                return 4; 
            }
        }

        /// <summary>
        /// Used only by Load when the notes file exists; it passes the full file path to the base
        /// class. It does not call InitVPO, so every field comes from InternalInitialize.
        /// </summary>
        private RestoreNotesVPO(string directoryPath) : base(SOLROTIA.IO.Path.Combine(directoryPath,FileName))
        {

        }

        private void InitVPO()
        {
            // One-byte arrays so that CryptoData[0].Length and CryptoData[1].Length never hit null
            // before real data is set.
            CryptoData = new Byte[][] { new Byte[1], new Byte[1] };
            // Strings start empty rather than null, because BinaryWriter.Write(string) throws on
            // null.
            FriendlyMachineName = "";
            RestoreEmail = "";
            RestoreRequestID = -1;
            RestoredToDrives = new List<string>();
            SourceMachineName = string.Empty;
            DestinationMachineName = string.Empty;
            // New notes are owned by the user who creates them.
            OwnerSID = CurrentUserSID();
        }

        /// <summary>
        /// Used by Load when no notes file exists, so nothing is read from disk and InitVPO
        /// supplies every default.
        /// </summary>
        internal RestoreNotesVPO()
        {
            InitVPO();
        }

        /// <summary>
        /// The current Windows user's SID; Mono has no SIDs, so there the user's name stands for it.
        /// </summary>
        internal static string CurrentUserSID()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? identity.User.Value : identity.Name;
        }
        
        public static RestoreNotesVPO Load()
        {
            RestoreNotesVPO vpo = null;
            // This only checks that the file exists; a file that is present but unreadable still
            // goes to the path constructor.
            if (!SOLROTIA.IO.File.Exists(SOLROTIA.IO.Path.Combine(AppData, RestoreNotesVPO.FileName)))
            {
                vpo = new RestoreNotesVPO();
            }
            else
            {
                vpo = new RestoreNotesVPO(AppData);
            }
 
            return vpo;
        }

        protected override void InternalInitialize(BinaryReader reader)
        {
            // Field order here must exactly match WriteInternalData; a single swapped read shifts
            // every later value.
            BytesTransferred = reader.ReadInt64();
            CryptoData = new byte[2][];
            // Each crypto array is stored as an Int32 length followed by that many bytes.
            int length = reader.ReadInt32();
            CryptoData[0] = reader.ReadBytes(length);
            length = reader.ReadInt32();
            CryptoData[1] = reader.ReadBytes(length);
            // FromBinary restores the ticks and Kind that ToBinary encoded on write.
            FirstPackageReceived = DateTime.FromBinary(reader.ReadInt64());
            FirstRequestSent = DateTime.FromBinary(reader.ReadInt64());
            FriendlyMachineName = reader.ReadString();
            IsRestoreFilesSubsetChosen = reader.ReadBoolean();
            IsRestoreFilesTableInitialized = reader.ReadBoolean();
            IsStorageTargetsTableInitialized = reader.ReadBoolean();
            // Reads exactly 16 bytes, matching Guid.ToByteArray on write.
            MachineStorageName = new Guid(reader.ReadBytes(16));
            RebuildComplete = DateTime.FromBinary(reader.ReadInt64());
            RestoreEmail = reader.ReadString();
            RestoreTypeID = reader.ReadInt32();
            StartDate = DateTime.FromBinary(reader.ReadInt64());
            TransferComplete = DateTime.FromBinary(reader.ReadInt64());
            RestoreRequestID = reader.ReadInt32();
            TotalRestoreSize = reader.ReadInt64();
            RestoredToDrives = new List<string>();
            // The count precedes the names. For example, 2 followed by two strings gives a
            // two-entry list.
            int numDrives = reader.ReadInt32();
            for (int i = 0; i < numDrives; i++)
            {
                RestoredToDrives.Add(reader.ReadString());
            }
            // Files of versions 1 and 2 end after the drive list, so the machine names default to
            // empty.
            if (FileVersion > 2)
            {
                SourceMachineName = reader.ReadString();
                DestinationMachineName = reader.ReadString();
            }
            else
            {
                SourceMachineName = string.Empty;
                DestinationMachineName = string.Empty;
            }
            // Version 4 adds OwnerSID and then RestoreComplete, in that order.
            if (FileVersion > 3)
            {
                OwnerSID = reader.ReadString();
                RestoreComplete = DateTime.FromBinary(reader.ReadInt64());
            }
            else
            {
                OwnerSID = CurrentUserSID();
                // Older files get the current time and the current user's SID as defaults.
                RestoreComplete = DateTime.Now;
            }
        }

        protected override void WriteInternalData(BinaryWriter writer)
        {
            writer.Write(BytesTransferred);
            // Length prefix, so the reader knows how many bytes to take for each array.
            writer.Write(CryptoData[0].Length);
            writer.Write(CryptoData[0]);
            writer.Write(CryptoData[1].Length);
            writer.Write(CryptoData[1]);
            writer.Write(FirstPackageReceived.ToBinary());
            writer.Write(FirstRequestSent.ToBinary());
            writer.Write(FriendlyMachineName);
            writer.Write(IsRestoreFilesSubsetChosen);
            writer.Write(IsRestoreFilesTableInitialized);
            writer.Write(IsStorageTargetsTableInitialized);
            // Sixteen bytes, read back by the Guid(byte[]) constructor.
            writer.Write(MachineStorageName.ToByteArray());
            writer.Write(RebuildComplete.ToBinary());
            writer.Write(RestoreEmail);
            writer.Write(RestoreTypeID);
            writer.Write(StartDate.ToBinary());
            writer.Write(TransferComplete.ToBinary());
            writer.Write(RestoreRequestID);
            writer.Write(TotalRestoreSize);
            // The count goes first so the reader knows how many strings follow.
            writer.Write(RestoredToDrives.Count);
			foreach (string drives in RestoredToDrives)
			{
				writer.Write(drives);
			}
            // Always written, so files saved here are read through the version 3 and 4 branches.
            writer.Write(SourceMachineName);
            writer.Write(DestinationMachineName);
            // OwnerSID before RestoreComplete, mirroring the read order.
            writer.Write(OwnerSID);
            writer.Write(RestoreComplete.ToBinary());
        }

        public void Save()
        {
            // Uses the same path Load and RestoreNotesExists check.
            SaveToDisk(SOLROTIA.IO.Path.Combine(AppData, FileName));
        }

        public static bool RestoreNotesExists()
        {
            return SOLROTIA.IO.File.Exists(SOLROTIA.IO.Path.Combine(AppData, FileName));
        }

        public static void DeleteRestoreNotes()
        {
            string path = SOLROTIA.IO.Path.Combine(AppData, FileName);
            // Deleting is skipped when there is no file, so calling this without notes is
            // harmless.
            if (SOLROTIA.IO.File.Exists(path))
            {
                SOLROTIA.IO.File.Delete(path);
            }
        }
    }
}
