namespace SOLROTIA.Common.Computer
{
    /// <summary>
    /// Work done on each of the machine's drives by LocalMachine.LifeboatDriveLoop; false stops
    /// the loop.
    /// </summary>
    public interface ILifeboatDriveWorker
    {
        bool DoDriveWork(LifeboatDrive ld);
    }

    public interface ILifeboatDrive
    {
        string Caption { get; }

        string VolumeSerialNumber { get; }
    }
}
