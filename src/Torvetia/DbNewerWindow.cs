/*
 * Shows a modal choice when the database was written by a newer program version. It is built from
 * a DbNewerException that carries the database version, the app version, the minimum schema, a
 * compatibility flag and an optional note. After the window closes, Result holds Exit, Update,
 * Restore or Continue. Continue needs a Yes/No confirmation when the schema is compatible and a
 * password otherwise. Once Continue is granted, the version combination is saved to a marker file,
 * so Acknowledged can let later starts with the same combination skip the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Torvetia.Core.Services;
using Torvetia.Data;
using MessageBox = System.Windows.MessageBox;

namespace Torvetia
{
    /// <summary>
    /// Прозорец при база данни, записана от по-нова версия на програмата.
    ///
    ///   * Ако схемата е съвместима, програмата може да продължи след потвърждение.
    ///   * Ако схемата не е съвместима, продължаването изисква парола за специалисти.
    ///   * Предлага още ъпдейт, възстановяване от резервно копие или изход.
    /// </summary>
    public sealed class DbNewerWindow : Window
    {
        /// <summary>
        /// These are the outcomes the window reports; Exit is the value left when the window is
        /// closed without pressing any button.
        /// </summary>
        public enum Choice { Exit, Continue, Update, Restore }
        /// <summary>
        /// Only the button handlers write this, and each one sets it before calling Close.
        /// </summary>
        public Choice Result { get; private set; }
        /// <summary>
        /// This marker file in the data root holds the last acknowledged combination as a single
        /// line.
        /// </summary>
        private static string AckPath => Path.Combine(AppPaths.DataRoot, ".newer_acknowledged");

        /// <summary>Вече е била приета „продължи“ за тази точна комбинация? Да не дразним при всеки вход.</summary>
        public static bool Acknowledged(DbNewerException ex)
        {
            // Returns true only for the exact key "DbVersion|AppVersion|MinSchema", built the same
            // way as in the Continue handler. For example, versions 9 and 8 with minimum 7 give
            // "9|8|7", so a change in any part brings the window back. A missing or unreadable
            // file yields false.
            try { return File.Exists(AckPath) && File.ReadAllText(AckPath).Trim() == ("" + ex.DbVersion + "|" + ex.AppVersion + "|" + ex.MinSchema); }
            catch (Exception) { return false; }
        }

        public DbNewerWindow(DbNewerException ex)
        {
            Title = "Съвместимост";
            Width = 620; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Cambria, Times New Roman, Georgia, serif");
            FontSize = 14;
            // This is the default outcome, so closing through the title bar counts as Exit.
            Result = Choice.Exit;

            StackPanel panel = new StackPanel { Margin = new Thickness(18) };

            panel.Children.Add(new TextBlock
            {
                Text = "Съвместимост (кутия „За програмиста“)", FontSize = 18, FontWeight = FontWeights.SemiBold
            });
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8),
                Text = "В базата е записано: " + ex.DbVersion + " (в схема, която тази версия е пусната да разбира). Тази програма отчита: " + ex.AppVersion + ".",
            });

            TextBlock explain = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), FontWeight = FontWeights.SemiBold };
            // The compatibility flag picks the explanation text and its colour, and further down
            // the Continue button's caption, hint and gate.
            if (ex.Compatible)
            {
                explain.Text = "Схемата все още е съвместима (мин. 7), така че тази версия работи " +
                               "в БД от по-нова версия — както Word/Excel прочетат по-нов файл, пропускайки това, което " +
                               "не познават. ДАННИТЕ СЕ ЗАПАЗВАТ: по-старата версия спокойно си работи, игнорирайки това, което не познава, " +
                               "като в ексел/word/webtrack. " +
                               "Само кутията лъже. Практическо предупреждение, не препоръчано за всички — " +
                               "последка подробна информация за това дали е безопасно да се продължи, след полета.";
                explain.Foreground = Brushes.DarkGreen;
            }
            else
            {
                // The note is added only when present; a null or empty note leaves just the
                // minimum-schema sentence and the advice.
                explain.Text = "Тази версия изисква схема поне " + ex.MinSchema + ", каквато не е. " +
                               (string.IsNullOrEmpty(ex.CompatNote) ? "" : ("Нужна е по-нова версия: " + ex.CompatNote)) +
                               " Съветвам ви да ъпдейтите версията, а не да я намалявате.";
                explain.Foreground = Brushes.DarkRed;
            }
            panel.Children.Add(explain);

            // Only the Update button is drawn as primary, in semi-bold.
            panel.Children.Add(Button("✔️ Ъпдейт — препоръчано",
                "Гаврън по-старата версия обикновено не разбира и не познава какво е записано, да не чупи.", () => { Result = Choice.Update; Close(); }, true));
            panel.Children.Add(Button("⤾ Възстановяване — бази данни от резервно копие",
                "Връща последното записано резервно копие за съгласно записаната версия и продължава.", () => { Result = Choice.Restore; Close(); }));
            panel.Children.Add(Button(ex.Compatible ? "👨‍💻 За специалисти — продължи действието →" : "👨‍💻 За специалисти — предупредни да продължиш",
                ex.Compatible ? "Ще приемеш това и ще продължиш работата в схема, съвместима (минимум 7). Данните се запазват." : "Отворено само след въвеждане на годината и това приемам условието да не се пипа и не йи да променям",
                () =>
                {
                    // For a compatible schema a Yes/No box is enough, and any answer other than
                    // Yes leaves the window open with Result unchanged. For an incompatible schema
                    // the password dialog must succeed.
                    if (ex.Compatible)
                    {
                        if (MessageBox.Show(this,
                            "Тази програма и базата са вариантно директно съвместими в схема (minимум 0). Продължи? "
                            + "Това решение е насочено към \"за специалисти\". Ако възникне конфликт, настрои със системния администратор.",
                            "Грешка", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    }
                    else if (!AskPassword()) return;
                    // Writes the same key that Acknowledged compares against. A failed write is
                    // ignored, so Continue still works but the window will appear again next time.
                    try { File.WriteAllText(AckPath, ("" + ex.DbVersion + "|" + ex.AppVersion + "|" + ex.MinSchema)); } catch (Exception) { }
                    // The log line records which path was taken and the version change.
                    MigrationRunner.Log((ex.Compatible ? "Съвместимост (кутия „За програмиста“) — Непроменена схема " : "Съвместимост (кутия „За програмиста“) — съвместимост на схемата ") + ex.DbVersion + " → " + ex.AppVersion);
                    Result = Choice.Continue; Close();
                }));
            panel.Children.Add(Button("Изход изход", null, () => { Result = Choice.Exit; Close(); }));

            Content = panel;
        }

        /// <summary>
        /// Wraps a button and an optional grey hint below it in one panel, so each choice reads as
        /// a unit; a null or empty hint adds no text block.
        /// </summary>
        private static FrameworkElement Button(string text, string hint, Action action, bool primary = false)
        {
            StackPanel sp = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            Button b = new Button
            {
                Content = text, MinHeight = 36, Padding = new Thickness(12, 4, 12, 4),
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            if (primary) b.FontWeight = FontWeights.SemiBold;
            // The click handler only invokes the supplied action, which sets Result and closes the
            // window.
            b.Click += delegate { action(); };
            sp.Children.Add(b);
            if (!string.IsNullOrEmpty(hint)) sp.Children.Add(new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, FontSize = 12.5, Margin = new Thickness(4, 2, 0, 0) });
            return sp;
        }

        /// <summary>
        /// Returns true only when the dialog is confirmed with OK and
        /// AdvancedSettings.CheckPassword accepts the entry. Cancelling returns false silently,
        /// while a rejected password shows a warning first.
        /// </summary>
        private bool AskPassword()
        {
            // The dialog is owned by this window and centred on it, so it stays in front while
            // modal.
            Window pw = new Window { Title = "Съвместимост", Width = 380, SizeToContent = SizeToContent.Height, Owner = this, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, FontSize = 14 };
            StackPanel sp = new StackPanel { Margin = new Thickness(14) };
            sp.Children.Add(new TextBlock { Text = "Паролата за за специалисти (8789):" });
            PasswordBox box = new PasswordBox { Margin = new Thickness(0, 6, 0, 10) };
            sp.Children.Add(box);
            Button ok = new Button { Content = "OKДобре", IsDefault = true, MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right };
            // Setting DialogResult to true closes the dialog and makes ShowDialog return true;
            // because IsDefault is set, Enter does the same.
            ok.Click += delegate { pw.DialogResult = true; };
            sp.Children.Add(ok);
            pw.Content = sp;
            // Focus moves to the password box once the dialog is loaded, so typing can start at
            // once.
            pw.Loaded += delegate { box.Focus(); };
            // Closing the dialog any other way makes ShowDialog return false or null, which counts
            // as a refusal here.
            if (pw.ShowDialog() != true) return false;
            if (AdvancedSettings.CheckPassword(box.Password)) return true;
            MessageBox.Show(this, "Некоректна парола.", "Грешка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
