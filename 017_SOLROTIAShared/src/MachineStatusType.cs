namespace SOLROTIA.Shared
{
    /// <summary>
    /// Values count up from zero in declaration order, so inserting a member shifts every later
    /// value.
    /// </summary>
    public enum MachineStatusType
    {
        InActive = 0,
        Active, 
        Decommissioned,
        Uninstalled,
        NotLicensed,
        Expired,
        Revoked,
        Dead, //hasn't been heard from in a while
        Canceled,
        EmailVerificationOpen,
        EmailVerificationExpired,
        BackupSuspended
    }
}
