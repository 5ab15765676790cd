using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SOLROTIA.AutoUpdate;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database;
using SOLROTIA.Database.Frags;
using SOLROTIA.Stubs.ControlServer;
using Xunit;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// What the backup and update services meet as they run (README, "The services").
    /// </summary>
    public class ServiceStartTests
    {
        /// <summary>
        /// The engine's scheduled tasks open the Frags database while another connection is
        /// writing it (its lock is held for a second): the open waits the lock out and the query
        /// answers, instead of leaving a connection that is not open.
        /// </summary>
        [Fact]
        public void AScheduledTaskQueryWaitsOutAnotherConnectionWritingTheDatabase()
        {
            TestLog.Ensure();
            if (!FragsDatabase.Exists())
                FragsDatabase.CreateDatabase();
            using (var writer = new SQLiteConnection("Data Source=/usr/share/DigitalLifeboat/Frags.s3db;Pooling=False"))
            {
                writer.Open();
                new SQLiteCommand("BEGIN EXCLUSIVE", writer).ExecuteNonQuery();
                // No idle pooled connection: the task's connection is opened afresh.
                SQLiteConnection.ClearAllPools();
                Task release = Task.Run(() => { Thread.Sleep(1000); new SQLiteCommand("COMMIT", writer).ExecuteNonQuery(); });

                var rows = FragsHelper.ExecuteQuery("SELECT COUNT(*) FROM StorageMachines", new OperationCanceller());

                Assert.Equal(1, rows.Rows.Count);
                release.Wait();
            }
        }

        /// <summary>
        /// The update thread's check once its interval (61 minutes) has passed, against the
        /// stand-in control server that serves an updater: the updater is downloaded through the
        /// registered machine's credentials and saved, then refused because it is unsigned.
        /// </summary>
        [Fact]
        public void TheUpdateCheckDownloadsTheServedUpdaterAndRefusesItUnsigned()
        {
            TestLog.Ensure();
            string folder = Path.Combine(Path.GetTempPath(), "solrotia-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            byte[] updater = File.ReadAllBytes(typeof(ServiceStartTests).Assembly.Location);
            File.WriteAllBytes(Path.Combine(folder, "Updater.exe"), updater);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var settings = new Settings { Address = "http://localhost:" + port + "/", UpdatesFolder = folder, StateFile = Path.Combine(folder, "state.xml") };
            settings.Accounts["alice"] = "secret";
            StandInControlServer server = StandInControlServer.Start(settings);
            AppDomain domain = AppDomain.CreateDomain("update service", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // The update service's machine in an AppDomain of its own, where CurrentConfig is
                // first loaded from this registration.
                var machine = (UpdateServiceMachine)domain.CreateInstanceAndUnwrap(typeof(UpdateServiceMachine).Assembly.FullName, typeof(UpdateServiceMachine).FullName);

                Assert.Equal("True/1", machine.RegisterAndCheckForUpdate(settings.ControlServerName, folder));
                string[] saved = Directory.GetFiles(folder, "TormeTecUpdate-*.exe");
                Assert.Single(saved);
                Assert.Equal(updater, File.ReadAllBytes(saved[0]));
            }
            finally
            {
                server.Dispose();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The update thread told to shut down within the 15 seconds before its delayed start
        /// never starts.
        /// </summary>
        [Fact]
        public void AnUpdateThreadShutDownBeforeItsDelayedStartNeverRuns()
        {
            AppDomain domain = AppDomain.CreateDomain("update service", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                var machine = (UpdateServiceMachine)domain.CreateInstanceAndUnwrap(typeof(UpdateServiceMachine).Assembly.FullName, typeof(UpdateServiceMachine).FullName);
                Assert.False(machine.RunsAfterAShutdownBeforeItsDelayedStart());
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public sealed class UpdateServiceMachine : MarshalByRefObject
        {
            /// <summary>
            /// Whether the update thread runs once its delayed start has passed, when it was told
            /// to shut down before.
            /// </summary>
            public bool RunsAfterAShutdownBeforeItsDelayedStart()
            {
                var thread = new AutoUpdateThread();
                try
                {
                    thread.Start();
                    thread.InitiateShutdown();
                    Thread.Sleep(16000);
                    return thread.IsAlive;
                }
                finally
                {
                    thread.Kill();
                }
            }

            /// <summary>
            /// Registers this machine, then runs the update thread's check once its interval has
            /// passed: whether it found an update, and how many updaters it refused unsigned.
            /// </summary>
            public string RegisterAndCheckForUpdate(string controlServerName, string installFolder)
            {
                TestLog.Ensure();
                SOLROTIA.Stubs.Register.Program.RegisterMachine(controlServerName, "alice", "secret", "this");

                // The service's own thread object, without its constructor's second logger start.
                var thread = (AutoUpdateThread)FormatterServices.GetUninitializedObject(typeof(AutoUpdateThread));
                Set(thread, "InstallFolder", installFolder);
                Set(thread, "lastUpdateCheck", DateTime.Now.AddMinutes(-61));

                object updateFound = typeof(AutoUpdateThread).GetMethod("RunWorker", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(thread, null);
                return updateFound + "/" + Get(thread, "VerifyCodeCount");
            }
        }

        private static void Set(object target, string field, object value)
        {
            typeof(AutoUpdateThread).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        private static object Get(object target, string field)
        {
            return typeof(AutoUpdateThread).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }
    }
}
