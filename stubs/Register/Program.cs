// Stand-in for the step of the setup program (not in the repository) that registers this machine
// with the control server: it calls IProfile.RegisterMachine3 with the account's credentials
// through 005's ProfileProxyWrapper and saves the reply with Registration.SaveRegistrationData,
// so that CurrentConfig has a registration to load.
// Start: mono Register.exe <control server host:port> <account user> <account password> [friendly name]
using System;
using System.IO;
using SOLROTIA.Common;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Logging;

namespace SOLROTIA.Stubs.Register
{
    public static class Program
    {
        /// <summary>
        /// Registers this machine with the account at the control server named; the registration
        /// is saved only when the server accepted it.
        /// </summary>
        public static RegisterMachineStatus2 RegisterMachine(string controlServerName, string userName, string password, string friendlyName)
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
            }
            return result.MachineStatus;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Register.exe <control server host:port> <user> <password> [friendly name]");
                return 2;
            }
            string logPath = Path.Combine(Path.GetTempPath(), "solrotia-register");
            Directory.CreateDirectory(logPath);
            LANVADEXLogger.Initialize("Register", logPath);
            RegisterMachineStatus2 status = RegisterMachine(args[0], args[1], args[2], args.Length > 3 ? args[3] : Environment.MachineName);
            Console.WriteLine(status);
            return status == RegisterMachineStatus2.MachineRegistered || status == RegisterMachineStatus2.LimitExtendedForRestoreMachineRegistered ? 0 : 1;
        }
    }
}
