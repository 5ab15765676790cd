/*
 * Exposes backup progress to data-bound views. RefreshStatus pulls a SimpleBackupStats snapshot
 * from DatabaseProxy and copies its counts into properties whose setters raise change
 * notifications for the raw, formatted and message forms. It then picks a milestone message for
 * the global ClientMessageBroker from the file-count ratio. The snapshot stays in the status field
 * so the message getters can format it whenever the view reads them. Pause state changes only
 * through SetPauseState, which raises one of three events, and RefreshStatus does nothing while a
 * pause is requested or in effect.
 */
using System;
using System.Windows;
using System.Windows.Threading;

using SolmeRen.Messaging;
using SOLROTIA.Common.DataTypes;
using SOLROTIA.Logging;
using SOLROTIA.Database;

using SOLROTIA.Restore;
using SOLROTIA.Messaging;

namespace SolmeRen.ViewModels
{
    public class BackupViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// IsPausing and Paused are handled alike by RefreshStatus; they differ only in which event
        /// SetPauseState raises.
        /// </summary>
        public enum PauseStates
        {
            Paused,
            IsPausing,
            NotPaused
        }

        public BackupViewModel()
        {
            // Assigned directly rather than through SetPauseState, so constructing the view model
            // raises no ResumeInvoked.
            this.PauseState = PauseStates.NotPaused;
        }

        public event EventHandler<PauseBackupEventArgs> PauseInvoked;
        public event EventHandler<EventArgs> PauseCompleteInvoked;
        public event EventHandler<EventArgs> ResumeInvoked;
        public PauseStates PauseState
        {
            get;
            private set;
        }

        /// <summary>
        /// Latest snapshot from DatabaseProxy; null until the first refresh, and the message
        /// getters return an empty string while it is null.
        /// </summary>
        SimpleBackupStats status;

        // This is the aggregate protected bytes to total bytes (I.e. Backup percent by size)
        double percentComplete;
        /// <summary>
        /// A ratio from 0 to 1, not a 0–100 value; for example 512 protected of 2048 total bytes
        /// gives 0.25.
        /// </summary>
        public double PercentComplete
        {
            get
            { return this.percentComplete; }
            private set
            {
                // Besides this property, the setter raises change notifications for the two
                // dependent names, so bound text re-reads the status-based message too.
                this.percentComplete = value;
                this.OnPropertyChanged("PercentComplete");
                this.OnPropertyChanged("PercentCompleteMessage");
                this.OnPropertyChanged("PercentCompleteFormatted");
            }
        }
        public string PercentCompleteMessage
        {
            get
            {
                if (status != null)
                    return BackupStatusFormatter.GetStatusByBytesString(status);
                else
                    return "";
            }
        }
        // This is the aggregate protected count to total file count (i.e. Backup percent by count)
        double percentCompleteCount;
        public double PercentCompleteCount
        {
            get
            { return this.percentCompleteCount; }
            private set
            {
                this.percentCompleteCount = value;
                this.OnPropertyChanged("PercentCompleteCountMessage");
                this.OnPropertyChanged("PercentCompleteCountFormatted");
            }
        }

        public string PercentCompleteCountMessage
        {
            get
            {
                if (status != null)
                    return BackupStatusFormatter.GetStatusByFileString(status);
                else
                    return "";
            }
        }

        long totalFileCount;
        public long TotalFileCount
        {
            get { return totalFileCount; }
            private set
            {
                totalFileCount = value;
                this.OnPropertyChanged("TotalFileCount");
                this.OnPropertyChanged("TotalFileCountFormatted");
            }
        }
        public string TotalFileCountFormatted
        {
            // Group-separated with the current culture, e.g. 1234567 shows as "1,234,567" and 0 as
            // "0" rather than an empty string.
            get { return TotalFileCount.ToString("#,##0"); }
        }

        long protectedFileCount;
        public long ProtectedFileCount
        {
            get { return protectedFileCount; }
            private set
            {
                protectedFileCount = value;
                this.OnPropertyChanged("ProtectedFileCount");
                this.OnPropertyChanged("ProtectedFileCountFormatted");
            }
        }

