namespace SOLROTIA.Logging.RemoteConsoleService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class nLogTargetServiceClient : System.ServiceModel.ClientBase<nLogTargetService>, nLogTargetService {
        
        public nLogTargetServiceClient() {
        }
        
        public nLogTargetServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public nLogTargetServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public nLogTargetServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public nLogTargetServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void WriteLine(string msg) {
            base.Channel.WriteLine(msg);
        }
    }
}
