using System;

namespace SOLROTIA.Storage.Databases
{
    /// <summary>
    /// Names one older storage database: the drive it is on, the source machine whose frags it
    /// holds and the working machine (this host) that stores them. A struct, so the default value
    /// names no database.
    /// </summary>
    public struct DBIdentifier
    {
        public readonly string Drive;
        public readonly Guid MachineStorageName;
        public readonly Guid WorkingMachine;

        public DBIdentifier(string drive, Guid machineStorageName, Guid workingMachine)
        {
            Drive = drive;
            MachineStorageName = machineStorageName;
            WorkingMachine = workingMachine;
        }
    }
}
