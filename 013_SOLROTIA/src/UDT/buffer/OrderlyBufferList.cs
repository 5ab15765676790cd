/*
 * Keeps data packets in a linked list sorted by ascending PacketSeqNo with plain integer
 * comparison. A packet whose number is already stored is dropped. TotalPacketSize holds the
 * payload bytes of stored packets, and subclasses consume packets from the head.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.UDT.packets;
using SOLROTIA.UDT.utils;
using SOLROTIA.Logging;

namespace SOLROTIA.UDT.buffer
{
	/// <summary>
	/// This class has all the basics of a buffer that add packets and keeps them ordered
	/// </summary>
	internal class OrderlyBufferList
	{
		protected LinkedList<DataPacket> bufferList = new LinkedList<DataPacket>();

        public int TotalPacketSize { get; protected set; }

		public virtual void AddDataPacket(DataPacket packet)
		{
			// The scan starts from the tail because packets usually arrive in order, so insertion
			// is often immediate. For list 3,5,7, inserting 6 walks past 7 to 5 and gives 3,5,6,7,
			// while inserting 5 returns early.
			LinkedListNode<DataPacket> current = bufferList.Last;
			while ((current != null) && (current.Value.PacketSeqNo > packet.PacketSeqNo))
			{
				current = current.Previous;
			}
			if (current == null)
			{
				bufferList.AddFirst(packet);
			}
			else if (current.Value.PacketSeqNo == packet.PacketSeqNo)
			{
				return;
			}
			else
			{
				bufferList.AddAfter(current, packet);
			}
			// Only a stored packet is counted.
			this.TotalPacketSize += packet.Payload.Length;
		}

		public DataPacket PeekFirstPacket()
		{
			if (bufferList.Count == 0)
			{
				return null;
			}
			return bufferList.First.Value;
		}

		/// <summary>
		/// On an empty list RemoveFirst throws InvalidOperationException, which is logged. This
		/// method does not adjust TotalPacketSize.
		/// </summary>
		public void RemoveFirstPacket()
		{
            try
            {
                bufferList.RemoveFirst();
            }
            catch(Exception e)
            {
                LANVADEXLogger.Error(P2PLogKeys.P2PConnection, "RemoveFirstPacket from an empty list", e);
            }
		}

		public string Print()
		{
			string str = "seq nos ";
			for (LinkedListNode<DataPacket> t = bufferList.First; t != null; t = t.Next)
			{
				str = str + t.Value.PacketSeqNo.ToString() + " ";
			}
			return str;
		}
    }
}
