/*
 * Starts the point-of-sale application and keeps its background work running until exit. OnStartup
 * runs an ordered chain of gates: shared setting keys, fix mode, data-root migration, the
 * single-instance lock, the rollback offer, opening and migrating the database, license or demo
 * checks, build expiry, setting backfills and login, then the main window. Each gate that stops
 * startup calls Shutdown, sometimes with an exit code, and returns. Once the window is shown,
 * three DispatcherTimers tick on the UI thread and push idle backup, daily stock valuation and
 * item sync onto the thread pool. The crash handlers write to a log file, and OnExit runs a last
 * backup and stops the registered services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using App.Resources;
using Dapper;
using Torvetia.Core.Models;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Licensing;
using Torvetia.Data;
using Torvetia.Devices;
using Torvetia.Extensions;
using Torvetia.Fiscal;
using Torvetia.Services;
using Torvetia.Services.Printing;
using Torvetia.ViewModels;

namespace Torvetia
{
    public partial class App : Application
    {
        /// <summary>
        /// Assigned only after the main window is shown, so it stays null when startup ends
        /// earlier; OnExit checks for null, and the idle timer is started only after it is set.
        /// </summary>
        public static BackupService Backup { get; private set; }

        private DispatcherTimer backupTimer;
        private DispatcherTimer itemSyncTimer;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked, so at most one item send runs at a
        /// time; the UI thread sets it and a pool thread clears it.
        /// </summary>
        private int loaderFlag;
        private DispatcherTimer dailyTimer;
        /// <summary>
        /// Date string of the last day the daily check got past its first test. It is kept only in
        /// memory, so every new process runs the check again on its first call.
        /// </summary>
        private string lastDailyRunDay;

        /// <summary>Аргументът, с който прозорецът за възстановяване пуска програмата наново.</summary>
        public const string NoRestoreArg = "--no-restore";

        /// <summary>
        /// The constructor runs before OnStartup, so these hooks are in place before the first
        /// dialog that startup may show.
        /// </summary>
        public App()
        {
            global::App.Printing.AssemblyResolver.RegisterResolver();
            HotKeys.Install();
            FocusKeeper.Install();
            WindowFit.Install();
        }

        /// <summary>
        /// Every 60 seconds, backs up at most once per calendar day and only when the user has been
        /// idle for at least Backup.IdleMinutes. The day of the last backup is kept in settings, so
        /// it holds across restarts.
        /// </summary>
        private void StartIdleBackup(SettingsRepository settings)
        {
            backupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            backupTimer.Tick += (s, x) =>
            {
                try
                {
                    // GetLastInputInfo requires Size to hold the struct size before the call.
                    LastInputInfo info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
                    if (!GetLastInputInfo(ref info))
                    {
                        return;
                    }
                    // In the default unchecked context the int subtraction wraps, so idle time
                    // stays correct across tick-counter rollover. Example: TickCount 5,000,000 and
                    // LastInputTime 4,700,000 give 300,000 ms, which is 5 minutes; with
                    // IdleMinutes 10 the tick returns.
                    if ((Environment.TickCount - (int)info.LastInputTime) / 60000d < Backup.IdleMinutes)
                    {
                        return;
                    }
                    // Uses the same format string as every per-day marker in this file, so the
                    // markers compare as plain strings.
                    string today = DateTime.Today.ToString(StringTable.CachedString30());
                    if (settings.Get(StringTable.CachedString17(), StringTable.CachedString3333(), StringTable.CachedString19()) == today)
                    {
                        return;
                    }
                    // The day is stored before the backup starts, so later ticks skip it even
                    // while it runs. A failed backup is not retried until the date changes.
                    settings.Set(StringTable.CachedString17(), StringTable.CachedString3333(), today);
                    // Runs on a pool thread, and the task is not observed, so its result and
                    // exceptions are lost; the catch below only covers the checks above.
                    Task.Run(() => Backup.Run(StringTable.CachedString3315()));
                }
                catch (Exception) { }
            };
            backupTimer.Start();
        }

        /// <summary>
        /// Sends items once at once, then every 10 minutes, but only while LoaderSource reports
        /// that it is configured. A tick that comes while a send is still running is dropped, not
        /// queued.
        /// </summary>
        private void StartItemSync(Db db, SettingsRepository settings)
        {
            Action sendItems = () =>
            {
                if (!LoaderSource.Configured(settings))
                {
                    return;
                }
                // Exchange returns the previous value; 1 means a send is already in flight.
                if (Interlocked.Exchange(ref loaderFlag, 1) == 1)
                {
                    return;
                }
                Task.Run(() =>
                {
                    try
                    {
                        LoaderSource.SendItems(db, settings);
                    }
                    catch (Exception) { }
                    finally
                    {
                        // Clearing the flag in finally matters: if SendItems threw and the flag
                        // stayed 1, every later tick would be skipped.
                        Interlocked.Exchange(ref loaderFlag, 0);
                    }
                });
            };
            // The first call happens during startup. The configuration check and the flag test run
            // on the UI thread; the send itself runs on the pool.
            sendItems();
            itemSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            itemSyncTimer.Tick += (s, x) => sendItems();
            itemSyncTimer.Start();
        }

        /// <summary>
        /// Runs the stock valuation at most once per calendar day per process. It checks at once
        /// and then every 10 minutes, so a new day is noticed within about 10 minutes after the
        /// date changes. Both settings are read again each day.
        /// </summary>
        private void StartDailyTasks(Db db, SettingsRepository settings, MainWindow window)
        {
            Action runOncePerDay = () =>
            {
                string today = DateTime.Today.ToString(StringTable.CachedString30());
                if (lastDailyRunDay == today)
                {
                    return;
                }
                // The day is recorded before the enabled check and before the task starts, so a
                // disabled day or a failed run is not tried again until the date changes.
                lastDailyRunDay = today;
                bool enabled = settings.GetBool(StringTable.CachedString74(), StringTable.CachedString3320(), true);
                bool forceRun = settings.GetBool(StringTable.CachedString74(), StringTable.CachedString3321(), false);
                // Runs when either setting is on; RunDue receives both values and decides what is
                // due.
                if (!enabled && !forceRun)
                {
                    return;
                }
                Task.Run(() =>
                {
                    try
                    {
                        int count = new StockValuationRepository(db).RunDue(enabled, forceRun, DateTime.Today);
                        if (count > 0)
                        {
                            // The toast touches the window, so it goes back through the
                            // dispatcher. A count of 1 gets its own text; any other count is
                            // placed between two strings, so 3 gives prefix + "3" + suffix.
                            window.Dispatcher.BeginInvoke((Action)(() => window.ShowToastPublic(count == 1
                                ? StringTable.CachedString3324()
                                : StringTable.CachedString3322() + count.ToString() + StringTable.CachedString3323())));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is reported only as a toast with the exception message; the
                        // day is already marked, so it is not retried today.
                        window.Dispatcher.BeginInvoke((Action)(() =>
                            window.ShowToastPublic(StringTable.CachedString3325() + ex.Message)));
                    }
                });
            };
            runOncePerDay();
            dailyTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            dailyTimer.Tick += (s, x) => runOncePerDay();
            dailyTimer.Start();
        }

        /// <summary>
        /// The last backup runs on the UI thread, so exit waits for it. There is no backup when
        /// startup ended before Backup was set. Errors are swallowed so StopAll and base.OnExit
        /// still run.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                if (Backup != null)
                {
                    Backup.Run(StringTable.CachedString50());
                }
            }
            catch (Exception) { }
            // Stops the services registered through AppServices during startup, including the API
            // service.
            AppServices.StopAll();
            base.OnExit(e);
        }

        // Core reads the backup, company and invoice settings under the keys that the admin window writes,
        // and the workstation's settings (card terminal, tile order) where the device panel and the sale screen write them.
        private static void ShareSettingKeys()
        {
            // Point is the same scope string this file passes first to settings Get and Set, and
            // Office matches the scope used for the daily valuation and the decimal settings. Core
            // and this file therefore read the same sections.
            SettingsKeys.Point = StringTable.CachedString17();
            SettingsKeys.TileSort = StringTable.TileSortSettingKey();
            SettingsKeys.Office = StringTable.CachedString74();
            SettingsKeys.PremiumReports = StringTable.PremiumReportsKey();
            SettingsKeys.CustomerScreen = CustomerScreen.Key;
            SettingsKeys.PinLogin = StringTable.CachedString103();
            // FlagOn and FlagOff are the same strings the login window check compares against
            // during startup.
            SettingsKeys.FlagOn = StringTable.CachedString105();
            SettingsKeys.FlagOff = StringTable.CachedString104();
            DeviceCatalog.PrinterKey = StringTable.PrinterGroupKey();
            DeviceCatalog.ScaleKey = StringTable.ScaleGroupKey();
            DeviceCatalog.TerminalKey = StringTable.TerminalGroupKey();
            DeviceCatalog.EscPosModel = StringTable.EscPosModelKey();
            ScaleConfig.NumberKey = StringTable.StringAt2656();
            BackupService.Scope = StringTable.CachedString17();
            BackupService.EnabledKey = StringTable.BackupEnabledKey();
            BackupService.KeepKey = StringTable.BackupKeepKey();
            BackupService.IdleKey = StringTable.BackupIdleKey();
            BackupService.CopyDirKey = StringTable.BackupCopyDirKey();
            BackupService.CopyKeepKey = StringTable.BackupCopyKeepKey();
            InvoiceRepository.Scope = StringTable.CachedString74();
            InvoiceRepository.StartKey = StringTable.InvoiceStartKey();
            InvoiceRepository.EndKey = StringTable.InvoiceEndKey();
            InvoiceRepository.CompanyNameKey = StringTable.CompanyNameKey();
            InvoiceRepository.CompanyEikKey = StringTable.CompanyEikKey();
            InvoiceRepository.VatNumberKey = StringTable.VatNumberKey();
            InvoiceRepository.VatRegisteredKey = StringTable.VatRegisteredKey();
            InvoiceRepository.MolKey = StringTable.MolKey();
            InvoiceRepository.CityKey = StringTable.CityKey();
            InvoiceRepository.AddressKey = StringTable.AddressKey();
            InvoiceRepository.IbanKey = StringTable.IbanKey();
            InvoiceRepository.BankKey = StringTable.BankKey();
            InvoiceRepository.PlaceKey = StringTable.PlaceKey();
        }

        /// <summary>
        /// Must call ShareSettingKeys before any core code reads settings. Exit codes used below: 1
        /// for an unexpected failure, 2 when the database cannot be opened, 3 after a
        /// newer-database decision, 4 when the database is not writable, and 0 for the other stops.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ShareSettingKeys();

            // Adds TLS 1.2 to the enabled protocols without removing the others. A failure here is
            // ignored so startup goes on.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            // Fix mode returns before the single-instance lock, so this process can run while
            // another instance holds the lock. It exits with the fix's own result.
            if (Array.IndexOf(e.Args ?? new string[0], StringTable.CachedString51()) >= 0)
            {
                Shutdown(DataAccess.RunFixMode(e.Args));
                return;
            }

            // Write access is granted deeply on the data root only when data was moved or
            // collected. The old root gets a shallow grant only when data was moved out of it.
            DataRootMigration.Result migration = DataRootMigration.Run();
            if (migration.Outcome == DataRootMigration.Outcome.Moved
                || migration.Outcome == DataRootMigration.Outcome.Collected)
            {
                DataAccess.TryGrantUsers(AppPaths.DataRoot, deep: true);
                if (migration.Outcome == DataRootMigration.Outcome.Moved)
                {
                    DataAccess.TryGrantUsers(AppPaths.LegacyDataRoot, deep: false);
                }
            }

            // RestartApplication and the recovery window start the new process while this one still
            // runs, so restarted is true only for a process launched that way.
            bool noRestore = Array.IndexOf(e.Args ?? new string[0], NoRestoreArg) >= 0;
            bool restarted = noRestore || Array.IndexOf(e.Args ?? new string[0], StringTable.CachedString52()) >= 0;
            // When the lock is not acquired, the process ends quietly with code 0.
            if (!SingleInstance.Acquire(AppPaths.DataRoot, restarted))
            {
                Shutdown();
                return;
            }

            // The framework check does not block, and startup goes on whatever it returns.
            if (!NetFxCheck.Has48)
            {
                NetFxCheck.EnsureOrExplain(StringTable.CachedString21(), blocking: false, offlineDir: AppPaths.AppDir);
            }

            // A result of 3 or more leads to the rollback offer, except after the recovery window's
            // relaunch. The paths below call StartupOk before ending on a deliberate decision, and
            // once setup is complete. A startup that fails before any of them never calls it.
            if (PreviousVersions.BeginStartup() >= 3 && !noRestore)
            {
                // The rollback is offered only when the latest previous version's database copy
                // has a known schema equal to the current database's. Example: a copy at schema 41
                // against a current 43, or an unknown copy schema, shows a warning and drops the
                // offer.
                PreviousVersions.Info rollback = PreviousVersions.Latest();
                int? fromSchema = rollback == null ? (int?)null : PreviousVersions.SchemaOf(rollback.DbCopy);
                int? toSchema = PreviousVersions.SchemaOf(Db.DefaultPath());
                if (rollback != null && (fromSchema == null || fromSchema != toSchema))
                {
                    MessageBox.Show(StringTable.CachedString53() + rollback.Version
                        + StringTable.CachedString54(), StringTable.CachedString55(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    rollback = null;
                }
                // No is the default button, so pressing Enter keeps the current version.
                if (rollback != null
                    && MessageBox.Show(StringTable.CachedString56() + rollback.Version
                        + StringTable.CachedString57(),
                        StringTable.CachedString55(), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // Once the previous version has started, this process ends; if starting it
                    // throws, the error is shown and startup continues with this version.
                    try { PreviousVersions.Start(rollback, false); Shutdown(); return; }
                    catch (Exception ex)
                    {
                        MessageBox.Show(StringTable.CachedString58() + ex.Message, StringTable.CachedString21());
                    }
                }
            }

            NumericInput.Register();

            Torvetia.Services.DebugMode.Start(e.Args);

            // Handlers are attached here, so exceptions thrown earlier in startup are not logged
            // by them.
            DispatcherUnhandledException += OnDispatcherError;
            AppDomain.CurrentDomain.UnhandledException += OnDomainError;

            try
            {
                AppPaths.EnsureDataFolders();
                DataAccess.TryGrantUsers(AppPaths.DataRoot, deep: false);
                // EnsureWritable may start the elevated fix; when the database is still not
                // writable afterwards, startup stops with code 4.
                if (!EnsureWritable(Db.DefaultPath(), fixAlreadyTried: false))
                {
                    Shutdown(4);
                    return;
                }
                // The pending restore is applied before the database is opened, so the restored
                // file is the one opened. The returned source is shown later as a toast.
                string restoredFrom = BackupService.ApplyPendingRestore(Db.DefaultPath());
                Db db;
                try
                {
                    db = new Db();
                    try { new MigrationRunner(db).Run(); }
                    catch (DbNewerException dbNewer)
                    {
                        // An acknowledged newer database skips the dialog and is adopted. Continue
                        // also reaches the adopt run; any choice other than Update, Restore or
                        // Continue, such as closing the dialog, ends with code 3.
                        if (!DbNewerWindow.Acknowledged(dbNewer))
                        {
                            DbNewerWindow decision = new DbNewerWindow(dbNewer);
                            decision.ShowDialog();
                            if (decision.Result == DbNewerWindow.Choice.Update)
                            {
                                PreviousVersions.StartupOk();
                                new AboutWindow(new SettingsRepository(db), dbNewer.Message
                                    + StringTable.CachedString59()).ShowDialog();
                                Shutdown(3);
                                return;
                            }
                            if (decision.Result == DbNewerWindow.Choice.Restore)
                            {
                                PreviousVersions.StartupOk();
                                new RecoveryWindow(dbNewer, Db.DefaultPath()).ShowDialog();
                                Shutdown(3);
                                return;
                            }
                            if (decision.Result != DbNewerWindow.Choice.Continue)
                            {
                                PreviousVersions.StartupOk();
                                Shutdown(3);
                                return;
                            }
                        }
                        // Migrations run again with adopt set; a failure here also falls through
                        // to the recovery window below.
                        new MigrationRunner(db).Run(adopt: true);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while opening or migrating the database is logged and handed to
                    // the recovery window.
                    LogCrash(StringTable.CachedString60(), ex);
                    // Explicit mode is set before the recovery window opens, so closing that
                    // window does not by itself end the application; Shutdown(2) then sets the
                    // exit code.
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    PreviousVersions.StartupOk();
                    new RecoveryWindow(ex, Db.DefaultPath()).ShowDialog();
                    Shutdown(2);
                    return;
                }
                UserRepository users = new UserRepository(db);
                Seed.EnsureDefaultUsers(users);
                // These statics are set before any window is built.
                PrintService.Current = new PrintService(db);
                RestaurantHub.Repo = new RestaurantRepository(db);
                RestaurantHub.Items = new ItemRepository(db);

                SettingsRepository bootSettings = new SettingsRepository(db);
                // Pending settings are applied before any other setting is read; the returned
                // count is shown as a toast once the main window exists.
                int applied = PendingSettings.ApplyTo(bootSettings);
                UpdateChannel.EnsureDefaults(bootSettings);
                LicenseManager lic = new LicenseManager(bootSettings);
                LicenseManager.Current = lic;
                LicenseManager.CatalogLoader = () => new ItemRepository(db).GetTileItems();
                lic.Load();

                // On the license path, a missing usable license requires the activation window;
                // cancelling it, or still lacking a usable license afterwards, ends startup. A
                // usable license may still carry a warning that is shown and then passed.
                if (lic.Governs)
                {
                    if (!lic.Status.HasUsableLicense)
                    {
                        PreviousVersions.StartupOk();
                        LicenseWindow actWindow = new LicenseWindow(lic, requireLicense: true);
                        if (actWindow.ShowDialog() != true || !lic.Status.HasUsableLicense)
                        {
                            Shutdown();
                            return;
                        }
                    }
                    else if (lic.Status.ShowStartupMessage)
                    {
                        MessageBox.Show(lic.Status.Message + StringTable.CachedString24() + lic.Status.Detail,
                            StringTable.CachedString61(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                // The demo checks run only when no license governs. The wall time is taken first,
                // so the last-seen mark stored at the end is the start time, not the time after
                // any dialogs.
                if (DemoLicense.IsDemo && !lic.Governs)
                {
                    DateTime wallNow = DateTime.UtcNow;

                    DateTime? earliestSale = DemoEvidence.EarliestUtc(db);
                    // The earliest stored sale can be adopted as the demo anchor; a log line is
                    // written only when Adopt reports a change.
                    if (earliestSale != null && DemoAnchor.Adopt(earliestSale.Value))
                    {
                        LicenseManager.Log(StringTable.CachedString62() + earliestSale.Value
                            .ToString(StringTable.CachedString30()));
                    }
                    DemoStatus ds = lic.DemoStatusNow();
                    // One ping is tried when contact is needed, and the status is recomputed only
                    // if it succeeds.
                    if (ds.NeedsContact && lic.PingNow())
                    {
                        ds = lic.DemoStatusNow();
                    }
                    // When the demo is blocked for lack of contact, the user gets the license
                    // window and one more ping before the final decision.
                    if (ds.State == DemoState.Blocked && ds.NeedsContact)
                    {
                        MessageBox.Show(ds.Message, StringTable.CachedString63(), MessageBoxButton.OK, MessageBoxImage.Warning);
                        new LicenseWindow(lic, requireLicense: false).ShowDialog();
                        lic.PingNow();
                        ds = lic.DemoStatusNow();
                    }
                    if (ds.State == DemoState.Blocked)
                    {
                        PreviousVersions.StartupOk();
                        MessageBox.Show(ds.Message, StringTable.CachedString63(), MessageBoxButton.OK, MessageBoxImage.Error);
                        Shutdown();
                        return;
                    }
                    if (ds.State == DemoState.Warning)
                    {
                        MessageBox.Show(ds.Message + StringTable.CachedString64(), StringTable.CachedString63(),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    DemoAnchor.LastSeenIso = DemoLicense.NowIso(wallNow);
                }

                {
                    // The floor is the later of the license state's last-seen time and the demo
                    // anchor's. For example, if the state says T and the anchor says T plus two
                    // days, T plus two days is passed to BuildLife.
                    DateTime? lastSeenFloor = lic.State?.LastSeen;
                    DateTime? fileLastSeen = LicenseState.ParseTime(DemoAnchor.LastSeenIso);
                    if (fileLastSeen != null && (lastSeenFloor == null || fileLastSeen.Value > lastSeenFloor.Value))
                    {
                        lastSeenFloor = fileLastSeen;
                    }

                    BuildLifeStatus life = BuildLife.Evaluate(DemoLicense.BuildUtc, DateTime.UtcNow,
                        lastSeenFloor, MachineIdentity.InstallId());
                    // An expired build logs its expiry, shows the about window with the message
                    // and exits.
                    if (life.Expired)
                    {
                        PreviousVersions.StartupOk();
                        LicenseManager.Log(StringTable.CachedString65() + life.ExpiryUtc.ToString(StringTable.CachedString30())
                            + StringTable.CachedString23());
                        new AboutWindow(bootSettings, life.Message).ShowDialog();
                        Shutdown();
                        return;
                    }
                    // The expiry warning is shown at most once per day; the day is stored before
                    // the message box opens.
                    string today = DateTime.Today.ToString(StringTable.CachedString30());
                    if (life.Warn && bootSettings.Get(StringTable.CachedString17(), StringTable.CachedString66(),
                            StringTable.CachedString19()) != today)
                    {
                        bootSettings.Set(StringTable.CachedString17(), StringTable.CachedString66(), today);
                        MessageBox.Show(life.Message, StringTable.CachedString67(),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                // Sample content is offered once per install, only for a demo with an empty
                // database. The flag is stored before asking, so answering No or a failed Apply
                // never brings the question back.
                if (DemoLicense.IsDemo && !lic.Governs
                    && bootSettings.Get(StringTable.CachedString17(), StringTable.CachedString68(), StringTable.CachedString69())
                        != StringTable.CachedString70() && DemoContent.IsEmpty(db))
                {
                    bootSettings.Set(StringTable.CachedString17(), StringTable.CachedString68(), StringTable.CachedString70());
                    if (MessageBox.Show(StringTable.CachedString71(),
                            StringTable.CachedString72(), MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                    {
                        try { DemoContent.Apply(db, 1); }
                        catch (Exception ex)
                        {
                            MessageBox.Show(StringTable.CachedString73() + ex.Message,
                                StringTable.CachedString21(), MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }

                // int.Parse throws on a value that is not a number, and that ends startup through
                // the outer catch with code 1.
                Fmt.PriceDecimals = int.Parse(bootSettings.Get(StringTable.CachedString74(),
                    StringTable.CachedString75(), StringTable.CachedString76()));
                Fmt.QtyDecimals = int.Parse(bootSettings.Get(StringTable.CachedString74(),
                    StringTable.CachedString77(), StringTable.CachedString78()));
                ItemRepository itemRepo = new ItemRepository(db);
                KeyBindingRepository bindRepo = new KeyBindingRepository(db);
                SaleRepository saleRepo = new SaleRepository(db);
                CashBookRepository cashRepo = new CashBookRepository(db);
                FiscalOpRepository fiscalOpRepo = new FiscalOpRepository(db);
                PriceRuleRepository ruleRepo = new PriceRuleRepository(db);

                // Each call writes its default only when the key has no value, so values the user
                // has set are kept.
                BackfillSetting(bootSettings, StringTable.CachedString37(), StringTable.CachedString79());
                BackfillSetting(bootSettings, StringTable.CachedString80(), StringTable.CachedString81());
                BackfillSetting(bootSettings, StringTable.CachedString82(), StringTable.CachedString83());
                BackfillSetting(bootSettings, StringTable.CachedString84(), StringTable.CachedString85());
                BackfillSetting(bootSettings, StringTable.CachedString86(), StringTable.CachedString87());
                BackfillSetting(bootSettings, StringTable.CachedString88(), StringTable.CachedString19());
                BackfillSetting(bootSettings, StringTable.CachedString89(), StringTable.CachedString70());
                BackfillSetting(bootSettings, StringTable.CachedString90(), StringTable.CachedString70());
                BackfillSetting(bootSettings, StringTable.CachedString91(), StringTable.CachedString92());
                BackfillSetting(bootSettings, StringTable.CachedString93(), StringTable.CachedString69());
                BackfillSetting(bootSettings, StringTable.CachedString94(), StringTable.CachedString69());
                // When the key is unset, the query's scalar result decides it: a count above 0
                // sets the value, and 0 leaves it unset so the check runs again next start. Errors
                // are ignored.
                if (bootSettings.Get(StringTable.CachedString17(), StringTable.CachedString95(), null) == null)
                {
                    try
                    {
                        using (System.Data.IDbConnection c = db.Open())
                        {
                            if (c.ExecuteScalar<long>(StringTable.CachedString96()) > 0)
                            {
                                bootSettings.Set(StringTable.CachedString17(), StringTable.CachedString95(), StringTable.CachedString97());
                            }
                        }
                    }
                    catch (Exception) { }
                }

                UpdateChannel.EnsureDefaults(bootSettings);
                BackfillSetting(bootSettings, StringTable.CachedString98(), StringTable.CachedString70());
                BackfillSetting(bootSettings, StringTable.CachedString99(), StringTable.CachedString100());

                // The fiscal device is created from the settings as they stand after the
                // backfills.
                IFiscalDevice fiscal = FiscalFactory.Create(bootSettings, true);

                // Invalid Base64 in the command makes Convert.FromBase64String throw
                // FormatException inside the handler.
                LicenseManager.LoginResetHandler = cmd => users.ApplyPasswordHash(cmd.UserName,
                    Convert.FromBase64String(cmd.HashB64), Convert.FromBase64String(cmd.SaltB64));
                PreviousVersions.StartupOk();
                PreviousVersions.EnsureStartMenuShortcut();
                VirtualKeyboard.Place = bootSettings.Get(StringTable.CachedString17(),
                    StringTable.CachedString101(), StringTable.CachedString102());
                // The customer screen starts first without a view model and is started again with
                // the sale view model once the main window is shown.
                CustomerScreen.Start(null, bootSettings);

                // PIN login is on only when its setting equals FlagOn, because it defaults to
                // FlagOff. The second flag defaults to on. The last user name is passed in as
                // well.
                LoginWindow access = new LoginWindow(users,
                    bootSettings.Get(StringTable.CachedString17(), StringTable.CachedString103(), StringTable.CachedString104()) == StringTable.CachedString105(),
                    bootSettings.Get(StringTable.CachedString17(), StringTable.CachedString106(), StringTable.CachedString105()) == StringTable.CachedString105(),
                    bootSettings.Get(StringTable.CachedString17(), StringTable.CachedString107(), StringTable.CachedString19()));
                if (access.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
                User authenticated = access.AuthenticatedUser;
                // The name of the user who logged in is stored for the next login screen; a failed
                // write does not stop startup.
                try { bootSettings.Set(StringTable.CachedString17(), StringTable.CachedString107(), authenticated.UserName); }
                catch (Exception) { }

                // Modules are loaded before the sale view model is built, and AttachModules is
                // called after it.
                ModuleLoader.LoadAll(new ModuleContext
                {
                    Db = db,
                    Settings = bootSettings,
                    Items = itemRepo,
                    AppDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                });

                SaleViewModel vm = new SaleViewModel(itemRepo, bootSettings, bindRepo, saleRepo,
                    cashRepo, fiscalOpRepo, users, ruleRepo, fiscal, authenticated);

                vm.AttachModules();
                StockRepository stockRepo = new StockRepository(db);
                vm.StockLookup = stockRepo.StockOf;
                vm.Kochan = new KochanRepository(db);
                vm.CardPayments = new PaymentRepository(db);
                vm.UnknownSalesRepo = new UnknownSaleRepository(db);
                MainWindow win = new MainWindow(vm, bootSettings, db, users, bindRepo, cashRepo);
                MainWindow = win;
                win.Show();
                win.Activate();
                // From this point, closing the main window ends the application.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                CustomerScreen.Start(vm, bootSettings);

                // Backup must be set before the timers start, because the idle tick reads
                // Backup.IdleMinutes.
                Backup = new BackupService(db, bootSettings);
                if (restoredFrom != null)
                {
                    win.ShowToastPublic(StringTable.CachedString108() + restoredFrom);
                }
                if (applied > 0)
                {
                    win.ShowToastPublic(StringTable.CachedString109() + applied.ToString()
                        + StringTable.CachedString110());
                }

                StartIdleBackup(bootSettings);
                StartDailyTasks(db, bootSettings, win);
                StartItemSync(db, bootSettings);

                // The port is read through a delegate, so the value in settings is read whenever
                // the service asks for it.
                AppServices.Register(new ApiService(() => bootSettings.Get(StringTable.CachedString17(), StringTable.ApiPortKey(), StringTable.ApiPortDefault())));
                AppServices.StartEnabled(bootSettings, text => win.ShowToastPublic(text));
                // Any message left by the update applier is shown as a toast.
                string updateResult = UpdateApplier.TakeLastResult();
                if (updateResult != null)
                {
                    win.ShowToastPublic(updateResult);
                }

                // The update check runs only when its setting, which defaults to on, is enabled
                // and this is not a dev build.
                if (bootSettings.GetBool(StringTable.CachedString17(), StringTable.CachedString98(),
                        true) && !UpdateChannel.IsDevBuild)
                {
                    CheckForUpdatesAsync(bootSettings, win);
                }

                // Background license work is given the UI dispatcher.
                lic.StartBackground(Dispatcher);

                // The initial database is offered only for a licensed install with an empty
                // database, at most once per day. The day is stored before the background check
                // starts.
                if (lic.Governs && lic.HasLicense && DemoContent.IsEmpty(db)
                    && bootSettings.Get(StringTable.CachedString17(), StringTable.CachedString111(), StringTable.CachedString19())
                        != DateTime.Today.ToString(StringTable.CachedString30()))
                {
                    bootSettings.Set(StringTable.CachedString17(), StringTable.CachedString111(),
                        DateTime.Today.ToString(StringTable.CachedString30()));
                    Task.Run(() => OfferInitialDbDownload(lic, win));
                }
            }
            catch (Exception ex)
            {
                // Shows the full exception text, not just the message, and exits with code 1.
                MessageBox.Show(StringTable.CachedString112() + ex, StringTable.CachedString21(), MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        /// <summary>
        /// Runs on a pool thread: the server check happens here, the question is asked on the UI
        /// thread, the download runs on the pool, and the result is handled on the UI thread.
        /// </summary>
        private static void OfferInitialDbDownload(LicenseManager lic, MainWindow win)
        {
            InitialDbInfo info = lic.CheckInitialDb();
            if (!info.Reached || !info.CanDownload)
            {
                return;
            }
            win.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (MessageBox.Show(FocusKeeper.Owner() ?? win, StringTable.CachedString3327() + info.FileName
                        + StringTable.CachedString3328(), StringTable.CachedString3329(),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                // FromCurrentSynchronizationContext is called inside the dispatcher callback, so
                // the continuation comes back to the UI thread.
                Task.Run(() => lic.DownloadAndStageInitialDb(info)).ContinueWith(t =>
                {
                    // A faulted task gives its base exception's message. Otherwise the result is
                    // an error text, and null means the download was staged, which leads to a
                    // restart.
                    string error = t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result;
                    if (error != null)
                    {
                        MessageBox.Show(FocusKeeper.Owner() ?? win, StringTable.CachedString1735() + error,
                            StringTable.CachedString3326(), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    RestartApplication();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }));
        }

        /// <summary>
        /// Returns true when the database can be written, possibly after an elevated fix the user
        /// agrees to. Otherwise it shows manual commands for each directory and returns false.
        /// fixAlreadyTried selects the opening text.
        /// </summary>
        private static bool EnsureWritable(string dbPath, bool fixAlreadyTried)
        {
            if (DataAccess.CanWriteDb(dbPath))
            {
                return true;
            }
            string dataRoot = AppPaths.DataRoot;
            string dbDir = Path.GetDirectoryName(dbPath) ?? dataRoot;
            List<string> dirs = new List<string> { dataRoot };
            // The database folder is added only when it lies outside the data root and the
            // path-root comparison fails; that comparison uses the same string that joins the
            // domain and user name below.
            if (!dbDir.StartsWith(dataRoot, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Path.GetPathRoot(dbDir), dbDir.TrimEnd('\\') + StringTable.CachedString115(), StringComparison.OrdinalIgnoreCase))
            {
                dirs.Add(dbDir);
            }
            string nl = Environment.NewLine;
            string who = Environment.UserDomainName + StringTable.CachedString115() + Environment.UserName;
            // Yes is the default answer.
            if (MessageBox.Show(
                    (fixAlreadyTried ? StringTable.CachedString116() : StringTable.CachedString19()) + StringTable.CachedString117() + who + StringTable.CachedString118()
                        + nl + nl + dbPath + nl + nl + StringTable.CachedString119()
                        + nl + nl + StringTable.CachedString120(),
                    StringTable.CachedString121(), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes)
                    == MessageBoxResult.Yes)
            {
                DataAccess.RunElevatedFix(Process.GetCurrentProcess().MainModule.FileName, dirs.ToArray());
                // Pools are cleared so the check below opens a new connection instead of a pooled
                // one opened before the fix.
                Db.ClearPools();
                if (DataAccess.CanWriteDb(dbPath))
                {
                    return true;
                }
            }
            MessageBox.Show(StringTable.CachedString122() + nl + nl
                + string.Join(nl, dirs.Select(DataAccess.ManualCommand)) + nl + nl + StringTable.CachedString123(), StringTable.CachedString121(),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// The restart argument is the one OnStartup treats as a relaunch. A failure to start the
        /// new process is swallowed, and this instance still shuts down.
        /// </summary>
        public static void RestartApplication()
        {
            try
            {
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                Process.Start(new ProcessStartInfo { FileName = exe, Arguments = StringTable.CachedString52(), UseShellExecute = true });
            }
            catch (Exception) { }
            Current.Shutdown();
        }

        /// <summary>
        /// Walks the exception and each inner exception. It matches the type by its simple name as
        /// a string, then does a case-insensitive substring test on the message.
        /// </summary>
        private static bool IsExclusiveFileError(Exception ex)
        {
            for (Exception inner = ex; inner != null; inner = inner.InnerException)
            {
                if (inner.GetType().Name == StringTable.CachedString113())
                {
                    string message = inner.Message ?? StringTable.CachedString19();
                    if (message.IndexOf(StringTable.CachedString114(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Every UI-thread exception is logged and marked handled, so the application keeps
        /// running. The file-lock case offers the write-access fix again, and the success note
        /// appears only when the database is writable afterwards.
        /// </summary>
        private static void OnDispatcherError(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogCrash(StringTable.CachedString3316(), e.Exception);
            if (IsExclusiveFileError(e.Exception))
            {
                if (EnsureWritable(Db.DefaultPath(), fixAlreadyTried: true))
                {
                    MessageBox.Show(StringTable.CachedString3317(), StringTable.CachedString21(),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                e.Handled = true;
                return;
            }
            MessageBox.Show(StringTable.CachedString3318() + e.Exception.Message,
                StringTable.CachedString21(), MessageBoxButton.OK, MessageBoxImage.Warning);
            e.Handled = true;
        }

        /// <summary>
        /// Only logs. When ExceptionObject is not an Exception, null is passed and LogCrash writes
        /// its placeholder text.
        /// </summary>
        private static void OnDomainError(object sender, UnhandledExceptionEventArgs e)
        {
            LogCrash(StringTable.CachedString3319(), e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Appends a timestamp, the source label and the exception text, then a 70-dash separator.
        /// It creates the log folder first and swallows its own errors so the handlers never throw.
        /// </summary>
        private static void LogCrash(string where, Exception ex)
        {
            try
            {
                string dir = AppPaths.LogDir;
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, StringTable.CachedString124()),
                    DateTime.Now.ToString(StringTable.CachedString125()) + StringTable.CachedString126() + where
                    + StringTable.CachedString127() + (ex == null ? StringTable.CachedString128() : ex.ToString()) + Environment.NewLine
                    + new string('-', 70) + Environment.NewLine);
            }
            catch (Exception) { }
        }

        private static void BackfillSetting(SettingsRepository s, string key, string value)
        {
            // A null default means a missing key; an existing empty value is kept.
            if (s.Get(StringTable.CachedString17(), key, null) == null) s.Set(StringTable.CachedString17(), key, value);
        }

        /// <summary>
        /// Does nothing when no manifest URL is configured. The check runs on a pool thread, and
        /// the question goes back to the owner's dispatcher; Yes opens the about window owned by
        /// that window.
        /// </summary>
        private static void CheckForUpdatesAsync(SettingsRepository settings, Window owner)
        {
            if (UpdateChannel.ManifestUrls(settings).Count == 0)
                return;
            Task.Run(() =>
            {
                Torvetia.Core.Services.UpdateCheckResult r = Torvetia.Services.UpdateChannel.Check(settings);
                if (!r.HasUpdate) return;
                owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (MessageBox.Show(StringTable.CachedString1257() + r.Version
                            + StringTable.CachedString3330() + r.Notes
                            + StringTable.CachedString3331(),
                            StringTable.CachedString3332(), MessageBoxButton.YesNo, MessageBoxImage.Information)
                        == MessageBoxResult.Yes)
                    {
                        new AboutWindow(settings, null) { Owner = owner }.ShowDialog();
                    }
                }));
            });
        }

        /// <summary>
        /// Matches the two 32-bit fields of the Win32 LASTINPUTINFO struct, in order: the struct
        /// size, then the tick count of the last input.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            public uint Size; public uint LastInputTime;
        }

        /// <summary>
        /// Returns false on failure; the idle tick then skips that round.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo p);
    }
}
