/*
 * Carries a list of sequence numbers. It is encoded as a 4-byte count followed by that many 4-byte
 * values.
 */
using System.Collections.Generic;
using System.IO;
using System;

namespace SOLROTIA.UDT.packets
{
    public class NackPacket : UDTPacket
    {
        List<Int32> seqNoList = new List<Int32>();

        public NackPacket() 
        {
            Type = UDTPacketType.Nack;
        }

        public Int32 SeqNoCount 
        { 
            get 
            {
                return seqNoList.Count;
            } 
        }
        public void AddSeqNo(Int32 seqNo) 
        {
            seqNoList.Add(seqNo);
        }

        public override void _Decode(BinaryReader reader)
        {
            // The count comes from the wire. If the datagram holds fewer values than the count
            // says, BinaryReader throws EndOfStreamException partway through the loop.
            Int32 numOfSeqNo = reader.ReadInt32();
            for (int i = 0; i < numOfSeqNo; i++)
            {
                seqNoList.Add(reader.ReadInt32());
            }
        }

        /// <summary>
        /// The count is written first so the reader knows how many values follow.
        /// </summary>
        public override void _Encode(BinaryWriter writer)
        {
            writer.Write(seqNoList.Count);
            for (int i = 0; i < seqNoList.Count; i++)
            {
                writer.Write(seqNoList[i]);
            }
        }

        public override string ToString()
        {
            // Builds the text by joining each sequence number followed by a space.
            String str = "Nack seq ";
            for (int i = 0; i < seqNoList.Count; i++ )
            {
                str += seqNoList[i] + " ";
            }
            return str;
        }
    }
}
