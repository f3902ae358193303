using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using App.Resources;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Licensing;
using Torvetia.Data;

namespace Torvetia.Services
{
    /// <summary>
    /// Лицензът на тази инсталация: файлът с лиценза (подписан от производителя), състоянието до
    /// него, демото, ваучерите и сървърът за лицензи. Без файл с лиценз програмата е демо. Отговор
    /// на сървъра се приема само подписан и за тази инсталация; отказът му е просто грешка.
    /// </summary>
    public sealed class LicenseManager
    {
        /// <summary>Демото се свързва със сървъра поне веднъж на толкова дни (или има ваучер).</summary>
        public const int DemoContactDays = 30;
        /// <summary>Толкова дни преди края на лиценза се показва предупреждение.</summary>
        public const int WarnDays = 14;
        private const int TimeoutMs = 15000;

        public static LicenseManager Current { get; set; }

        /// <summary>Изпълнява нова парола, изпратена от сървъра.</summary>
        public static Action<LoginResetCommand> LoginResetHandler { get; set; }

        /// <summary>Каталогът, който Free режимът замразява (FrozenCatalog).</summary>
        public static Func<IEnumerable<Item>> CatalogLoader { get; set; }

        /// <summary>Ваучери по телефона за демото се приемат в тази версия.</summary>
        public static bool DemoVouchersSupported => true;

        public static string LicensePath => Path.Combine(AppPaths.DataRoot, "license.lic");

        private static string StatePath => Path.Combine(AppPaths.DataRoot, "license.state");

        private static readonly object LogSync = new object();

        private readonly SettingsRepository _settings;
        private string _loadError;

        public LicenseManager(SettingsRepository settings)
        {
            _settings = settings;
        }

        /// <summary>Има файл с лиценз: той управлява инсталацията (и когато не е валиден).</summary>
        public bool Governs { get; private set; }
        public SignedLicense License { get; private set; }
        public bool HasLicense => License != null;
        public LicenseState State { get; private set; } = new LicenseState();
        public LicenseStatus Status { get; private set; }
        /// <summary>Последният приет отговор на сървъра.</summary>
        public DateTime? LastPingUtc { get; private set; }
        /// <summary>
        /// Taken once per instance. A match count below 2 means the license belongs to another
        /// computer, here and in InstallLicense.
        /// </summary>
        public Fingerprint Fingerprint { get; } = Fingerprint.Current();
        public string InstallId => MachineIdentity.InstallId();
        public string MachineCode => Fingerprint.Code;
        public bool ShowPhoneActivation => !HasLicense && DemoVouchersSupported;
        public bool CanSendDbForAnalysis => HasLicense && Status != null && Status.HasUsableLicense;

        /// <summary>
        /// State is loaded first so LastPingUtc reflects the saved contact. Then the license file
        /// is read, then Refresh runs. A present but unreadable file still sets Governs, so the
        /// installation reports an invalid license rather than falling back to demo.
        /// </summary>
        public void Load()
        {
            State = LicenseState.Load(StatePath);
            LastPingUtc = State.LastContactUtc;
            Governs = File.Exists(LicensePath);
            License = null;
            _loadError = null;
            if (Governs)
            {
                // A rejected read and an exception both leave License null and keep the reason for
                // the status message.
                try { License = SignedLicense.Read(File.ReadAllText(LicensePath), out _loadError); }
                catch (Exception ex) { _loadError = ex.Message; }
                if (License == null) Log("Файлът с лиценза е отхвърлен: " + _loadError);
            }
            // Последно видяното време върви само напред.
            DateTime now = DateTime.UtcNow;
            // State is saved only when the time actually advances. A clock set back does not pull
            // LastSeen back and causes no write.
            if (!State.LastSeen.HasValue || State.LastSeen.Value < now)
            {
                State.LastSeen = now;
                SaveState();
            }
            Refresh();
        }

