/*
 * WCF HTTP bindings that differ only in size limits and timeouts. BaseBinding sets HTTP Basic
 * credential security and the shared timeouts. Each subclass constructor runs after BaseBinding's,
 * then raises its message and reader quota limits, and some also change timeouts.
 */
using System;
using System.ServiceModel;

namespace SOLROTIA.ControlServer.Bindings
{
    class BaseBinding : BasicHttpBinding
    {
        public BaseBinding()
            : base()
        {
            // Plain HTTP carrying the machine's user name and password (HTTP Basic) on every call,
            // which Mono's WCF can send; it has no TransportWithMessageCredential.
            Security.Mode = BasicHttpSecurityMode.TransportCredentialOnly;
            Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            // These timeouts apply to every subclass that does not set its own value; a subclass
            // value wins because its constructor body runs after this one.
            OpenTimeout = new TimeSpan(0, 1, 10); //Default is 0, 1, 0
            CloseTimeout = new TimeSpan(0, 1, 20); //Default is 0, 1, 0
            SendTimeout = new TimeSpan(0, 1, 30);  //Default is 0, 1, 0
            ReceiveTimeout = new TimeSpan(0, 3, 0); //Default is 0, 10, 0
        }
    }

    class AutoUpdateBinding : BaseBinding
    {
        internal AutoUpdateBinding()
        {
            // The message size and the array quota are kept equal, because a large byte array can
            // be rejected by either limit.
            MaxReceivedMessageSize = 20048576;
            ReaderQuotas.MaxArrayLength = 20048576;
            // All four timeouts are replaced, so none of BaseBinding's timeouts apply here.
            SendTimeout = new TimeSpan(0, 3, 30);
            ReceiveTimeout = new TimeSpan(0, 3, 0);
            CloseTimeout = new TimeSpan(0, 3, 20);
            OpenTimeout = new TimeSpan(0, 3, 10);
        }
    }

    class MaintenanceBinding : BaseBinding
    {
        public MaintenanceBinding() : base()
        {
            MaxReceivedMessageSize = 10048576;
            ReaderQuotas.MaxArrayLength = 10048576;
            SendTimeout = new TimeSpan(0, 2, 0);  //Default is 0, 1, 0
        }
    }

    class MessagingBinding : BaseBinding
    {
        public MessagingBinding() : base()
        {
            MaxReceivedMessageSize = 10485760;
            ReaderQuotas.MaxArrayLength = 10485760;
            // A single string over 16384 characters is rejected even when the whole message is
            // under the size limit.
            ReaderQuotas.MaxStringContentLength = 16384;  //Default is 8192
        }
    }

    class ProfileBinding : BaseBinding
    {
        public ProfileBinding()
            : base()
        {
            // At 250000 bytes this limit is far below the messaging and restore bindings, so
            // larger responses fail here.
            MaxReceivedMessageSize = 250000;
            ReaderQuotas.MaxArrayLength = 250000;
            SendTimeout = new TimeSpan(0, 2, 0);  //Default is 0, 1, 0  
        }
    }

    class RestoreBinding : BaseBinding
    {
        public RestoreBinding()
            : base()
        {
            MaxReceivedMessageSize = 10485760;
            ReaderQuotas.MaxArrayLength = 10485760;
            ReaderQuotas.MaxStringContentLength = 16384;  //Default is 8192
        }
    }

    class SpeedTestBinding : BaseBinding
    {
        public SpeedTestBinding()
            : base()
        {
            MaxReceivedMessageSize = 10485760;
            ReaderQuotas.MaxArrayLength = 10485760;
            // Only here does the string quota match the message size, so one string can fill the
            // whole message.
            ReaderQuotas.MaxStringContentLength = 10485760;  //Default is 8192
        }
    }

    class StatsBinding : BaseBinding
    {
        public StatsBinding()
            : base()
        {
            MaxReceivedMessageSize = 250000;
            ReaderQuotas.MaxArrayLength = 250000;
            SendTimeout = new TimeSpan(0, 2, 0);  //Default is 0, 1, 0
        }
    }
}
