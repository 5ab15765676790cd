namespace SOLROTIA.Logging.RemoteConsoleService
{
    /// <summary>
    /// The contract of the console that RemoteTarget sends each log line to.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="RemoteConsoleService.nLogTargetService")]
    public interface nLogTargetService
    {
        [System.ServiceModel.OperationContractAttribute()]
        void WriteLine(string msg);
    }
}
