using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;

namespace SolmeRen.TreeView
{
    /// <summary>
    /// One node of the backup selector tree. A node that can have children holds a placeholder
    /// child until it is first expanded; expanding it loads its children. The expanded nodes are
    /// remembered by Id for the life of the process, so a node built again opens as it was left.
    /// </summary>
    public class TreeViewItemViewModel : INotifyPropertyChanged
    {
        private static readonly HashSet<string> _expandedIds = new HashSet<string>();
        private static readonly TreeViewItemViewModel Placeholder = new TreeViewItemViewModel();

        private bool _isExpanded;
        private bool _isSelected;
        private bool _isLoading;
        private TreeViewItemState _state = TreeViewItemState.Idle;

        public event PropertyChangedEventHandler PropertyChanged;
        public event ItemStateChangeHandler StateChanged;

        private TreeViewItemViewModel()
        {
            Children = new ObservableCollection<TreeViewItemViewModel>();
        }

        protected TreeViewItemViewModel(DispatcherObject owner, TreeViewItemViewModel parent, string id, bool lazyLoadChildren, bool isSelected, bool isSelectable)
        {
            Owner = owner;
            Parent = parent;
            Id = id;
            IsSelectable = isSelectable;
            _isSelected = isSelected;
            Children = new ObservableCollection<TreeViewItemViewModel>();
            if (lazyLoadChildren)
                Children.Add(Placeholder);
        }

        public DispatcherObject Owner { get; private set; }
        public TreeViewItemViewModel Parent { get; private set; }
        public string Id { get; private set; }
        public bool IsSelectable { get; private set; }
        public ObservableCollection<TreeViewItemViewModel> Children { get; private set; }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (value == _isExpanded)
                    return;
                _isExpanded = value;
                lock (_expandedIds)
                {
                    if (value) _expandedIds.Add(Id); else _expandedIds.Remove(Id);
                }
                OnPropertyChanged("IsExpanded");

                if (value)
                    LoadChildren();
                else
                    CancelLoading();
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value == _isSelected)
                    return;
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; OnPropertyChanged("IsLoading"); }
        }

        public TreeViewItemState State
        {
            get { return _state; }
            set
            {
                _state = value;
                OnPropertyChanged("State");
                if (StateChanged != null)
                    StateChanged(this);
            }
        }

        /// <summary>
        /// Opens the node if it was open when last shown.
        /// </summary>
        public void SetExpandedState()
        {
            bool wasExpanded;
            lock (_expandedIds)
            {
                wasExpanded = _expandedIds.Contains(Id);
            }
            if (wasExpanded)
                IsExpanded = true;
        }

        public virtual void LoadChildren()
        {
        }

        public virtual void CancelLoading()
        {
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
