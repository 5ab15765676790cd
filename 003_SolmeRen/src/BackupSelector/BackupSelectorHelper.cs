using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.WindowsAPICodePack.Shell;
using SOLROTIA.IncludeExclude;
using SolmeRen.Utils;

namespace SolmeRen.BackupSelector
{
    /// <summary>
    /// Builds the folders and libraries of the backup selector from the include and exclude lists
    /// and the backup database, and filters the lists the selector shows.
    /// </summary>
    public static class BackupSelectorHelper
    {
        public static string GetDriveVSN(string drive)
        {
            return DriveUtil.GetDriveVSN(drive);
        }

        public static FolderInfo GetFolderInfo(string driveVSN, string fullPath)
        {
            return GetFolderInfo(driveVSN, fullPath, new InclusionStateHelper(driveVSN));
        }

        public static FolderInfo GetFolderInfo(string driveVSN, string fullPath, InclusionStateHelper helper)
        {
            var folder = new FolderInfo(driveVSN, fullPath);
            folder.IsIncluded = helper.IsIncluded(fullPath);
            folder.IsEligible = helper.IsEligible(fullPath);
            folder.HasIncludedDescendents = helper.HasExplicitlyIncludedDescendent(fullPath);
            folder.HasExcludedDescendents = folder.IsIncluded && helper.HasExplicitlyExcludedDescendent(fullPath);
            folder.IsAffected = folder.IsIncluded || folder.HasIncludedDescendents;
            string parent = fullPath.Length > 3 ? Path.GetDirectoryName(fullPath.TrimEnd('\\')) : null;
            folder.IsAncestorIncluded = parent != null && helper.IsIncluded(parent);

            try
            {
                var directory = new DirectoryInfo(fullPath.Length == 2 ? fullPath + @"\" : fullPath);
                if (directory.Exists)
                {
                    folder.ModifiedDate = directory.LastWriteTime;
                    folder.HasSubfolders = directory.EnumerateDirectories().Any(dir => (dir.Attributes & FileAttributes.System) != FileAttributes.System);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }

            folder.TotalFileCount = DatabaseProxy.GetTotalFileCount(driveVSN, fullPath);
            folder.ProtectedFileCount = DatabaseProxy.GetProtectedFileCount(driveVSN, fullPath);
            folder.UnprotectedFileCount = DatabaseProxy.GetUnprotectedFileCount(driveVSN, fullPath);
            folder.UnprotectableFileCount = DatabaseProxy.GetUnprotectableFileCount(driveVSN, fullPath);
            return folder;
        }

        public static LibraryInfo GetLibraryInfo(string libraryName)
        {
            return GetLibraryInfo(libraryName, new LibraryInclusionStateHelper());
        }

        /// <summary>
        /// A library is included when it is listed itself; it is affected when it or one of its
        /// folders is included.
        /// </summary>
        public static LibraryInfo GetLibraryInfo(string libraryName, LibraryInclusionStateHelper helper)
        {
            using (ShellLibrary library = ShellLibrary.Load(libraryName, true))
            {
                var info = new LibraryInfo(library.LibraryType, libraryName);
                info.Count = library.Count();
                info.IsIncluded = helper.IsIncluded(libraryName);
                info.HasIncludedDescendents = helper.HasExplicitlyIncludedDescendent(libraryName);
                info.HasExcludedDescendents = info.IsIncluded && helper.HasExplicitlyExcludedDescendent(libraryName);
                info.IsAffected = info.IsIncluded || info.HasIncludedDescendents;
                return info;
            }
        }

        public static int GetProtectedFileCount(ShellLibrary library)
        {
            return library.Sum(folder => DatabaseProxy.GetProtectedFileCount(GetDriveVSN(folder.Path.Substring(0, 2)), folder.Path));
        }

        public static int GetUnprotectedFileCount(ShellLibrary library)
        {
            return library.Sum(folder => DatabaseProxy.GetUnprotectedFileCount(GetDriveVSN(folder.Path.Substring(0, 2)), folder.Path));
        }

        public static int GetTotalFileCount(ShellLibrary library)
        {
            return library.Sum(folder => DatabaseProxy.GetTotalFileCount(GetDriveVSN(folder.Path.Substring(0, 2)), folder.Path));
        }

        /// <summary>
        /// Adds the child of parentPath that leads to each included item below it, when the list
        /// lacks it (for example, it is not on disk any more).
        /// </summary>
        public static void AddChildItemsInIncludeFile(InclusionStateHelper helper, List<IFileSystemInfo> items, string parentPath)
        {
            string parent = parentPath.TrimEnd('\\');
            string drive = parent.Substring(0, 2);
            string relativeParent = parent.Substring(2) + @"\";
            foreach (string included in helper.IncludeItems.ToList())
            {
                if (included.Length <= relativeParent.Length || !included.StartsWith(relativeParent, StringComparison.OrdinalIgnoreCase))
                    continue;
                string childName = included.Substring(relativeParent.Length).Split('\\')[0];
                string childPath = parent + @"\" + childName;
                if (items.Any(item => string.Equals(item.FullPath, childPath, StringComparison.OrdinalIgnoreCase)))
                    continue;

                string vsn = GetDriveVSN(drive);
                if (File.Exists(childPath))
                    items.Add(new FileInfo(vsn, childPath) { IsIncluded = helper.IsIncluded(childPath), IsEligible = true });
                else
                    items.Add(GetFolderInfo(vsn, childPath, helper));
            }
        }

        /// <summary>
        /// Takes out the items below parentPath that are excluded and hold nothing included.
        /// </summary>
        public static void RemoveChildItemsInExcludeFile(InclusionStateHelper helper, List<IFileSystemInfo> items, string parentPath)
        {
            string prefix = parentPath.TrimEnd('\\') + @"\";
            items.RemoveAll(item => item.FullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && !helper.IsIncluded(item.FullPath) && !helper.HasExplicitlyIncludedDescendent(item.FullPath));
        }

        public static void RemoveProtectedItems(List<IFileSystemInfo> items)
        {
            items.RemoveAll(item => item is FileInfo ? ((FileInfo)item).IsProtected
                : item is FolderInfo && ((FolderInfo)item).TotalFileCount > 0 && ((FolderInfo)item).ProtectedFileCount == ((FolderInfo)item).TotalFileCount);
        }

        public static void RemoveUnprotectedItems(List<IFileSystemInfo> items)
        {
            items.RemoveAll(item => item is FileInfo ? item.IsIncluded && !((FileInfo)item).IsProtected && !((FileInfo)item).IsUnprotectable
                : item is FolderInfo && ((FolderInfo)item).TotalFileCount > 0 && ((FolderInfo)item).UnprotectedFileCount == ((FolderInfo)item).TotalFileCount);
        }

        public static void RemoveUnprotectableItems(List<IFileSystemInfo> items)
        {
            items.RemoveAll(item => item is FileInfo ? ((FileInfo)item).IsUnprotectable
                : item is FolderInfo && ((FolderInfo)item).TotalFileCount > 0 && ((FolderInfo)item).UnprotectableFileCount == ((FolderInfo)item).TotalFileCount);
        }

        /// <summary>
        /// Takes out the folders with no file in the backup and the empty files.
        /// </summary>
        public static void RemoveEmptyItems(List<IFileSystemInfo> items)
        {
            items.RemoveAll(item => item is FolderInfo ? ((FolderInfo)item).TotalFileCount == 0 : item.Size == 0);
        }
    }
}
