using System;
using System.Linq;
using SOLROTIA.IO;
using Xunit;
using IO = SOLROTIA.IO;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// 009's long-path layer and 002's unbuffered stream and PriorityIO, through their own kernel32
    /// calls, which stubs/kernel32 serves on this machine.
    /// </summary>
    public class IOTests
    {
        /// <summary>A new folder under the temp folder, in the Windows form the program uses.</summary>
        static string NewRoot(out string unixRoot)
        {
            unixRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solrotia-io-" + Guid.NewGuid().ToString("N"));
            return "C:" + unixRoot.Replace('/', '\\');
        }

        [Fact]
        public void FilesAreCreatedWrittenListedMovedCopiedAndDeleted()
        {
            TestLog.Ensure();
            string unixRoot, root = NewRoot(out unixRoot), dir = root + @"\a\b";
            byte[] bytes = { 1, 2, 3, 4, 5, 6, 7 };

            IO.Directory.CreateDirectory(dir);
            Assert.True(IO.Directory.Exists(dir));
            Assert.True(System.IO.Directory.Exists(unixRoot + "/a/b"));

            string file = dir + @"\data.txt";
            using (System.IO.FileStream stream = IO.File.Create(file))
                stream.Write(bytes, 0, bytes.Length);
            using (System.IO.FileStream stream = IO.File.OpenRead(file))
            {
                byte[] read = new byte[16];
                Assert.Equal(bytes, read.Take(stream.Read(read, 0, read.Length)));
            }

            Assert.Equal(new[] { "data.txt" }, IO.Directory.GetFiles(dir, "*.TXT").Select(System.IO.Path.GetFileName));
            Assert.Equal(new[] { "data.txt" }, IO.Directory.GetFiles(dir, "dat?.*").Select(System.IO.Path.GetFileName));
            Assert.Empty(IO.Directory.GetFiles(dir, "*.bin"));
            Assert.Equal(new[] { "b" }, IO.Directory.GetDirectories(root + @"\a", "*.*").Select(System.IO.Path.GetFileName));

            string moved = dir + @"\moved.txt", copy = dir + @"\copy.txt";
            Assert.True(IO.File.Move(file, moved));
            Assert.False(IO.File.Exists(file));
            Assert.True(IO.File.Exists(moved));
            IO.File.Copy(moved, copy);
            Assert.Throws<System.IO.IOException>(() => IO.File.Copy(moved, copy));

            IO.FileInfo original = new IO.FileInfo(moved), copied = new IO.FileInfo(copy);
            Assert.True(copied.Exists);
            Assert.Equal(bytes.Length, copied.Length);
            Assert.Equal((IO.FileAttributes)0, copied.Attributes & (IO.FileAttributes.ReadOnly | IO.FileAttributes.Directory));
            Assert.Equal(original.LastWriteTime, copied.LastWriteTime);
            Assert.InRange(copied.LastAccessTime, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
            Assert.NotEqual(0UL, copied.FRN);
            Assert.NotEqual(original.FRN, copied.FRN);

            IO.File.SetAttributes(copy, IO.FileAttributes.ReadOnly);
            Assert.True(new IO.FileInfo(copy).IsReadOnly);
            Assert.Equal(IO.FileAttributes.ReadOnly, IO.File.GetAttributes(copy) & IO.FileAttributes.ReadOnly);
            new IO.FileInfo(copy).IsReadOnly = false;
            Assert.False(new IO.FileInfo(copy).IsReadOnly);

            IO.File.Delete(moved);
            Assert.False(IO.File.Exists(moved));
            IO.Directory.Delete(root, true);
            Assert.False(IO.Directory.Exists(root));
            Assert.False(System.IO.Directory.Exists(unixRoot));
        }

        [Fact]
        public void MissingFilesAndFoldersRaiseTheirWin32Errors()
        {
            TestLog.Ensure();
            string unixRoot, root = NewRoot(out unixRoot);
            IO.Directory.CreateDirectory(root + @"\x");

            Assert.Throws<System.IO.FileNotFoundException>(() => IO.File.OpenRead(root + @"\missing.txt"));
            Assert.Throws<System.IO.DirectoryNotFoundException>(() => IO.File.OpenRead(root + @"\none\missing.txt"));
            Assert.Throws<Exception>(() => IO.File.Move(root + @"\x", root));
            Assert.Empty(IO.Directory.GetFiles(root + @"\none", "*"));
            Assert.Equal(0UL, new IO.FileInfo(root + @"\missing.txt").FRN);
            // A pooled instance taken again for a missing file keeps nothing of the file before.
            System.IO.File.WriteAllText(unixRoot + "/x/data.txt", "data");
            IO.FileInfoPool.Free(IO.FileInfoPool.Get(root + @"\x\data.txt"));
            Assert.Equal(-1, IO.FileInfoPool.Get(root + @"\missing.txt").Length);

            IO.Directory.Delete(root, true);
        }

        [Fact]
        public void UnbufferedFragsAreWrittenThroughAndBackgroundModeSwitches()
        {
            string unixRoot;
            NewRoot(out unixRoot);
            System.IO.Directory.CreateDirectory(unixRoot);
            string frag = unixRoot + "/frag.bin";
            byte[] bytes = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();

            using (NoOSBufferingFileStream stream = IO.File.OpenForLargeWritesNB(frag))
            {
                string fd = stream.unbufferedFileStream.SafeFileHandle.DangerousGetHandle().ToString();
                string flags = System.IO.File.ReadAllLines("/proc/self/fdinfo/" + fd).First(l => l.StartsWith("flags:")).Substring(6).Trim();
                Assert.NotEqual(0, System.Convert.ToInt32(flags, 8) & 0x1000); // O_DSYNC
                stream.Write(bytes, 0, bytes.Length);
            }
            Assert.Equal(bytes, System.IO.File.ReadAllBytes(frag));

            PriorityIO.SetBackground();
            Assert.True(PriorityIO.IsNormal()); // background mode is not a priority level
            PriorityIO.SetNormal();
            Assert.True(PriorityIO.IsNormal());

            System.IO.Directory.Delete(unixRoot, true);
        }
    }
}
