/*
 * Result of a file rebuild, carrying the file record it concerned.
 */
using SOLROTIA.Database.Record;

namespace SOLROTIA.Restore.Workers
{
    public class FileRebuildResult : RestoreWorkResult
    {
        public RestoreFiles RebuiltFileRecord { get; set; }
    }
}
