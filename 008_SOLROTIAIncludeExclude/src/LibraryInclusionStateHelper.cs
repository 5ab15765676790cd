/*
 * Checks whether a shell library holds any explicitly included or excluded folder. It loads the
 * library and tests each member folder with an InclusionStateHelper for that folder's drive.
 * Within one call, a helper is built on demand the first time a drive is seen. Each helper's
 * constructor argument comes from GetDriveVSN, which caches results in a static dictionary shared
 * by all instances.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAPICodePack.Shell;

namespace SOLROTIA.IncludeExclude
{
    public class LibraryInclusionStateHelper : InclusionStateHelper
    {
        /// <summary>
        /// Passed to the base constructor in the slot where per-drive helpers receive a GetDriveVSN
        /// result.
        /// </summary>
        internal const string LibrariesVSN = "Libs";

        public LibraryInclusionStateHelper()
            : base(LibrariesVSN)
        {
        }

        public override bool HasExplicitlyIncludedDescendent(string itemPath)
        {
            Dictionary<string, InclusionStateHelper> stateHelpers = new Dictionary<string,InclusionStateHelper>();

            using (ShellLibrary library = ShellLibrary.Load(itemPath, true))
            {
                foreach (ShellFileSystemFolder folder in library)
                {
                    // For a folder at C:\Data\Music this yields "C:"; the dictionary lookup is
                    // case-sensitive, so "c:" would get a separate helper.
                    string drive = folder.Path.Substring(0, 2);
                    if (!stateHelpers.ContainsKey(drive)) stateHelpers.Add(drive, new InclusionStateHelper(GetDriveVSN(drive)));
                    InclusionStateHelper stateHelper = stateHelpers[drive];
                    // Stops at the first folder that is itself included or has an explicitly
                    // included descendant; a library with no folders returns false.
                    if (stateHelper.IsIncluded(folder.Path) || stateHelper.HasExplicitlyIncludedDescendent(folder.Path)) return true;
                }
                return false;
            }
        }

        public override bool HasExplicitlyExcludedDescendent(string itemPath)
        {
            Dictionary<string, InclusionStateHelper> stateHelpers = new Dictionary<string, InclusionStateHelper>();

            using (ShellLibrary library = ShellLibrary.Load(itemPath, true))
            {
                foreach (ShellFileSystemFolder folder in library)
                {
                    string drive = folder.Path.Substring(0, 2);
                    if (!stateHelpers.ContainsKey(drive)) stateHelpers.Add(drive, new InclusionStateHelper(GetDriveVSN(drive)));
                    InclusionStateHelper stateHelper = stateHelpers[drive];
                    if (stateHelper.IsExcluded(folder.Path) || stateHelper.HasExplicitlyExcludedDescendent(folder.Path)) return true;
                }
                return false;
            }
        }

        private string GetDriveVSN(string drive)
        {
            // Lowercasing the key lets "C:" and "c:" share one cached lookup; entries are never
            // removed for the life of the process.
            if (!_driveVSNs.ContainsKey(drive.ToLower())) _driveVSNs.Add(drive.ToLower(), SOLROTIA.Common.Computer.LifeboatDrive.GetVolumeSerialNumber(drive));
            return _driveVSNs[drive.ToLower()];
        }

        static Dictionary<string, string> _driveVSNs = new Dictionary<string, string>();
    }
}
