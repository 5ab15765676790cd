/*
 * Reads user messages and the current promotion from the messaging service. Each call runs through
 * ExecuteServiceCall, so a failure is reported by the error handler and shows up as Success being
 * false rather than as an exception reaching the caller.
 */
using System.Collections.Generic;
using System.ServiceModel;

using SOLROTIA.ControlServer.Bindings;
using SOLROTIA.Database;
using System.Data.SqlClient;

using SOLROTIA.ControlServer.StatsService;
using SOLROTIA.Shared.Stats;
using SOLROTIA.Common;


namespace SOLROTIA.ControlServer.ProxyWrapper
{
    public class MessagingProxyWrapper : ProxyWrapper<MessagingService.MessagingClient, MessagingService.IMessaging>
    {
        public MessagingProxyWrapper(Credentials creds)
            : base(GetMessagingClient(), creds) { }

        private static MessagingService.MessagingClient GetMessagingClient()
        {
            return new MessagingService.MessagingClient(new MessagingBinding(), 
                                    new EndpointAddress(ProxyHelper.MessagingAddress));
        }

        public IEnumerable<MessagingService.UserMessage> GetUserMessages()
        {
            var messages = new List<MessagingService.UserMessage>();

            ExecuteServiceCall(delegate
            {
                // If the call throws, or the service returns null and AddRange throws, the list
                // stays empty, so callers get an empty sequence on failure, never null.
                messages.AddRange(MyProxy.GetUserMessages());
            });

            return messages;
        }

        public MessagingService.Promotion GetPromotions()
        {
            MessagingService.Promotion promo = null;

            ExecuteServiceCall(delegate
            {
                promo = MyProxy.GetPromotion();
            });

            // Null either when the call failed or when the service sent no promotion; Success
            // distinguishes the two.
            return promo;
        }
    }
}
