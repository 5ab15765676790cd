namespace SOLROTIA.LocalServer.SOLROTIA
{
    using System.Collections.Generic;

    using global::SOLROTIA.Common.DataTypes;
    using global::SOLROTIA.Common.DataTypes.FileExplorerDataModel;

    /// <summary>
    /// The client.
    /// </summary>
    public class SOLROTIALocalServiceClient : NamedPipeClient<IDPSLocalService>
    {
        #region Constructors and Destructors

        /// <summary>
        /// Prevents a default instance of the <see cref="SOLROTIALocalServiceClient"/> class from being created.
        /// </summary>
        private SOLROTIALocalServiceClient()
            : base(@"net.pipe://localhost/SOLROTIALocalService")
        {
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Gets the status of the current backup.
        /// </summary>
        /// <returns>The backup status.</returns>
        public static SimpleBackupStats GetBackupStatus()
        {
            // The constructor is private, so each static method builds its own client, uses one
            // pipe connection for a single call and disposes it when the using block ends.
            using (var client = new SOLROTIALocalServiceClient())
            {
                // OpenChannel sits outside the try, so anything it throws goes to the caller. Only
                // failures of the call itself become the fallback value.
                client.OpenChannel();
                try
                {
                    // Callers get null when the call fails, so the result must be checked before
                    // use.
                    var uploadStatus = client.Channel.GetBackupStatus();

                    return uploadStatus;
                }
                catch
                {
                    // happens if the service dies.
                    return null;
                }
            }
        }

        /// <summary>
        /// The signal scanner.
        /// </summary>
        /// <param name="pause">
        /// The pause.
        /// </param>
        public static void SignalScanner(bool pause)
        {
            using (var client = new SOLROTIALocalServiceClient())
            {
                client.OpenChannel();
                try
                {
                    // A failed signal is dropped silently, and the caller gets no sign that the
                    // scanner did not receive the value.
                    client.Channel.SignalScanner(pause);
                }
                catch
                {
                    // happens if the service dies.
                }
            }
        }

        /// <summary>
        /// Gets the number of unprotected files of the folder path requested
        /// </summary>
        /// <param name="folderPath">
        /// </param>
        /// <returns>
        /// The unprotected file count.
        /// </returns>
        public static int GetUnprotectedFileCount(string vsn, string folderPath)
        {
            using (var client = new SOLROTIALocalServiceClient())
            {
                client.OpenChannel();
                try
                {
                    // -1 marks a failed call and stays distinct from a real count of 0. The
                    // protected, unprotectable and total counts below use the same convention.
                    var count = client.Channel.GetUnprotectedFileCount(vsn, folderPath);
                    return count;
                }
                catch
                {
                    // happens if the service dies.
                    return -1;
                }
            }
        }

        /// <summary>
        /// Gets the number of protected files of the directory passed in.
        /// </summary>
        /// <param name="folderPath">
        /// The folder path.
        /// </param>
        /// <returns>
        /// The number of files protected.
        /// </returns>
        public static int GetProtectedFileCount(string vsn, string folderPath)
        {
            using (var client = new SOLROTIALocalServiceClient())
            {
                client.OpenChannel();
                try
                {
                    var count = client.Channel.GetProtectedFileCount(vsn, folderPath);
                    return count;
                }
                catch
                {
                    // happens if the service dies.
                    return -1;
                }
            }
        }

        /// <summary>
        /// Gets the number of unprotectable files of the folder path requested
        /// </summary>
        /// <param name="folderPath">
        /// </param>
        /// <returns>
        /// The unprotectable file count.
        /// </returns>
        public static int GetUnprotectableFileCount(string vsn, string folderPath)
        {
            using (var client = new SOLROTIALocalServiceClient())
            {
                client.OpenChannel();
                try
                {
                    var count = client.Channel.GetUnprotectableFileCount(vsn, folderPath);
                    return count;
                }
                catch
                {
                    // happens if the service dies.
                    return -1;
                }
            }
        }

        /// <summary>
        /// The get total file count.
        /// </summary>
        /// <param name="folderPath">
        /// The folder path.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public static int GetTotalFileCount(string vsn, string folderPath)
        {
            using (var client = new SOLROTIALocalServiceClient())
            {
                client.OpenChannel();
                try
                {
                    // Each count is fetched over its own connection at its own moment, so several
                    // counts for one folder are not one consistent snapshot.
                    var count = client.Channel.GetTotalFileCount(vsn, folderPath);
                    return count;
                }
                catch
                {
                    // happens if the service dies.
                    return -1;
                }
            }
        }

        /// <summary>
        /// Gets the protected states of the files requested.
        /// </summary>
        /// <param name="fullPaths">
        /// </param>
        /// <returns>
        /// The file data list.
        /// </returns>
        public static List<FileData> GetProtectedState(IEnumerable<string> fullPaths)
        {
            using (var client = new SOLROTIALocalServiceClient())
            {
                client.OpenChannel();
                try
                {
                    // On failure an empty list comes back, so a failed call looks the same as a
                    // request for which the service returned no entries.
                    var dictionary = client.Channel.GetProtectedStates(fullPaths);
                    return dictionary;
                }
                catch
                {
                    // happens if the service dies.
                    return new List<FileData>();
                }
            }
        }

        #endregion
    }
}
