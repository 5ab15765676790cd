// Stand-in for the control server, the outside server that registers the machines and commands
// them (profile, backup, maintenance, restore, statistics, messaging, update and log services).
// A WCF host under Mono: the services listen on plain HTTP under the Address setting, on the
// paths of 005's ProxyHelper, and take the machine's credentials as HTTP Basic, as 005's bindings
// send them. Start: mono ControlServer.exe [address], settings in ControlServer.exe.config.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Threading;
using SOLROTIA.ControlServer.BackupService;
using SOLROTIA.ControlServer.MaintenanceService;
using SOLROTIA.ControlServer.MessagingService;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.ControlServer.RestoreService;
using SOLROTIA.ControlServer.SpeedTestService;
using SOLROTIA.ControlServer.StatsService;
using SOLROTIA.Logging.ClientLogsService;

namespace SOLROTIA.Stubs.ControlServer
{
    public class Settings
    {
        public string Address = "http://localhost:8731/";
        public Dictionary<string, string> Accounts = new Dictionary<string, string>();
        public int MachineLimit = 5;
        /// <summary>Every account's size limit (GB) and free period (days from its first machine's registration).</summary>
        public int FreeSpaceGB = 5;
        public int FreeTimeDays = 30;
        public int OnlineMinutes = 30;
        public string StateFile;
        public string UpdatesFolder = "updates";
        public int LogLevel = 2;
        public string UploadedLogsFolder = "uploaded-logs";
        /// <summary>Days after which the frags of a file in a FileState are deleted (FileStateID to days).</summary>
        public Dictionary<int, int> FragCleaning = new Dictionary<int, int>();

        /// <summary>
        /// host:port of the Address, the name machines keep in their registration.
        /// </summary>
        public string ControlServerName
        {
            get { return new Uri(Address).Authority; }
        }

        public static Settings FromAppConfig(string[] args)
        {
            var app = ConfigurationManager.AppSettings;
            var settings = new Settings
                {
                    Address = args.Length > 0 ? args[0] : app["Address"] ?? "http://localhost:8731/",
                    MachineLimit = int.Parse(app["MachineLimit"] ?? "5"),
                    FreeSpaceGB = int.Parse(app["FreeSpaceGB"] ?? "5"),
                    FreeTimeDays = int.Parse(app["FreeTimeDays"] ?? "30"),
                    OnlineMinutes = int.Parse(app["OnlineMinutes"] ?? "30"),
                    StateFile = app["StateFile"] ?? "ControlServerState.xml",
                    UpdatesFolder = app["UpdatesFolder"] ?? "updates",
                    LogLevel = int.Parse(app["LogLevel"] ?? "2"),
                    UploadedLogsFolder = app["UploadedLogsFolder"] ?? "uploaded-logs",
                };
            foreach (string pair in (app["Accounts"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = pair.IndexOf(':');
                settings.Accounts[pair.Substring(0, colon)] = pair.Substring(colon + 1);
            }
            foreach (string pair in (app["FragCleaning"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(':');
                settings.FragCleaning[int.Parse(parts[0])] = int.Parse(parts[1]);
            }
            return settings;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Opens the services of the control server on settings.Address, one host each (Mono's
        /// host answers only the first of several endpoints); close them to stop.
        /// </summary>
        public static List<ServiceHost> Start(Settings settings)
        {
            var service = new ControlServerService(settings);
            var credentials = new ServiceCredentials();
            credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
            credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new CredentialValidator(service);
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly)
                {
                    MaxReceivedMessageSize = 20048576,
                };
            binding.ReaderQuotas.MaxArrayLength = 20048576;
            binding.ReaderQuotas.MaxStringContentLength = 10485760;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            var hosts = new List<ServiceHost>();
            foreach (var endpoint in new Dictionary<Type, string>
                {
                    { typeof(IProfile), "ProfileService/profile.svc" },
                    { typeof(IBackup), "BackupService/backup.svc" },
                    { typeof(IMaintenance), "MaintenanceService/maintenance.svc" },
                    { typeof(IRestore), "RestoreService/restore.svc" },
                    { typeof(IStats), "StatisticsService/Stats.svc" },
                    { typeof(ISpeedTest), "SpeedTestService/SpeedTest.svc" },
                    { typeof(IMessaging), "MessagingService/Messaging.svc" },
                    { typeof(SOLROTIA.ControlServer.AutoUpdateService.IAutoUpdate), "UpdateService/autoupdate.svc" },
                    { typeof(IClientLogs), "LogService/ClientLogs.svc" },
                })
            {
                var host = new ServiceHost(service, new Uri(new Uri(settings.Address), endpoint.Value));
                host.AddServiceEndpoint(endpoint.Key, binding, "");
                // Mono's host reads the credentials from a ServiceCredentials behavior of its own,
                // not from host.Credentials.
                host.Description.Behaviors.Remove<ServiceCredentials>();
                host.Description.Behaviors.Add(credentials);
                host.Open();
                hosts.Add(host);
                WarmUp(host.BaseAddresses[0]);
            }
            return hosts;
        }

        /// <summary>
        /// Mono's listener drops the connection of the first 401 it answers to an
        /// "Expect: 100-continue" request (as Mono's WCF client sends them) after the client has
        /// sent the body, so the first call of a machine would fail: one such request is sent
        /// here first.
        /// </summary>
        private static void WarmUp(Uri address)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            byte[] body = new byte[16];
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            try
            {
                request.GetResponse().Close();
            }
            catch (WebException)
            {
                // The expected 401.
            }
        }

        public static void Main(string[] args)
        {
            Settings settings = Settings.FromAppConfig(args);
            List<ServiceHost> hosts = Start(settings);
            Console.WriteLine("Control server listening on " + settings.Address + " (ControlServerName " + settings.ControlServerName + ")");
            using (var stop = new ManualResetEvent(false))
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            hosts.ForEach(h => h.Close());
        }
    }

    /// <summary>
    /// Lets through a registered machine with its password and an account with its password
    /// (registration is called with the account's credentials).
    /// </summary>
    class CredentialValidator : UserNamePasswordValidator
    {
        private readonly ControlServerService service;

        public CredentialValidator(ControlServerService service)
        {
            this.service = service;
        }

        public override void Validate(string userName, string password)
        {
            if (!service.IsKnown(userName, password))
            {
                throw new SecurityTokenException("Unknown user name or password");
            }
        }
    }
}
