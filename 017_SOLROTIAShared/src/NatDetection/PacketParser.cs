namespace SOLROTIA.Shared.NatDetection
{
    public static class PacketParser
    {
        /// <summary>
        /// Picks the packet class from the first buffer byte, then decodes the whole buffer into
        /// it. A response gets the three-endpoint subclass, and the three request kinds get the
        /// header-only base class. Any other type byte returns null.
        /// </summary>
        public static NatDetectionPacket ParsePacket(byte[] buffer, int size)
        {
            NatDetectionPacket retval = null;
            // The first byte is the low byte of the little-endian type field that
            // NatDetectionPacket writes. An empty buffer throws IndexOutOfRangeException.
            PacketTypes type = (PacketTypes)buffer[0];
            switch (type)
            {
                case PacketTypes.Response:
                    {
                        retval = new NDResponsePacket();
                        retval.Decode(buffer, size);
                        break;
                    }
                case PacketTypes.ReqNoChange:
                case PacketTypes.ReqChangeAddrAndPort:
                case PacketTypes.ReqChangePort:
                    {
                        retval = new NatDetectionPacket();
                        retval.Decode(buffer, size);
                        break;
                    }
            }
            return retval;
        }
    }
}
