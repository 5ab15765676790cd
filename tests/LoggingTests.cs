using System;
using System.IO;
using SOLROTIA.Logging;
using Xunit;

// The tests share the engine's databases and folders on this machine, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLROTIA.Tests
{
    /// <summary>
    /// LANVADEXLogger may be initialized once a process: every test that logs goes through here.
    /// </summary>
    public static class TestLog
    {
        public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "solrotia-tests-" + Guid.NewGuid().ToString("N"));

        static TestLog()
        {
            Directory.CreateDirectory(LogPath);
            LANVADEXLogger.Initialize("Tests", LogPath);
        }

        public static void Ensure() { }
    }

    public class LoggingTests
    {
        [Fact]
        public void ErrorIsWrittenToTheDailyFileAsSixTabSeparatedColumns()
        {
            TestLog.Ensure();
            LANVADEXLogger.Error(LogKey.MasterEngine, "line one\tcolumn", new InvalidOperationException("boom"), true);

            string[] files = Directory.GetFiles(TestLog.LogPath, "*.Tests.log");
            Assert.Single(files);
            string line = Array.Find(File.ReadAllLines(files[0]), l => l.Contains("line one"));
            Assert.NotNull(line);
            string[] columns = line.Split('\t');
            Assert.Equal(6, columns.Length);
            Assert.Equal("Error", columns[1]);
            Assert.Equal("MasterEngine", columns[2]);
            Assert.Equal("line one|TAB|column", columns[3]);
            Assert.Contains("boom", columns[4]);
            Assert.Equal(LogKey.MasterEngine, (LogKey)StringEnum.Parse(typeof(LogKey), columns[2]));
        }
    }
}
