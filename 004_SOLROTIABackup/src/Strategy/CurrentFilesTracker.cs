/*
 * Tracks the files currently in progress against a fixed maximum, guarding the list with one lock
 * so Add, Remove, SlotsLeft and GetCopy can be called from different threads.
 */
using System.Collections.Generic;
using SOLROTIA.Database.Backup;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Shared;


namespace SOLROTIA.Backup.Strategy
{
    class CurrentFilesTracker
    {
        public int SlotsLeft
        {
            get
            {
                int toReturn;
                lock (SyncRoot)
                {
                    // Add does not check the limit, so this can drop below zero when more files
                    // are added than MaxFilesAllowed.
                    toReturn = MaxFilesAllowed - CurrentFiles.Count;
                }
                return toReturn;
            }
        }

        private object SyncRoot = new object();

        private List<ClientSourceFile> CurrentFiles = new List<ClientSourceFile>();
        private readonly int MaxFilesAllowed = 1;


        public CurrentFilesTracker(int maxFilesAllowed)
        {
            MaxFilesAllowed = maxFilesAllowed;
        }


        public void Add(ClientSourceFile file)
        {
            lock(SyncRoot) 
            {
                CurrentFiles.Add(file);
            }
        }

        public void Remove(ClientSourceFile file)
        {
            lock(SyncRoot) 
            {
                CurrentFiles.Remove(file);
            }
        }

        /// <summary>
        /// Get a copy of the current list of files.
        /// </summary>
        public IEnumerable<ClientSourceFile> GetCopy()
        {
            IEnumerable<ClientSourceFile> toReturn;
            lock (SyncRoot)
            {
                // ToArray returns a snapshot, so callers can enumerate it while other threads add
                // or remove files.
                toReturn = CurrentFiles.ToArray();
            }
            return toReturn;
        }

    }
}