        private void Refresh()
        {
            // Status is rebuilt from scratch on each call and NotActivatedHere is reset, so no
            // flag carries over from an earlier refresh.
            var s = new LicenseStatus { LastContactUtc = State.LastContactUtc };
            State.NotActivatedHere = false;
            var pl = License?.Payload;
            if (!Governs)
                s.Message = "Няма лиценз: програмата работи като демо.";
            else if (pl == null)
            {
                s.Message = "Файлът с лиценза не е валиден (" + _loadError + ").";
                s.Detail = LicensePath;
            }
            else
            {
                s.PlanTitle = pl.Plan;
                s.PaidUntil = pl.PaidUntilDate;
                s.SupportedUntil = pl.SupportedUntilDate;
                s.ExtendedReports = pl.Extended;
                s.MatchCount = Fingerprint.Matches(pl.MachineCode);
                DateTime valid = pl.ValidUntilDate.Value;
                // A voucher extension can only lengthen validity. With signed validity ending on
                // day 10 and an extension to day 20, the license is valid to day 20.
                if (State.ExtendedUntil > valid) valid = State.ExtendedUntil.Value;
                s.ValidUntil = valid;
                // Whole calendar days, ignoring the time. Ending today gives 0 and the license is
                // still usable; ending yesterday gives -1 and it freezes.
                s.DaysLeft = (int)(valid.Date - DateTime.Today).TotalDays;
                string until = valid.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                // The machine check comes before expiry, so a license for another computer is
                // reported as not activated even when it has also expired.
                if (s.MatchCount < 2)
                {
                    State.NotActivatedHere = true;
                    s.Message = "Лицензът " + pl.LicenseNo + " не е активиран на този компютър.";
                    s.Detail = "Активирайте го с номера му.";
                }
                else if (s.DaysLeft < 0)
                {
                    s.HasUsableLicense = s.IsFrozen = s.ShowStartupMessage = true;
                    s.Level = LicenseLevel.ReadOnly;
                    s.Message = "Лицензът изтече на " + until + ": програмата работи във Free режим.";
                    s.Detail = "Данните и ценовите правила са замразени до подновяване на лиценза.";
                }
                else
                {
                    s.HasUsableLicense = true;
                    // With WarnDays at 14, 14 days left shows a warning and 15 days left is Ok.
                    s.Level = s.DaysLeft <= WarnDays ? LicenseLevel.WarnDays : LicenseLevel.Ok;
                    s.ShowStartupMessage = s.Level == LicenseLevel.WarnDays;
                    s.Message = s.Level == LicenseLevel.Ok ? "Лиценз " + pl.LicenseNo + " до " + until + "."
                        : "Лицензът изтича след " + s.DaysLeft + (s.DaysLeft == 1 ? " ден" : " дни") + ", на " + until + ".";
                    if (s.Level == LicenseLevel.WarnDays) s.Detail = "Подновете го от прозореца „Лиценз“.";
                }
            }
            Status = s;
            // Каталогът се замразява веднъж, когато лицензът замръзне; без зареждащ — празен.
            FrozenCatalog.Current = s.IsFrozen ? FrozenCatalog.Current ?? new FrozenCatalog(CatalogLoader?.Invoke() ?? new List<Item>()) : null;
            // The gate receives the same status object, so other code sees the result of the
            // latest refresh.
            LicenseGate.Governs = Governs;
            LicenseGate.Status = s;
        }

