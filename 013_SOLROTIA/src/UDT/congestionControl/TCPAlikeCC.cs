/*
 * Adjusts the congestion window in the manner of TCP. In slow start each ACK adds one segment
 * until the window passes ssthresh. In congestion avoidance each ACK adds mss * mss / cwnd, which
 * is about one segment per window. Missed ACKs and timeouts both set ssthresh to half the flight,
 * but at least two segments, and switch to congestion avoidance. After missed ACKs the window is
 * set to ssthresh plus three segments; after a timeout it is set to ssthresh. Reset returns to
 * slow start with an unbounded threshold.
 */
using System;

namespace SOLROTIA.UDT.congestionControl
{
    class TCPAlikeCC : CCBase
    {
        protected int ssthresh;
            protected Phase phase;

        public TCPAlikeCC(UDTSession session)
            : base(session) 
        {
        }

        public override void Reset()
        {
            base.Reset();
            ssthresh = int.MaxValue;
            phase = Phase.SlowStart;
            ResendMissedAck = true;
        }

        public override string ToString()
        {
            return base.ToString() + " ssthresh " + ssthresh + " phase " + phase;
        }

        public override void OnMissedAcks(int seqNo)
        {
            phase = Phase.CongestionAvoidance;
            // FlightSize is halved in whole packets before it is scaled to bytes. Example: a
            // flight of 20 with mss 1456 gives 14560. A flight of 3 gives 1 * 1456, which the
            // floor raises to 2912.
            ssthresh = Math.Max(session.sender.FlightSize / 2 * mss, 2 * mss);
            cwnd = ssthresh + 3 * mss; // plus something
            session.Logger.DebugLog(P2P.P2PLogger.LogLevel.VERBOSE, "OnMissedAcks seqNo " + seqNo  + " " + ToString());
        }

        public override void OnTimeoutResend(int seqNo)  // retransmission
        {
            phase = Phase.CongestionAvoidance; // go to CC back. 
            ssthresh = Math.Max(session.sender.FlightSize / 2 * mss, 2 * mss);
            cwnd = ssthresh; // equal ssthreash we do not have dup ack. 
            session.Logger.DebugLog(P2P.P2PLogger.LogLevel.VERBOSE, "OnTimeoutResend seqNo "  + seqNo + " " + ToString());
        }

        public override void OnAck(int oneWayDelay, int rtt)
        {
            OnNewRTT(rtt);

            if (phase == Phase.SlowStart)
            {
                cwnd += mss;
                // The phase changes only once cwnd is strictly above ssthresh; with ssthresh at
                // int.MaxValue after Reset, slow start continues until a loss.
                if (cwnd > ssthresh)
                {
                    phase = Phase.CongestionAvoidance;
                    session.Logger.DebugLog(P2P.P2PLogger.LogLevel.VERBOSE, "slowstart transition to congestion avoidence " + ToString());
                }
                else
                {
                    session.Logger.DebugLog(P2P.P2PLogger.LogLevel.VERBOSE, "OnAck: slowstart " + ToString());
                }
            }
            else if (phase == Phase.CongestionAvoidance)
            {
                // Example: cwnd 14560 and mss 1456 add 145 bytes per ACK, so about ten ACKs add
                // one segment.
                cwnd += mss * mss / cwnd;
                session.Logger.DebugLog(P2P.P2PLogger.LogLevel.VERBOSE, "OnAck: congestion avoidance " + ToString());
            }
        }
    }
}
