/*
 * Registration packet carrying a user ID and a 32-byte challenge response; the body is 16 + 32 + 4
 * reserved bytes, 64 bytes with the header.
 */
using System;
using System.IO;

namespace SOLROTIA.P2P.SRProtocol
{
    public class RegisterPacket : BasePacket
    {

        public Guid UserId { get; set; }
        public byte[] ChallengerResponse { get; set; }
        int reserved;

        public RegisterPacket()
        {
            Type = SRPacketTypes.PT_SR_Register;
            ChallengerResponse = new byte[32];
        }

        /// <summary>
        /// With isRestore set, the packet goes out as PT_SR_RegisterRestore instead of
        /// PT_SR_Register.
        /// </summary>
        public RegisterPacket(bool isRestore)
        {
            Type = isRestore ? SRPacketTypes.PT_SR_RegisterRestore : SRPacketTypes.PT_SR_Register;
            ChallengerResponse = new byte[32];
        }

        public override void _Decode(BinaryReader reader)
        {
            this.UserId = new Guid(reader.ReadBytes(16));
            ChallengerResponse = reader.ReadBytes(32);
            reserved = reader.ReadInt32();
        }

        public override void _Encode(BinaryWriter writer)
        {
            writer.Write(UserId.ToByteArray());
            
            // Decode always reads 32 bytes here, so ChallengerResponse must stay 32 bytes long for
            // the packet to round-trip.
            writer.Write(ChallengerResponse);
            writer.Write(reserved);

        }

        public override string ToString()
        {
            return base.ToString() +" "+ UserId.ToString();
        }
    }
}
