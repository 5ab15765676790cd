/*
 * Holds two settable values; BackupFile checks only CompressionType to choose its stream path.
 */
using SOLROTIA.IO;

namespace SOLROTIA.Backup
{
    public class CompressionInstructions
    {
        public CompressionType CompressionType { get; set; }
        public bool CanChangeType { get; set; }
    }
}
