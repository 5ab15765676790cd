/*
 * Queues outgoing messages, sends them as numbered data packets and tracks every sent packet until
 * an acknowledgement for its exact sequence number arrives. Sending stops when the buffer has no
 * next packet or the session's congestion control refuses. Sent packets go into an in-flight list
 * in ascending sequence order, which timeout retransmission and acknowledgement handling both scan
 * from its head. Acknowledgements feed round-trip samples back to congestion control, and an
 * acknowledgement three or more numbers past an unacknowledged packet triggers one resend.
 */
using System.Collections.Generic;
using SOLROTIA.UDT.buffer;
using SOLROTIA.UDT.packets;
using SOLROTIA.UDT.utils;
using SOLROTIA.P2P;

namespace SOLROTIA.UDT
{
    class Sender
    {
        SendBuffer sendBuffer = new SendBuffer();
        /// <summary>
        /// Packets sent but not yet acknowledged; sequence numbers only grow and are appended at
        /// the tail, so the list stays sorted.
        /// </summary>
        LinkedList<DataPacket> flightList = new LinkedList<DataPacket>();
        UDTSession session;

        public Sender(UDTSession session) 
        {
            this.session = session;
            sendBuffer.MSS = session.parameters.MSS;
            InitialSeqNo = 0;
        }

        public bool AddMsgToSendBuffer(byte[] message, int length) 
        {
            // MSS is re-read on every call so a changed session value applies to newly queued
            // messages.
            sendBuffer.MSS = session.parameters.MSS;
            return sendBuffer.AddBuffer(message, length);
        }

        /// <summary>
        /// Acts as the next sequence number to assign, not a fixed starting value.
        /// </summary>
        public int InitialSeqNo { get; private set; }

        public int FlightSize 
        {
            get { return flightList.Count; }
        }

        public int NextRetransmitTimeInMillSec 
        {
            get 
            {
                if (flightList.Count == 0)
                {
                    return 10;
                }
                int elapseMillSec = HiResTimer.TimeElapseInMillSeconds(flightList.First.Value.TimeStamp);
                // Goes negative once the oldest packet is overdue; with nothing in flight a fixed
                // 10 ms wait is returned.
                return session.cc.RTO - elapseMillSec;
            }
        }

        public void ReTransmitPacket() 
        {
            if (flightList.Count == 0) return;

            // Only the oldest packet is checked, since it has waited longest.
            if (HiResTimer.TimeElapseInMillSeconds(flightList.First.Value.TimeStamp) > session.cc.RTO)
            {
                session.SendUDTPacket(flightList.First.Value);
                session.cc.OnTimeoutResend(flightList.First.Value.PacketSeqNo);
                flightList.First.Value.Retransmitted = true;
            }
        }

        public void SendDataPacket()
        {
            int countPktSend = 0;

            while(true)
            {
                int packetSize = sendBuffer.NextPacketSize();
                if (packetSize == 0 || !session.cc.CanSend())
                    break;

                DataPacket pkt = sendBuffer.GetPacketToSend();
                if (pkt != null)
                {
                    // send over wire
                    pkt.PacketSeqNo = InitialSeqNo++;
                    session.SendUDTPacket(pkt);
                    countPktSend++;
                    flightList.AddLast(pkt);
                }
            }
        }

        public void OnAck(AckPacket ack) 
        {
            session.Logger.DebugLog(P2PLogger.LogLevel.LEVEL_1, "Sender::OnAck " + ack.SeqNoAcked);
            LinkedListNode<DataPacket> ptr = flightList.First;
            // A head numbered above the acknowledged one means that packet was already removed, so
            // the acknowledgement is stale.
            if (ptr == null || ptr.Value.PacketSeqNo > ack.SeqNoAcked)
                return;

            if (ptr.Value.PacketSeqNo == ack.SeqNoAcked)
            {
                // A retransmitted packet gives no RTT sample, because the acknowledgement could
                // belong to either copy.
                if (!ptr.Value.Retransmitted)
                {
                    session.cc.OnAck(ack.OneWayDelay,
                                     HiResTimer.MilliSeconds - ack.YourTimeStamp);
                }
                flightList.Remove(ptr);
            }
            else
            {
                // special acknowledgement
                // assume 3 dup ack
                bool gotMissingAck = false;
                while (ptr != null)
                {
                    // For example, with the head at 5 and an acknowledgement for 8, packet 5
                    // counts as lost because 5 + 3 <= 8, while 6 and 7 are skipped.
                    if (ptr.Value.PacketSeqNo + 3 <= ack.SeqNoAcked)
                    {
                        if (session.cc.ResendMissedAck && 
                            !ptr.Value.Retransmitted && !gotMissingAck)
                        {
                            session.cc.OnMissedAcks(ptr.Value.PacketSeqNo);
                            session.SendUDTPacket(ptr.Value);
                            ptr.Value.Retransmitted = true;
                            // At most one packet is resent per acknowledgement.
                            gotMissingAck = true;
                        }
                    }
                    else
                    {
                        if (ptr.Value.PacketSeqNo == ack.SeqNoAcked)
                        {
                            session.cc.OnAck(ack.OneWayDelay,
                                             HiResTimer.MilliSeconds - ack.YourTimeStamp);
                            flightList.Remove(ptr);
                            break;
                        }
                        else if (ptr.Value.PacketSeqNo > ack.SeqNoAcked)
                            break;
                    }
                    ptr = ptr.Next;
                }
            }
        }

        public void OnNack(NackPacket nack) 
        {
        }
    }
}