        /// <summary>Демото днес: срокът от DemoAnchor и връзката със сървъра (или ваучер).</summary>
        public DemoStatus DemoStatusNow()
        {
            DateTime now = DateTime.UtcNow;
            DemoStatus s = DemoLicense.Evaluate(now, DemoAnchor.LastSeenIso, DemoAnchor.ExpiryUtc);
            // The deadline counts from the last contact, or from the demo start before any
            // contact. A grace voucher can only move it later. Example: contact on day 0 gives day
            // 30; grace to day 40 moves it to day 40.
            DateTime deadline = (DemoAnchor.LastContactUtc ?? DemoAnchor.StartUtc).AddDays(DemoContactDays);
            DateTime? grace = DemoAnchor.GraceUntilUtc;
            if (grace.HasValue && grace.Value > deadline) deadline = grace.Value;
            s.ContactDeadlineLocal = deadline.ToLocalTime();
            // A state that Evaluate has already blocked keeps its own message.
            if (s.State != DemoState.Blocked && now >= deadline)
            {
                s.State = DemoState.Blocked;
                s.NeedsContact = true;
                s.Message = "Демо версията не се е свързвала със сървъра за лицензи от " + DemoContactDays
                    + " дни. Свържете се със сървъра или въведете ваучер от прозореца „Лиценз“.";
            }
            return s;
        }

        /// <summary>Връзка със сървъра; true, ако той отговори (с подпис). force иска и лиценз за този компютър.</summary>
        public bool PingNow(bool force = false)
        {
            LicenseAnswer answer = Call("ping", null, out string error, out _, "force", force ? "1" : "0");
            if (answer == null)
            {
                Log("Проверка: " + error);
                return false;
            }
            // The ping still counts as successful when the enclosed license cannot be installed,
            // because the signed answer itself was accepted.
            if (!string.IsNullOrEmpty(answer.License)) InstallLicense(answer.License);
            if (answer.LoginReset != null) LoginResetHandler?.Invoke(answer.LoginReset);
            return true;
        }

        /// <summary>Активиране по номер; null при успех, иначе причината.</summary>
        public string Activate(string code)
        {
            // The number is normalized before the format check, so the check and the server see
            // the same value.
            string number = LicenseNumber.Normalize(code);
            if (!LicenseNumber.IsWellFormed(number, out string error)) return error;
            LicenseAnswer answer = Call("activate", null, out error, out _, "number", number);
            if (answer == null) return error;
            return InstallLicense(answer.License);
        }

        public string Renew()
        {
            if (!HasLicense) return "Няма лиценз за подновяване.";
            LicenseAnswer answer = Call("renew", null, out string error, out _);
            // A failed renewal is recorded in the saved state too, together with its reason.
            if (answer != null) error = InstallLicense(answer.License);
            State.LastRenew = DateTime.UtcNow;
            State.LastRenewOk = error == null;
            State.LastRenewMessage = error;
            SaveState();
            return error;
        }

        /// <summary>Ваучер към лиценза: удължава валидността.</summary>
        public string ApplyVoucher(string text)
        {
            if (!HasLicense) return "Няма лиценз.";
            Voucher v = TakeVoucher(text, out string error);
            if (v == null) return error;
            // Days stack on the current end while it is still ahead; otherwise they count from
            // today. Example: 10 days left plus a 30-day voucher gives 40 days.
            DateTime from = Status.ValidUntil.HasValue && Status.ValidUntil.Value > DateTime.UtcNow ? Status.ValidUntil.Value : DateTime.UtcNow.Date;
            State.ExtendedUntil = from.AddDays(v.Days);
            SaveState();
            Refresh();
            return null;
        }

        /// <summary>Ваучер към демото: гратисен период без връзка със сървъра.</summary>
        public string ApplyDemoVoucher(string text)
        {
            if (!DemoVouchersSupported) return "Тази версия не приема ваучери за демото.";
            Voucher v = TakeVoucher(text, out string error);
            if (v == null) return error;
            DateTime? grace = DemoAnchor.GraceUntilUtc;
            // The same stacking applies to the demo: grace extends from its current end when that
            // end is still ahead.
            DemoAnchor.GraceUntilUtc = (grace.HasValue && grace.Value > DateTime.UtcNow ? grace.Value : DateTime.UtcNow).AddDays(v.Days);
            return null;
        }

