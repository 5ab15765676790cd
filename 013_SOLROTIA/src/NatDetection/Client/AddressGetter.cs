/*
 * Creates a new UDP socket, sends one no-change request to the server through NDTest.Test, and
 * returns the public endpoint the reply reports. The socket is handed back to the caller whether
 * or not a reply arrived.
 */
using System.Net;
using System.Net.Sockets;
using SOLROTIA.Shared.NatDetection;

namespace SOLROTIA.NatDetection.Client
{
    public static class AddressGetter
    {
        public static bool GetOutsideAddressAndSocket(IPEndPoint remoteEP, out IPEndPoint outsideAddress, out Socket socket)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            NDResponsePacket resPacket = NDTest.Test(socket, remoteEP, PacketTypes.ReqNoChange);
            if (resPacket == null)
            {
                outsideAddress = null;
                return false;
            }

            outsideAddress= resPacket.MappedAddress;
            return true;
        }
    }

}
