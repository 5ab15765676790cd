/*
 * Reports the outcome of a dictionary write: fragments written, fragments already present, and two
 * flags that default to false. Both lists start empty rather than null, so callers can add to them
 * directly.
 */
using System.Collections.Generic;

namespace SOLROTIA.Database.FragWarehouse
{
    public class DictionaryWriteResult
    {
        public List<DictionaryDTO> WrittenFrags { get; set; }
        public List<DictionaryDTO> ExistingFrags { get; set; }
        public bool IsNewSourcePeer { get; set; }
        public bool IsStorageDatabaseCorrupt { get; set; }



        public DictionaryWriteResult()
        {
            this.WrittenFrags = new List<DictionaryDTO>();
            this.ExistingFrags = new List<DictionaryDTO>();
        }
    }
}
