/*
 * Builds a scrollable recovery dialog in code from an exception and a database path. A header
 * shows the innermost error message, followed by the path, the engine and the log location.
 * Sections follow for restoring a backup, moving the database aside, choosing another file or
 * clearing the configured path, fiscal settings, and the About window. Each action that changes
 * which database is used ends in Relaunch. Relaunch starts the executable again with
 * App.NoRestoreArg and shuts down the current application only if that start succeeded. Failures
 * are written to the shared _note line, and the window stays open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Services;

namespace Torvetia
{
    /// <summary>Показва се, когато базата не може да се отвори. Предлага връщане от резервно копие, отделяне на
    /// базата настрана и тръгване с празна, избор на друг файл, връщане на пътя по подразбиране, настройките на
    /// касовия апарат и информацията за програмата; грешката може да се копира.</summary>
    public sealed class RecoveryWindow : Window
    {
        private readonly Exception _error;
        private readonly string _dbPath;
        /// <summary>
        /// This is the single status line for every action's error and for the copy confirmation,
        /// shown under the sections.
        /// </summary>
        private readonly TextBlock _note;
        private readonly ComboBox _backups;

        public RecoveryWindow(Exception error, string dbPath)
        {
            _note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
            // DisplayMemberPath shows only each item's Name. Rollback expects the selected item to
            // be a FileInfo.
            _backups = new ComboBox { MinWidth = 360, DisplayMemberPath = nameof(FileInfo.Name), Margin = new Thickness(0, 0, 8, 0) };
            _error = error;
            _dbPath = dbPath;

            Title = Strings.RTitle;
            Width = 720;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily(Strings.FontSans);
            FontSize = 14;
            Background = (Brush)Application.Current.FindResource("Bg");
            Foreground = (Brush)Application.Current.FindResource("Ink");

            var panel = new StackPanel();

            // ---- Шапка, показва директно вида на грешката ----
            var head = new Border { Background = (Brush)Application.Current.FindResource("Brand"), Padding = new Thickness(20, 14, 20, 14) };
            var headPanel = new StackPanel();
            headPanel.Children.Add(new TextBlock { Text = Strings.RHead, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            headPanel.Children.Add(new TextBlock
            {
                Text = Describe(error), TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 0), FontSize = 13
            });
            head.Child = headPanel;
            panel.Children.Add(head);

            var body = new StackPanel { Margin = new Thickness(20, 14, 20, 18) };
            var info = (Brush)Application.Current.FindResource("InkSoft");

            body.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Foreground = info, FontSize = 13,
                Text = Strings.RBase + dbPath + Strings.RPath + Db.Engine +
                       Strings.RLog + Path.Combine(AppPaths.LogDir, Strings.RLogFile)
            });

            // ---- 1. Връщане от резервно копие ----
            body.Children.Add(Section(Strings.R1Title, Strings.R1Text));
            // Backups are listed once, during construction. The first entry is preselected, and
            // restore is enabled only when at least one backup exists.
            var backups = new BackupService(new Db(dbPath), new PendingSettings()).ListBackups();
            _backups.ItemsSource = backups;
            if (backups.Count > 0) _backups.SelectedIndex = 0;
            var row1 = new WrapPanel();
            row1.Children.Add(_backups);
            row1.Children.Add(Button(Strings.RRestore, Rollback, primary: true, enabled: backups.Count > 0));
            // Opening the folder works even with no backups, because OpenFolder creates the
            // directory first.
            row1.Children.Add(Button(Strings.RFolder, (_, _) => OpenFolder(BackupService.BackupDir), enabled: true));
            body.Children.Add(row1);
            if (backups.Count == 0)
                body.Children.Add(new TextBlock { Text = Strings.RNoCopies + BackupService.BackupDir,
                                                  Foreground = info, FontSize = 12.5 });

            // ---- 2. Базата се отделя настрана, избира се друг файл или се връща пътят по подразбиране ----
            body.Children.Add(Section(Strings.R2Title, Strings.R2Text));
            var row2 = new WrapPanel();
            row2.Children.Add(Button(Strings.RFresh, Quarantine, small: true, enabled: true));
            row2.Children.Add(Button(Strings.RBrowse, Browse, enabled: true));
            // The reset button appears only when the path config file exists. It clears the stored
            // default path and then relaunches.
            if (File.Exists(Db.PathConfigFile))
                row2.Children.Add(Button(Strings.RFromCfg, (_, _) => { Db.SetDefaultPath(null); Relaunch(); }, enabled: true));
            body.Children.Add(row2);

            // ---- 3. Настройки на касовия апарат ----
            body.Children.Add(Section(Strings.R3Title, Strings.R3Text));
            var row3 = new WrapPanel();
            row3.Children.Add(Button(Strings.RFiscal, (_, _) =>
            {
                // Errors from opening the fiscal settings dialog go to _note instead of
                // propagating out of the click handler.
                try { new FiscalSettingsWindow(new PendingSettings()) { Owner = this }.ShowDialog(); }
                catch (Exception ex) { _note.Text = Strings.RFiscalError + ex.Message; }
            }, enabled: true));
            body.Children.Add(row3);

            // ---- 4. Информация за програмата ----
            body.Children.Add(Section(Strings.R5Title, Strings.R5Text));
            var row5 = new WrapPanel();
            row5.Children.Add(Button(Strings.RAbout, (_, _) =>
            {
                try
                {
                    var settings = new PendingSettings();
                    // Defaults are filled in on fresh PendingSettings before they are handed to
                    // the About window.
                    UpdateChannel.EnsureDefaults(settings);
                    new AboutWindow(settings, null) { Owner = this }.ShowDialog();
                }
                catch (Exception ex) { _note.Text = Strings.RAboutError + ex.Message; }
            }, enabled: true));
            body.Children.Add(row5);

            body.Children.Add(_note);

            // ---- бутони за затваряне и диагностика ----
            var foot = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
            // Both buttons dock Right in the order they are added, so Close is rightmost and Copy
            // sits to its left. The hint added last fills the remaining width.
            var close = Button(Strings.RExit, (_, _) => Close());
            DockPanel.SetDock(close, Dock.Right);
            var copy = Button(Strings.RCopy, (_, _) =>
            {
                // Copies the full exception text, including inner exceptions and stack traces. A
                // clipboard failure is ignored, and the note changes only on success.
                try { Clipboard.SetText(_error.ToString()); _note.Text = Strings.RCopied; } catch { }
            });
            DockPanel.SetDock(copy, Dock.Right);
            foot.Children.Add(close);
            foot.Children.Add(copy);
            foot.Children.Add(new TextBlock
            {
                Text = Strings.RHint, Foreground = info,
                VerticalAlignment = VerticalAlignment.Center, FontSize = 13
            });
            body.Children.Add(foot);

            panel.Children.Add(body);

            // Ако прозорчето е по-високо от екрана, скролва се.
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
            // Together with the ScrollViewer, capping the height at the work area lets tall
            // content scroll instead of running off screen.
            MaxHeight = SystemParameters.WorkArea.Height;
        }

        /// <summary>
        /// Walks down to the innermost exception, on the view that it names the root cause.
        /// Messages over 400 characters are cut; for example, a 450-character message becomes its
        /// first 400 characters plus "…".
        /// </summary>
        private static string Describe(Exception e)
        {
            var inner = e;
            while (inner.InnerException != null) inner = inner.InnerException;
            var m = inner.Message ?? e.Message;
            return m.Length > 400 ? m.Substring(0, 400) + "…" : m;
        }

        // -------------------- помощни за прозореца --------------------

        private static TextBlock Section(string title, string text) => new()
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 6),
            Inlines =
            {
                new Run(title) { FontWeight = FontWeights.SemiBold },
                new LineBreak(),
                new Run(text) { Foreground = (Brush)Application.Current.FindResource("InkSoft"), FontSize = 12.5 }
            }
        };

        /// <summary>
        /// primary switches the background to the Ok brush, with white text and no border. small
        /// changes only the text colour to Brand, not the size.
        /// </summary>
        private static Button Button(string text, RoutedEventHandler click, bool primary = false, bool small = false, bool enabled = true)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 8),
                                 MinHeight = 36, Padding = new Thickness(14, 4, 14, 4), IsEnabled = enabled };
            if (primary)
            {
                b.Background = (Brush)Application.Current.FindResource("Ok");
                b.Foreground = Brushes.White;
                b.BorderThickness = new Thickness(0);
            }
            if (small) b.Foreground = (Brush)Application.Current.FindResource("Brand");
            b.Click += click;
            return b;
        }

        // -------------------- действията --------------------

        /// <summary>Заявява връщане от избраното копие и пуска програмата наново.</summary>
        private void Rollback(object sender, RoutedEventArgs e)
        {
            // With no selected backup the click does nothing.
            if (!(_backups.SelectedItem is FileInfo backup)) return;
            try
            {
                // The restore is requested with the RNote text and then the application is
                // relaunched. An exception from the request is shown in _note.
                new BackupService(new Db(_dbPath), new PendingSettings()).RequestRestore(backup.FullName, Strings.RNote);
                Relaunch();
            }
            catch (Exception ex) { _note.Text = Strings.RError + ex.Message; }
        }

        /// <summary>Местим базата в папката с копията, трием WAL/SHM/журнала до нея и тръгваме отначало с
        /// празна.</summary>
        private void Quarantine(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Strings.RConfirmFresh, Strings.RFresh, MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes) return;
            try
            {
                // If the database file is missing, nothing is moved and the application simply
                // relaunches.
                if (File.Exists(_dbPath))
                {
                    Directory.CreateDirectory(BackupService.BackupDir);
                    // The quarantined name combines a prefix, the local time formatted with
                    // RQFormat, and RQExt. File.Move throws if that target already exists, and the
                    // error ends up in _note.
                    var target = Path.Combine(BackupService.BackupDir, Strings.RQPrefix + DateTime.Now.ToString(Strings.RQFormat) + Strings.RQExt);
                    File.Move(_dbPath, target);
                    // Each side file is deleted separately, and a failure on one is ignored so the
                    // rest still go.
                    foreach (var side in new[] { _dbPath + "-wal", _dbPath + "-shm", _dbPath + "-journal" })
                        try { if (File.Exists(side)) File.Delete(side); } catch { }
                }
                Relaunch();
            }
            catch (Exception ex) { _note.Text = Strings.RMoveError + ex.Message; }
        }

        /// <summary>Потребителят посочва къде е базата; пътят се запазва като подразбиращ се и програмата се
        /// пуска наново.</summary>
        private void Browse(object sender, RoutedEventArgs e)
        {
            // CheckFileExists is false, so a path to a file that does not exist yet is accepted
            // and stored as the default.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Strings.RPickTitle,
                Filter = Strings.RPickFilter,
                CheckFileExists = false,
                InitialDirectory = Path.GetDirectoryName(_dbPath)
            };
            if (dlg.ShowDialog(this) != true) return;
            Db.SetDefaultPath(dlg.FileName);
            Relaunch();
        }

        private void Relaunch()
        {
            try
            {
                // Uses the path of the running executable so the same program is started again.
                var exe = Process.GetCurrentProcess().MainModule.FileName;
                Process.Start(new ProcessStartInfo { FileName = exe, Arguments = App.NoRestoreArg, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // If the new process cannot start, the current one keeps running and shows the
                // reason.
                _note.Text = Strings.RRelaunch + ex.Message + Strings.RRelaunchEnd;
                return;
            }
            Application.Current.Shutdown();
        }

        private static void OpenFolder(string path)
        {
            // Any failure to create or open the folder is ignored without a message.
            try { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
            catch { /* папката може и да не може да се създаде */ }
        }
    }
}
