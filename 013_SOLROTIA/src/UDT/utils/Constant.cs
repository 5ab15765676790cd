using System.Net.Sockets;
namespace SOLROTIA.UDT.utils
{
    /// <summary>
    /// The UDT version is carried for compatibility between peers.
    /// </summary>
    internal class Constant
    {
        /// <summary>
        /// UDT version, for compatibility use.
        /// </summary>
        public const int UDTVersion = 1;
        /// <summary>
        /// Maximum Segment Size (MSS), in Bytes.
        /// </summary>
        public const int InitialMSS = 1500;
    }
}
