/*
 * WPF window that drives the installer in one of two modes chosen by the parsed arguments. In
 * uninstall mode it only confirms the folder; in install or update mode the user picks a folder
 * through three radio buttons or a browse dialog. The action button runs Installer.Install or
 * Installer.Uninstall on a worker thread and posts progress text back through the dispatcher.
 * After success the _done flag turns the same button into a close button.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace Torvetia.Setup;

public partial class SetupWindow : Window
{
    private readonly SetupArgs _args;
    /// <summary>
    /// Set after a successful run. It makes the action button close the window and stops
    /// Where_Changed from overwriting the final status.
    /// </summary>
    private bool _done;

    public SetupWindow(SetupArgs args)
    {
        InitializeComponent();
        _args = args;

        var ver = Installer.PayloadVersion;
        // Package size is shown in whole megabytes; for example 73,400,320 bytes gives 70.
        VersionText.Text = ver is null
            ? ""
            : $"Версия {ver}  ·  пакет {Installer.PayloadSize / 1024 / 1024} MB";

        if (_args.Uninstall)
        {
            Title = "Деинсталиране на Сметалото";
            SubtitleText.Text = "Деинсталиране";
            InstallPanel.Visibility = Visibility.Collapsed;
            UninstallPanel.Visibility = Visibility.Visible;
            // An explicit /from folder wins over the registered one, matching the first two
            // choices Uninstall makes. With neither, the button stays disabled.
            string? where = _args.From ?? Installer.InstalledDir;
            UninstallText.Text = where is null
                ? "Не намирам инсталирано Сметалото за този потребител."
                : $"Ще бъде премахнато Сметалото от папка {where}.";
            ActionBtn.Content = "Деинсталирай";
            ActionBtn.Background = (System.Windows.Media.Brush)FindResource("DangerBrush");
            ActionBtn.IsEnabled = where is not null;
            return;
        }

        string? existing = Installer.InstalledDir;
        DefaultRb.Content = $"По подразбиране: {Installer.DefaultDir}";
        // The existing-folder choice is shown only when it differs from the default, ignoring
        // trailing backslashes and case, so the default is never listed twice.
        if (existing is not null
            && !string.Equals(existing.TrimEnd('\\'), Installer.DefaultDir, StringComparison.OrdinalIgnoreCase))
        {
            ExistingRb.Content = $"Където е сега: {existing}";
            ExistingRb.Visibility = Visibility.Visible;
        }
        // Initial choice is a folder given on the command line, otherwise the existing install,
        // otherwise the default.
        if (_args.Dir is not null) { DirBox.Text = _args.Dir; CustomRb.IsChecked = true; }
        else if (ExistingRb.Visibility == Visibility.Visible) ExistingRb.IsChecked = true;
        else DefaultRb.IsChecked = true;

        if (!Installer.HasPayload)
        {
            StatusText.Text = "Този инсталатор е без вграден пакет (билд за разработка). " +
                              "Пълният се прави с tools\\pack.ps1.";
            ActionBtn.IsEnabled = false;
            return;
        }
        if (existing is not null)
        {
            SubtitleText.Text = "Обновяване на съществуваща инсталация";
            StatusText.Text = $"Намерена е инсталация в {existing} — ще бъде обновена на място.";
        }
        else
            StatusText.Text = "Готов за инсталиране.";
    }

    /// <summary>
    /// The existing choice falls back to the default when the registered folder has disappeared.
    /// The custom choice yields the trimmed text, which may be empty.
    /// </summary>
    private string ChosenDir => (ExistingRb.IsChecked == true)
        ? Installer.InstalledDir ?? Installer.DefaultDir
        : (CustomRb.IsChecked == true ? DirBox.Text.Trim() : Installer.DefaultDir);

    private void Where_Changed(object sender, RoutedEventArgs e)
    {
        // Handler may run during InitializeComponent, before DirBox has been assigned.
        if (DirBox is null) return;
        bool custom = CustomRb.IsChecked == true;
        DirBox.IsEnabled = custom;
        BrowseBtn.IsEnabled = custom;
        // For the two preset choices the text box mirrors the chosen folder.
        if (!custom) DirBox.Text = ChosenDir;
        // Probes for the program exe to tell an in-place update from a fresh install.
        if (StatusText is not null && Installer.HasPayload && !_done)
            StatusText.Text = File.Exists(Path.Combine(ChosenDir, "Torvetia.exe"))
                ? $"В {ChosenDir} има Сметалото — ще бъде обновено на място."
                : $"Ще се инсталира в {ChosenDir}.";
    }

    private void DirBox_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Recomputes the status only while the custom choice is selected. Where_Changed never
        // reads its event arguments, so null is passed.
        if (CustomRb is not null && CustomRb.IsChecked == true) Where_Changed(sender, null!);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Папка за Сметалото (записваема, без администратор)",
            SelectedPath = DirBox.Text,
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            DirBox.Text = dlg.SelectedPath;
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (_done) { Close(); return; }
        ActionBtn.IsEnabled = false;
        CloseBtn.IsEnabled = false;

        // Install and Uninstall run on a pool thread, so each status update is posted back to the
        // UI thread.
        Action<string> progress = s => Dispatcher.BeginInvoke(new Action(() => StatusText.Text = s));
        try
        {
            if (_args.Uninstall)
            {
                string? from = _args.From;
                // True means a temp copy has taken over the uninstall, so this window closes
                // straight away.
                bool relaunched = await Task.Run(() => Installer.Uninstall(from, progress));
                if (relaunched) { Close(); return; }
                StatusText.Text = $"Сметалото е премахнато. Данните в {Core.Services.AppPaths.DataRoot} са запазени.";
            }
            else
            {
                string dir = ChosenDir;
                // An empty custom folder re-enables the button and returns; finally re-enables
                // CloseBtn.
                if (dir.Length == 0) { StatusText.Text = "Избери папка."; ActionBtn.IsEnabled = true; return; }
                bool desktopShortcut = DesktopChk.IsChecked == true;
                bool startMenu = StartMenuChk.IsChecked == true;
                await Task.Run(() => Installer.Install(dir, desktopShortcut, startMenu, progress));
                StatusText.Text = $"Готово! Сметалото {Installer.PayloadVersion} е инсталирано в {dir}.";
                // Launch happens only after Install succeeds, because an exception skips to the
                // catch.
                if (LaunchChk.IsChecked == true) Installer.Launch(dir);
            }
            _done = true;
            ActionBtn.Content = "Готово";
            ActionBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // The status shows the message and the log path, while the full exception goes to the
            // log. The button is re-enabled so the user can retry.
            StatusText.Text = $"Не успя: {ex.Message}\nЛог: {Installer.LogPath}";
            Installer.Log("ГРЕШКА: " + ex);
            ActionBtn.IsEnabled = true;
        }
        finally
        {
            CloseBtn.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