        public string ProtectedFileCountFormatted
        {
            get { return this.ProtectedFileCount.ToString("#,##0"); }
        }

        long unprotectedFileCount;
        public long UnprotectedFileCount
        {
            get { return unprotectedFileCount; }
            private set
            {
                unprotectedFileCount = value;
                this.OnPropertyChanged("UnprotectedFileCount");
                this.OnPropertyChanged("UnprotectedFileCountFormatted");
            }
        }
        public string UnprotectedFileCountFormatted
        {
            get { return this.UnprotectedFileCount.ToString("#,##0"); }
        }
        
        long unprotectableFileCount;
        public long UnprotectableFileCount
        {
            get { return unprotectableFileCount; }
            private set
            {
                unprotectableFileCount = value;
                this.OnPropertyChanged("UnprotectableFileCount");
                this.OnPropertyChanged("UnprotectableFileDetails");
            }
        }
        public string UnprotectableFileDetails
        {
            get
            {
                if (status != null)
                    return BackupStatusFormatter.GetUnprotectableFileDetails(status);
                else
                    return "";
            }
        }
        public string SourcePCName
        {
            get
            {
                // Read from the environment on every get rather than stored.
                return Environment.MachineName;
            }
        }
        string sourcePCName = String.Empty;

        public void RefreshStatus()
        {
            // While a pause is requested or active, the database is not queried and every property
            // keeps its last value.
            if ((PauseState == PauseStates.Paused) || (PauseState == PauseStates.IsPausing))
                return;

            // Stored before any setter runs, so the message getters notified by those setters
            // already format the new snapshot.
            status = DatabaseProxy.GetStatus();
            // The field has already been overwritten, so after a null result the message getters
            // return empty strings while the counts and ratios keep their previous values.
            if (status == null)
                return;
            
            ProtectedFileCount = status.ProtectedFiles;
            TotalFileCount = status.TotalFiles;
            // Derived rather than read from the snapshot, e.g. 10 total and 7 protected gives 3.
            UnprotectedFileCount = status.TotalFiles - status.ProtectedFiles;
            // Both operands are cast to double to avoid integer division, and a zero total yields
            // 0 instead of NaN.
            PercentComplete = status.TotalBytes == 0 ? 0 : (double)status.ProtectedBytes / (double)status.TotalBytes;
            PercentCompleteCount = status.TotalFiles == 0 ? 0 : (double)status.ProtectedFiles / (double)status.TotalFiles;

            // The milestone bands below are chosen from the ratio by file count.
            this.UpdateStatusMessage(this.PercentCompleteCount);
        }

