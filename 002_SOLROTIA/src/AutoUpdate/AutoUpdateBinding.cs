using System;
using System.ServiceModel;

namespace SOLROTIA.AutoUpdate
{
    class AutoUpdateBinding : BasicHttpBinding
    {
        /// <summary>
        /// User name and password travel with the request, with no session or negotiation,
        /// so each call stands on its own.
        /// </summary>
        internal AutoUpdateBinding()
            : base(BasicHttpSecurityMode.TransportCredentialOnly)
        {
            // The machine's user name and password go as HTTP Basic on each call, as with the
            // control server's own bindings (005 BaseBinding).
            Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

            OpenTimeout = new TimeSpan(0, 1, 0);
            CloseTimeout = new TimeSpan(0, 1, 0);
            SendTimeout = new TimeSpan(0, 10, 0);
            ReceiveTimeout = new TimeSpan(0, 10, 0);
            // Both limits are 20,048,576 bytes; a larger updater reply fails to deserialize.
            MaxReceivedMessageSize = 20048576;
            ReaderQuotas.MaxArrayLength = 20048576;
        }
    }
}
