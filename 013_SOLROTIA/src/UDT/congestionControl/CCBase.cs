using System;
using SOLROTIA.UDT.packets;
using SOLROTIA.UDT.utils;

namespace SOLROTIA.UDT.congestionControl
{
	/// <summary>
	/// This is the basic CC algorithm with all the metrics
	/// 
	/// See the Congestion Control Basic Scheme chapter in UDT programming guide
	/// </summary>
	abstract class CCBase
	{
        public int RWnd { get; set; }
        public int RTO { get; protected set; }

        public bool ResendMissedAck { get; protected set; }
        public int NumTimeoutResend { get; protected set; }
        public int NumMissAcks { get; protected set; }

		protected int srtt;
		protected int rttvar;
		protected UDTSession session;

		// following fields match the names in UDT programming guide
		public int cwnd;

		// maximum segment size
		protected int mss;

		public CCBase(UDTSession session)
		{
			this.session = session;
			Reset();
		}

		public override string ToString()
		{
			return " cwnd:" + cwnd +
				" flightsize: " + session.sender.FlightSize * mss + " rwnd " + RWnd;
		}

		public virtual void Reset()
		{
            mss = session.parameters.MSS;
			
			// Larger segments start with a two-segment window, smaller ones with three.
			if (mss > 1095)
				cwnd = 2 * mss;
			else
				cwnd = 3 * mss;
            
			RWnd = Int32.MaxValue;
			srtt = 0;
			rttvar = 0;
			RTO = 1000;
		}

		public abstract void OnAck(int oneWayDelay, int rtt);

		protected void OnNewRTT(int curRTT)
		{
			// The first sample seeds the estimates and leaves RTO at its default.
			if (srtt == 0)
			{
				srtt = curRTT;
				rttvar = curRTT / 2;
				return;
			}
			else
			{
				// Smoothing with weights 3/4 and 7/8 in integer maths. Example: srtt 100, rttvar
				// 50, sample 200 gives rttvar 62, srtt 112, RTO 1000.
				rttvar = rttvar * 3 / 4 + (Math.Abs(srtt - curRTT)/ 4);
				srtt = srtt * 7 / 8 + curRTT / 8;
			}			
			// RTO never drops below 1000.
			RTO = Math.Max(1000, srtt + 4 * rttvar);
		}

        // Called by the sender when it detects a permanent issue with the link
        // that requires a resend. eg. missedAcks or Timeout
		public virtual void OnMissedAcks(int seqNo)
        {
            NumMissAcks++;
        }

		public virtual void OnTimeoutResend(int seqNo)
        {
            NumTimeoutResend++;
        }

		public bool CanSend()
		{
			bool canSend = true;

			if (RWnd <= 0)
			{
				// restriction stops rapid packet sending on recovery!
				canSend = false;
			}

			// Window is in bytes, so packets in flight are multiplied by segment size before
			// comparing.
			if (session.sender.FlightSize * mss >= cwnd)
			{
				canSend = false;
			}

			return canSend;
		}

        // Called whenever the stats are collected as part of the P2P status update
        public void ResetSendStats()
        {
            NumMissAcks = 0;
            NumTimeoutResend = 0;
        }
	}
}
