using System;

namespace SolmeRen.BackupSelector
{
    /// <summary>
    /// Names the file, folder or library that was selected or whose inclusion changed.
    /// </summary>
    public class FileSystemInfoEventArgs : EventArgs
    {
        public FileSystemInfoEventArgs(IFileSystemInfo fileSystemItem)
        {
            FileSystemItem = fileSystemItem;
        }

        public IFileSystemInfo FileSystemItem { get; private set; }
    }
}
