/*
 * Puts one UDT session's incoming data packets back into order and acknowledges each of them.
 * HighestConsectiveSeqNoRecved marks the end of the unbroken run delivered so far. The handshake
 * seeds it to one below the peer's first sequence number, so the first data packet counts as the
 * next one expected. The next expected packet goes into the receive buffer, and any parked packets
 * that now follow it are drained in order. Packets beyond a gap wait in the out-of-order list, and
 * older ones are dropped as duplicates. Every packet, duplicates included, gets an ACK.
 */
using System;
using SOLROTIA.P2P;
using SOLROTIA.UDT.buffer;
using SOLROTIA.UDT.congestionControl;
using SOLROTIA.UDT.packets;
using SOLROTIA.UDT.utils;

namespace SOLROTIA.UDT
{
    class Receiver
    {
        ReceiveBuffer recvBuffer;
        UDTSession session;
        OrderlyBufferList outOfOrderPackets = new OrderlyBufferList();
        int HighestConsectiveSeqNoRecved;

        int ackSeqNo = SequenceNumber.Random(); // random starting seqence
        public Receiver(UDTSession session, IP2PTransportResponse resp)
        {
            this.session = session;
            recvBuffer = new ReceiveBuffer(resp);
        }

        public void OnDataPacket(DataPacket packet)
        {
            bool bSendAck = true;

            // A sequence number at or below the end of the unbroken run has already been
            // delivered, so the packet is not stored again. It still falls through to the ACK
            // below.
            if (SequenceNumber.Compare(packet.PacketSeqNo, HighestConsectiveSeqNoRecved) <= 0)
            {
                // ignore duplicate packets
                session.Logger.DebugLog(P2PLogger.LogLevel.LEVEL_2, 
                                        "receiving duplicate packet " + packet.ToString());
            }
            else if (SequenceNumber.SeqOffset(HighestConsectiveSeqNoRecved, packet.PacketSeqNo) == 1) 
            {
                // this is the next number we are expecting
                HighestConsectiveSeqNoRecved = packet.PacketSeqNo;
                recvBuffer.AddDataPacket(packet);

                DataPacket outOfOrderPkt = outOfOrderPackets.PeekFirstPacket();
                if (outOfOrderPkt != null)
                {
                    session.Logger.DebugLog(P2PLogger.LogLevel.LEVEL_2,
                     "highest " + HighestConsectiveSeqNoRecved + " out of order " + outOfOrderPackets.Print());
                }
                // Each pass checks only the first parked packet and stops at the first gap.
                // Example: the run ends at 10, packet 11 arrives and 12, 13 and 15 are parked; 12
                // and 13 are delivered, and 15 waits for 14.
                while (outOfOrderPkt != null)
                {
                    if (SequenceNumber.SeqOffset(HighestConsectiveSeqNoRecved, outOfOrderPkt.PacketSeqNo) == 1)
                    {
                        HighestConsectiveSeqNoRecved = outOfOrderPkt.PacketSeqNo;
                        recvBuffer.AddDataPacket(outOfOrderPkt);
                        session.Logger.DebugLog(P2PLogger.LogLevel.LEVEL_2,
                            "add out of order packet seq " + outOfOrderPkt.PacketSeqNo + " to buffer");
                        outOfOrderPackets.RemoveFirstPacket();
                        outOfOrderPkt = outOfOrderPackets.PeekFirstPacket();
                    }
                    else
                        break;
                }
            }
            else
            {
                // A packet ahead of a gap is parked until the missing numbers arrive.
                outOfOrderPackets.AddDataPacket(packet);
            }
            
            if (bSendAck)
            {
                AckPacket ackPkt = new AckPacket();
                ackPkt.SeqNoAcked = packet.PacketSeqNo;
                // The window is the configured receive buffer size minus the bytes still buffered,
                // clamped at zero on the next line.
                ackPkt.RecvWindowSize = session.parameters.recvBufferSize - recvBuffer.TotalPacketSize;
                if (ackPkt.RecvWindowSize < 0) ackPkt.RecvWindowSize = 0;
                // Echoing the sender's timestamp lets the sender measure the round trip.
                ackPkt.YourTimeStamp = packet.TimeStamp;
                // calculate the one way delay
                ackPkt.OneWayDelay = HiResTimer.MilliSeconds - packet.TimeStamp;
                session.SendUDTPacket(ackPkt);
            }
        }

        public void OnHandshakePacket(HandshakePacket packet) 
        {
            HighestConsectiveSeqNoRecved = SequenceNumber.Decrement(packet.InitalPktSeqNo);
        }
    }
}
