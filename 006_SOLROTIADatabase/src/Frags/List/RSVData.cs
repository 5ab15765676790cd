using System;
using System.Collections.Generic;

namespace SOLROTIA.Database.Frags.List
{
    /// <summary>
    /// Data used to update the RSV table indicating the RSV send times
    /// </summary>
    public class RSVData
    {
        /// <summary>
        /// Holds the last request and response times for one storage name.
        /// </summary>
        public Guid StorageName { get; set; }
        public DateTime LastRSVRequest { get; set; }
        public DateTime LastRSVResponse { get; set; }
    }
}
