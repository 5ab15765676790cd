/*
 * Walks a directory tree depth-first and yields the full path of each file the inclusion matcher
 * accepts. It skips excluded subdirectories and ones flagged by IsJunctionPoint. A stack holds the
 * directories still to visit. Each popped directory has its included subdirectories pushed, and
 * then its own files are yielded, so a folder's files come before those of its children. Read
 * errors on a directory are logged, and the walk goes on as if that directory were empty.
 * Cancellation is checked between stages and ends the sequence early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common.Threading;

using SOLROTIA.IO;
using SOLROTIA.IncludeExclude;
using SOLROTIA.Logging;
using File = SOLROTIA.IO.File;
using Directory = SOLROTIA.IO.Directory;

namespace SOLROTIA.Backup.Scan
{
    public class IncludedFileList : CancellableObject, IEnumerable<string>
    {
        InclusionStateHelper Matcher;
        private Stack<string> CachedDirs = new Stack<string>();
        /// <summary>
        /// The constructor throws InvalidOperationException after logging if this directory does
        /// not exist.
        /// </summary>
        readonly string _startFullDirPath;

        public IncludedFileList(string startFullPath, InclusionStateHelper matcher, OperationCanceller canceller)
            : base(canceller)
        {
            Matcher = matcher;
            _startFullDirPath = startFullPath;
            if (!Directory.Exists(_startFullDirPath))
            {
                LANVADEXLogger.Info(LogKey.UnexpectedException, string.Format("Directory does not exist at {0}", _startFullDirPath));
                throw new InvalidOperationException("Cannot enumerate files for a non-existant directory");
            }
            // GetList pops from this stack until it is empty, so one instance can be enumerated
            // only once; later enumerations yield nothing.
            CachedDirs = new Stack<string>();
            CachedDirs.Push(startFullPath);
        }
        #region IEnumerable<string> Members

        public IEnumerator<string> GetEnumerator()
        {
            return GetList().GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetList().GetEnumerator();
        }
        #endregion

        IEnumerable<string> GetList()
        {
            while (CachedDirs.Count > 0)
            {
                if (IsCancellationPending)
                    yield break;

                var directory = CachedDirs.Pop();
                // The subdirectories are collected here and then pushed onto CachedDirs.
                // Subdirectories A, B, C go in here and come out as C, B, A. They are pushed onto
                // CachedDirs in that order, so A is popped first. The net effect keeps the order
                // in which GetDirectories returned them.
                Stack<string> CachedSubFolders = new Stack<string>();
                foreach (string sub in GetIncludedSubDirectories(directory))
                {
                    if (IsCancellationPending)
                        break;
                    CachedSubFolders.Push(sub);
                }
                if (IsCancellationPending)
                    yield break;
                foreach (var d in CachedSubFolders)
                {
                    if (IsCancellationPending)
                        break;
                    CachedDirs.Push(d);
                }
                if (IsCancellationPending)
                    yield break;
                // The files of the current directory are yielded only after its children are
                // queued. Because the children are queued on a stack, their files follow those of
                // the parent.
                foreach (string @file in GetIncludedFilesInDirectory(directory))
                {
                    if (IsCancellationPending)
                        break;
                    yield return @file;

                }
            }
        }
        /// <summary>
        /// Returns the subdirectories the matcher includes, leaving out those with the tested
        /// attribute bit. If GetDirectories throws one of the caught exceptions, it logs the error
        /// and returns an empty list.
        /// </summary>
        IEnumerable<string> GetIncludedSubDirectories(string directoryPath)
        {
            try
            {
                return Directory.GetDirectories(directoryPath).Where((dir) =>
                {
                    // Remove(0, 2) drops the first two characters before matching, so
                    // "C:\Data\Sub" is tested as "\Data\Sub".
                    return Matcher.IsIncluded(dir.Remove(0, 2)) &&
                    !IsJunctionPoint(new DirectoryInfo(dir));
                });
            }
            catch (UnauthorizedAccessException unEx)
            {
                LANVADEXLogger.Warn(LogKey.UnexpectedException, string.Format("GetSubDirectories {0} ", directoryPath), unEx);
            }
            catch (ArgumentNullException nuEx)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("GetSubDirectories {0} ", directoryPath), nuEx);
            }
            catch (ArgumentException aEx)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("GetSubDirectories {0} ", directoryPath), aEx);
            }
            catch (System.IO.PathTooLongException longEx)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("GetSubDirectories {0} ", directoryPath), longEx);
            }
            catch (System.IO.IOException ioEx)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("GetSubDirectories {0} ", directoryPath), ioEx);
            }
            return new string[0];
        }
        IEnumerable<string> GetIncludedFilesInDirectory(string directory)
        {

            try
            {
                // Matches every file name in the directory, again with its first two characters
                // removed before the inclusion test. Any of the caught exceptions gives an empty
                // result after logging.
                return Directory.GetFiles(directory, "*.*").Where((file) =>
                {
                    return Matcher.IsIncluded(file.Remove(0, 2)) ;
                });
            }
            catch (System.IO.PathTooLongException plEx)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("GetFilesInDirectory {0}", directory), plEx);
            }
            catch (System.IO.IOException ioEx)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("GetFilesInDirectory {0}", directory), ioEx);
            }
            catch (UnauthorizedAccessException unEx)
            {
                LANVADEXLogger.Warn(LogKey.UnexpectedException, string.Format("GetFilesInDirectory {0}", directory), unEx);
            }
            catch (ArgumentNullException nuEx)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("GetFilesInDirectory {0}", directory), nuEx);
            }
            catch (ArgumentException aEx)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("GetFilesInDirectory {0}", directory), aEx);
            }
            catch (AccessViolationException accEx)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("GetFilesInDirectory {0}", directory), accEx);
            }
            return new string[0];
        }


        /// <summary>
        /// Checks a single attribute bit by masking the attributes. The bit must be set exactly for
        /// the method to return true.
        /// </summary>
        public static bool IsJunctionPoint(FileSystemInfo targetPath)
        {
            uint junction_point = 0x400;
            return ((uint)targetPath.Attributes & junction_point) == junction_point;
        }
    }
}
