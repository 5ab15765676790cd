/*
 * A tray menu item that switches between two states. In the "Pause Backup" state it shows a
 * drop-down of 2, 4 and 8 hour buttons, and each button raises PauseClicked with its duration. In
 * the "Resume Backup" state the drop-down is empty, and clicking the item raises ResumeClicked.
 * The owner calls SetPauseMenu and SetResumeMenu to switch states. Both run on the dispatcher of
 * the thread that built the item, so they can be called from other threads.
 */
using System;
using System.Windows.Forms;
using System.Windows.Threading;

namespace SolmeRen.Menus
{
    class PauseMenuItem : ToolStripMenuItem
    {
        public event EventHandler<PauseBackupEventArgs> PauseClicked;
        public event EventHandler<EventArgs> ResumeClicked;

        /// <summary>
        /// This captures the dispatcher of the thread that runs the constructor, and all later menu
        /// changes are marshalled to that thread.
        /// </summary>
        Dispatcher dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        public PauseMenuItem()
        {
            // Click fires in both states; ResumeMenu_Click raises ResumeClicked only for the
            // "Resume Backup" item, which has no drop-down.
            this.Click += ResumeMenu_Click;

            // The three duration buttons are created once and added to the drop-down again on each
            // switch back to the pause state.
            Menu2Hour = new ToolStripButton("2 hours");
            Menu2Hour.Click += menu2_Click;
            
            Menu4Hour = new ToolStripButton("4 hours");
            Menu4Hour.Click += menu4_Click;

            Menu8Hour = new ToolStripButton("8 hours");
            Menu8Hour.Click += menu8_Click;

            // A new item always starts in the pause state.
            SetPauseMenu();
        }

        public void SetPauseMenu()
        {
            // Invoke blocks the calling thread until the update has run on the captured
            // dispatcher's thread.
            dispatcher.Invoke(() =>
            {
                // The drop-down is cleared first so that repeated calls do not add the duration
                // buttons twice.
                DropDownItems.Clear();
                this.Text = "Pause Backup";
                DropDownItems.Add(Menu2Hour);
                DropDownItems.Add(Menu4Hour);
                DropDownItems.Add(Menu8Hour);                
            });
        }

        public void SetResumeMenu()
        {
            dispatcher.Invoke(() =>
            {
                Text = "Resume Backup";
                DropDownItems.Clear();
            });
        }

        void ResumeMenu_Click(object sender, EventArgs e)
        {            
            // An empty drop-down is the marker for the resume state. In the pause state a click on
            // the parent item does nothing.
            if (DropDownItems.Count == 0 && ResumeClicked != null)
                ResumeClicked(this, new EventArgs());
          }

        void menu2_Click(object sender, EventArgs e)
        {
            if (PauseClicked != null)
                PauseClicked(this, new PauseBackupEventArgs() { DurationMS = Globals.Pause2HoursInMS });
        }

        void menu4_Click(object sender, EventArgs e)
        {
            if (PauseClicked != null)
                PauseClicked(this, new PauseBackupEventArgs() { DurationMS = Globals.Pause4HoursInMS });
        } 

        void menu8_Click(object sender, EventArgs e)
        {
            if (PauseClicked != null)
                PauseClicked(this, new PauseBackupEventArgs() { DurationMS = Globals.Pause8HoursInMS });
        }

        void Menu15Seconds_Click(object sender, EventArgs e)
        {
            if (PauseClicked != null)
                PauseClicked(this, new PauseBackupEventArgs() { DurationMS = 15000 });         
        }

        ToolStripItem Menu2Hour;
        ToolStripItem Menu4Hour;
        ToolStripItem Menu8Hour;
    }
}
