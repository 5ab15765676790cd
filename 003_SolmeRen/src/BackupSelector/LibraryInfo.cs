/*
 * Models a shell library as a file-system entry whose type and name are fixed at construction and
 * whose size, count, date and inclusion flags can change. Each settable property stores the new
 * value and then raises PropertyChanged with its own name, so bound views refresh. It raises the
 * event even when the value is unchanged.
 */
using System;
using System.ComponentModel;
using Microsoft.WindowsAPICodePack.Shell;

namespace SolmeRen.BackupSelector
{
    public class LibraryInfo : IFileSystemInfo, INotifyPropertyChanged
    {
        bool _isAffected;
        string _name;
        LibraryFolderType _type;
        DateTime _modifiedDate;
        bool _isIncluded;
        bool _isAncestorIncluded;
        bool _hasExcludedDescendents;
        bool _hasIncludedDescendents;
        double _size;
        int _count;

        public event PropertyChangedEventHandler PropertyChanged;

        public LibraryInfo(LibraryFolderType type, string name)
        {
            _type = type;
            _name = name;
        }

        /// <summary>
        /// A library entry has no drive, so both drive properties return null rather than a value.
        /// </summary>
        public string Drive { get { return null; } }
        public string DriveVSN { get { return null; } }
        public string Name { get { return _name; } }
        /// <summary>
        /// A name of "Music" gives "Libraries\Music"; a null name gives "Libraries\".
        /// </summary>
        public string FullPath { get { return "Libraries\\" + Name; } }
        public LibraryFolderType LibraryType { get { return _type; } }

        public double Size { get { return _size; } set { _size = value; OnPropertyChanged("Size"); } }
        public int Count { get { return _count; } set { _count = value; OnPropertyChanged("Count"); } }
        public DateTime ModifiedDate { get { return _modifiedDate; } set { _modifiedDate = value; OnPropertyChanged("ModifiedDate"); } }

        public bool IsIncluded { get { return _isIncluded; } set { _isIncluded = value; OnPropertyChanged("IsIncluded"); } }
        /// <summary>
        /// IsEligible is always true and has no setter, so it never raises a change notification.
        /// </summary>
        public bool IsEligible { get { return true; } }
        public bool IsAncestorIncluded { get { return _isAncestorIncluded; } set { _isAncestorIncluded = value; OnPropertyChanged("IsAncestorIncluded"); } }
        public bool HasExcludedDescendents { get { return _hasExcludedDescendents; } set { _hasExcludedDescendents = value; OnPropertyChanged("HasExcludedDescendents"); } }
        public bool HasIncludedDescendents { get { return _hasIncludedDescendents; } set { _hasIncludedDescendents = value; OnPropertyChanged("HasIncludedDescendents"); } }

        public bool IsAffected { get { return _isAffected; } set { _isAffected = value; OnPropertyChanged("IsAffected"); } }

        private void OnPropertyChanged(string propertyName)
        {
            // Raising the event with no subscribers would throw NullReferenceException, so this
            // check skips it.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
