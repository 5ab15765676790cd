namespace SOLROTIA.ControlServer.MessagingService {
    using System;
    using System.Runtime.Serialization;

    public class MessagingClient : System.ServiceModel.ClientBase<SOLROTIA.ControlServer.MessagingService.IMessaging>, SOLROTIA.ControlServer.MessagingService.IMessaging {

        public MessagingClient() {
        }

        public MessagingClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        public SOLROTIA.ControlServer.MessagingService.UserMessage[] GetUserMessages() {
            return base.Channel.GetUserMessages();
        }

        public SOLROTIA.ControlServer.MessagingService.Promotion GetPromotion() {
            return base.Channel.GetPromotion();
        }
    }

    /// <summary>
    /// A message for the user of this machine; Type and Priority carry the client's MessageType
    /// and MessagePriority values.
    /// </summary>
    [DataContract(Name="UserMessage", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public class UserMessage {
        [DataMember] public Guid Key { get; set; }
        [DataMember] public int Type { get; set; }
        [DataMember] public int Priority { get; set; }
        [DataMember] public string MessageText { get; set; }
        [DataMember] public DateTime? Expires { get; set; }
    }

    [DataContract(Name="Promotion", Namespace="http://schemas.datacontract.org/2004/07/DrareRen.Server.Data")]
    public class Promotion {
        [DataMember] public int PromotionID { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public string URL { get; set; }
        [DataMember] public int IntervalMinutes { get; set; }
        [DataMember] public int LifetimeHours { get; set; }
    }
}
