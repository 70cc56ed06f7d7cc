/*
 * Runs one backup each time the button is pressed or, in an unattended start, once when the window
 * is shown. The dump runs on a pool thread, and progress arrives through the shared CostumEvents
 * instance and the deletion event. Old backups are deleted at one of three points: after the last
 * dump, after the zip when compressToZip is set, or at once when nothing was queued. The
 * deletion-done event then ends the run by re-enabling the button or closing the window. Handlers
 * fire on worker threads, so every control change is posted through RunOnUIThread.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using MyInterfaces;

namespace mysql_backup
{
    /// <summary>
    /// Shows the settings, starts a backup run and, once it is over, deletes old backups. With
    /// runatstart the run starts when the window is shown and the window closes when it is over.
    /// </summary>
    public class Form1 : Form
    {
        private IMySQLDump _IMySQLDump = new MySQLDump();
        private IDeleteOldBackups _IDeleteOldBackups = new DeleteOldBackups.DeleteOldBackups();
        /// <summary>
        /// RssURL is read once, when the window is built, so editing it in the grid only takes
        /// effect at the next start.
        /// </summary>
        private IVersionCheck _IVersionCheck = new VersionCheck.VersionCheck(Properties.Settings.Default.RssURL);
        private CostumEvents myCustomEvents = CostumEvents.CostumEventsinstance;
        private bool _runatstart;

        private Button buttonBackupNow = new Button();
        private Label labelStatus = new Label();
        private Label labelVersion = new Label();

        public Form1(bool runatstart)
        {
            _runatstart = runatstart;
            Text = "mysql_backup";
            Width = 600;
            Height = 650;

            PropertyGrid settingsGrid = new PropertyGrid();
            settingsGrid.Dock = DockStyle.Fill;
            settingsGrid.SelectedObject = Properties.Settings.Default;

            Button buttonSave = new Button();
            buttonSave.Text = "Save settings";
            buttonSave.AutoSize = true;
            // The grid edits the live settings object, so changes apply to the next run at once;
            // Save only keeps them for later starts.
            buttonSave.Click += (sender, e) => Properties.Settings.Default.Save();

            buttonBackupNow.Text = "Backup now";
            buttonBackupNow.AutoSize = true;
            buttonBackupNow.Click += (sender, e) => StartBackup();

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 35;
            buttons.Controls.Add(buttonSave);
            buttons.Controls.Add(buttonBackupNow);

            labelStatus.Dock = DockStyle.Bottom;
            labelVersion.Dock = DockStyle.Bottom;
            labelVersion.Text = "Checking for a newer version...";

            Controls.Add(settingsGrid);
            Controls.Add(buttons);
            Controls.Add(labelStatus);
            Controls.Add(labelVersion);

            myCustomEvents.DumpCounterChanged += Form1_DumpCounterChanged;
            myCustomEvents.ZipCounterChanged += Form1_ZipCounterChanged;
            _IDeleteOldBackups.LetGuiKnowBackupDeletionIsDoneEvent += Form1_BackupDeletionIsDone;
            // CostumEvents is one static instance that outlives this window, so its handlers are
            // removed on close; otherwise a closed window would still be called. The deletion
            // event needs no removal because its source belongs to this window.
            FormClosed += (sender, e) =>
            {
                myCustomEvents.DumpCounterChanged -= Form1_DumpCounterChanged;
                myCustomEvents.ZipCounterChanged -= Form1_ZipCounterChanged;
            };
            Shown += Form1_Shown;
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            // The feed is read off the UI thread, so a slow source delays neither the window nor
            // the unattended run.
            ThreadPool.QueueUserWorkItem(state => CheckVersion());

            if (_runatstart)
            {
                StartBackup();
            }
        }

        /// <summary>
        /// The assembly version is a plain dotted number, which NewVersionAvailable can compare.
        /// </summary>
        private void CheckVersion()
        {
            String installedVersion = typeof(Form1).Assembly.GetName().Version.ToString();
            String message;

            if (_IVersionCheck.NewVersionAvailable(installedVersion))
            {
                message = "A newer version is available: " + _IVersionCheck.GetLatestVersionOnServer();
            }
            else
            {
                message = "No newer version found (installed " + installedVersion + ")";
            }
            RunOnUIThread(() => labelVersion.Text = message);
        }

        /// <summary>
        /// The run goes on a worker thread, so that a slow or unreachable server does not block
        /// the window; its errors are shown in the window, without a dialog.
        /// </summary>
        private void StartBackup()
        {
            buttonBackupNow.Enabled = false;
            labelStatus.Text = "Backup running...";

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    _IMySQLDump.DoWorkOnDump();

                    // With no requests queued, no DumpCounterChanged arrives to start the
                    // deletion, so it is started here. Otherwise the counter or zip handler takes
                    // over.
                    if (_IMySQLDump.GetNumberOfDumpRequests() == 0)
                    {
                        DeleteOldBackups();
                    }
                }
                catch (Exception ex)
                {
                    // ShowRunOver re-enables the button and, in an unattended run, closes the
                    // window, so a failure still ends the program.
                    RunOnUIThread(() => ShowRunOver("Backup failed: " + ex.Message));
                }
            });
        }

        private void Form1_DumpCounterChanged(int dumpCounter)
        {
            // Runs on whatever thread raised the event, so the label change is posted rather than
            // made here.
            int numberOfDumpRequests = _IMySQLDump.GetNumberOfDumpRequests();
            RunOnUIThread(() => labelStatus.Text = "Dumps finished: " + dumpCounter + " of " + numberOfDumpRequests);

            // Example: with 6 requests and compressToZip off, the event carrying 6 starts the
            // deletion. With compressToZip on, the zip event starts it instead, so old backups go
            // only once the new one is complete.
            if (dumpCounter == numberOfDumpRequests && Properties.Settings.Default.compressToZip == false)
            {
                DeleteOldBackups();
            }
        }

        private void Form1_ZipCounterChanged(int zipCounter)
        {
            RunOnUIThread(() => labelStatus.Text = "Zip written, deleting old backups...");
            // Deletion runs on the thread that raised the zip event, not on the UI thread.
            DeleteOldBackups();
        }

        private void DeleteOldBackups()
        {
            // The prefix is trimmed so that spaces around the setting do not become part of the
            // name searched for.
            _IDeleteOldBackups.DeleteBackupsNow(Properties.Settings.Default.baseDirForBackup,
                Properties.Settings.Default.NameForBackup.Trim(), Properties.Settings.Default.keepXBackups);
        }

        private void Form1_BackupDeletionIsDone()
        {
            // A successful run ends here, after deletion, whether or not anything was deleted;
            // this is what closes an unattended run.
            RunOnUIThread(() => ShowRunOver("Backup finished at " + DateTime.Now.ToString("HH:mm:ss")));
        }

        /// <summary>
        /// Touches controls, so it must run on the UI thread; every caller reaches it through
        /// RunOnUIThread.
        /// </summary>
        private void ShowRunOver(String message)
        {
            labelStatus.Text = message;
            buttonBackupNow.Enabled = true;

            if (_runatstart)
            {
                Close();
            }
        }

        /// <summary>
        /// The counters and the deletion report from worker threads; a window that is already
        /// closed drops the message.
        /// </summary>
        private void RunOnUIThread(Action action)
        {
            try
            {
                // BeginInvoke posts without waiting, so a worker never blocks on the UI thread.
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
