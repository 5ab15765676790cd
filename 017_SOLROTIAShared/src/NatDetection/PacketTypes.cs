/*
 * Numeric codes 101 to 104 for NAT detection packets: three request kinds, one response.
 */
namespace SOLROTIA.Shared.NatDetection
{
    public enum PacketTypes
    {
        ReqNoChange = 101,
        ReqChangeAddrAndPort = 102,
        ReqChangePort = 103,
        Response = 104,
    }
}
