/*
 * Rebuilds messages from the ordered buffer and hands each finished one to
 * IP2PTransportResponse.OnTransportPacket. A scan runs only when an OnlyOne or Last packet is
 * added. Each scan looks only at the head of the list, so at most one message is delivered per
 * scan.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.UDT.packets;
using SOLROTIA.UDT.utils;
using SOLROTIA.P2P;

namespace SOLROTIA.UDT.buffer
{
	/// <summary>
	/// This buffer receives and saves incoming packets
	/// It also detects the completion of a message and then
	/// calls registered callbacks
	/// </summary>
	class ReceiveBuffer : OrderlyBufferList
	{
		IP2PTransportResponse response;
		public ReceiveBuffer(IP2PTransportResponse _resp)
		{
			response = _resp;
		}

		/// <summary>
		/// The base call inserts the packet first, so the scan sees it in its ordered place.
		/// </summary>
		public override void AddDataPacket(DataPacket packet)
		{

			base.AddDataPacket(packet);

			if ((packet.DPType == DataPacketType.OnlyOne) || (packet.DPType == DataPacketType.Last))
			{
				scanMessage();
			}
		}

		public LinkedList<DataPacket> GetBufferedPackets()
		{
			// Returns the live internal list, not a copy.
			return bufferList;
		}

		/// <summary>
		/// Detect completed messages and pass them on to the transport response
		/// </summary>
		public void scanMessage()
		{
			LinkedListNode<DataPacket> current = bufferList.First;
			byte[] data = null;
			if(current == null)
			{
				return;
			}
			// An OnlyOne packet at the head is a whole message and is delivered alone.
			if (current.Value.DPType == DataPacketType.OnlyOne)
			{
                this.TotalPacketSize -= current.Value.Payload.Length;

				data = current.Value.Payload;
				bufferList.RemoveFirst ();

				// notify async delegate
				response.OnTransportPacket(data);

			}
			else if ((current != null) && (current.Value.DPType == DataPacketType.First))
			{
				int mNo = 0;
				bool found = false;
				LinkedListNode<DataPacket> first = current;
	            LinkedListNode<DataPacket> next = first.Next;
				int count = first.Value.Payload.Length;
				while (next != null)
				{
					// Each pair of neighbouring nodes must differ by exactly one in
					// SequenceNumber.SeqOffset. A gap stops the search and the message stays
					// buffered. For 10 (First), 11, 13 (Last), the step from 11 to 13 is 2, so
					// nothing is delivered. A head that is Middle or Last is not handled at all.
					if (SequenceNumber.SeqOffset(first.Value.PacketSeqNo, next.Value.PacketSeqNo) != 1)
					{
						found = false;
						break;
					}
					count += next.Value.Payload.Length;
					if (next.Value.DPType == DataPacketType.Last)
					{
						found = true;
						mNo = next.Value.PacketSeqNo;
						break;
					}
					first = next;
					next = first.Next;
				}
				if (found)
				{
                    this.TotalPacketSize -= count;

					data = new byte[count];
					int index = 0;
					// Removes nodes from the front and copies their payloads in order, stopping
					// once the Last packet's number mNo has been removed.
					while (bufferList.Count != 0)
					{
						next = bufferList.First;
	                    Array.Copy(next.Value.Payload, 0, data, index, next.Value.Payload.Length);
						index += next.Value.Payload.Length;
						bufferList.RemoveFirst();
						if (next.Value.PacketSeqNo == mNo)
						{
							break;
						}
					}

					// notify async delegate
					response.OnTransportPacket(data);
				}
			}
		}

	}
}
