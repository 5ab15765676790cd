using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAPICodePack.Shell;
using SOLROTIA.Common.Computer;
using SOLROTIA.IncludeExclude.DataFile;

namespace SOLROTIA.IncludeExclude
{
    /// <summary>
    /// Which files and folders of one drive (by volume serial number) are backed up: the include
    /// and exclude lists of the drive, read once. Paths are taken with or without their drive
    /// ("C:\Users" or "\Users"); the nearest listed folder above or at a path decides, and a path
    /// under no listed folder is not included.
    /// </summary>
    public class InclusionStateHelper
    {
        private readonly List<string> _included;
        private readonly List<string> _excluded;

        /// <summary>
        /// The drive's lists; the folders on the drive of each library listed for backup (the
        /// "Libs" list of LibraryInclusionStateHelper) count as included items of the drive.
        /// </summary>
        public InclusionStateHelper(string vsn)
            : this(ListFile.Read(IncludeDataFile.GetFilePath(vsn)), ListFile.Read(ListFile.GetExcludeFilePath(vsn)))
        {
            if (vsn == LibraryInclusionStateHelper.LibrariesVSN)
                return;
            var libraries = new LibraryInclusionStateHelper();
            foreach (ShellObject listed in ShellLibrary.LibrariesKnownFolder.Where(library => libraries.IsIncluded(library.Name)))
            {
                using (ShellLibrary library = ShellLibrary.Load(listed.Name, true))
                {
                    _included.AddRange(library.Where(folder => LifeboatDrive.GetVolumeSerialNumber(folder.Path) == vsn)
                        .Select(folder => ListFile.DriveRelative(folder.Path)));
                }
            }
        }

        internal InclusionStateHelper(List<string> included, List<string> excluded)
        {
            _included = included;
            _excluded = excluded;
        }

        /// <summary>
        /// The included files and folders, without their drive.
        /// </summary>
        public IEnumerable<string> IncludeItems
        {
            get { return _included; }
        }

        public bool IsIncluded(string path)
        {
            string item = ListFile.DriveRelative(path);
            string nearest = _included.Concat(_excluded).Where(listed => IsAtOrBelow(item, listed)).OrderByDescending(listed => listed.Length).FirstOrDefault();
            return nearest != null && _included.Contains(nearest, StringComparer.OrdinalIgnoreCase);
        }

        public bool IsExcluded(string path)
        {
            return !IsIncluded(path);
        }

        /// <summary>
        /// Whether the item may be chosen for backup at all: the files of Windows itself and of
        /// installed programs may not.
        /// </summary>
        public bool IsEligible(string path)
        {
            return !new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath)
                .Any(folder => folder.Length > 0 && IsAtOrBelow(path, folder.TrimEnd('\\')));
        }

        public virtual bool HasExplicitlyIncludedDescendent(string path)
        {
            string item = ListFile.DriveRelative(path);
            return _included.Any(listed => IsBelow(listed, item));
        }

        public virtual bool HasExplicitlyExcludedDescendent(string path)
        {
            string item = ListFile.DriveRelative(path);
            return _excluded.Any(listed => IsBelow(listed, item));
        }

        internal static bool IsAtOrBelow(string item, string folder)
        {
            return string.Equals(item, folder, StringComparison.OrdinalIgnoreCase) || IsBelow(item, folder);
        }

        internal static bool IsBelow(string item, string folder)
        {
            string prefix = folder == "\\" ? folder : folder + "\\";
            return item.Length > folder.Length && item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class DataFileHelper
    {
        /// <summary>
        /// Includes the file or folder and all below it: what was listed below it goes.
        /// </summary>
        public static void Include(TargetState target)
        {
            Apply(target, InclusionAction.Include);
        }

        /// <summary>
        /// Excludes the file or folder and all below it.
        /// </summary>
        public static void Exclude(TargetState target)
        {
            Apply(target, InclusionAction.Exclude);
        }

        /// <summary>
        /// A library is listed by name in the lists of LibraryInclusionStateHelper ("Libs").
        /// </summary>
        public static void Include(LibraryTargetState target)
        {
            Include(new TargetState(target.LibraryName, LibraryInclusionStateHelper.LibrariesVSN));
        }

        public static void Exclude(LibraryTargetState target)
        {
            Exclude(new TargetState(target.LibraryName, LibraryInclusionStateHelper.LibrariesVSN));
        }

        private static void Apply(TargetState target, InclusionAction action)
        {
            string item = ListFile.DriveRelative(target.FullPath);
            string includePath = IncludeDataFile.GetFilePath(target.DriveVSN);
            string excludePath = ListFile.GetExcludeFilePath(target.DriveVSN);
            List<string> included = ListFile.Read(includePath);
            List<string> excluded = ListFile.Read(excludePath);

            included.RemoveAll(listed => InclusionStateHelper.IsAtOrBelow(listed, item));
            excluded.RemoveAll(listed => InclusionStateHelper.IsAtOrBelow(listed, item));
            // The item is listed only where what it gets from above differs from the action.
            bool inheritsInclusion = new InclusionStateHelper(included, excluded).IsIncluded(item);
            if (action == InclusionAction.Include && !inheritsInclusion)
            {
                included.Add(item);
            }
            else if (action == InclusionAction.Exclude && inheritsInclusion)
            {
                excluded.Add(item);
            }
            ListFile.Write(includePath, included);
            ListFile.Write(excludePath, excluded);
        }
    }
}
