namespace SOLROTIA.Logging
{
    using System;
    using System.ServiceModel;

    class ClientLogsBinding : BasicHttpBinding
    {
        public ClientLogsBinding()
            : base(BasicHttpSecurityMode.TransportCredentialOnly)
        {
            // The machine's user name and password go as HTTP Basic on each call, as with the
            // control server's own bindings (005 BaseBinding).
            Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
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
