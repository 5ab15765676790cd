/*
 * Sizes the congestion window from one-way delay, in the manner of LEDBAT. The window grows when
 * the smoothed queuing delay is below a target of 100 and shrinks when it is above. The window is
 * capped at one segment above the data in flight and kept at two segments or more. A timeout
 * halves it at most once per smoothed round trip.
 */
using System;
using SOLROTIA.UDT.utils;
using SOLROTIA.P2P;

namespace SOLROTIA.UDT.congestionControl
{
    class LedBatCC : CCBase
    {
        const double ControlDelayTarget = 100;
        const double GAIN = 1;
        const int MIN_CWIN = 2; // in packets
        const int MAX_ALLOWED_INCREASE = 1; // in packets

        int lastLoss = 0; // epoch time
        HistoryTable ourHistory;

        public LedBatCC(UDTSession session)
            :base(session)
        {
            ResendMissedAck = true;
            ourHistory = new HistoryTable(session.Logger);
        }

        public override void OnAck(int oneWayDelay, int rtt)
        {
            OnNewRTT(rtt);

            ourHistory.AddSample((uint)oneWayDelay);
            // Example: a delay of 40 gives offTarget 0.6. With mss 1456 and cwnd 14560, change =
            // 0.6 * 1456 * 1456 / 14560 ≈ 87 bytes. A delay of 150 gives -0.5, so the window
            // shrinks.
            double offTarget = (ControlDelayTarget - ourHistory.GetValue ()) / ControlDelayTarget;
            double change = GAIN * offTarget * mss * mss / cwnd;
            cwnd += (int)change;
            // The cap of one segment above the current flight stops growth while the sender is not
            // filling the window.
            cwnd = Math.Min(cwnd, mss + session.sender.FlightSize * mss);
            cwnd = Math.Max(cwnd, MIN_CWIN * mss);
            session.Logger.DebugLog(P2PLogger.LogLevel.VERBOSE, ToString() + 
                                    " one way delay " + oneWayDelay + " offTarget " + offTarget + " change " + change);
        }

        public override void OnMissedAcks(int seqNo)
        {
            base.OnMissedAcks(seqNo);
            session.Logger.DebugLog(P2PLogger.LogLevel.VERBOSE, "OnMissedAcks seqNo " + seqNo + " " + ToString());
        }

        public override void OnTimeoutResend(int seqNo) // retransmission
        {
            base.OnTimeoutResend(seqNo);
            // Losses that come within one smoothed RTT of the last counted loss are treated as the
            // same event and leave the window unchanged.
            if (HiResTimer.TimeElapseInMillSeconds(lastLoss) < srtt)
            {
                session.Logger.DebugLog(P2PLogger.LogLevel.VERBOSE, "OnTimeoutResend consective losses");
                return; // ignore consective losses
            }

            // more agressive in reducing congestion window. 
            cwnd = Math.Min(cwnd, Math.Max((cwnd / 2), MIN_CWIN * mss));
            lastLoss = HiResTimer.MilliSeconds;
            session.Logger.DebugLog(P2PLogger.LogLevel.VERBOSE, "OnTimeoutResend seqNo " + seqNo + " " +  ToString());
        }
    }
}
