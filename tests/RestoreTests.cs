using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SOLROTIA.Common.Threading;
using SOLROTIA.Maintenance.ScheduledTasks;
using Xunit;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// Restore (014) and maintenance (011).
    /// </summary>
    public class RestoreTests
    {
        /// <summary>The clock check, in an AppDomain whose config points it at the stand-in.</summary>
        public class Clock : MarshalByRefObject
        {
            /// <summary>Whether the time served is this machine's; whether it was found wrong; whether it was set.</summary>
            public string Check()
            {
                var sync = new SyncTimeWithServer(new OperationCanceller());
                double off = (sync.GetNISTTime() - DateTime.UtcNow).TotalSeconds;
                return (Math.Abs(off) < 2) + "/" + sync.SystemTimeIncorrent() + "/" + sync.SetSystemTime(DateTime.UtcNow.AddHours(1));
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ClockIsCheckedAgainstTheTimeServiceOfTheSettingAndThisMachinesClockIsNotChanged()
        {
            TestLog.Ensure();
            int port = FreePort();
            string config = Path.Combine(TestLog.LogPath, "time.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"TimeServerHost\" value=\"127.0.0.1\"/>" +
                "<add key=\"TimeServerPort\" value=\"" + port + "\"/></appSettings></configuration>");
            string server = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/TimeServer/bin/Release/net48/TimeServer.exe"));
            using (Process stub = Process.Start(new ProcessStartInfo("mono", "\"" + server + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                AppDomain domain = null;
                try
                {
                    stub.StandardOutput.ReadLine();
                    domain = AppDomain.CreateDomain("clock", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
                    var clock = (Clock)domain.CreateInstanceAndUnwrap(typeof(Clock).Assembly.FullName, typeof(Clock).FullName);
                    DateTime before = DateTime.UtcNow;

                    Assert.Equal("True/False/False", clock.Check());
                    Assert.StartsWith("Served", stub.StandardOutput.ReadLine());
                    Assert.True(Math.Abs((DateTime.UtcNow - before).TotalMinutes) < 5);
                }
                finally
                {
                    if (domain != null)
                        AppDomain.Unload(domain);
                    stub.Kill();
                }
            }
        }
    }
}
