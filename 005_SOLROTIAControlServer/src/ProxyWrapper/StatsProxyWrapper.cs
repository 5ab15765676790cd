/*
 * Sends stats DTOs to the stats service, each serialized with GetObjectBytes and tagged with a
 * StatTypes value naming its kind. UploadStats takes an array of byte arrays, so the single-stat
 * methods wrap their bytes in a one-element array, while the erase-ahead method sends one element
 * per DTO. Each upload runs through ExecuteServiceCall and sets Success.
 */
using System.ServiceModel;
using SOLROTIA.ControlServer.Bindings;
using SOLROTIA.ControlServer.StatsService;
using SOLROTIA.Shared.Stats;
using SOLROTIA.Common;

namespace SOLROTIA.ControlServer.ProxyWrapper
{
    public class StatsProxyWrapper : ProxyWrapper<StatsClient, IStats>
    {
        public StatsProxyWrapper(Credentials creds)
            : base(GetStatsClient(), creds) { }

        public void UploadSendPackageStats(SendPackageStatsDTO stats)
        {
            ExecuteServiceCall(delegate
            {
                MyProxy.UploadStats(StatTypes.SendPackage, new[] { stats.GetObjectBytes() });
            });
        }

        public void UploadReceivePackageStats(ReceivePackageStatsDTO stats)
        {
            ExecuteServiceCall(delegate
            {
                MyProxy.UploadStats(StatTypes.ReceivePackage, new[] { stats.GetObjectBytes() });
            });
        }

        public void UploadRSVStats(RSVStatsDTO stats)
        {
            ExecuteServiceCall(delegate
            {
                MyProxy.UploadStats(StatTypes.RSV, new[] { stats.GetObjectBytes() });
            });
        }

        public void UploadP2PStats(P2PStatsDTO stats)
        {
            ExecuteServiceCall(delegate
            {
                MyProxy.UploadStats(StatTypes.P2P, new[] { stats.GetObjectBytes() });
            });
        }

        /// <summary>
        /// Serialization happens before the wrapped call, so a null array or a failing
        /// GetObjectBytes throws to the caller instead of being handled by ExecuteServiceCall.
        /// Three DTOs give a three-element batch; an empty array sends an empty batch.
        /// </summary>
        public void UploadEraseAheadStats(EraseAheadStatsDTO[] stats)
        {
            var statBytes = new byte[stats.Length][];
            for (var i = 0; i < stats.Length; i++)
            {
                statBytes[i] = stats[i].GetObjectBytes();
            }

            ExecuteServiceCall(delegate
            {
                MyProxy.UploadStats(StatTypes.EraseAhead, statBytes);
            });
        }

        private static StatsClient GetStatsClient()
        {
            return new StatsClient(new StatsBinding(), new EndpointAddress(ProxyHelper.StatsAddress));
        }
    }
}
