/*
 * Writes registration results. Saving builds a fresh settings record and writes it to the shared
 * data folder, and key deletion is passed on to SecureDESKey2.
 */
using System;
using SOLROTIA.IO.Crypto;

namespace SOLROTIA.Config
{
    public static class Registration
    {
        public static void SaveRegistrationData(string controlServerName, Guid machineStorageName,
                                                string machinePassword, byte[][] cryptoData)
        {
            // cryptoData needs at least two arrays, because the write step reads elements 0 and 1.
            ConfigurationVPO vpo = new ConfigurationVPO
                                       {
                                           ControlServerName = controlServerName,
                                           MachineStorageName = machineStorageName,
                                           MachinePassword = machinePassword,
                                           CryptoData = cryptoData
                                       };
            vpo.SaveToDisk();
        }

        public static void DeleteExistingKeys()
        {
            SecureDESKey2.DeleteDESKey();
        }
    }
}
