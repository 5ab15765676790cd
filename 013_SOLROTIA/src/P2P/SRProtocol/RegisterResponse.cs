/*
 * Carries a registration result as a 16-bit value and a challenge read as 16 bytes. Challenge must
 * be 16 bytes long when encoding, or the reader falls out of step.
 */
using System.IO;

namespace SOLROTIA.P2P.SRProtocol
{
    public class RegisterResponse : BasePacket
    {
        public RegisterResult Result { get; set; }
        public byte[] Challenge { get; set; }
        public RegisterResponse()
        {
            Type = SRPacketTypes.PT_SR_RegisterResponse;
        }

        public override void _Decode(BinaryReader reader)
        {
            Result = (RegisterResult)reader.ReadInt16();
            Challenge = reader.ReadBytes(16);
        }

        public override void _Encode(BinaryWriter writer)
        {
            writer.Write((short)Result);
            writer.Write(Challenge);
        }

        public override bool IsResponse()
        {
            return true;
        }
    }
}
