using SOLROTIA.Logging;

namespace SOLROTIA.Common
{
    /// <summary>
    /// A stand-in: the engine registers a driver as it starts, but this repository holds no driver
    /// and no trace of what it was, so there is nothing to register. See the README.
    /// </summary>
    public static class DriverHelper
    {
        public static void Register()
        {
            LANVADEXLogger.Debug(LogKey.MasterEngine, "No driver to register.");
        }
    }
}