        private Voucher TakeVoucher(string text, out string error)
        {
            Voucher v = Voucher.Parse(text, out error);
            if (v == null) return null;
            // The voucher index is marked as used only after both checks pass, so a voucher for
            // another computer does not use up its index.
            if (DemoAnchor.UsedVoucherIndexes.Contains(v.Index)) { error = "Този ваучер вече е използван."; return null; }
            if (!v.IsSignedFor(Fingerprint.Machine24)) { error = "Ваучерът не е валиден за този компютър."; return null; }
            DemoAnchor.MarkVoucherUsed(v.Index);
            return v;
        }

        public InitialDbInfo CheckInitialDb()
        {
            // reached lets the caller tell an unreachable server from a refusal.
            LicenseAnswer answer = Call("initialdb", null, out string error, out bool reached);
            if (answer == null) return new InitialDbInfo { Reached = reached, Error = error };
            // A signed answer without initial-database info still reports the server as reached.
            InitialDbInfo info = answer.InitialDb ?? new InitialDbInfo();
            info.Reached = true;
            return info;
        }

        /// <summary>Сваля началната база и я подготвя за връщане при следващото стартиране; null при успех.</summary>
        public string DownloadAndStageInitialDb(InitialDbInfo info)
        {
            if (info == null || !info.CanDownload) return "Няма начална база за сваляне.";
            try
            {
                Directory.CreateDirectory(BackupService.BackupDir);
                // The per-second timestamp keeps repeated downloads from overwriting each other.
                string path = Path.Combine(BackupService.BackupDir, "initial-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
                UpdateService.Download(new UpdateManifest { Url = info.Url, Sha256 = info.Sha256 }, path, 600000);
                new BackupService(_settings.Db, _settings).RequestRestore(path, "начална база " + info.FileName);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Изпраща архив на базата на поддръжката; null при успех.</summary>
        public string SendDbForAnalysis(string archivePath, string note)
        {
            if (!CanSendDbForAnalysis) return "Базата се изпраща само с лиценз.";
            byte[] data;
            try { data = File.ReadAllBytes(archivePath); }
            catch (Exception ex) { return ex.Message; }
            return Call("analysis", data, out string error, out _, "note", note) == null ? error : null;
        }

        /// <summary>Проверка при стартиране и после на всеки 6 часа.</summary>
        public void StartBackground(Dispatcher dispatcher)
        {
            // The timer ticks on the dispatcher, but each ping runs on the thread pool so network
            // waits do not block the UI. The first timer tick comes only after 6 hours, which is
            // why one ping starts at once.
            new DispatcherTimer(TimeSpan.FromHours(6), DispatcherPriority.Background, (s, e) => Task.Run(() => PingNow()), dispatcher).Start();
            Task.Run(() => PingNow());
        }

        public static void Log(string text)
        {
            try
            {
                // The lock serializes writes to the one log file from background pings and the UI.
                // Any failure is swallowed, so logging never throws.
                lock (LogSync)
                {
                    Directory.CreateDirectory(AppPaths.LogDir);
                    File.AppendAllText(Path.Combine(AppPaths.LogDir, "license.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Записва подписан лиценз, издаден за този компютър; null при успех.</summary>
        private string InstallLicense(string text)
        {
            SignedLicense lic = SignedLicense.Read(text, out string error);
            if (lic == null) return "Сървърът не изпрати валиден лиценз: " + error;
            // The file is written only after the signature and machine checks pass, so an unusable
            // answer never replaces the existing license file.
            if (Fingerprint.Matches(lic.Payload.MachineCode) < 2) return "Лицензът е за друг компютър.";
            try { File.WriteAllText(LicensePath, text); }
            catch (Exception ex) { return ex.Message; }
            // Reloading from disk makes the new status come from the file just written.
            Load();
            return null;
        }

        private void SaveState()
        {
            try { State.Save(StatePath); }
            catch (Exception ex) { Log("Състоянието на лиценза не е записано: " + ex.Message); }
        }

        /// <summary>Адресите на сървъра за лицензи от настройките (основен и резервен).</summary>
        private List<string> Servers()
        {
            // Blank entries are skipped and duplicates are dropped after trimming, so when both
            // settings hold the same address it is asked only once.
            var list = new List<string>();
            foreach (string url in new[]
            {
                _settings.Get(StringTable.CachedString17(), StringTable.StringAt975(), UpdateChannel.DefaultLicenseServerUrl),
                _settings.Get(StringTable.CachedString17(), StringTable.StringAt976(), UpdateChannel.FallbackLicenseServerUrl)
            })
                if (!string.IsNullOrWhiteSpace(url) && !list.Contains(url.Trim())) list.Add(url.Trim());
            return list;
        }

        /// <summary>
        /// POST до сървъра (action, полетата в адреса, data — тялото). Приема се само подписан отговор
        /// за тази инсталация; отказ (HTTP грешка) е краен, без връзка се пита следващият сървър.
        /// </summary>
        private LicenseAnswer Call(string action, byte[] data, out string error, out bool reached, params string[] fields)
        {
            var query = new StringBuilder("?install=" + Uri.EscapeDataString(InstallId) + "&machine=" + Uri.EscapeDataString(MachineCode)
                + "&license=" + Uri.EscapeDataString(License?.Payload.LicenseNo ?? "") + "&version=" + Uri.EscapeDataString(Runtime.Version));
            // Fields come as name/value pairs. A trailing name without a value is ignored.
            for (int i = 0; i + 1 < fields.Length; i += 2)
                query.Append("&" + fields[i] + "=" + Uri.EscapeDataString(fields[i + 1] ?? ""));
            // This message survives only when no server address is configured.
            error = "Няма адрес на сървъра за лицензи.";
            reached = false;
            foreach (string server in Servers())
            {
                string text;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(server.TrimEnd('/') + "/" + action + query);
                    req.Method = "POST";
                    req.Timeout = TimeoutMs;
                    req.ContentType = "application/octet-stream";
                    byte[] body = data ?? new byte[0];
                    req.ContentLength = body.Length;
                    using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                    using (var resp = req.GetResponse())
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        text = reader.ReadToEnd();
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse refused)
                {
                    reached = true;
                    using (var reader = new StreamReader(refused.GetResponseStream(), Encoding.UTF8))
                        error = "Сървърът за лицензи отказа: " + reader.ReadToEnd().Trim();
                    return null;
                }
                catch (Exception ex)
                {
                    // The next server is tried. When all fail, the last connection error is
                    // returned.
                    error = "Няма връзка със сървъра за лицензи: " + ex.Message;
                    continue;
                }
                reached = true;
                LicenseAnswer answer = SignedText.Read<LicenseAnswer>(text, out error);
                // An answer signed for another installation is rejected the same way as an
                // unsigned one.
                if (answer == null || answer.InstallId != InstallId)
                {
                    error = "Отговорът на сървъра за лицензи не е подписан за тази инсталация.";
                    return null;
                }
                // Only an accepted answer counts as contact with the server.
                Contact(answer);
                return answer;
            }
            return null;
        }

        /// <summary>Подписан отговор: връзката е потвърдена; часът на сървъра потвърждава и часовника.</summary>
        private void Contact(LicenseAnswer answer)
        {
            DateTime now = DateTime.UtcNow;
            LastPingUtc = State.LastContactUtc = now;
            DemoAnchor.LastContactUtc = now;
            DateTime? server = LicenseState.ParseTime(answer.ServerUtc);
            // LastSeen advances only when the server time is within the slack, so a wrong local
            // clock does not move it.
            if (server.HasValue && Math.Abs((server.Value - now).TotalMinutes) < DemoLicense.ClockSlackMinutes)
            {
                State.LastSeen = now;
                DemoAnchor.LastSeenIso = DemoLicense.NowIso(now);
            }
            SaveState();
            Refresh();
        }
    }
}
