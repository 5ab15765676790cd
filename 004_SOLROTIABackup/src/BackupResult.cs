/*
 * Carries the outcome of processing one file: success, content hash and split count.
 */
namespace SOLROTIA.Backup
{
	public class BackupResult
	{
		public bool Success { get; set; }
		public string FileHash { get; set; }
		public int SplitCount { get; set; }
	}
}
