using System;
using System.Data.SqlTypes;

namespace SOLROTIA.Common
{
    public static class Globals
    {
        /// <summary>
        /// The backup service's name with the service control manager.
        /// </summary>
        public const string BackupServiceName = "TormeTec Backup Service";

        /// <summary>
        /// The name the backup service's process runs under.
        /// </summary>
        public const string BackupProcessName = "DataProtectionService";

        /// <summary>
        /// The date the Backup database holds for a step that has not happened.
        /// </summary>
        public static readonly DateTime DEFAULT_DATE = SqlDateTime.MinValue.Value;
    }

    /// <summary>
    /// The commands the client sends the backup service through the service control manager.
    /// </summary>
    public static class CustomCommands
    {
        /// <summary>
        /// The service control manager forwards only commands 128 to 255.
        /// </summary>
        public enum CustomCommandTypes
        {
            Pause = 128,
            Resume = 129
        }
    }

    /// <summary>
    /// A machine's name and password with the control server.
    /// </summary>
    public class Credentials
    {
        public Credentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }

        public string Password { get; private set; }
    }
}
