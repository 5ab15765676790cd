namespace SOLROTIA.ControlServer.StatsService {

    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="StatsService.IStats")]
    public interface IStats {

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IStats/UploadStats", ReplyAction="http://tempuri.org/IStats/UploadStatsResponse")]
        void UploadStats(SOLROTIA.ControlServer.StatsService.StatTypes statType, byte[][] stats);
    }
}
