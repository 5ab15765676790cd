/*
 * Pause lengths in milliseconds; eight hours is 28,800,000, which fits in an int.
 */
namespace SolmeRen
{
    public sealed class Globals
    {
        public const int Pause2HoursInMS = 2 * 60 * 60 * 1000;
        public const int Pause4HoursInMS = Pause2HoursInMS * 2;
        public const int Pause8HoursInMS = Pause4HoursInMS * 2;
    }
}
