using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Backup;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.FileSystem;
using SOLROTIA.IO;
using SOLROTIA.Operations;
using SOLROTIA.Operations.BaseOperations;
using SOLROTIA.Operations.Streams;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Storage.List;
using SOLROTIA.Storage.Writers;
using Xunit;
using IO = SOLROTIA.IO;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// 012 packs a file into frags and unpacks it again; 016 stores frags for another machine and
    /// serves them back.
    /// </summary>
    public class OperationsStorageTests
    {
        /// <summary>Frag files of each chunk in one folder, named as 004's FragFileHandler names them.</summary>
        class FragFolder : IFragHandler
        {
            readonly string BaseName;
            readonly byte[][] Buffers;
            public int CompleteChunks;

            public FragFolder(string baseName, int fragCount)
            {
                BaseName = baseName;
                Buffers = Enumerable.Range(0, fragCount).Select(i => new byte[131072]).ToArray();
            }

            public NoOSBufferingFileStream[] GetFragStreams(int chunkID)
            {
                return FileNameHelper.GetFragNamesForChunkID(BaseName, chunkID, Buffers.Length)
                    .Select((path, i) => IO.File.OpenForSmallWritesNB(path, Buffers[i])).ToArray();
            }

            public void HandleCompleteFrags(int chunkID)
            {
                CompleteChunks++;
            }
        }

        static void Succeeds(OperationBase op)
        {
            op.DoWork();
            Assert.True(op.Result == OpResults.Success, op.GetType().Name + ": " + op.Error);
        }

        [Fact]
        public void AFileIsPackedIntoFragsAndUnpackedFromAnySourceCountOfThem()
        {
            TestLog.Ensure();
            string unixRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solrotia-ops-" + Guid.NewGuid().ToString("N"));
            string root = "C:" + unixRoot.Replace('/', '\\');
            IO.Directory.CreateDirectory(root + @"\frags");
            IO.Directory.CreateDirectory(root + @"\file");
            var random = new Random(9);
            byte[] content = new byte[10485760 + 5000]; // two chunks
            random.NextBytes(content);
            byte[] key = new byte[32], iv = new byte[16];
            random.NextBytes(key);
            random.NextBytes(iv);
            int sc = 20, ec = 30;
            Guid file = Guid.NewGuid();
            var oc = new OperationCanceller();

            var frags = new FragFolder(root + @"\frags\" + file, sc + ec);
            BackupResult packed;
            using (var input = new System.IO.MemoryStream(content))
            using (var buffer = new ResuableChunkBuffer())
            {
                packed = new BackupProcessor(key, iv, EncryptionType.AES256, HashType.CRC32, new BackupPerfController(), oc)
                    .Process(input, frags, sc, ec, buffer.Value);
            }
            Assert.True(packed.Success);
            int split = packed.SplitCount;
            string fileHash = packed.FileHash;
            Assert.Equal(2, frags.CompleteChunks);
            Assert.Equal(2 * (sc + ec), System.IO.Directory.GetFiles(unixRoot + "/frags", "*.Jacket").Length);

            // Restore, as ChunkRebuilder and FileRebuilder do it: each chunk from SC of its frags
            // (here three source frags are missing), then stitch, dejacket, decrypt, hash check.
            var chunks = new List<string>();
            for (int chunk = 0; chunk < split; chunk++)
            {
                string chunkFile = string.Format(@"{0}\file\{1}.{2}.0.Jacket", root, file, chunk);
                List<string> fragNames = FileNameHelper.GetFragNamesForChunkID(root + @"\frags\" + file, chunk, sc + ec);
                Succeeds(new FileErasureDecoder(fragNames.Skip(3).Take(sc).ToList(), chunkFile, oc));
                chunks.Add(chunkFile);
            }
            string jacket = chunks[0], contents = string.Format(@"{0}\file\{1}.Contents", root, file);
            Succeeds(new FileStitcher(jacket, chunks, oc));
            var dejacketizer = new FileDejacketizer(contents, jacket, oc);
            Succeeds(dejacketizer);
            Assert.Equal(CompressionType.None, dejacketizer.HeaderData.CompressionType);
            Succeeds(new FileDecryptor(contents, dejacketizer.HeaderData.EncryptionType, key, iv));
            var hasher = new FileHasher(contents, HashType.CRC32, oc);
            Succeeds(hasher);
            Assert.Equal(fileHash, hasher.Hash);
            Assert.Equal(content, System.IO.File.ReadAllBytes(unixRoot + "/file/" + file + ".Contents"));

            System.IO.Directory.Delete(unixRoot, true);
        }

        [Fact]
        public void StoredFragsAreRetrievedAndCountedAfterASecondBatch()
        {
            TestLog.Ensure();
            Guid source = Guid.NewGuid(), local = Guid.NewGuid(), file = Guid.NewGuid();
            var oc = new OperationCanceller();
            var random = new Random(16);
            Func<int, List<Frag>> batch = chunk => Enumerable.Range(0, 5).Select(id =>
            {
                byte[] data = new byte[1000 + id];
                random.NextBytes(data);
                return new Frag(new FragDescription(file, chunk, id), data);
            }).ToList();
            List<Frag> first = batch(0), second = batch(1);
            var drive = new LifeboatDrive("C:");
            try
            {
                var handler = new NewStorageHandler(oc);
                NewStorageResult result = handler.Store(drive, source, local, first);
                Assert.True(result.IsNewSourcePeer);
                Assert.False(result.IsStorageDatabaseCorrupt);
                Assert.True(result.StorageWrittenBytes > 0);
                // The second batch goes into the same repository, after the first.
                handler.Store(drive, source, local, second);

                var stored = new StoredFragRetriever(source, local, oc).GetValidatedFrags()
                    .ToDictionary(f => f.Description.ToString(), f => f.Data);
                Assert.Equal(10, stored.Count);
                foreach (Frag frag in first.Concat(second))
                {
                    Assert.Equal(frag.Data, stored[frag.Description.ToString()]);
                }

                var chunkOne = new HashSet<ChunkDescription> { new ChunkDescription(file, 1) };
                Assert.Equal(second.Select(f => f.Description), new StoredFragRetriever(source, local, oc).GetValidatedFrags(chunkOne).Select(f => f.Description).OrderBy(d => d.FragID));
                Assert.Equal(10, StoredFragCounter.GetCount(source, local, null, oc));
                Assert.Equal(5, StoredFragCounter.GetCount(source, local, chunkOne, oc));
                // In pages of two rows, chunk 1's rows come after pages that match nothing.
                var reader = new DictionaryReader(new DictionaryID(drive, source, local), oc);
                Assert.Equal(5, reader.ReadFiltered(chunkOne, 2).Count());
                Assert.Single(reader.ReadFiltered(new List<FragDescription> { second[4].Description }.AsReadOnly(), 2));

                var unknown = new HashSet<ChunkDescription> { new ChunkDescription(Guid.NewGuid(), 0) };
                Assert.Empty(new StoredFragRetriever(source, local, oc).GetValidatedFrags(unknown));
                Assert.Equal(0, StoredFragCounter.GetCount(source, local, unknown, oc));

                // A dictionary that cannot be opened, here a folder in its place, fails the store.
                var blocked = new DictionaryID(drive, Guid.NewGuid(), local);
                System.IO.Directory.CreateDirectory(IO.Path.GetNativePath(DictionaryDatabase.GetDBFilePath(blocked)));
                Assert.Throws<System.Data.SQLite.SQLiteException>(() => handler.Store(drive, blocked.SourceMachine, local, first));
            }
            finally
            {
                System.Data.SQLite.SQLiteConnection.ClearAllPools();
                if (System.IO.Directory.Exists("/LifeboatStorage/" + local))
                {
                    System.IO.Directory.Delete("/LifeboatStorage/" + local, true);
                }
            }
        }
    }
}
