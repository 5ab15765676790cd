/*
 * Hosts the restore wizard by keeping one step at a time in ContentPanel: start, machine select,
 * type select, please-wait, then the status panel. A single RestoreSpec is shared by reference
 * with each step, which fills in its part, and each step's OnNext handler here builds the next
 * step. Refresh chooses the entry point: a notice if another user is restoring, the status panel
 * if a restore is under way, or a fresh start panel otherwise. The status panel is created once
 * and reused.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SolmeRen.ViewModels;
using SOLROTIA.Restore;
using SOLROTIA.Common;
using System.Threading;
using SolmeRen.Controls;

namespace SolmeRen.Panels {
    /// <summary>
    /// Interaction logic for RestorePanel.xaml
    /// </summary>
    public partial class RestorePanel : UserControl {

        public enum RestoreType {
            Partial,
            Full
        }
        /// <summary>
        /// One restore request, filled in by the wizard steps and passed to the view model by
        /// StartRestore.
        /// </summary>
        public class RestoreSpec {
            public Guid SourceMachineStorageID;
            public RestoreType Type;
            /// <summary>
            /// When true at the please-wait step, the wizard returns to its start instead of
            /// restoring.
            /// </summary>
            public Boolean Canceled;
        }

        private RestoreSpec spec;
        /// <summary>
        /// Built once in the constructor and reused, so its OnNew handler is attached only once.
        /// </summary>
        private RestoreStatusPanel statusPanel;
        private RestoreViewModel viewModel; 

        public RestorePanel(RestoreViewModel restoreViewModel) {
            InitializeComponent();
            this.viewModel = restoreViewModel;
            this.statusPanel = new RestoreStatusPanel(restoreViewModel);
            this.statusPanel.OnNew += new EventHandler<EventArgs>(statusPanel_OnNew);
            this.Refresh();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
        }
        internal void Refresh() {
            // When another user is restoring, only the notice is shown; the content panel and spec
            // stay as they were.
            if (RestoreEngine.Instance.RestoringAnotherUser) {
                this.RestoringOtherUser.Visibility = Visibility.Visible;
            }
            else {
                this.RestoringOtherUser.Visibility = Visibility.Collapsed;
                this.ContentPanel.Children.Clear();
                // A fresh spec on each Refresh keeps choices from an earlier run out of the next
                // one.
                spec = new RestoreSpec();

                if (RestoreEngine.Instance.InProgress) {
                    ContentPanel.Children.Add(statusPanel);
                }
                else {
                    RestoreStartPanel startPanel = new RestoreStartPanel();
                    startPanel.OnNext += new EventHandler<EventArgs>(start_OnNext);
                    ContentPanel.Children.Add(startPanel);
                }
            }
        }
        private void statusPanel_OnNew(object sender, EventArgs e) {
            RestoreStartPanel startPanel = new RestoreStartPanel();
            startPanel.OnNext += new EventHandler<EventArgs>(start_OnNext);

            ContentPanel.Children.Clear();
            ContentPanel.Children.Add(startPanel);
        }
        private void start_OnNext(object sender, EventArgs e) {
            Dictionary<Guid, String> candidateList = RestoreEngine.Instance.GetRestoreCandidates();
            // With exactly one candidate, the machine step is skipped: the loop just takes the
            // single key, then control goes straight to the type step.
            if (candidateList.Count == 1) {
                foreach (Guid id in candidateList.Keys) {
                    spec.SourceMachineStorageID = id;
                }
                selectMachine_OnNext(sender, e);
            }
            else {
                RestoreMachineSelectPanel selectPanel =
                    new RestoreMachineSelectPanel(RestoreEngine.Instance, spec);
                selectPanel.OnNext += new EventHandler<EventArgs>(selectMachine_OnNext);

                ContentPanel.Children.Clear();
                ContentPanel.Children.Add(selectPanel);
            }
        }
        private void selectMachine_OnNext(object sender, EventArgs e) {
            ContentPanel.Children.Clear();
            RestoreTypeSelectPanel typePanel =
                new RestoreTypeSelectPanel(spec);
            typePanel.OnNext += new EventHandler<EventArgs>(selectType_OnNext);

            ContentPanel.Children.Add(typePanel);
        }
        private void selectType_OnNext(object sender, EventArgs e) {
            ContentPanel.Children.Clear();
            RestorePleaseWaitPanel pleasePanel =
                new RestorePleaseWaitPanel(spec);
            pleasePanel.OnNext += new EventHandler<EventArgs>(pleaseWait_OnNext);

            ContentPanel.Children.Add(pleasePanel);
        }
        private void pleaseWait_OnNext(object sender, EventArgs e) {
            // The wait panel raises OnNext whether or not the spec was canceled; a canceled spec
            // resets the wizard by running Refresh through Dispatcher.Invoke.
            if (!spec.Canceled) {
                StartRestore();
            }
            else {
                this.Dispatcher.Invoke(new ThreadStart(delegate() {
                    this.Refresh();
                }));
            }
        }

        private void StartRestore() {
            // CreateRestore runs on the calling thread before the UI switches to the status panel.
            viewModel.CreateRestore(spec);
            this.Dispatcher.Invoke(new ThreadStart(delegate() {
                this.ContentPanel.Children.Clear();
                ControlHelper.GetParentWindow(this);
                ContentPanel.Children.Add(statusPanel);
            }));
        }
    }
}
