using System;
using System.Collections;
using System.Collections.Generic;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;

namespace SOLROTIA.Storage.Databases
{
    /// <summary>
    /// The older storage databases this host keeps for every source machine, drive by drive.
    /// </summary>
    public class StorageDBEnumerator : CancellableObject, IEnumerator<DBIdentifier>
    {
        private readonly IEnumerator<DBIdentifier> databases;

        public StorageDBEnumerator(Guid workingMachine, OperationCanceller oc)
            : this("*", workingMachine, oc)
        {
        }

        protected StorageDBEnumerator(string sourceMachine, Guid workingMachine, OperationCanceller oc)
            : base(oc)
        {
            databases = Find(sourceMachine, workingMachine).GetEnumerator();
        }

        private IEnumerable<DBIdentifier> Find(string sourceMachine, Guid workingMachine)
        {
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                string dir = drive.BackupRemoteStorageDir(workingMachine);
                if (IsCancellationPending || !Directory.Exists(dir)) continue;

                foreach (string path in Directory.GetFiles(dir, sourceMachine + StorageDatabase.Extension))
                {
                    Guid source;
                    if (Guid.TryParse(Path.GetFileNameWithoutExtension(path), out source))
                    {
                        yield return new DBIdentifier(drive.Caption, source, workingMachine);
                    }
                }
            }
        }

        public DBIdentifier Current
        {
            get { return databases.Current; }
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            return databases.MoveNext();
        }

        public void Reset()
        {
            databases.Reset();
        }

        public void Dispose()
        {
            databases.Dispose();
        }
    }

    /// <summary>
    /// The older storage databases of one source machine.
    /// </summary>
    public class StorageDBEnumOneMachine : StorageDBEnumerator
    {
        public StorageDBEnumOneMachine(string sourceMachine, Guid workingMachine, OperationCanceller oc)
            : base(sourceMachine, workingMachine, oc)
        {
        }
    }
}
