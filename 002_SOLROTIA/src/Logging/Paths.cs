namespace SOLROTIA.Logging
{
    using System;

    /// <summary>
    /// The io path.
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// The log files directory.
        /// </summary>
        public static readonly string LogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TormeTec\\Logs\\";
    }
}
