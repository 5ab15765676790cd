/*
 * Base for the service proxies: it puts the caller's user name and password on a ClientBase proxy,
 * runs service calls through wrappers that report errors and set Success, and shuts the channel
 * down on Dispose. Subclasses build their proxy with a binding and address, pass it to the
 * constructor, and then invoke it inside delegates given to ExecuteServiceCall. Success describes
 * only the most recent wrapped call. After CloseProxy the proxy reference is null.
 */
using System;
using System.ServiceModel;
using System.Threading;
using SOLROTIA.Common;

namespace SOLROTIA.ControlServer.ProxyWrapper
{
    public abstract class ProxyWrapper<TProxy, TChannel> : IDisposable where TProxy : ClientBase<TChannel>, new() where TChannel : class 
    {
        protected TProxy MyProxy;

        public bool Success { get; private set; }

        /// <summary>
        /// Throws ObjectDisposedException once CloseProxy has cleared the proxy.
        /// </summary>
        protected TProxy Proxy
        {
            get
            {
                if(MyProxy != null)
                {
                    return MyProxy;
                }
                throw new ObjectDisposedException("ServiceProxyAgent");
            }
        }

        private static readonly int _maxRetries = 5;

        protected ProxyWrapper(TProxy proxy, Credentials creds)
        {
            // Credentials are set before any call opens the channel, since WCF freezes client
            // credentials once the channel is open.
            proxy.ClientCredentials.UserName.UserName = creds.UserName;
            proxy.ClientCredentials.UserName.Password = creds.Password;

            MyProxy = proxy;
        }

        protected void ExecuteServiceCall(Action serviceCall)
        {
            try
            {
                serviceCall.Invoke();
                Success = true;
            }
            catch(Exception ex)
            {
                // Failures are swallowed here after reporting, with the delegate's Target text as
                // context.
                ServiceErrorHandler.HandleError(ex, serviceCall.Target.ToString());
                Success = false;
            }
        }

        /// <summary>
        /// Makes at most 5 attempts, sleeping 3871 ms before each one after the first, so up to
        /// four waits. SqlException and TimeoutException are reported only when the fifth attempt
        /// fails. Other exceptions are reported on every attempt and also retried. The break after
        /// a successful invoke ends the loop.
        /// </summary>
        protected void ExecuteServiceCallWithRetry(Action serviceCall)
        {
            var count = 0;
            while (count++ < _maxRetries)
            {
                if (count > 1)
                    Thread.Sleep(3871); // Wait before retrying the request

                try
                {
                    serviceCall.Invoke();
                    Success = true;
                }
                catch (System.Data.SqlClient.SqlException sqlEx)
                {
                    if(count >= _maxRetries)
                    {
                        ServiceErrorHandler.HandleError(sqlEx, serviceCall.Target.ToString());
                        Success = false;
                    }
                    continue;
                }
                catch (TimeoutException timeoutEx)
                {
                    if(count >= _maxRetries)
                    {
                        ServiceErrorHandler.HandleError(timeoutEx, serviceCall.Target.ToString());
                        Success = false;
                    }
                    continue;
                }
                catch(Exception ex)
                {
                    ServiceErrorHandler.HandleError(ex, serviceCall.Target.ToString());
                    Success = false;
                    continue;
                }
                break;
            }
        }

        public void Dispose()
        {
            CloseProxy();
        }

        public void CloseProxy()
        {
            // Closing is skipped when the proxy is already null, so repeated Dispose calls do
            // nothing.
            if (MyProxy != null)
            {
                try
                {
                    switch (MyProxy.State)
                    {
                        // A faulted channel is aborted because Close on it throws; any failure in
                        // Close also falls back to Abort.
                        case CommunicationState.Faulted:
                            MyProxy.Abort();
                            break;
                        default:
                            MyProxy.Close();
                            break;
                    }
                }
                catch
                {
                    MyProxy.Abort();
                }
                MyProxy = null;
            }
        }
    }
}
