/*
 * Lists the congestion controller's two phases: slow start and congestion avoidance.
 */
namespace SOLROTIA.UDT.congestionControl
{
    internal enum Phase
    {
        SlowStart = 0,
        CongestionAvoidance = 1,
    }
}
