/*
 * Points a WorkingFileHelper at one machine's backup tree. With WorkingDrive D:, OutgoingDir is D:
 * followed by BackupDirs.LocalOutgoing, ending in \Backup\Local\Outgoing\. Incoming, storage and
 * remote processing come from the Remote branch.
 */
using System;
using SOLROTIA.IO;

namespace SOLROTIA.FileSystem
{
    public class BackupFileHelper : WorkingFileHelper
    {
        public BackupFileHelper(Guid machineStorageName, Guid sourceFileGuid)
            : base(sourceFileGuid)
        {
            BackupDirs backupDirs = new BackupDirs(machineStorageName);
            base.LocalProcessingDirNoDrive = backupDirs.LocalProcessing;
            base.RemoteProcessingDirNoDrive = backupDirs.RemoteProcessing;
            base.OutgoingDirNoDrive = backupDirs.LocalOutgoing;
            base.IncomingDirNoDrive = backupDirs.RemoteIncoming;
            base.StorageDirNoDrive = backupDirs.RemoteStorage;
        }
    }
}
