namespace SOLROTIA.LocalServer
{
    using System;

    /// <summary>
    /// TimeSpan(0, 0, 30) is hours, minutes, seconds, which gives thirty seconds.
    /// </summary>
    public sealed class UpdateServiceTimeouts
    {
        /// <summary>
        /// The interval at which the client app queries the update service.
        /// </summary>
        public static readonly TimeSpan ClientAppQueryInterval = new TimeSpan(0, 0, 30);
    }
}