        /// <summary>
        /// Holds at most one milestone message: each band removes the other three identifiers and
        /// adds its own only if GetMessage finds none, so repeated refreshes within a band add no
        /// duplicates. Bands: exactly 1 is complete, above 0.745 is 75%, 0.495 up to 0.745 is 50%,
        /// 0.245 up to 0.495 is 25%, and anything lower clears all four.
        /// </summary>
        private void UpdateStatusMessage(double percentComplete)
        {
            // Exact equality, so a ratio just under 1 such as 999 of 1000 files still lands in the
            // 75% band.
            if (percentComplete == 1)
            {
                ClientMessageBroker.Instance.RemoveMessage("49DE59E3-F83E-459F-8B4A-DF4E558D19D2");
                ClientMessageBroker.Instance.RemoveMessage("A9959EE2-DF3C-4C3A-8E5D-415CFE597E5F");
                ClientMessageBroker.Instance.RemoveMessage("83102F12-EC69-49ED-AD3B-1720805C5FBA");
                if (ClientMessageBroker.Instance.GetMessage("4F6AAC1D-48EC-4DE2-897B-FD4E34BD1060", true) == null)
                    ClientMessageBroker.Instance.AddMessage("4F6AAC1D-48EC-4DE2-897B-FD4E34BD1060", MessageType.Info , MessagePriority.Normal, MessageScope.Global, "All of your files are backed up.");
            }
            else if (percentComplete > 0.745)
            {
                ClientMessageBroker.Instance.RemoveMessage("A9959EE2-DF3C-4C3A-8E5D-415CFE597E5F");
                ClientMessageBroker.Instance.RemoveMessage("83102F12-EC69-49ED-AD3B-1720805C5FBA");
                ClientMessageBroker.Instance.RemoveMessage("4F6AAC1D-48EC-4DE2-897B-FD4E34BD1060");
                if (ClientMessageBroker.Instance.GetMessage("49DE59E3-F83E-459F-8B4A-DF4E558D19D2", true) == null)
                    ClientMessageBroker.Instance.AddMessage("49DE59E3-F83E-459F-8B4A-DF4E558D19D2", MessageType.Info, MessagePriority.Normal, MessageScope.Global, "Your backup is more than 75% complete.");
            }
            else if (percentComplete >= 0.495 && percentComplete < 0.745)
            {
                ClientMessageBroker.Instance.RemoveMessage("83102F12-EC69-49ED-AD3B-1720805C5FBA");
                ClientMessageBroker.Instance.RemoveMessage("49DE59E3-F83E-459F-8B4A-DF4E558D19D2");
                ClientMessageBroker.Instance.RemoveMessage("4F6AAC1D-48EC-4DE2-897B-FD4E34BD1060");
                if (ClientMessageBroker.Instance.GetMessage("A9959EE2-DF3C-4C3A-8E5D-415CFE597E5F", true) == null)
                    ClientMessageBroker.Instance.AddMessage("A9959EE2-DF3C-4C3A-8E5D-415CFE597E5F", MessageType.Info, MessagePriority.Normal, MessageScope.Global, "Your backup is more than 50% complete.");
            }
            else if (percentComplete >= 0.245 && percentComplete < 0.495)
            {
                ClientMessageBroker.Instance.RemoveMessage("A9959EE2-DF3C-4C3A-8E5D-415CFE597E5F");
                ClientMessageBroker.Instance.RemoveMessage("49DE59E3-F83E-459F-8B4A-DF4E558D19D2");
                ClientMessageBroker.Instance.RemoveMessage("4F6AAC1D-48EC-4DE2-897B-FD4E34BD1060");
                if (ClientMessageBroker.Instance.GetMessage("83102F12-EC69-49ED-AD3B-1720805C5FBA", true) == null)
                    ClientMessageBroker.Instance.AddMessage("83102F12-EC69-49ED-AD3B-1720805C5FBA", MessageType.Info, MessagePriority.Normal, MessageScope.Global, "Your backup is more than 25% complete.");
            }
            else
            {
                ClientMessageBroker.Instance.RemoveMessage("83102F12-EC69-49ED-AD3B-1720805C5FBA");
                ClientMessageBroker.Instance.RemoveMessage("A9959EE2-DF3C-4C3A-8E5D-415CFE597E5F");
                ClientMessageBroker.Instance.RemoveMessage("49DE59E3-F83E-459F-8B4A-DF4E558D19D2");
                ClientMessageBroker.Instance.RemoveMessage("4F6AAC1D-48EC-4DE2-897B-FD4E34BD1060");
            }
        }

        /// <summary>
        /// durationMS is only passed on when state is IsPausing; for the other two states it is
        /// ignored.
        /// </summary>
        public void SetPauseState(PauseStates state, long durationMS = 0)
        {
            // Set before the event fires, so handlers that read PauseState already see the new
            // value.
            this.PauseState = state;
            switch (state)
            {
                case PauseStates.Paused:
                    if(this.PauseCompleteInvoked != null)
                        this.PauseCompleteInvoked(this, null);
                    break;
                case PauseStates.IsPausing:
                    if (this.PauseInvoked != null)
                        this.PauseInvoked(this, new PauseBackupEventArgs() { DurationMS = durationMS });
                    break;
                case PauseStates.NotPaused:
                    if (this.ResumeInvoked != null)
                        this.ResumeInvoked(this, null);
                    break;
                default:
                    break;
            }
        }
    }
}
