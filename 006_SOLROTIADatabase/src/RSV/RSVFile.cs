/*
 * Carries one source file's values for AddRSVFiles, which binds each property to the matching
 * RSVSourceFiles column.
 */
using System;

namespace SOLROTIA.Database.RSV
{
    public class RSVFile
    {
        public Guid StorageName { get; set; }
        public int SplitCount { get; set; }
        public int SourceCount { get; set; }
        public int ErasureCount { get; set; }
        public Int64 SizeBytes { get; set; }
        public int FileStateID { get; set; }
    }
}
