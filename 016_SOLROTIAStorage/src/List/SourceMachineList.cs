/*
 * Collects the ids of source machines stored for a working machine by scanning its remote storage
 * directory on every local lifeboat drive.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common.Computer;
using SOLROTIA.IO;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Storage.List
{
    public class SourceMachineList
    {
        public static HashSet<Guid> GetSourceMachines(Guid workingMachine)
        {
            // A set, so a source found on several drives is reported once.
            HashSet<Guid> sources = new HashSet<Guid>();
            foreach (LifeboatDrive lifeboatDrive in LocalMachine.LifeboatDrives)
            {
                foreach (String file in Directory.GetFiles(lifeboatDrive.BackupRemoteStorageDir(workingMachine)))
                {
                    // Each file name without its extension must parse as a Guid, or the Guid
                    // constructor throws.
                    sources.Add(new Guid(Path.GetFileNameWithoutExtension(file)));
                }
            }

            return sources;
        }
    }
}
