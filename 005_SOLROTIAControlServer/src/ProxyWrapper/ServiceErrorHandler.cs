/*
 * Decides whether a service exception is logged and writes it to the log. Thread abort, thread
 * interrupt and endpoint-not-found exceptions are not logged. Every other exception, and a null
 * one, is logged as an unknown error that names the failing method.
 */
using System;
namespace SOLROTIA.ControlServer.ProxyWrapper
{
    internal static class ServiceErrorHandler
    {
        public static bool IsDoNotLogError(Exception ex)
        {
            //This is a special case, don't log errors in the log file
            if (ex != null)
            {
                // The exact runtime type is compared, so subclasses of the listed exceptions are
                // still logged.
                Type t = ex.GetType();

                if (t == typeof(System.Threading.ThreadAbortException)
                    || t == typeof(System.Threading.ThreadInterruptedException) 
                    || t == typeof(System.ServiceModel.EndpointNotFoundException))
                        return true;
            }
            return false;
        }

        public static void HandleError(Exception error, string method)
        {
            if (error != null)
            {
                if (!ServiceErrorHandler.IsDoNotLogError(error))
                    SOLROTIA.Logging.LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.UnknownError, string.Format("Unknown {0} error", method), error, true);
            }
            else
            {
                // A null error is still logged, so a missing exception does not pass silently.
                SOLROTIA.Logging.LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.UnknownError, string.Format("Unknown {0} error ", method), error, true);
            }
        }
    }
}
