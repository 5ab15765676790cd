/*
 * Wizard step that lists the machines with restorable backups in a combo box and writes the chosen
 * machine's ID into the shared RestoreSpec. The constructor fills the list from the restore
 * engine, marks the current PC and preselects the engine's earlier choice. Pressing Next stores
 * the ID and raises OnNext so the host moves to the next step.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SOLROTIA.Restore;

namespace SolmeRen.Panels {
    /// <summary>
    /// Interaction logic for RestoreMachineSelectPanel.xaml
    /// </summary>
    public partial class RestoreMachineSelectPanel : RestoreWizardPanel {

        /// <summary>
        /// Same object the host and later steps hold; this panel only sets SourceMachineStorageID.
        /// </summary>
        RestorePanel.RestoreSpec spec;

        public RestoreMachineSelectPanel(RestoreEngine restoreEngine, RestorePanel.RestoreSpec spec) {
            this.spec = spec;
            InitializeComponent();

            Dictionary<Guid, String> candidates = restoreEngine.GetRestoreCandidates();
            foreach (Guid machineID in candidates.Keys) {
                MachineComboBoxItem item = new MachineComboBoxItem();
                item.Content = candidates[machineID];
                item.Key = machineID;
                item.Value = candidates[machineID];
                // Only the displayed Content gets the suffix; Value keeps the plain name.
                if (machineID == restoreEngine.DestinationMachine) {
                    item.Content += " (This PC)";
                }
                // Preselection compares names, not IDs, and applies only when the engine reports
                // an earlier choice.
                if (restoreEngine.IsCandidateSelected && restoreEngine.SourceMachineName == candidates[machineID]) {
                    item.IsSelected = true;
                }
                MachineComboBox.Items.Add(item);
            }
            // Falls back to the first entry when nothing was preselected.
            if (MachineComboBox.SelectedIndex == -1) {
                MachineComboBox.SelectedIndex = 0;
            }
        }
        private void NextButton_Click(object sender, RoutedEventArgs e) {
            // With no selection, Next does nothing and the wizard stays on this step.
            if (MachineComboBox.SelectedValue == null) {
                return;
            }
            Guid selectedId = ((MachineComboBoxItem)MachineComboBox.SelectedValue).Key;
            spec.SourceMachineStorageID = ((MachineComboBoxItem)MachineComboBox.SelectedValue).Key;
            this.RaiseOnNext();
        }

        /// <summary>
        /// Combo entry carrying the machine ID alongside its plain name, since Content may carry
        /// the " (This PC)" suffix.
        /// </summary>
        private class MachineComboBoxItem : ComboBoxItem {
            public Guid Key {
                get;
                set;
            }
            public string Value {
                get;
                set;
            }
        }
    }
}
