/*
 * Fills an informational window once, in the constructor, from static sources: StringTable,
 * PreviousVersions, DemoAnchor, LicenseManager.Current, AppPaths and UpdateChannel. Buttons then
 * open the license and previous-versions dialogs, back up and send the database for analysis,
 * check for and install updates, export history, open folders and links, and copy diagnostic text
 * to the clipboard. The update check stores its manifest in _updateManifest, and ApplyUpdate_Click
 * does nothing while that field is null. Backup, sending, checking, exporting and downloading run
 * through Task.Run, and their results are written to controls after the await returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Printing;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Devices;
using Torvetia.Services;

namespace Torvetia
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Supplied by the caller; read for ManifestUrl and the values in the copied info, and
        /// passed to UpdateChannel.Check.
        /// </summary>
        private readonly ISettingsRepository _settings;
        /// <summary>
        /// Null until a check reports an update; a later check does not clear it, but it disables
        /// the install button first.
        /// </summary>
        private UpdateManifest _updateManifest;

        public AboutWindow(ISettingsRepository settings, string stopMessage = null)
        {
            InitializeComponent();
            _settings = settings;

            // The stop message is optional; the border is shown only for a non-empty message and
            // otherwise keeps its XAML visibility.
            if (!string.IsNullOrEmpty(stopMessage))
            {
                StopMessageBorder.Visibility = Visibility.Visible;
                StopMessageText.Text = stopMessage;
            }

            HeaderText.Text = StringTable.CachedString4();

            // The panel appears only when PreviousVersions.Latest returns an entry; its UTC
            // creation time is converted to local time before formatting.
            var prev = PreviousVersions.Latest();
            if (prev != null)
            {
                PreviousVersionPanel.Visibility = Visibility.Visible;
                PreviousVersionText.Text =
                    $"{StringTable.CachedString5()}{prev.Version}{StringTable.CachedString6()}{prev.CreatedUtc.ToLocalTime().ToString(StringTable.CachedString7())}{StringTable.CachedString8()}";
            }

            // FormatBuildDate shows the raw table value unchanged when it cannot be parsed as a
            // date.
            BuildDateText.Text = $"{FormatBuildDate(StringTable.CachedString9())}{StringTable.CachedString10()}";

            // This demo-expiry text is the default; RefreshLicenseInfo below replaces it when a
            // governing license has a status.
            var expiry = DemoAnchor.ExpiryUtc;
            string expiryLocal = expiry.ToLocalTime().ToString(StringTable.CachedString11());
            LicenseText.Text = $"{StringTable.CachedString12()}{expiryLocal}";

            var lic = LicenseManager.Current;
            // For a manager that does not govern, the contact deadline is appended only if it
            // comes before the local expiry. For example, with expiry on the 10th, a deadline on
            // the 5th is appended and one on the 12th is not.
            if (lic != null && !lic.Governs)
            {
                var demoStatus = lic.DemoStatusNow();
                if (demoStatus.ContactDeadlineLocal is System.DateTime cd && cd < expiry.ToLocalTime())
                    LicenseText.Text += $"{StringTable.CachedString13()}{cd.ToString(StringTable.CachedString14())}";
            }

            // Runs after the demo text is set, so a governing license's status overwrites it
            // rather than being overwritten.
            RefreshLicenseInfo();

            var licSend = LicenseManager.Current;
            // The click handler checks CanSendDbForAnalysis again, so hiding the panel is not the
            // only guard.
            AnalysisPanel.Visibility = licSend != null && licSend.CanSendDbForAnalysis ? Visibility.Visible : Visibility.Collapsed;

            AppDirText.Text = AppPaths.AppDir;
            AppDirText.ToolTip = AppPaths.AppDir;
            DataRootText.Text = AppPaths.DataRoot;
            DataRootText.ToolTip = AppPaths.DataRoot;
            LogDirText.Text = AppPaths.LogDir;
            LogDirText.ToolTip = AppPaths.LogDir;

            // In dev builds the status line starts with a message that includes the app folder;
            // CheckUpdate_Click later overwrites it.
            if (UpdateChannel.IsDevBuild)
                StatusText.Text = $"{StringTable.CachedString15()}{AppPaths.AppDir}{StringTable.CachedString16()}";
        }

        /// <summary>
        /// Parsed with the invariant culture; a value without an offset is taken as UTC and kept as
        /// UTC, then shown in local time. At UTC+3, a value of 22:00 is shown as 01:00 on the next
        /// day.
        /// </summary>
        private static string FormatBuildDate(string value)
        {
            if (!DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime utc))
                return value;
            return utc.ToLocalTime().ToString(StringTable.CachedString7());
        }

        /// <summary>
        /// Read on every access rather than cached; used here only in the copied info text.
        /// </summary>
        private string ManifestUrl => _settings.Get(StringTable.CachedString17(), StringTable.CachedString18(), StringTable.CachedString19());

        // ---------- licensing ----------

        // Пересчитывает строку «лицензия»: при управляющей лицензии — её статус.
        private void RefreshLicenseInfo()
        {
            // Changes the text only for a governing license with a non-null status. The license
            // number is added when HasLicense is true, and the detail is added when it is not
            // empty.
            var lic = LicenseManager.Current;
            if (lic != null && lic.Governs && lic.Status != null)
            {
                LicenseText.Text = lic.Status.Message +
                    (lic.HasLicense ? $"{StringTable.CachedString22()}{lic.License.Payload.LicenseNo}{StringTable.CachedString23()}" : StringTable.CachedString19()) +
                    (string.IsNullOrEmpty(lic.Status.Detail) ? StringTable.CachedString19() : StringTable.CachedString24() + lic.Status.Detail);
            }
        }

        private void OpenLicense_Click(object sender, RoutedEventArgs e)
        {
            // The type pattern also rejects null, so the click is a no-op without a license
            // manager.
            if (!(LicenseManager.Current is LicenseManager licenses)) return;
            var win = new LicenseWindow(licenses, false) { Owner = this };
            win.ShowDialog();
            // Called after the modal dialog closes, so the text shows the license state as the
            // dialog left it.
            RefreshLicenseInfo();
        }

        private void ShowPreviousVersions_Click(object sender, RoutedEventArgs e)
        {
            var prev = PreviousVersions.Latest();
            if (prev == null) return;
            // The dialog gets its own repository over a new Db instance.
            var users = new UserRepository(new Db());
            var win = new PreviousVersionsWindow(prev, users) { Owner = this };
            win.ShowDialog();
        }

        private static void OpenFolder(string path)
        {
            try
            {
                // The folder is created first so the shell has something to open even on a fresh
                // install; any failure is shown in a message box instead of propagating.
                System.IO.Directory.CreateDirectory(path);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{StringTable.CachedString20()}{ex.Message}", StringTable.CachedString21());
            }
        }

        private async void SendDbForAnalysis_Click(object sender, RoutedEventArgs e)
        {
            var lic = LicenseManager.Current;
            // The conditions are checked again at click time, and App.Backup must also exist
            // before anything is done.
            if (lic == null || !lic.CanSendDbForAnalysis || App.Backup == null) return;
            if (MessageBox.Show(this, StringTable.StringAt3306(),
                StringTable.CachedString21(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The note is read on the UI thread before Task.Run, because the background lambda
            // must not touch controls.
            string note = AnalysisNoteBox.Text;
            SendDbButton.IsEnabled = false;
            AnalysisStatusText.Foreground = (Brush)FindResource(StringTable.StringAt415());
            AnalysisStatusText.Text = StringTable.StringAt3307();
            // The background step returns null on success or error text; a failed backup stops
            // before anything is sent.
            string err = await System.Threading.Tasks.Task.Run(() =>
            {
                BackupResult r = App.Backup.Run(StringTable.StringAt3294(), StringTable.StringAt3295());
                if (!r.Ok || string.IsNullOrEmpty(r.ArchivePath))
                    return StringTable.StringAt3296() + r.Message;
                string sendErr = lic.SendDbForAnalysis(r.ArchivePath, note);
                if (sendErr == null) // успех — временный пакет больше не нужен; при ошибке оставляем для ручной отправки
                    try { System.IO.File.Delete(r.ArchivePath); } catch (Exception) { /* ignore */ }
                return sendErr;
            });
            // Re-enabled after the awaited task returns, whether it succeeded or failed.
            SendDbButton.IsEnabled = true;
            if (err == null)
            {
                AnalysisStatusText.Foreground = (Brush)FindResource(StringTable.StringAt418());
                AnalysisStatusText.Text = StringTable.StringAt3308();
                // The note is cleared only on success, so after a failure it stays for another
                // try.
                AnalysisNoteBox.Text = StringTable.CachedString19();
            }
            else
            {
                AnalysisStatusText.Foreground = (Brush)FindResource(StringTable.StringAt384());
                AnalysisStatusText.Text = err;
            }
        }

        // ---------- updates ----------

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled during the check; install is re-enabled only when an
            // update is found on a non-dev build.
            CheckUpdateButton.IsEnabled = false;
            InstallUpdateButton.IsEnabled = false;
            NotesText.Text = StringTable.CachedString19();
            StatusText.Text = StringTable.StringAt3297();

            var settings = _settings;
            UpdateCheckResult r = await System.Threading.Tasks.Task.Run(() => UpdateChannel.Check(settings));

            // Precedence: error text, then not-covered text, then an available update, otherwise
            // the up-to-date message.
            if (!string.IsNullOrEmpty(r.Error))
            { StatusText.Text = r.Error; }
            else if (r.NotCovered)
            { StatusText.Text = r.NotCoveredText; }
            else if (r.HasUpdate)
            {
                _updateManifest = r.Manifest;
                StatusText.Text = $"{StringTable.StringAt3298()}{r.Version}{StringTable.StringAt3299()}{(UpdateChannel.IsDevBuild ? StringTable.StringAt3300() : StringTable.CachedString19())}";
                NotesText.Text = r.Notes ?? StringTable.CachedString19();
                // Dev builds see the update version and notes but cannot install.
                InstallUpdateButton.IsEnabled = !UpdateChannel.IsDevBuild;
            }
            else
            {
                StatusText.Text = StringTable.StringAt3301();
            }
            CheckUpdateButton.IsEnabled = true;
        }

        private async void ExportHistory_Click(object sender, RoutedEventArgs e)
        {
            string dir;
            // If the dialog is cancelled, the method returns before any control is changed.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = StringTable.StringAt3302(),
                ShowNewFolderButton = true,
            })
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                dir = dlg.SelectedPath;
            }

            ExportButton.IsEnabled = false;
            ExportStatusText.Foreground = (Brush)FindResource(StringTable.StringAt415());
            ExportStatusText.Text = StringTable.StringAt3303();
            try
            {
                string outDir = await System.Threading.Tasks.Task.Run(() =>
                {
                    var db = new Db();
                    // The progress callback runs on the background thread and is queued to the UI
                    // thread with Dispatcher.BeginInvoke.
                    return DataExport.Export(db, dir, msg => Dispatcher.BeginInvoke((Action)(() => ExportStatusText.Text = StringTable.StringAt3293() + msg)));
                });
                ExportStatusText.Foreground = (Brush)FindResource(StringTable.StringAt418());
                ExportStatusText.Text = StringTable.StringAt3304() + outDir;
                // Opening the output folder is best effort; the export already succeeded.
                try { System.Diagnostics.Process.Start(StringTable.StringAt1592(), StringTable.StringAt506() + outDir + StringTable.StringAt506()); } catch (Exception) { /* открыть папку не обязательно */ }
            }
            catch (Exception ex)
            {
                ExportStatusText.Foreground = (Brush)FindResource(StringTable.StringAt384());
                ExportStatusText.Text = StringTable.StringAt3305() + ex.Message;
            }
            finally { ExportButton.IsEnabled = true; }
        }

        private async void ApplyUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The manifest comes only from a successful check, so install cannot start before one.
            if (_updateManifest == null) return;
            if (MessageBox.Show(StringTable.StringAt3309() + _updateManifest.Version + StringTable.StringAt3310(),
                StringTable.StringAt596(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            CheckUpdateButton.IsEnabled = false;
            InstallUpdateButton.IsEnabled = false;
            StatusText.Text = StringTable.StringAt3311();

            try
            {
                // The package is downloaded to a fixed name in the temp folder, and the manifest
                // is copied to a local before the background lambda.
                string zip = System.IO.Path.Combine(System.IO.Path.GetTempPath(), StringTable.StringAt3312());
                var manifest = _updateManifest;
                string package = await System.Threading.Tasks.Task.Run(() => UpdateService.Download(manifest, zip, 120000));
                StatusText.Text = StringTable.StringAt3313();
                // The app shuts down only after ApplyAndRestart returns. On failure only the check
                // button comes back, so a new check is needed before installing.
                UpdateApplier.ApplyAndRestart(package);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                StatusText.Text = StringTable.StringAt3314() + ex.Message;
                CheckUpdateButton.IsEnabled = true;
            }
        }

        private void OpenCurrentDir_Click(object sender, RoutedEventArgs e) => OpenFolder(AppPaths.AppDir);
        private void OpenDataDir_Click(object sender, RoutedEventArgs e) => OpenFolder(AppPaths.DataRoot);
        private void OpenLogDir_Click(object sender, RoutedEventArgs e) => OpenFolder(AppPaths.LogDir);

        private void OpenGitHub_Click(object sender, RoutedEventArgs e)
        {
            // Failures to launch the link are silently ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = StringTable.CachedString25(), UseShellExecute = true }); }
            catch (Exception) { /* ignore */ }
        }

        private void OpenReleases_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = StringTable.CachedString26(), UseShellExecute = true }); }
            catch (Exception) { /* ignore */ }
        }

        private void OpenFeedback_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The second part is percent-encoded with EscapeDataString before it is appended
                // to the base text.
                string url = StringTable.CachedString27() + Uri.EscapeDataString(StringTable.CachedString28());
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception) { /* ignore */ }
        }

        private void CopyInfo_Click(object sender, RoutedEventArgs e)
        {
            // Builds one block of diagnostic text. Dates use the same format key, and the settings
            // use the same first key as ManifestUrl.
            string info = $"{StringTable.CachedString29()}{DemoAnchor.ExpiryUtc.ToString(StringTable.CachedString30())}{StringTable.CachedString31()}{DemoAnchor.StartUtc.ToString(StringTable.CachedString30())}{StringTable.CachedString32()}{AppPaths.AppDir}{StringTable.CachedString33()}{AppPaths.DataRoot}{StringTable.CachedString34()}{Db.DefaultPath()}{StringTable.CachedString35()}{Db.Engine}{StringTable.CachedString36()}{_settings.Get(StringTable.CachedString17(), StringTable.CachedString37(), StringTable.CachedString38())}{StringTable.CachedString39()}{_settings.Get(StringTable.CachedString17(), StringTable.CachedString40(), StringTable.CachedString38())}{StringTable.CachedString41()}{_settings.Get(StringTable.CachedString17(), StringTable.CachedString42(), StringTable.CachedString38())}{StringTable.CachedString43()}{Environment.OSVersion?.ToString()}{StringTable.CachedString44()}{Environment.Version?.ToString()}{StringTable.CachedString45()}{Environment.MachineName}{StringTable.CachedString39()}{Environment.UserName}{StringTable.CachedString46()}{ManifestUrl}";
            // Clipboard access can throw; the error is shown in the status line instead.
            try { Clipboard.SetText(info); StatusText.Text = StringTable.CachedString47(); }
            catch (Exception ex) { StatusText.Text = $"{StringTable.CachedString48()}{ex.Message}"; }
        }
    }
}
