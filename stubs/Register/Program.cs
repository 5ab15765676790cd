// Stand-in for the step of the setup program (not in the repository) that registers this machine
// with the control server: it calls IProfile.RegisterMachine3 with the account's credentials
// through 005's ProfileProxyWrapper and saves the reply with Registration.SaveRegistrationData,
// so that CurrentConfig has a registration to load. Given a passwords file, it adds the machine's
// line "<machine guid>=<SRS password>" to it, for the rendezvous and relay stand-ins (stubs/P2PServers).
// Start: mono Register.exe <control server host:port> <account user> <account password> [friendly name [passwords file]]
using System;
using System.IO;
using SOLROTIA.Common;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Logging;
using SOLROTIA.Shared;

namespace SOLROTIA.Stubs.Register
{
    public static class Program
    {
        /// <summary>
        /// Registers this machine with the account at the control server named; the registration
        /// is saved (and added to the passwords file, when one is named) only when the server accepted it.
        /// </summary>
        public static RegisterMachineStatus2 RegisterMachine(string controlServerName, string userName, string password, string friendlyName, string passwordsFile = null)
        {
            ProxyHelper.ControlServerName = controlServerName;
            RegisterMachineResult2 result;
            using (var proxy = new ProfileProxyWrapper(new Credentials(userName, password)))
            {
                result = proxy.RegisterMachine(userName, password, friendlyName, false);
            }
            if (result.MachineStatus == RegisterMachineStatus2.MachineRegistered
                || result.MachineStatus == RegisterMachineStatus2.LimitExtendedForRestoreMachineRegistered)
            {
                Registration.SaveRegistrationData(result.ControlServerName, result.MachineStorageName, result.MachinePassword, result.CryptoData);
                if (passwordsFile != null)
                {
                    string storageName = result.MachineStorageName.ToString();
                    File.AppendAllText(passwordsFile, storageName + "=" + SRSConverter.GetSRSPassword(result.MachinePassword, storageName) + Environment.NewLine);
                }
            }
            return result.MachineStatus;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Register.exe <control server host:port> <user> <password> [friendly name [passwords file]]");
                return 2;
            }
            string logPath = Path.Combine(Path.GetTempPath(), "solrotia-register");
            Directory.CreateDirectory(logPath);
            LANVADEXLogger.Initialize("Register", logPath);
            RegisterMachineStatus2 status = RegisterMachine(args[0], args[1], args[2], args.Length > 3 ? args[3] : Environment.MachineName, args.Length > 4 ? args[4] : null);
            Console.WriteLine(status);
            return status == RegisterMachineStatus2.MachineRegistered || status == RegisterMachineStatus2.LimitExtendedForRestoreMachineRegistered ? 0 : 1;
        }
    }
}
