using System.Windows;

using SolmeRen.Messaging;
using SOLROTIA.Messaging;

using System.Windows.Controls;
using SOLROTIA.Restore;


namespace SolmeRen.ViewModels
{
    public class HomeViewModel : NotifyPropertyChangedBase
    {
        public HomeViewModel()
        {
        }
        /// <summary>
        /// Reads the restore engine on every get. This class raises no change notice for it, so
        /// bindings update only when the value is read again.
        /// </summary>
        public bool IsRestoring
        {
            get { return RestoreEngine.Instance.InProgress; }
        }
    }
}
