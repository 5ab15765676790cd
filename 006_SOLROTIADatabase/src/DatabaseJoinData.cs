/*
 * Groups a database file path, a join name and a lock object.
 */
namespace SOLROTIA.Database
{
    public class DatabaseJoinData
    {
        public object BlockingLock { get; set; }
        public string DatabasePath { get; set; }
        public string JoinName { get; set; }
    }
}
