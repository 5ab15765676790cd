using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.DropBoxes
{
    /// <summary>
    /// A folder of the same name on every drive that frags wait in.
    /// </summary>
    public abstract class DropBox
    {
        public abstract int ID { get; }

        /// <summary>
        /// The box's folder on the drive of the given root ("C:\").
        /// </summary>
        public abstract string Path(string driveRoot);

        /// <summary>
        /// The matching files in the box on all drives; a drive that cannot be read is skipped.
        /// </summary>
        public ICollection<string> GetContents(string searchPattern)
        {
            var contents = new List<string>();
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                string path = Path(drive.Caption + "\\");
                try
                {
                    if (IO.Directory.Exists(path))
                    {
                        contents.AddRange(IO.Directory.GetFiles(path, searchPattern));
                    }
                }
                catch (Exception e)
                {
                    if (!(e is IOException) && !(e is UnauthorizedAccessException))
                    {
                        throw;
                    }
                    LANVADEXLogger.Warn(LogKey.DropBoxDelegator, "Unable to read drop box " + path, e);
                }
            }
            return contents;
        }
    }

    /// <summary>
    /// Outgoing drop box N holds frag N of each chunk packed here, and is sent whole to one peer,
    /// so a peer gets at most one frag of a chunk.
    /// </summary>
    public class OutgoingDropBox : DropBox
    {
        private readonly int _id;
        private readonly Guid _machine;

        public OutgoingDropBox(int id, Guid machineStorageName)
        {
            _id = id;
            _machine = machineStorageName;
        }

        public override int ID
        {
            get { return _id; }
        }

        public override string Path(string driveRoot)
        {
            return driveRoot.TrimEnd('\\') + new BackupDirs(_machine).LocalOutgoing + _id + "\\";
        }

        /// <summary>
        /// True when the matching files hold minTotalBytes or more, or one of them was made before
        /// olderThan.
        /// </summary>
        public bool HasReachedSizeOrAgeThreshold(string searchPattern, long minTotalBytes, DateTime olderThan)
        {
            long total = 0;
            foreach (string file in GetContents(searchPattern))
            {
                total += IO.File.GetLength(file);
                if (total >= minTotalBytes || DateTime.FromFileTime(IO.File.GetCreationDateTicks(file)) < olderThan)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The machine's outgoing drop boxes 0 to count-1, in order.
    /// </summary>
    public class OutgoingDropBoxList : IEnumerable<OutgoingDropBox>
    {
        private readonly int _count;
        private readonly Guid _machine;
        private readonly OperationCanceller _canceller;

        public OutgoingDropBoxList(int count, Guid machineStorageName, OperationCanceller canceller)
        {
            _count = count;
            _machine = machineStorageName;
            _canceller = canceller;
        }

        public IEnumerator<OutgoingDropBox> GetEnumerator()
        {
            for (int id = 0; id < _count && !_canceller.IsCancellationPending; id++)
            {
                yield return new OutgoingDropBox(id, _machine);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The matching files in all of this machine's drop boxes.
        /// </summary>
        public static IEnumerable<string> GetContents(string searchPattern, OperationCanceller canceller)
        {
            return new OutgoingDropBoxList(ErasureCodeCounts.MaxFragsPossible, CurrentConfig.Instance.MachineStorageName, canceller)
                .SelectMany(box => box.GetContents(searchPattern));
        }

        /// <summary>
        /// Whether a drop box holds a matching file; null when that could not be told.
        /// </summary>
        public static bool? Contains(int count, Guid machineStorageName, string searchPattern, OperationCanceller canceller)
        {
            try
            {
                foreach (OutgoingDropBox box in new OutgoingDropBoxList(count, machineStorageName, canceller))
                {
                    if (box.GetContents(searchPattern).Count > 0)
                    {
                        return true;
                    }
                }
                return canceller.IsCancellationPending ? (bool?)null : false;
            }
            catch (Exception e)
            {
                LANVADEXLogger.Warn(LogKey.DropBoxDelegator, "Unable to look in the drop boxes.", e);
                return null;
            }
        }
    }

    /// <summary>
    /// The drop boxes being sent by a transfer thread.
    /// </summary>
    public sealed class DropBoxTransferSync : InUseSet<int>
    {
        private static readonly DropBoxTransferSync _instance = new DropBoxTransferSync();

        public static DropBoxTransferSync Instance
        {
            get { return _instance; }
        }
    }
}
