/*
 * A WPF dialog that shows the current license from a shared LicenseManager and lets the operator
 * activate by number, apply a voucher, run a check or renewal, copy the machine code or
 * diagnostics, and fetch a starter database. Every action runs the manager call (most of them on
 * the thread pool), writes its outcome through SetBusy or ResultText, and then calls RenderLicense
 * so the cards show the manager's new state. A null string returned by the manager counts as
 * success; any other string is the message shown to the operator. When the caller requires a
 * license and none is usable, closing the dialog yields DialogResult false.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using App.Resources;
using Torvetia.Core.Services.Licensing;
using Torvetia.Services;
using LicenseManager = Torvetia.Services.LicenseManager;

namespace Torvetia
{
    /// <summary>Диалог за лиценза: статус, активиране по номер, ваучери, подновяване и начална база.</summary>
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// The single source of truth for the dialog: every handler reads Status, State and License
        /// from it again rather than caching them.
        /// </summary>
        private readonly LicenseManager _license;
        /// <summary>
        /// When true and the status has no usable license, the close button asks for confirmation
        /// and the dialog ends with DialogResult false.
        /// </summary>
        private readonly bool _requireLicense;

        public LicenseWindow(LicenseManager lic, bool requireLicense = false)
        {
            // Must run before RenderLicense, because rendering writes to the named XAML controls.
            InitializeComponent();
            _license = lic;
            _requireLicense = requireLicense;
            RenderLicense();
            // A license file that is present but not activated on this machine gets its number
            // copied into the input box, so pressing Enter activates it.
            if (lic.State != null && lic.State.NotActivatedHere && lic.License != null)
            {
                // Файлът е донесен от другаде и не е активиран тук — попълни номера за активация
                // без никакво действие от оператора.
                LicenseKeyBox.Text = lic.License.Payload.LicenseNo;
            }
            // Курсорът е в полето за номер.
            LicenseKeyBox.Focus();
            // The automatic check only runs once the window has loaded, so the status is already
            // on screen while the ping runs in the background.
            if (!lic.HasLicense)
                // Ако няма лиценз: автоматична проверка при зареждане.
                Loaded += async (sender, args) => await RefreshStatusAsync();
        }

        /// <summary>
        /// Pings off the UI thread; the screen is redrawn only when the ping succeeds and a license
        /// now exists, otherwise it stays as it was with no message.
        /// </summary>
        private async Task RefreshStatusAsync()
        {
            bool ok = await Task.Run(() => _license.PingNow());
            if (ok && _license.HasLicense) { RenderLicense(); SetBusy(false, StringTable.StringAt3346()); }
        }

        /// <summary>
        /// Uses the invariant culture so the date pattern from StringTable prints the same way on
        /// any system locale; null gives the placeholder text.
        /// </summary>
        private static string YmdText(DateTime? d) =>
            d.HasValue ? d.Value.ToString(StringTable.CachedString11(), System.Globalization.CultureInfo.InvariantCulture)
            : StringTable.StringAt382();

        // Попълва екрана от LicenseStatus.
        private void RenderLicense()
        {
            // The status card gets one of three brushes: the first for Ok; the second for a Level
            // at or above WarnDays in the enum order, or for no usable license; the third for
            // anything else.
            var s = _license.Status;
            var pl = _license.License?.Payload;
            MessageText.Text = s.Message;
            DetailText.Text = s.Detail ?? StringTable.CachedString19();

            // Цвят на карта „Статус" по Level.
            StatusBorder.Background = s.Level == LicenseLevel.Ok
                ? (Brush)FindResource(StringTable.StringAt385())
                : (s.Level >= LicenseLevel.WarnDays || !s.HasUsableLicense
                    ? (Brush)FindResource(StringTable.StringAt384())
                    : (Brush)FindResource(StringTable.StringAt383()));

            LicenseNoText.Text = pl != null ? pl.LicenseNo : StringTable.StringAt382();
            ClientText.Text = pl != null ? pl.ClientName + (string.IsNullOrEmpty(pl.ClientEik) ? StringTable.CachedString19() : StringTable.StringAt386() + pl.ClientEik) : StringTable.StringAt382();
            PlanText.Text = pl != null ? s.PlanTitle : StringTable.StringAt382();
            if (pl != null && s.PaidUntil.HasValue)
            {
                // Counts whole days between dates: paid until tomorrow gives 1 and the singular
                // suffix, today gives 0, and yesterday gives -1, which takes the expired text with
                // no count.
                int days = (int)(s.PaidUntil.Value.Date - DateTime.Today).TotalDays;
                PaidUntilText.Text = YmdText(s.PaidUntil) + (days >= 0
                    ? StringTable.StringAt388() + days + (days == 1 ? StringTable.StringAt390() : StringTable.StringAt389())
                    : StringTable.StringAt387());
            }
            else
            {
                // With no paid-until date, shows ValidUntil; if the status date is later than the
                // file's own date, the file's date is added in a note, and a negative DaysLeft
                // such as -3 is printed as 3 after the overdue text.
                PaidUntilText.Text = pl != null
                    ? YmdText(s.ValidUntil) + (s.ValidUntil.HasValue && pl.ValidUntilDate.HasValue && s.ValidUntil.Value > pl.ValidUntilDate.Value
                        ? StringTable.StringAt391() + YmdText(pl.ValidUntilDate) + StringTable.StringAt392()
                        : StringTable.CachedString19()) + (s.DaysLeft >= 0
                        ? StringTable.StringAt388() + s.DaysLeft + (s.DaysLeft == 1 ? StringTable.StringAt390() : StringTable.StringAt389())
                        : StringTable.StringAt393() + (-s.DaysLeft) + StringTable.StringAt389())
                    : StringTable.StringAt382();
            }
            SupportedUntilText.Text = pl != null ? YmdText(pl.SupportedUntilDate) : StringTable.StringAt382();
            var st = _license.State;
            string lastOk = s.LastContactUtc == null ? null : s.LastContactUtc.Value.ToLocalTime().ToString(StringTable.CachedString7());
            // A reason is added only when a renewal was attempted and the last attempt failed.
            string reason = st != null && st.LastRenew.HasValue && !st.LastRenewOk
                ? StringTable.StringAt394() + st.LastRenew.Value.ToLocalTime().ToString(StringTable.StringAt395()) + StringTable.CachedString182() + st.LastRenewMessage
                : StringTable.CachedString19();
            DateTime? last = _license.LastPingUtc;
            // With a license file the text uses the status's last contact; without one it falls
            // back to the manager's last ping time.
            LastContactText.Text = pl != null
                ? (lastOk != null ? StringTable.StringAt397() + lastOk : StringTable.StringAt396()) + reason
                    + (s.ValidUntil.HasValue ? StringTable.StringAt398() + YmdText(s.ValidUntil) : StringTable.CachedString19())
                : (last == null ? StringTable.StringAt396() : StringTable.StringAt397() + last.Value.ToLocalTime().ToString(StringTable.CachedString7()));

            // In DEMO mode this value is replaced further down.
            MachineCodeBox.Text = string.IsNullOrEmpty(_license.MachineCode) ? StringTable.StringAt382() : _license.MachineCode;
            // Кутията за телефонна активация.
            PhoneActivationPanel.Visibility = _license.ShowPhoneActivation ? Visibility.Visible : Visibility.Collapsed;

            bool hasL = pl != null;
            // DEMO vouchers apply only when there is no license file at all and the manager's
            // static flag allows them.
            bool demoVoucher = !hasL && LicenseManager.DemoVouchersSupported;
            ActivationHintText.Text = hasL
                ? StringTable.StringAt400()
                : StringTable.StringAt399();
            // This re-enables the button even after SetBusy(true) has disabled it, so any call to
            // RenderLicense ends the button's busy state.
            RenewButton.IsEnabled = true;   // винаги достъпно
            RenewButton.Content = hasL ? StringTable.StringAt402() : StringTable.StringAt401();
            RenewButton.ToolTip = hasL ? null : StringTable.StringAt403();
            // Ваучерите са достъпни при лиценз или когато DEMO ваучерите за тази версия са активни
            // (LicenseManager.DemoVouchersSupported).
            ApplyVoucherButton.IsEnabled = hasL || demoVoucher;
            VoucherBox.IsEnabled = hasL || demoVoucher;
            // The DEMO machine code is built from the three fingerprint parts, and the optional
            // grace note overwrites whatever ResultText held, including a voucher result just
            // written.
            if (demoVoucher)
            {
                // DEMO машинен код + помощен текст + гратисен период (ако е активен).
                MachineCodeBox.Text = StringTable.StringAt404() + Voucher.Machine24(_license.Fingerprint.Board16, _license.Fingerprint.Machine16, _license.Fingerprint.Install16).ToString(StringTable.StringAt405());
                VoucherStatusText.Text = StringTable.StringAt406();
                string grace = GraceNoteText();
                if (grace != null) ResultText.Text = grace;
            }

            // Бутонът за затваряне: друг надпис при задължителен, но неизползваем лиценз.
            OkButton.Content = (_requireLicense && !s.HasUsableLicense)
                ? StringTable.StringAt407()
                : StringTable.CachedString143();
            // Shown only while a license is required and not usable, matching the OK button's
            // other caption.
            ValidityHintText.Text = _requireLicense && !s.HasUsableLicense
                ? StringTable.StringAt408()
                : StringTable.CachedString19();
        }

        // Живо валидиране на формата на номера.
        private void TxtNoLockCode_Changed(object s, System.Windows.Controls.TextChangedEventArgs e)
        {
            string err;
            // Normalizing comes first, so separators the user typed do not count toward the twelve
            // characters.
            string n11 = LicenseNumber.Normalize(LicenseKeyBox.Text);
            if (n11.Length == 0) { LicenseNumberStatus.Text = StringTable.CachedString19(); return; }
            // A partial entry shows how many characters remain: 9 normalized characters gives 3.
            if (n11.Length < 12)
            {
                LicenseNumberStatus.Text = StringTable.StringAt413() + (12 - n11.Length) + StringTable.StringAt414();
                LicenseNumberStatus.Foreground = (Brush)FindResource(StringTable.StringAt415());
                return;
            }
            // Entries of twelve or more characters are checked for form and, when valid, echoed
            // back in formatted form.
            bool ok = LicenseNumber.IsWellFormed(n11, out err);
            LicenseNumberStatus.Text = ok ? StringTable.StringAt417() + LicenseNumber.Format(n11) : StringTable.StringAt416();
            LicenseNumberStatus.Foreground = (Brush)FindResource(ok ? StringTable.StringAt418() : StringTable.StringAt384());
        }

        private void TxtNoLockCode_KeyDown(object s, System.Windows.Input.KeyEventArgs e)
        {
            // Enter runs activation with null event args; marking the key handled stops any
            // further handling of the key press.
            if (e.Key == System.Windows.Input.Key.Return) { BtnClientPortal_Click(s, null); e.Handled = true; }
        }

        // Активиране по номер; при успех — тиха проверка за начална база.
        private async void BtnClientPortal_Click(object s, RoutedEventArgs e)
        {
            // An empty or all-space entry is rejected before any call to the manager.
            var code = LicenseKeyBox.Text.Trim();
            if (code.Length == 0) { ResultText.Text = StringTable.StringAt3343(); return; }
            SetBusy(true, StringTable.StringAt3344());
            string res = await Task.Run(() => _license.Activate(code));
            SetBusy(false, res ?? StringTable.StringAt3345());
            // Success clears the number box, redraws, and then runs the starter database check in
            // silent mode.
            if (res == null) LicenseKeyBox.Text = StringTable.CachedString19();
            RenderLicense();
            if (res == null) await DownloadInitialDbAsync(true);
        }

        private void BtnDownloadDb_Click(object s, RoutedEventArgs e)
        {
            // Non-silent mode: connection errors and "nothing available" are both reported to the
            // operator.
            DownloadInitialDbAsync(false);
        }

        // Начална база от сървъра: проверка, потвърждение, сваляне и рестарт.
        private async Task DownloadInitialDbAsync(bool silent)
        {
            // Only the download button is disabled during the check; SetBusy is not used until the
            // actual download.
            DownloadDbButton.IsEnabled = false;
            ResultText.Text = StringTable.StringAt3347();
            InitialDbInfo info = await Task.Run(() => _license.CheckInitialDb());
            DownloadDbButton.IsEnabled = true;
            if (!info.Reached || !string.IsNullOrEmpty(info.Error))
            {
                // In silent mode, failures keep the ordinary success text, so an activation does
                // not look as though it failed.
                ResultText.Text = silent ? StringTable.StringAt3345() : StringTable.StringAt3348() + info.Error;
                return;
            }
            if (!info.Available)
            {
                ResultText.Text = silent ? StringTable.StringAt3345() : StringTable.StringAt3349();
                return;
            }
            // This message is shown in silent mode too, because a database exists but cannot be
            // fetched.
            if (!info.CanDownload)
            {
                ResultText.Text = StringTable.StringAt3350();
                return;
            }
            // The size is in MB: integer division to KB, then floating-point division, so
            // 5,767,168 bytes becomes 5632 KB and then 5.5.
            string desc = info.FileName + StringTable.CachedString35()
                + (info.SizeBytes / 1024L / 1024d).ToString(StringTable.StringAt3351()) + StringTable.StringAt3352()
                + (string.IsNullOrEmpty(info.Note) ? StringTable.CachedString19() : StringTable.CachedString254() + info.Note);
            if (MessageBox.Show(this, StringTable.StringAt3353() + desc + StringTable.StringAt3354(), StringTable.StringAt3326(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                ResultText.Text = StringTable.StringAt3355();
                return;
            }
            SetBusy(true, StringTable.StringAt3356());
            // Downloads and stages the file on the thread pool; null means it is ready for the
            // restart step.
            string res = await Task.Run(() => _license.DownloadAndStageInitialDb(info));
            SetBusy(false, res ?? StringTable.StringAt3357());
            if (res != null) return;
            if (MessageBox.Show(this, StringTable.StringAt3358(), StringTable.StringAt3326(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // DialogResult is set before the restart, so the caller sees a successful close.
                DialogResult = true;
                App.RestartApplication();
            }
        }

        // Без лиценз — проверка сега; с лиценз — подновяване.
        private async void BtnRenew_Click(object s, RoutedEventArgs e)
        {
            // With no license, the button forces a ping; the message then distinguishes three
            // cases: ping failed, a license arrived, or still no license.
            if (!_license.HasLicense)
            {
                SetBusy(true, StringTable.CachedString267());
                bool ok = await Task.Run(() => _license.PingNow(true));
                RenderLicense();
                SetBusy(false, !ok ? StringTable.StringAt3360() : _license.HasLicense ? StringTable.StringAt3345() : StringTable.StringAt3359());
            }
            else
            {
                SetBusy(true, StringTable.StringAt3361());
                // With a license, the button renews; the screen is redrawn after SetBusy, so the
                // button is enabled again whatever the result.
                string res = await Task.Run(() => _license.Renew());
                SetBusy(false, res ?? StringTable.StringAt3362());
                RenderLicense();
            }
        }

        private static string GraceNoteText()
        {
            DateTime? until = DemoAnchor.GraceUntilUtc;
            // Returns null when there is no grace anchor or its time has passed, so no note is
            // shown.
            if (!until.HasValue || !(until.Value > DateTime.UtcNow)) return null;
            return StringTable.StringAt419() + until.Value.ToLocalTime().ToString(StringTable.CachedString11()) + StringTable.CachedString224();
        }

        // Прилагане на ваучер (при лиценз) или DEMO ваучер (без лиценз).
        private void BtnDemoVoucher_Click(object s, RoutedEventArgs e)
        {
            // The same box serves two paths: a normal voucher when a license exists, and a DEMO
            // voucher when it does not.
            string res = _license.HasLicense ? _license.ApplyVoucher(VoucherBox.Text) : _license.ApplyDemoVoucher(VoucherBox.Text);
            ResultText.Text = res ?? StringTable.StringAt420();
            ResultText.Foreground = (Brush)FindResource(res == null ? StringTable.StringAt418() : StringTable.StringAt384());
            // The box is cleared only on success, so a rejected voucher stays there to be
            // corrected.
            if (res == null) VoucherBox.Text = StringTable.CachedString19();
            RenderLicense();
        }

        private void TxtDemoVoucher_KeyDown(object s, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return) { BtnDemoVoucher_Click(s, null); e.Handled = true; }
        }

        // „Копирай машинен код".
        private void BtnCopyCode_Click(object s, RoutedEventArgs e)
        {
            // A null machine code copies the placeholder string; clipboard exceptions are caught
            // and shown instead of ending the handler.
            try { System.Windows.Clipboard.SetText(_license.MachineCode ?? StringTable.CachedString19()); ResultText.Text = StringTable.StringAt421() + _license.MachineCode + StringTable.StringAt422(); }
            catch (Exception ex) { ResultText.Text = StringTable.CachedString48() + ex.Message; }
        }

        // „Копирай диагностика": номер/клиент, инсталация, машинен код, отпечатък, път и статус.
        private void BtnCopyExplain_Click(object s, RoutedEventArgs e)
        {
            // The fingerprint match count is added only when a license file exists; the install
            // id, machine code, present count, file path and status message are always included.
            var pl = _license.License?.Payload;
            string text = StringTable.StringAt423()
                + (pl != null ? pl.LicenseNo + StringTable.CachedString35() + pl.ClientName + StringTable.CachedString23() : StringTable.StringAt424()) + StringTable.StringAt425()
                + _license.InstallId + StringTable.StringAt426() + _license.MachineCode + StringTable.StringAt427()
                + _license.Fingerprint.PresentCount + StringTable.StringAt428()
                + (pl != null ? StringTable.StringAt429() + _license.Status.MatchCount : StringTable.CachedString19())
                + StringTable.StringAt430() + LicenseManager.LicensePath + StringTable.StringAt431() + _license.Status.Message;
            try { System.Windows.Clipboard.SetText(text); ResultText.Text = StringTable.StringAt432(); }
            catch (Exception ex) { ResultText.Text = StringTable.CachedString48() + ex.Message; }
        }

        private void SetBusy(bool busy, string text)
        {
            ActivateButton.IsEnabled = !busy; RenewButton.IsEnabled = !busy;
            ResultText.Text = text;
            // While busy, the text gets one brush; afterwards the brush depends on whether the
            // text starts with the StringTable prefix, and any other text gets the same brush as
            // the unusable-license card.
            ResultText.Foreground = (Brush)FindResource(busy
                ? StringTable.StringAt415()
                : text.StartsWith(StringTable.StringAt433()) ? StringTable.StringAt418() : StringTable.StringAt384());
        }

        // Затваряне: при задължителен, но неизползваем лиценз — с потвърждение.
        private void BtnCouldNL_Click(object s, RoutedEventArgs e)
        {
            // Declining the confirmation leaves the dialog open; accepting it ends with
            // DialogResult false.
            if (_requireLicense && !_license.Status.HasUsableLicense)
            {
                if (System.Windows.MessageBox.Show(StringTable.StringAt434(), StringTable.CachedString61(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                DialogResult = false;
            }
            else DialogResult = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Covers closing by the title bar or Alt+F4, where no button set DialogResult, so a
            // required but unusable license still reports false; otherwise the result is left
            // untouched.
            if (_requireLicense && !_license.Status.HasUsableLicense && DialogResult == null) DialogResult = false;
            base.OnClosing(e);
        }
    }
}
