using SOLROTIA.IO;

namespace SOLROTIA.Common
{
    public static class PermissionsHelper
    {
        /// <summary>
        /// Creates the folder if it is missing and makes sure the service can write to it.
        /// </summary>
        public static void VerifyAccessPermissions(DirectoryInfo directory)
        {
            if (!directory.Exists)
            {
                Directory.CreateDirectory(directory.FullName);
            }
            DirectoryPermissionsHelper.EnsureDirectoryPermissions(directory.FullName.TrimEnd('\\') + "\\");
        }
    }
}
