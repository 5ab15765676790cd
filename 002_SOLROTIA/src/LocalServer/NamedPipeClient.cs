/*
 * Holds a WCF channel factory and channel for one named-pipe address. OpenChannel builds them,
 * callers then use Channel, and Dispose closes both, channel first.
 */
namespace SOLROTIA.LocalServer
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    public class NamedPipeClient<TChannel> : IDisposable
    {
        private readonly string BaseAddress;

        public bool Success { get; private set; }
        protected ChannelFactory<TChannel> MyFactory { get; set; }
        public TChannel Channel { get; private set; }

        public NamedPipeClient(string baseAddress)
        {
            this.BaseAddress = baseAddress;                        
        }

        /// <summary>
        /// Must run before Channel is used; calling it again replaces the factory and channel
        /// without closing the earlier ones.
        /// </summary>
        public void OpenChannel()
        {
            this.MyFactory = new ChannelFactory<TChannel>(new NetNamedPipeBinding(), new EndpointAddress(this.BaseAddress));
            this.Channel = this.MyFactory.CreateChannel();
        }

        public void Dispose()
        {
            this.CloseProxy();
        }

        private void CloseProxy()
        {
            //the service proxy is no longer used, and can be disposed.
            if (this.Channel != null)
            {
                try
                {
                    // A faulted channel can only be aborted, since Close on it throws; any failure
                    // while closing also falls back to Abort.
                    if(((IClientChannel)this.Channel).State != CommunicationState.Faulted)
                        ((IClientChannel)this.Channel).Close();
                    else
                        ((IClientChannel)this.Channel).Abort();
                }
                catch
                {
                    ((IClientChannel)this.Channel).Abort();
                }
                // Cleared so that a second Dispose skips the channel.
                this.Channel = default(TChannel);
            }

            //the factory is no longer used, and can be disposed.            
            if (this.MyFactory != null)
            {
                try
                {
                    if(this.MyFactory.State != CommunicationState.Faulted)
                        this.MyFactory.Close();
                    else
                        this.MyFactory.Abort();
                }
                catch
                {
                    this.MyFactory.Abort();
                }
                this.MyFactory = null;
            }
        }
    }
}
