namespace SOLROTIA.Logging
{
    using System;
    using System.ServiceModel;

    class ClientLogsBinding : WSHttpBinding
    {
        public ClientLogsBinding()
            : base(SecurityMode.TransportWithMessageCredential)
        {
            // Credentials travel as a user name and password inside each message over HTTPS. With
            // no security context, every call carries them.
            Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            ReliableSession.Enabled = false;
            Security.Message.EstablishSecurityContext = false;
            Security.Message.NegotiateServiceCredential = false;
            OpenTimeout = new TimeSpan(0, 1, 0);
            CloseTimeout = new TimeSpan(0, 1, 0);
            SendTimeout = new TimeSpan(0, 5, 0);
            ReceiveTimeout = new TimeSpan(0, 5, 0);
            // 1048576 bytes is 1 MiB. String content is capped at 16384 characters.
            MaxReceivedMessageSize = 1048576;
            ReaderQuotas.MaxArrayLength = 1048576;
            ReaderQuotas.MaxStringContentLength = 16384;
        }
    }
}
