/*
 * Drives the home view over a HomeViewModel: it rebuilds the message list, turns clicks on the
 * backup, restore and help areas into events for the hosting code, and toggles hover highlights.
 * ShowMessages runs its whole rebuild through the UI dispatcher. The status link picks its event
 * from the model's IsRestoring flag. Unloading the control records the current time as the last
 * message view in the persisted store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SOLROTIA.Restore;
using SOLROTIA.LocalServer;
using SolmeRen.ViewModels;
using SOLROTIA.Messaging;
using SOLROTIA.Common;
using SolmeRen.Controls;
using SolmeRen.Properties;
using SolmeRen.Messaging;

namespace SolmeRen.Panels {
    /// <summary>
    /// Interaction logic for HomePanel.xaml
    /// </summary>
    public partial class HomePanel : UserControl {
        /// <summary>
        /// Raised so the host can switch views; every raise checks for subscribers first, so with
        /// none attached a click does nothing.
        /// </summary>
        public event EventHandler<EventArgs> BackupClicked;
        public event EventHandler<EventArgs> RestoreClicked;
        public event EventHandler<EventArgs> HelpClicked;

        /// <summary>
        /// Kept so StatusLink_Click can read IsRestoring; the same object is the binding context.
        /// </summary>
        private HomeViewModel model;

        public HomePanel(HomeViewModel model) {
            this.model = model;
            this.DataContext = model;
            InitializeComponent();
        }
        public void ShowMessages(IEnumerable<ClientMessage> messages) {

            // Invoke is synchronous, so the caller waits until the UI thread has rebuilt the
            // panel. The messages sequence is enumerated twice inside (Count and foreach), so a
            // lazy sequence is evaluated twice.
            this.Dispatcher.Invoke(new ThreadStart(delegate() {
                // Clearing first makes each call replace the list rather than append to it.
                MessagePanel.Children.Clear();
                // Looked up once and handed to every MessageItem.
                Window mainWindow = ControlHelper.GetParentWindow(this);

                int messageCount = messages.Count();
                int newMessageCount = 0;

                foreach (ClientMessage message in messages) {
                    MessageItem item = new MessageItem(mainWindow, message);
                    if (item.IsNewMessage) {
                        newMessageCount++;
                    }
                    MessagePanel.Children.Add(item);
                }
                // An empty sequence gets a placeholder line styled with the HeaderText resource;
                // FindResource throws if that resource cannot be found.
                if (messageCount == 0) {
                    TextBlock noMessage = new TextBlock() { 
                        Text="You have no messages.", 
                        Style=(Style)FindResource("HeaderText"), 
                        Margin = new Thickness(5, 0, 0, 0) 
                    };
                    MessagePanel.Children.Add(noMessage);
                }
                // Chooses singular or plural: 3 new items give "(3 new messages)", 1 gives "(1 new
                // message)", 0 clears the text.
                if (newMessageCount > 1) {
                    MessageInfo.Text = "(" + newMessageCount + " new messages)";
                }
                else if (newMessageCount > 0) {
                    MessageInfo.Text = "(" + newMessageCount + " new message)";
                }
                else {
                    MessageInfo.Text = "";
                }
                MessagePanel.Visibility = Visibility.Visible;
            }));
        }
        private void StatusLink_Click(object sender, RoutedEventArgs e) {
            // While a restore runs, the link leads to the restore view; otherwise it leads to the
            // backup view.
            if (model.IsRestoring) {
                if (this.RestoreClicked != null) {
                    this.RestoreClicked(this, new EventArgs());
                }
            }
            else {
                if (this.BackupClicked != null) {
                    this.BackupClicked(this, new EventArgs());
                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
            // Stamps local time, not UTC, as the last message view each time the home view is
            // unloaded.
            SOLROTIA.Common.PersistedStore.CurrentStore.Instance.LastMessageView = DateTime.Now;
        }

        private void BackupPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (this.BackupClicked != null) {
                this.BackupClicked(this, new EventArgs());
            }
        }
        private void RestorePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (this.RestoreClicked != null) {
                this.RestoreClicked(this, new EventArgs());
            }
        }
        private void HelpPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (this.HelpClicked != null) {
                this.HelpClicked(this, new EventArgs());
            }
        }

        /// <summary>
        /// Hover shows two highlight elements per area and leaving collapses them, so hidden
        /// highlights take no layout space.
        /// </summary>
        private void BackupPanel_MouseEnter(object sender, MouseEventArgs e) {
            BackupHilight1.Visibility = Visibility.Visible;
            BackupHilight2.Visibility = Visibility.Visible;
        }
        private void BackupPanel_MouseLeave(object sender, MouseEventArgs e) {
            BackupHilight1.Visibility = Visibility.Collapsed;
            BackupHilight2.Visibility = Visibility.Collapsed;
        }
        private void RestorePanel_MouseEnter(object sender, MouseEventArgs e) {
            RestoreHilight1.Visibility = Visibility.Visible;
            RestoreHilight2.Visibility = Visibility.Visible;
        }
        private void RestorePanel_MouseLeave(object sender, MouseEventArgs e) {
            RestoreHilight1.Visibility = Visibility.Collapsed;
            RestoreHilight2.Visibility = Visibility.Collapsed;
        }
        private void HelpPanel_MouseEnter(object sender, MouseEventArgs e) {
            HelpHilight1.Visibility = Visibility.Visible;
            HelpHilight2.Visibility = Visibility.Visible;
        }
        private void HelpPanel_MouseLeave(object sender, MouseEventArgs e) {
            HelpHilight1.Visibility = Visibility.Collapsed;
            HelpHilight2.Visibility = Visibility.Collapsed;
        }

        private void MyAccountLink_Click(object sender, RoutedEventArgs e) {
            // The account address comes from the resource file rather than from a constant here.
            ControlHelper.LaunchLink(Properties.Resources.MyAccountURL);
        }
    }
}
