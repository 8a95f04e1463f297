/*
 * Shows the state of an add-in update and lets the user install it, skip it or close the form. The
 * constructor subscribes to in-process download progress messages, which feed OnDownloadUpdate and
 * rewrite the add-in label. Install runs the download on a pool thread, then uses Invoke to run
 * installation and the config update on the UI thread. Skipping writes a UTC timestamp to a deny
 * file, and Install deletes that file. Each UI helper checks InvokeRequired and calls itself again
 * through Invoke, so it can be called from any thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraleLio.Utils.Files;
using DraleLio.Utils.InProcPubSub;
using DraleLio.Utils.Logging;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Admin.Updaters.TelneTec
{
    public partial class TelneTecUpdaterForm : Form
    {
        /// <summary>
        /// Per-user file under local application data; it exists, holding a timestamp, once the
        /// user has skipped an update.
        /// </summary>
        private static readonly string _lastUpdateDenyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
             "DraleLio", "TelneTec", "last_update_deny.txt");

        #region fields
        private ILogger _logger = null;
        /// <summary>
        /// Item2 of each message is the fraction downloaded; a negative value marks a download
        /// error.
        /// </summary>
        private InProcClient<Tuple<string, double>> _downloadProgressReporter;
        #endregion fields

        #region constructor
        public TelneTecUpdaterForm()
        {
            // Progress messages on the "update_downloader" channel go to OnDownloadUpdate, which
            // relies on UpdateLabelText to reach the UI thread.
            _downloadProgressReporter = InProcClient<Tuple<string, double>>.CreateClient(OnDownloadUpdate, "update_downloader");
            _downloadProgressReporter.SubscribeToAll();

            InitializeComponent();
        }
        #endregion constructors

        #region methods
        internal void SetLogger(ILogger logger)
            => _logger = logger;
        /// <summary>
        /// The exit button means either Skip or Close. For example, after a failed install the
        /// Install button is enabled but the label contains "error", so a click closes the form. A
        /// skip does not close the form; it disables Install, so the next click closes.
        /// </summary>
        private void ExitBtn_Click(object sender, EventArgs e)
        {
            // Determine if add-in update was available:
            bool skipped = InstallBtn.Enabled && !AddInLbl.Text.Contains("error", true);
            _logger?.LogInfo($"Update button clicked; skipped = {skipped}");

            if (skipped)
            {
                DisableInstallButton();

                UpdateLabelText(AddInLbl, "Update skipped"); // just in case button disabling fails
                _logger?.LogInfo($"Update skipped by user");

                // Records the moment of the skip by writing the current UTC timestamp into the
                // deny file.
                FileOperations.MultiTryWriteFile(
                    $"{HighResTimestamp.UtcNow().ToUtcIso8601String(3)}",
                    _lastUpdateDenyPath);
            }
            else
            {
                this.Close();
            }
        }
        private void InstallBtn_Click(object sender, EventArgs e)
        {
            _logger?.LogInfo($"Update button clicked");

            // Delete deny file immediately
            try
            {
                // The deny file is removed before the update starts; any failure is swallowed so
                // the update still goes ahead.
                if (File.Exists(_lastUpdateDenyPath))
                    FileOperations.Delete(_lastUpdateDenyPath);
            }
            catch { }

            // Each UI step has its own try so a failure in one does not stop the other or the
            // download.
            try { UpdateLabelText(AddInLbl, "Updating add-in..."); } catch { }
            try { DisableInstallButton(); } catch { }

            // The download runs off the UI thread so the form stays responsive while progress
            // messages update the label.
            Task.Run(() =>
            {
                bool downloaded = false;
                try
                {
                    downloaded = ConfigAppUpdater.DownloadAppUpdate();
                }
                catch (Exception ex)
                {
                    try { _logger?.LogError("Problem downloading add-in", ex); } catch { }
                    // After a download exception the method returns without re-enabling Install,
                    // so no retry is offered.
                    UpdateLabelText(AddInLbl, $"Add-In download error (see {Program.LogFile})");
                    return;
                }

                var cont = new Action(() =>
                {
                    bool installed = false;
                    try
                    {
                        installed = downloaded && ConfigAppUpdater.InstallAppUpdate();
                    }
                    catch (Exception installEx)
                    {
                        _logger?.LogError("Problem installing add-in", installEx);
                        UpdateLabelText(AddInLbl, $"Add-In update error (see {Program.LogFile})");
                    }

                    if (installed)
                    {
                        bool configCheckOnly = false;
                        try
                        {
                            // configCheckOnly is an out argument, so the catch block sees whatever
                            // the callee assigned before throwing, or false.
                            ConfigAppUpdater.UpdateConfigs(true, out configCheckOnly);
                        }
                        catch (Exception configEx)
                        {
                            _logger?.LogError(configCheckOnly ? "Problem checking configs after app update" : "Problem updating configs after app update", configEx);
                            UpdateLabelText(ConfigLbl, $"Config {(configCheckOnly ? "check" : "update")} error (see {Program.LogFile})");
                        }
                        // On success Install stays disabled; the button is not offered again.
                        return;
                    }

                    // Reached only when the install fails or throws; the button comes back as
                    // "Retry Update".
                    EnableInstallButton(postUpdateAttempt: true);
                });

                // Invoke runs the install on the UI thread and blocks this task until it finishes.
                // If the download returns false without throwing, nothing more happens and Install
                // stays disabled.
                if (downloaded)
                    Invoke(cont);
            }).ConfigureAwait(false);
        }
        private void OnDownloadUpdate(Tuple<string, double> updateTpl)
        {
            var percentCompleted = updateTpl.Item2;

            if (percentCompleted < 0)
            {
                UpdateLabelText(AddInLbl, $"Add-In update error (see {Program.LogFile})");
                return;
            }

            // For example, 0.456 becomes Math.Round(45.6, 0) = 46, shown as "[46%]".
            UpdateLabelText(AddInLbl, $"Downloading add-in... [{Math.Round(percentCompleted * 100, 0)}%]");
        }
        /// <summary>
        /// When an update is available, the exit button becomes "Skip Update"; otherwise Install is
        /// greyed out.
        /// </summary>
        internal void SetButtons(bool addinUpdateAvailable)
        {
            if (InstallBtn.InvokeRequired)
            {
                var cont = new Action(() => { SetButtons(addinUpdateAvailable); });
                InstallBtn.Invoke(cont);
                return;
            }

            if (addinUpdateAvailable)
            {
                EnableInstallButton(postUpdateAttempt: false);
            }
            else
            {
                DisableInstallButton();
            }
        }
        /// <summary>
        /// The recursive call runs on the control's thread, where InvokeRequired is false, so it
        /// sets the text directly.
        /// </summary>
        internal void UpdateLabelText(Label lbl, string text)
        {
            if (lbl.InvokeRequired)
            {
                var cont = new Action(() => { UpdateLabelText(lbl, text); });
                lbl.Invoke(cont);
                return;
            }

            lbl.Text = text;
        }
        private void EnableInstallButton(bool postUpdateAttempt)
        {
            var btn = InstallBtn;
            if (btn.InvokeRequired)
            {
                var cont = new Action(() => { EnableInstallButton(postUpdateAttempt); });
                btn.Invoke(cont);
                return;
            }

            btn.BackColor = System.Drawing.Color.Lime;
            btn.ForeColor = System.Drawing.Color.Black;
            btn.FlatAppearance.BorderColor = System.Drawing.Color.Black;
            btn.Enabled = true;

            // After a failed attempt the exit button reads "Close" and Install reads "Retry
            // Update". DisableInstallButton does not reset that Install text.
            this.ExitBtn.Text = postUpdateAttempt ? "Close" : "Skip Update";
            this.ExcelNoteLbl.Visible = true;
            if (postUpdateAttempt)
                this.InstallBtn.Text = "Retry Update";
        }
        private void DisableInstallButton()
        {
            var btn = InstallBtn;
            if (btn.InvokeRequired)
            {
                var cont = new Action(() => { DisableInstallButton(); });
                btn.Invoke(cont);
                return;
            }

            btn.Enabled = false;
            btn.BackColor = System.Drawing.Color.LightGray;
            btn.ForeColor = System.Drawing.Color.Gray;
            btn.FlatAppearance.BorderColor = System.Drawing.Color.Gray;

            // Hiding the note and resetting "Close" returns the form to its no-update look.
            this.ExcelNoteLbl.Visible = false;
            this.ExitBtn.Text = "Close";
        }
        #endregion methods
    }
}
