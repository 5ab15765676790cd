/*
 * Holds the fields shared by offer and answer packets, which SRConnection fills in; this class
 * adds only a ToString for logging and writes no body of its own.
 */
using System;
using System.Net;
using System.Net.Sockets;
using SOLROTIA.NatDetection.Client;

namespace SOLROTIA.P2P.SRProtocol
{
    public class ExchangePacket : BasePacket
    {
        public Guid FromUserId { get; set; }
        public Guid ToUserId { get; set; }
        public IPEndPoint MyAddress { get; set; }
        public NatType MyNatType { get; set; }
        public bool NeedToSendFirst { get; set; }
        public int ConnectionID { get; set; }

        public override string ToString()
        {
            return base.ToString() + " from " + FromUserId + " to " + ToUserId +
                " address " + MyAddress + " nattype " + MyNatType + " (" + ConnectionID + ")";
        }
    }
}
