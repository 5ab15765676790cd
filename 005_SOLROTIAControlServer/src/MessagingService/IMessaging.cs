namespace SOLROTIA.ControlServer.MessagingService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="MessagingService.IMessaging")]
    public interface IMessaging {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMessaging/GetUserMessages", ReplyAction="http://tempuri.org/IMessaging/GetUserMessagesResponse")]
        SOLROTIA.ControlServer.MessagingService.UserMessage[] GetUserMessages();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMessaging/GetPromotion", ReplyAction="http://tempuri.org/IMessaging/GetPromotionResponse")]
        SOLROTIA.ControlServer.MessagingService.Promotion GetPromotion();
    }
}
