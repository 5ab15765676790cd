/*
 * Writes a machine's registration values to disk as one new configuration record, in the
 * application data directory that ConfigurationVPO.SaveToDisk targets, and removes stored keys by
 * delegating to SecureDESKey2.
 */
using System;

namespace SOLROTIA.Config
{
    public static class Registration
    {
        public static void SaveRegistrationData(string controlServerName, Guid machineStorageName, string machinePassword, byte[][] cryptoData)
        {
            ConfigurationVPO registrationData = new ConfigurationVPO();
            registrationData.ControlServerName = controlServerName;
            registrationData.MachineStorageName = machineStorageName;
            registrationData.MachinePassword = machinePassword;
            registrationData.CryptoData = cryptoData;
            registrationData.SaveToDisk();
        }

        public static void DeleteExistingKeys()
        {
            SOLROTIA.IO.Crypto.SecureDESKey2.DeleteDESKey();
        }
    }
}
