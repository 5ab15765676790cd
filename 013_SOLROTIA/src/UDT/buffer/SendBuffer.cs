/*
 * Splits each outgoing message into packets of at most MSS bytes. Each packet is tagged OnlyOne,
 * or First, Middle and Last, and all share one MessageNo. The packets go into a queue under qLock;
 * the sender takes them with GetPacketToSend and checks NextPacketSize. An empty queue yields null
 * or 0.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.P2P;
using SOLROTIA.UDT.packets;
using SOLROTIA.UDT.utils;

namespace SOLROTIA.UDT.buffer
{
	/// <summary>
	/// This class buffers outgoing packets
	/// it chunks the message out into appropriate packet size and a queue for sending.
	/// </summary>
	class SendBuffer
	{
		private Queue<DataPacket> packetList = new Queue<DataPacket>();
		private object qLock = new object();
		/// <summary>
		/// A ushort, so the message number wraps from 65535 back to 0.
		/// </summary>
		private ushort msgNo;
		/// <summary>
		/// Must be greater than zero for the chunking loop to advance when length is positive.
		/// </summary>
		public int MSS { get; set; }

		public bool AddBuffer(byte[] message, int length)
		{
			int i = 0;
			DataPacket packet = null;
			bool f = true;
			List<DataPacket> batch = new List<DataPacket>();
			while(i < length)
			{
				packet = new DataPacket();
				// With length 2500 and MSS 1000, chunks are 1000 (First), 1000 (Middle) and 500,
				// which is relabelled Last after the loop.
				int size = length - i >= MSS ? MSS : length - i;
				packet.Payload = new byte[size];
				packet.MessageNo = msgNo;
				Array.Copy(message, i, packet.Payload, 0, size);
				// Packets are collected first and queued only once their final type is set.
				batch.Add(packet);
				i += size;
				if (f)
				{
					if (i == length)
					{
						packet.DPType = DataPacketType.OnlyOne;
						break;
					}
					else
					{
						packet.DPType = DataPacketType.First;
						f = false;
					}
				}
				else
				{
					packet.DPType = DataPacketType.Middle;
				}
			}
			// A zero length makes no packets, so packet is null and nothing is queued, yet msgNo
			// still advances and true is returned.
			if ((packet != null) && (packet.DPType != DataPacketType.OnlyOne))
			{
				packet.DPType = DataPacketType.Last;
			}
			// The whole batch is queued under one lock, so packets of one message are not
			// interleaved with packets from another AddBuffer call.
			lock (qLock)
			{
				foreach (DataPacket p in batch)
				{
					packetList.Enqueue(p);
				}
			}
			msgNo++;
			return true;
		}

		public DataPacket GetPacketToSend()
		{
			try
			{
				DataPacket packet = null;
				lock (qLock)
				{
					// Queue.Dequeue throws on an empty queue, and the catch below turns that into
					// null.
					packet = (DataPacket)packetList.Dequeue();
				}
				return packet;
			}
			catch (Exception)
			{
			}
			return null;
		}
		
		public int NextPacketSize()
		{
            try
            {
                DataPacket packet = null;
                lock (qLock)
                {
                    // Queue.Peek throws on an empty queue, and the catch turns that into 0.
                    packet = (DataPacket)packetList.Peek();
                }
                if (packet != null)
                {
                    return packet.Payload.Length;
                }
                else
                {
                    return 0;   // Nothing in the queue
                }
            }
            catch (Exception)
            {
            }

            return 0;
		}
	}
}
