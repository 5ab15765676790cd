using System;
using System.ComponentModel;

namespace SolmeRen.BackupSelector
{
    /// <summary>
    /// A folder as the backup selector shows it: its inclusion state and the backup database's
    /// file counts below it. A drive root is given as "C:".
    /// </summary>
    public class FolderInfo : IFileSystemInfo, INotifyPropertyChanged
    {
        private string _name;
        private DateTime _modifiedDate;
        private double _size;
        private bool _isIncluded;
        private bool _isAffected;
        private bool _isAncestorIncluded;
        private bool _hasExcludedDescendents;
        private bool _hasIncludedDescendents;

        public event PropertyChangedEventHandler PropertyChanged;

        public FolderInfo(string driveVSN, string fullPath)
        {
            DriveVSN = driveVSN;
            FullPath = fullPath;
            _name = fullPath.Length == 2 ? fullPath : System.IO.Path.GetFileName(fullPath.TrimEnd('\\'));
        }

        public string Drive { get { return FullPath.Substring(0, 2); } }
        public string DriveVSN { get; private set; }
        public string FullPath { get; private set; }
        public bool IsEligible { get; set; }
        public bool HasSubfolders { get; set; }

        public int TotalFileCount { get; set; }
        public int ProtectedFileCount { get; set; }
        public int UnprotectedFileCount { get; set; }
        public int UnprotectableFileCount { get; set; }

        public string Name { get { return _name; } set { _name = value; OnPropertyChanged("Name"); } }
        public DateTime ModifiedDate { get { return _modifiedDate; } set { _modifiedDate = value; OnPropertyChanged("ModifiedDate"); } }
        public double Size { get { return _size; } set { _size = value; OnPropertyChanged("Size"); } }
        public bool IsIncluded { get { return _isIncluded; } set { _isIncluded = value; OnPropertyChanged("IsIncluded"); } }
        public bool IsAffected { get { return _isAffected; } set { _isAffected = value; OnPropertyChanged("IsAffected"); } }
        public bool IsAncestorIncluded { get { return _isAncestorIncluded; } set { _isAncestorIncluded = value; OnPropertyChanged("IsAncestorIncluded"); } }
        public bool HasExcludedDescendents { get { return _hasExcludedDescendents; } set { _hasExcludedDescendents = value; OnPropertyChanged("HasExcludedDescendents"); } }
        public bool HasIncludedDescendents { get { return _hasIncludedDescendents; } set { _hasIncludedDescendents = value; OnPropertyChanged("HasIncludedDescendents"); } }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
