/*
 * Enumerates client source file records that the include/exclude rules mark as excluded. With a
 * start folder, it queries records whose source name begins with the folder path after its first
 * two characters, on the volume those two characters name. Without a start folder, it queries
 * records in the NotToBeProtected state. Each record is checked lazily while the caller
 * enumerates, using one cached helper per volume, with an optional pause every 40 records. Records
 * that are not excluded are freed back to the pool.
 */
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.IncludeExclude;
using SOLROTIA.Shared;

using System.Collections;

namespace SOLROTIA.Backup.Scan
{
    class ExcludedFileList : CancellableObject, IEnumerable<ClientSourceFile>
    {
        /// <summary>
        /// An empty string selects the whole-database query in GetList.
        /// </summary>
        readonly string StartFolder = "";
        /// <summary>
        /// Counts records checked across all enumerations of this instance; it paces the perf
        /// waits.
        /// </summary>
        int _iteration=0;
        readonly bool DoPerfWaits = false;
        /// <summary>
        /// Keyed by drive VSN; each helper is built the first time its volume appears.
        /// </summary>
        Dictionary<string, InclusionStateHelper> _inclusionStateHelpers = new Dictionary<string, InclusionStateHelper>();

        public ExcludedFileList(bool doPerfWaits, OperationCanceller oc)
            : this("", doPerfWaits, oc)
        {
        }

        public ExcludedFileList(string startFolder, bool doPerfWaits, OperationCanceller oc) : base (oc )
        {
            StartFolder = startFolder;
            DoPerfWaits = doPerfWaits;
        }

        public IEnumerator<ClientSourceFile> GetEnumerator()
        {
            return GetList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetList().GetEnumerator();
        }

        private IEnumerable<ClientSourceFile> GetList()
        {
            if (StartFolder != "")
            {
                // Example: "C:\Users" splits into the drive part "C:" for the volume serial lookup
                // and "\Users" for the name prefix. A start folder shorter than two characters
                // makes Substring throw.
                var typedSF = StartFolder.Substring(2);
                string volumeSerialNumber = Common.Computer.LifeboatDrive.GetVolumeSerialNumber(StartFolder.Substring(0, 2));
                var csfList = PagedCSFList.GetPrincipleBySourceNameBeginsWith(typedSF, volumeSerialNumber, Canceller);

                // return files that shouldn't be backed up
                return csfList.Where(t => FileShouldBeExcluded(t));
            }
            var excludedFileList = PagedCSFList.GetByFileState(FileState.NotToBeProtected, Canceller);

            // return files that shouldn't be backed up
            return excludedFileList.Where(t => FileShouldBeExcluded(t));
        }

        private bool FileShouldBeExcluded(SOLROTIA.Database.Backup.Record.ClientSourceFile csf)
        {
            bool ret;
            if (DoPerfWaits)
            {
                // With perf waits on, every 40th check (the 40th, 80th and so on) checks user
                // activity and then waits, passing 1152 and the canceller.
                if (++_iteration % 40 == 0)
                {
                    Common.Threading.EngineState.CheckUserActivity();
                    Common.Threading.EngineState.PerfWait(1152, "ExcludedFileList", Canceller);
                }
            }
            ret = IsFileInExcludeList(csf);
            // Records that are not excluded never reach the caller, so they go back to the pool
            // here; excluded ones are passed on.
            if (!ret)
                ClientSourceFilePool.Free(csf);

            return ret;
        }

        private bool IsFileInExcludeList(SOLROTIA.Database.Backup.Record.ClientSourceFile csf)
        {
            // The first record seen from a volume creates that volume's helper.
            if (_inclusionStateHelpers.ContainsKey(csf.DriveVSN) == false)
            {
                _inclusionStateHelpers.Add(csf.DriveVSN, new InclusionStateHelper(csf.DriveVSN));
            }

            var inclusionStateHelper = _inclusionStateHelpers[csf.DriveVSN];

            return inclusionStateHelper.IsExcluded(csf.SourceName);
        }
    }
}
