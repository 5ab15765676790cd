using System;
using System.Collections.Generic;
using System.ServiceModel;
using SOLROTIA.Stubs.ControlServer;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// The stand-in control server in an AppDomain of its own: Mono's WCF dispatcher leaves a
    /// completed ambient TransactionScope on the threads it used, which would break the SQLite
    /// connections of later tests on those threads.
    /// </summary>
    public sealed class StandInControlServer : IDisposable
    {
        private Host _host;

        public sealed class Host : MarshalByRefObject
        {
            private List<ServiceHost> _hosts;

            public void Open(string address, string stateFile, string[] accounts, string updatesFolder)
            {
                var settings = new Settings { Address = address, StateFile = stateFile, UpdatesFolder = updatesFolder };
                foreach (string account in accounts)
                    settings.Accounts[account.Substring(0, account.IndexOf(':'))] = account.Substring(account.IndexOf(':') + 1);
                _hosts = Program.Start(settings);
            }

            public void Close()
            {
                _hosts.ForEach(h => h.Close());
            }
        }

        public static StandInControlServer Start(Settings settings)
        {
            var server = new StandInControlServer();
            AppDomain domain = AppDomain.CreateDomain("control server", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            server._host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
            var accounts = new List<string>();
            foreach (var account in settings.Accounts)
                accounts.Add(account.Key + ":" + account.Value);
            server._host.Open(settings.Address, settings.StateFile, accounts.ToArray(), settings.UpdatesFolder);
            return server;
        }

        /// <summary>
        /// Closes the hosts; the AppDomain is left loaded, as Mono's listener threads crash the
        /// process when their domain is unloaded.
        /// </summary>
        public void Dispose()
        {
            _host.Close();
        }
    }
}
