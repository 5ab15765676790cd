/*
 * Measures bandwidth against the speed test service: it uploads a byte buffer, downloads a payload
 * of a requested size, and sends measured upload and download speeds back. Every call goes through
 * ExecuteServiceCall, so errors are reported there and appear to callers as Success being false.
 */
using System.ServiceModel;
using SOLROTIA.ControlServer.Bindings;
using SOLROTIA.ControlServer.SpeedTestService;
using SOLROTIA.Common;

namespace SOLROTIA.ControlServer.ProxyWrapper
{
    public class SpeedTestWrapper : ProxyWrapper<SpeedTestClient, ISpeedTest>
    {
        public SpeedTestWrapper(Credentials creds)
            : base(GetSpeedTestclient(),creds) { }

        private static SpeedTestClient GetSpeedTestclient()
        {
            return new SpeedTestClient(new SpeedTestBinding(), 
                                        new EndpointAddress(ProxyHelper.SpeedTestAddress));
        }

        public void UploadTest(byte[] bytes)
        {
            ExecuteServiceCall(delegate
            {
                MyProxy.UploadTest(bytes);
            });
        }

        public int DownloadTest(int requestSize)
        {
            // -1 marks a failed call; on success only the length of the returned array is kept, so
            // a 2048-byte reply yields 2048.
            var responseLength = -1;
            ExecuteServiceCall(delegate
            {
                responseLength = MyProxy.DownloadTest(requestSize).Length;
            });
            return responseLength;
        }

        public void UpdateBandwidthSpeeds(int uploadSpeed, int downloadSpeed)
        {
            ExecuteServiceCall(delegate
            {
                MyProxy.UpdateBandwidthSpeed(uploadSpeed, downloadSpeed);
            });
        }
    }
}
