namespace SOLROTIA.Logging.ClientLogsService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ClientLogsClient : System.ServiceModel.ClientBase<IClientLogs>, IClientLogs {
        public ClientLogsClient() {
        }
        
        public ClientLogsClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }

        public ClientLogsClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }

        public ClientLogsClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }

        public ClientLogsClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        public void LogInfo(LogInfo[] infoEntries) {
            base.Channel.LogInfo(infoEntries);
        }

        public void LogWarn(LogWarn[] warnEntries) {
            base.Channel.LogWarn(warnEntries);
        }

        public void LogError(LogError[] errorEntries) {
            base.Channel.LogError(errorEntries);
        }

        public void LogFatal(LogFatal[] fatalEntries) {
            base.Channel.LogFatal(fatalEntries);
        }

        public bool LogAll() {
            return base.Channel.LogAll();
        }

        /// <summary>
        /// Get the log level of the LogService
        /// </summary>
        public int GetLogLevel()
        {
            return base.Channel.GetLogLevel();
        }
    }
}
