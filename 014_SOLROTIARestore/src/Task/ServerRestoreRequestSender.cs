/*
 * Declares a public ServerRestoreRequestSender class with no members.
 */
using SOLROTIA.ControlServer.RestoreService;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SOLROTIA.P2P;

namespace SOLROTIA.Restore.Task
{
    public class ServerRestoreRequestSender
    {
    }
}
