/*
 * Maps a backed-up source path to the place where it is restored on a drive, shortening the target
 * when it exceeds 260 characters.
 */
using SOLROTIA.Common.Drive;
using SOLROTIA.IO;
using SOLROTIA.Restore.Notes;

namespace SOLROTIA.Restore
{
    public static class Utils
	{
        public static string GetRestoreToPath(string sourceFilePath, string driveCaption)
        {

            var restoreToTopFolder = driveCaption.Replace("\\", "") + Globals.RestoreToFolder;
            // The colon becomes " Drive", so C:\Docs\a.txt turns into C Drive\Docs\a.txt under the
            // restore sub folder.
            var restoreToFolderAndFilePath = Path.Combine(RestoreNotes.GetRestoreToSubFolder(driveCaption), sourceFilePath.Replace(":", " Drive"));

            // Each fallback keeps only the file name, first under the top restore folder and then
            // at the drive root. If even that is longer than 260, an empty string is returned.
            if (restoreToFolderAndFilePath.Length > 260)
            {
                restoreToFolderAndFilePath = Path.Combine(restoreToTopFolder, Path.GetFileName(restoreToFolderAndFilePath));

                if (restoreToFolderAndFilePath.Length > 260) //root folder
                {
                    restoreToFolderAndFilePath = Path.Combine(driveCaption, Path.GetFileName(restoreToFolderAndFilePath));

                    if (restoreToFolderAndFilePath.Length > 260)
                    {
                        return string.Empty;
                    }
                }
            }


            return restoreToFolderAndFilePath;
        }
    }
}
