using System;
using System.ServiceModel;

namespace SOLROTIA.AutoUpdate
{
    class AutoUpdateBinding : WSHttpBinding
    {
        /// <summary>
        /// User name and password travel in the message over HTTPS, with no session or negotiation,
        /// so each call stands on its own.
        /// </summary>
        internal AutoUpdateBinding()
            : base(SecurityMode.TransportWithMessageCredential)
        {
            Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            ReliableSession.Enabled = false;
            Security.Message.EstablishSecurityContext = false;
            Security.Message.NegotiateServiceCredential = false;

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
