using System;
using System.IO;
using SOLROTIA.Config;
using SOLROTIA.IO.Persistence;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.PersistedStore
{
    /// <summary>
    /// The engine's own dates and figures that must outlive a restart, saved on each change to
    /// PersistedStore.dat in the application data folder. A dated step that has not happened holds
    /// DateTime.MinValue.
    /// </summary>
    public sealed class CurrentStore : VersionedPersistedObject
    {
        private const string FileName = "PersistedStore.dat";

        private static readonly Lazy<CurrentStore> _instance = new Lazy<CurrentStore>(Load);

        private DateTime _firstScanPass = DateTime.MinValue;
        private DateTime _lastSourceFileUpload = DateTime.MinValue;
        private DateTime _lastStorageMachineUpload = DateTime.MinValue;
        private DateTime _lastStorageMachineReconcile = DateTime.MinValue;
        private DateTime _lastFileDecayCalc = DateTime.MinValue;
        private DateTime _lastMessageView = DateTime.MinValue;
        private TimeSpan _fragDBRebuildRunTime = TimeSpan.Zero;

        private CurrentStore()
        {
        }

        private CurrentStore(string fullPath)
            : base(fullPath)
        {
        }

        public static CurrentStore Instance
        {
            get { return _instance.Value; }
        }

        public DateTime FirstScanPass
        {
            get { return _firstScanPass; }
            set { Set(ref _firstScanPass, value); }
        }

        /// <summary>
        /// The first scan of the user's files has finished once.
        /// </summary>
        public bool IsFirstScanComplete
        {
            get { return FirstScanPass != DateTime.MinValue; }
        }

        public DateTime LastSourceFileUpload
        {
            get { return _lastSourceFileUpload; }
            set { Set(ref _lastSourceFileUpload, value); }
        }

        public DateTime LastStorageMachineUpload
        {
            get { return _lastStorageMachineUpload; }
            set { Set(ref _lastStorageMachineUpload, value); }
        }

        public DateTime LastStorageMachineReconcile
        {
            get { return _lastStorageMachineReconcile; }
            set { Set(ref _lastStorageMachineReconcile, value); }
        }

        public DateTime LastFileDecayCalc
        {
            get { return _lastFileDecayCalc; }
            set { Set(ref _lastFileDecayCalc, value); }
        }

        public DateTime LastMessageView
        {
            get { return _lastMessageView; }
            set { Set(ref _lastMessageView, value); }
        }

        public TimeSpan FragDBRebuildRunTime
        {
            get { return _fragDBRebuildRunTime; }
            set { Set(ref _fragDBRebuildRunTime, value); }
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }

        protected override void InternalInitialize(BinaryReader reader)
        {
            _firstScanPass = DateTime.FromBinary(reader.ReadInt64());
            _lastSourceFileUpload = DateTime.FromBinary(reader.ReadInt64());
            _lastStorageMachineUpload = DateTime.FromBinary(reader.ReadInt64());
            _lastStorageMachineReconcile = DateTime.FromBinary(reader.ReadInt64());
            _lastFileDecayCalc = DateTime.FromBinary(reader.ReadInt64());
            _lastMessageView = DateTime.FromBinary(reader.ReadInt64());
            _fragDBRebuildRunTime = TimeSpan.FromTicks(reader.ReadInt64());
        }

        protected override void WriteInternalData(BinaryWriter writer)
        {
            writer.Write(_firstScanPass.ToBinary());
            writer.Write(_lastSourceFileUpload.ToBinary());
            writer.Write(_lastStorageMachineUpload.ToBinary());
            writer.Write(_lastStorageMachineReconcile.ToBinary());
            writer.Write(_lastFileDecayCalc.ToBinary());
            writer.Write(_lastMessageView.ToBinary());
            writer.Write(_fragDBRebuildRunTime.Ticks);
        }

        private static string FilePath
        {
            get { return AppDataDirectory.Path + "\\" + FileName; }
        }

        /// <summary>
        /// The saved store, or a new one when there is none or it cannot be read.
        /// </summary>
        private static CurrentStore Load()
        {
            try
            {
                if (IO.File.Exists(FilePath))
                {
                    return new CurrentStore(FilePath);
                }
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.MasterEngine, "Unable to read " + FilePath + ", starting anew.", e);
            }
            return new CurrentStore();
        }

        private void Set<T>(ref T field, T value)
        {
            lock (this)
            {
                field = value;
                if (!IO.Directory.Exists(AppDataDirectory.Path))
                {
                    IO.Directory.CreateDirectory(AppDataDirectory.Path);
                }
                SaveToDisk(FilePath);
            }
        }
    }
}
