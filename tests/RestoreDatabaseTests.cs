using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Restore;
using SOLROTIA.Database.Restore.List;
using SOLROTIA.Database.Restore.Record;
using HashType = SOLROTIA.IO.HashType;
using Xunit;
using Status = SOLROTIA.Database.Record.RestoreFiles.RestoreStatusTypes;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// The restore database (Restore.s3db under the application data folder) as the restore engine
    /// fills and reads it: files and their chunks, and the storage peers. Each test deletes the
    /// database when it ends.
    /// </summary>
    public class RestoreDatabaseTests
    {
        static RestoreFiles NewFile(string path, int splitCount, Status status)
        {
            return new RestoreFiles
            {
                SourcePath = path, StorageName = Guid.NewGuid(), SplitCount = splitCount, SourceCount = 3,
                ErasureCount = 2, SizeBytes = 1000 * splitCount, SourceHash = "hash", SourceHashType = HashType.SHA512,
                RestoreStatus = status, ReplacementInstructions = RestoreFiles.ReplacementInstructionTypes.No
            };
        }

        [Fact]
        public void FilesAndChunksMoveThroughTheirStatuses()
        {
            TestLog.Ensure();
            try
            {
                // As InitializeDBThread starts a restore.
                RestoreFilesList.DeleteAllRows();
                ChunkList.DeleteAllRows();
                RestoreFiles wanted = NewFile(@"C:\Users\Bob\a.doc", 2, Status.NoStatus);
                RestoreFiles onDisk = NewFile(@"C:\Users\Bob\b.doc", 1, Status.ExistingFile);
                RestoreFiles notPicked = NewFile(@"C:\Users\Bob\c.doc", 1, Status.NotStarted);
                int[] ids = RestoreFilesList.AddRange(new[] { wanted, onDisk, notPicked });
                Assert.Equal(3, RestoreFilesList.RowCount());
                Assert.Equal(4, ChunkList.RowCount());

                // A partial restore starts every file as not picked; the ones still so are dropped.
                RestoreFilesList.DeleteExcluded();
                Assert.Equal(2, RestoreFilesList.RowCount());
                Assert.Equal(3, ChunkList.RowCount());
                Assert.Equal(1, ChunkList.GetAlreadyExistsCount());
                Assert.Equal(onDisk.StorageName, PagedRestoreFileList.GetByStatus(Status.AlreadyExists).Single().StorageName);

                RestoreFiles found = RestoreFilesList.GetAllFilesNotRebuilt().Single();
                Assert.Equal(ids[0], found.Id);
                Assert.Equal(wanted.SourcePath, found.SourcePath);
                Assert.Equal(HashType.SHA512, found.SourceHashType);
                Assert.Equal(ids[0], RestoreFiles.Select(wanted.StorageName).Id);
                Assert.Equal(new[] { 0, 1 }, ChunkList.GetAllNotRebuiltChunks().Select(c => c.ChunkID).OrderBy(i => i));
                ChunkDescription second = new ChunkDescription(wanted.StorageName, 1);
                Assert.Equal(ids[0], ChunkList.GetAllNotRebuiltChunks(new[] { second }).Single().ParentFile.Id);

                // Frags arrive for chunk 0 until it can be rebuilt, then it is rebuilt.
                ChunkRecord chunk = ChunkRecord.Select(new ChunkDescription(wanted.StorageName, 0));
                Assert.Equal(wanted.StorageName, chunk.ParentFile.StorageName);
                Assert.Empty(ChunkList.GetAllChunksNotRebuiltButCouldBeRebuilt());
                chunk.ReceivedFrags = 3;
                chunk.Update();
                Assert.Equal(0, ChunkList.GetAllChunksNotRebuiltButCouldBeRebuilt().Single().ChunkID);
                chunk.RestoreStatus = Status.Completed;
                chunk.Update();
                Assert.Equal(1, ChunkList.GetAllNotRebuiltChunks().Single().ChunkID);
                Assert.Equal(1, ChunkList.GetRebuiltCount());
                Assert.Equal(0.5, chunk.ParentFile.GetPercentComplete());

                found.RestoreStatus = Status.Completed;
                found.Update();
                Assert.Empty(RestoreFilesList.GetAllFilesNotRebuilt());
                Assert.Equal(1, RestoreFilesList.GetRebuiltCount());
            }
            finally
            {
                RestoreDatabase.DeleteDatabase();
            }
        }

        [Fact]
        public void PeersAreChosenByStateStalenessAndFailures()
        {
            TestLog.Ensure();
            try
            {
                StoragePeersList.DeleteAllRows();
                string[] names = Enumerable.Range(0, 4).Select(i => Guid.NewGuid().ToString()).ToArray();
                foreach (string name in names)
                {
                    new StoragePeers { StorageName = name }.Insert();
                }
                StoragePeersList.ResetLastContactAndReceive();
                StoragePeers failing = StoragePeers.SelectByStorageName(new Guid(names[1]));
                failing.ConsecutiveFails = 2;
                failing.Update();

                // names[3] is offline; the peer with failures comes last.
                string[] online = names.Take(3).ToArray();
                DateTime stale = DateTime.Now.AddMinutes(-10);
                Assert.Equal(new[] { names[0], names[2], names[1] }, StoragePeersList.GetBestNotStarted(online, stale).Select(p => p.StorageName));

                // names[0] takes the request, names[2] does not.
                StoragePeers asked = StoragePeers.SelectByStorageName(new Guid(names[0]));
                asked.TransferState = StoragePeers.TransferStates.RequestComplete;
                asked.LastContactAttempt = DateTime.Now;
                asked.Update();
                StoragePeers refused = StoragePeers.SelectByStorageName(new Guid(names[2]));
                refused.TransferState = StoragePeers.TransferStates.Error;
                refused.LastContactAttempt = DateTime.Now;
                refused.ConsecutiveFails = 1;
                refused.Update();

                Assert.Equal(names[0], StoragePeersList.GetCurrentPeers(DateTime.Now.AddMinutes(-2)).Single().StorageName);
                Assert.Equal(2, StoragePeersList.GetContactedCount());
                Assert.Equal(1, StoragePeersList.GetErrorContactingCount());
                Assert.Equal(names[1], StoragePeersList.GetBestNotStarted(online, stale).Single().StorageName);
                IEnumerable<Guid> onlineGuids = online.Select(n => new Guid(n));
                Assert.Empty(StoragePeersList.GetBestInterruptedPeers(onlineGuids, stale));
                DateTime later = DateTime.Now.AddMinutes(1);
                Assert.Equal(new[] { names[0], names[2] }, StoragePeersList.GetBestInterruptedPeers(onlineGuids, later).Select(p => p.StorageName));
                refused.RelayOnly = true;
                refused.Update();
                Assert.Equal(names[2], StoragePeersList.GetBestRelayOnlyPeers(onlineGuids, later).Single().StorageName);
                Assert.Equal(names[0], StoragePeersList.GetBestInterruptedPeers(onlineGuids, later).Single().StorageName);

                asked.TransferState = StoragePeers.TransferStates.Complete;
                asked.Update();
                Assert.Equal(1, StoragePeersList.GetTransferCompleteCount());
                Assert.Equal(3, StoragePeersList.UncompletedPeerCount());

                StoragePeersList.DeleteUneededStoragePeers(new List<string> { names[0], names[1].ToUpperInvariant() });
                Assert.Equal(2, StoragePeersList.RowCount());
            }
            finally
            {
                RestoreDatabase.DeleteDatabase();
            }
        }
    }
}
