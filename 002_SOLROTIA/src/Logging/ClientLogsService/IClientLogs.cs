namespace SOLROTIA.Logging.ClientLogsService
{
    /// <summary>
    /// The log server's contract, as ClientLogsClient calls it.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ClientLogsService.IClientLogs")]
    public interface IClientLogs
    {
        [System.ServiceModel.OperationContractAttribute()]
        void LogInfo(LogInfo[] infoEntries);

        [System.ServiceModel.OperationContractAttribute()]
        void LogWarn(LogWarn[] warnEntries);

        [System.ServiceModel.OperationContractAttribute()]
        void LogError(LogError[] errorEntries);

        [System.ServiceModel.OperationContractAttribute()]
        void LogFatal(LogFatal[] fatalEntries);

        [System.ServiceModel.OperationContractAttribute()]
        bool LogAll();

        [System.ServiceModel.OperationContractAttribute()]
        int GetLogLevel();
    }
}
