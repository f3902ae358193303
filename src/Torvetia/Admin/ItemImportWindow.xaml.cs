/*
 * Lets an operator load item rows from a semicolon-separated file, picked on disk or fetched
 * through LoaderSource, preview them in a grid with a status per row, and send the accepted rows
 * to AdminRepository.ImportItems. LoadFile runs Parse, which wraps each AdminRepository.ImportRow
 * in an ImportLine and classifies it against the item codes already in the database. Recount then
 * derives the summary counts and the Import button's state from those statuses and the only-new
 * checkbox. importLines is the state that parsing, counting and importing share, and each
 * successful load replaces it. Template_Click separately exports the current items to a file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using App.Resources;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Services;
using System.Windows;

namespace Torvetia.Admin
{
    public partial class ItemImportWindow : Window
    {
        /// <summary>
        /// Supplies the existing item codes, the database behind the settings, and the import
        /// target.
        /// </summary>
        private readonly AdminRepository adminRepo;
        /// <summary>
        /// Becomes true only after ImportItems returns without throwing, so the caller can check it
        /// once the window closes.
        /// </summary>
        public bool Imported { get; private set; }

        private readonly User currentUser;
        /// <summary>
        /// Starts as an empty list so that Accepted and Recount work before anything is loaded. A
        /// failed Parse leaves the previous list in place.
        /// </summary>
        private List<ItemImportWindow.ImportLine> importLines = new List<ItemImportWindow.ImportLine>();

        public ItemImportWindow(AdminRepository admin, User user)
        {
            InitializeComponent();
            adminRepo = admin;
            currentUser = user;
        }

        // ---------------------------------------------- Acquisition path

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // If the dialog is cancelled, the current preview and path text stay as they are.
            OpenFileDialog d = new OpenFileDialog { Filter = StringTable.wX() };
            if (d.ShowDialog(this) != true) return;
            filePathText.Text = d.FileName;
            LoadFile(d.FileName);
        }

        /// <summary>
        /// Each read builds a new SettingsRepository over adminRepo.Db, so callers capture it once
        /// in a local and reuse it.
        /// </summary>
        private SettingsRepository Settings => new SettingsRepository(adminRepo.Db);

        /// Prompts the operator for the catalog URL and the API key and saves them.
        /// Returns false when the operator backs out of a prompt or leaves a required
        /// value empty.
        private bool ConfigureSource()
        {
            SettingsRepository cfg = Settings;

            // The URL prompt is prefilled with the stored URL. Cancelling it or leaving it blank
            // returns false before anything is saved.
            TextPromptWindow urlPrompt = new TextPromptWindow(StringTable.wx(), StringTable.wY(), LoaderSource.GetUrl(cfg)) { Owner = this };
            if (urlPrompt.ShowDialog() != true || string.IsNullOrWhiteSpace(urlPrompt.Value)) return false;

            // The key prompt starts empty, so a stored key is never shown. Only its label text
            // depends on whether a key exists.
            TextPromptWindow keyPrompt = new TextPromptWindow(StringTable.wx(), LoaderSource.HasKey(cfg) ? StringTable.wZ() : StringTable.wy(), null) { Owner = this };
            if (keyPrompt.ShowDialog() != true) return false;

            // An empty key is only legitimate when one is already stored.
            if (string.IsNullOrWhiteSpace(keyPrompt.Value) && !LoaderSource.HasKey(cfg)) return false;

            // This is reached only after both prompts pass the checks above.
            LoaderSource.Save(cfg, urlPrompt.Value, keyPrompt.Value);
            return true;
        }

        /// <summary>
        /// The return value is discarded here. Only Download_Click acts on it.
        /// </summary>
        private void Configure_Click(object sender, RoutedEventArgs e) => ConfigureSource();

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            SettingsRepository cfg = Settings;
            // The prompts appear only when the URL or the key is missing. If the operator backs
            // out, no download is attempted.
            if (string.IsNullOrEmpty(LoaderSource.GetUrl(cfg)) || !LoaderSource.HasKey(cfg))
                if (!ConfigureSource()) return;

            try
            {
                // The finally block resets the wait cursor whether the download succeeds or
                // throws.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                LoaderSource.Manifest manifest;
                string csv = LoaderSource.Download(cfg, out manifest);
                // A null Generated value falls back to the empty text, and its 'T' separator is
                // replaced with a space for display.
                filePathText.Text = StringTable.wz() + manifest.Client + StringTable.XA() + (manifest.Generated ?? StringTable.j()).Replace('T', ' ') + StringTable.CachedString251() + manifest.Items + StringTable.StringAt437();
                LoadFile(csv);
            }
            catch (System.Exception ex)
            {
                summaryText.Text = ex.Message;
                importButton.IsEnabled = false;
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        private void LoadFile(string path)
        {
            try
            {
                // Parse throws when the file cannot be read or required columns are missing. The
                // catch reports the error and disables Import.
                importLines = Parse(path);
                previewGrid.ItemsSource = importLines;
                Recount();
            }
            catch (System.Exception ex)
            {
                summaryText.Text = StringTable.Xa() + ex.Message;
                importButton.IsEnabled = false;
            }
        }

        // ----------------------------------------------------- Validation

        /// <summary>The operator's "import only new items" choice.
        ///
        /// On, only rows whose code is not yet in the database are imported.
        /// Off, every valid row in the file is applied.</summary>
        private bool OnlyNew => onlyNewCheckBox.IsChecked == true;

        /// <summary>
        /// A read-only wrapper for grid binding. Every column reads through to Row, so status
        /// changes on the row show up in the grid.
        /// </summary>
        private class ImportLine
        {
            public AdminRepository.ImportRow Row;

            public string Code => Row.Code;
            public string Name => Row.Name;
            public string PrintName => Row.PrintName;
            public string Group => Row.Group;
            public string Unit => Row.Unit;
            public string VatLetter => Row.VatLetter;
            public string PriceText => Fmt.Price(Row.PriceMicro);
            public string BarcodesText => string.Join(StringTable.CachedString251(), Row.Barcodes);
            /// <summary>
            /// Shows one of three things. If thumbnail bytes exist, it shows their size in whole
            /// KiB by integer division, so 3000 bytes shows 2. If there are no bytes but a file is
            /// named, it shows the StringAt3856 marker. If there is neither, it shows empty text.
            /// </summary>
            public string ImageText => Row.Image == null ? (string.IsNullOrEmpty(Row.ImageFile) ? StringTable.j() : StringTable.StringAt3856()) : (Row.Image.Length / 1024) + StringTable.wn();
            public string Status => Row.Status;
        }

        // ------------------------------------------------------- Import ---

        private bool IsAccepted(AdminRepository.ImportRow row) => !row.Status.StartsWith(StringTable.Xt()) && (!OnlyNew || row.Status.StartsWith(StringTable.Xm()));

        /// <summary>
        /// A row is accepted when its status does not start with the Xt prefix, the invalid marker.
        /// With OnlyNew on, the status must also start with the Xm prefix.
        /// </summary>
        private List<AdminRepository.ImportRow> Accepted() => importLines.Select(line => line.Row).Where(IsAccepted).ToList();

        private void Recount()
        {
            if (importLines == null) return;
            // Each count uses a status prefix. Renames are counted on their own and are not
            // subtracted from skipped.
            int invalid = importLines.Count(x => x.Row.Status.StartsWith(StringTable.Xt()));
            int fresh = importLines.Count(x => x.Row.Status.StartsWith(StringTable.Xm()));
            int renames = importLines.Count(x => x.Row.Status.StartsWith(StringTable.StringAt3857()));
            // Example: 10 rows with 2 invalid and 3 fresh give 10 - 2 - 3 = 5 skipped.
            int skipped = ((importLines.Count - invalid) - fresh);
            summaryText.Text = StringTable.XB() + importLines.Count + StringTable.Xb() + fresh + (renames > 0 ? StringTable.CachedString35() + renames + StringTable.XC() : StringTable.j()) + (OnlyNew ? StringTable.XD() + skipped : StringTable.Xc() + skipped) + (invalid > 0 ? StringTable.Xd() + invalid + StringTable.XE() : StringTable.j());
            // Recount is what enables the button, so toggling the checkbox can turn Import back
            // on.
            importButton.IsEnabled = Accepted().Count > 0;
        }

        private void Option_Changed(object sender, RoutedEventArgs e) => Recount();

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            List<AdminRepository.ImportRow> accepted = Accepted();
            if (accepted.Count == 0) return;

            // Counts the valid rows that OnlyNew left out. For example, 8 valid rows with 3
            // accepted give 5 kept. It is zero when OnlyNew is off.
            int kept = OnlyNew ? importLines.Count(x => !x.Row.Status.StartsWith(StringTable.Xt())) - accepted.Count : 0;
            try
            {
                KeyValuePair<int, int> result = adminRepo.ImportItems(accepted, currentUser.Id);
                summaryText.Text = StringTable.Xq() + result.Key + StringTable.XR() + result.Value + (OnlyNew ? StringTable.Xr() + kept : StringTable.j()) + StringTable.CachedString224();
                Imported = true;
                // Disabling the button stops the same accepted rows being sent again from it.
                importButton.IsEnabled = false;
            }
            catch (System.Exception ex)
            {
                // On failure, Imported keeps its value and the button stays enabled, so the
                // operator can retry.
                MessageBox.Show(StringTable.XS() + ex.Message, StringTable.Xs(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        // --------------------------------------------------------- Parsing

        /// <summary>Parse the file. Accepts a list of codes with their print names
        /// as well as the full detailed layout.</summary>
        private List<ItemImportWindow.ImportLine> Parse(string path)
        {
            // Existing codes are read once per parse into a case-insensitive set, so "abc" in the
            // file matches "ABC" in the database.
            HashSet<string> existing = new HashSet<string>(adminRepo.Items(StringTable.j()).Select(i => i.Code), StringComparer.OrdinalIgnoreCase);
            // GetDirectoryName returns null for a root path. The fallback keeps the later
            // Path.Combine from failing.
            string folder = Path.GetDirectoryName(path) ?? StringTable.j();
            List<ItemImportWindow.ImportLine> rows = new List<ItemImportWindow.ImportLine>();

            string[] lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            // An empty file gives an empty list without any header check, and Recount then shows
            // zero rows.
            if (lines.Length == 0) return rows;

            // Header cells are trimmed and lowercased before lookup. A missing column gets index
            // -1, and a duplicated header resolves to its first occurrence.
            List<string> headers = SplitCsv(lines[0]).Select(h => h.Trim().ToLowerInvariant()).ToList();
            System.Func<string, int> col = name => headers.IndexOf(name);
            int c = col(StringTable.Xe()), cn = col(StringTable.XF()), cg = col(StringTable.OC()), cu = col(StringTable.Xf()),
                cv = col(StringTable.XG()), cp = col(StringTable.Xg()), cb = col(StringTable.XH()), ci = col(StringTable.Xh()),
                cpn = col(StringTable.XI()), ck = col(StringTable.Xi()), csk = col(StringTable.XJ());

            // A print-name list: code and print name, without name or price.
            bool simple = c >= 0 && cpn >= 0 && cn < 0 && cp < 0;

            // The print-name layout classifies rows only by whether their code exists.
            // MarkLoaderRows and PlanRenames are not run for it.
            if (simple)
            {
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Trim().Length == 0) continue;
                    List<string> fields = SplitCsv(lines[i]);
                    // Returns the fallback text when a column is absent or the line is too short,
                    // so ragged lines never throw.
                    System.Func<int, string> cell = k => k < 0 || k >= fields.Count ? StringTable.j() : fields[k].Trim();
                    string code = cell(c), pn = cell(cpn);
                    // Every other text field is set to the fallback value rather than left null.
                    AdminRepository.ImportRow row = new AdminRepository.ImportRow { Code = code, PrintName = pn, PrintNameOnly = true, Name = StringTable.j(), Group = StringTable.j(),
                        Unit = StringTable.j(), VatLetter = StringTable.j(), ImageFile = StringTable.j() };
                    // A code that is not yet in the database gets its own status.
                    row.Status = code.Length == 0 ? StringTable.Xk() : existing.Contains(code) ? StringTable.XK() : StringTable.Xj();
                    rows.Add(new ItemImportWindow.ImportLine { Row = row });
                }
                return rows;
            }

            // The detailed layout needs the code, name and price columns. Without them the whole
            // file is rejected and LoadFile reports why.
            if (c < 0 || cn < 0 || cp < 0) throw new System.InvalidOperationException(StringTable.XL());

            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0) continue;
                List<string> fields = SplitCsv(lines[i]);
                System.Func<int, string> cell = k => k < 0 || k >= fields.Count ? StringTable.j() : fields[k].Trim();
                // PrintName stays null when the column is absent, unlike the other fields. This
                // separates "no column" from "empty cell".
                AdminRepository.ImportRow row = new AdminRepository.ImportRow
                {
                    Code = cell(c), Name = cell(cn), Group = cell(cg), Unit = cell(cu), VatLetter = cell(cv), ImageFile = cell(ci),
                    PrintName = cpn >= 0 ? cell(cpn) : null, SourceKey = cell(csk)
                }; row.Barcodes = cell(cb).Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                // Values are pipe-separated with empty entries dropped, so "a||b" gives [a, b].
                row.PrevCodes = cell(ck).Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();

                // Checks run in order: missing code or name, then price, then existence. Commas
                // become dots before invariant parsing, so "1,50" reads as 1.50, but "1,234.5"
                // becomes "1.234.5" and fails. Negative prices and prices Micro cannot represent
                // are also rejected.
                if (row.Code.Length == 0 || row.Name.Length == 0) { row.Status = StringTable.Xl(); }
                else if (!decimal.TryParse(cell(cp).Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal p) || p < 0 || !Micro.IsRepresentable(p)) { row.Status = StringTable.XM(); }
                else { row.PriceMicro = Micro.FromEuro(p); row.Status = existing.Contains(row.Code) ? StringTable.XN() : StringTable.Xm(); }

                // A thumbnail is attempted for every row with an image file, including rows
                // already marked invalid.
                if (row.ImageFile.Length > 0)
                {
                    // Relative image paths resolve against the CSV's own folder.
                    string src = Path.IsPathRooted(row.ImageFile) ? row.ImageFile : Path.Combine(folder, row.ImageFile);
                    // A missing file or a failed thumbnail leaves Image null, and ImageText then
                    // shows the file-only marker.
                    if (File.Exists(src))
                        try { row.Image = ImageTools.MakeThumbFromFile(src, 256); }
                        catch (System.Exception) { row.Image = null; }
                }
                // Every non-blank line is added whatever its status, so invalid rows still appear
                // in the preview.
                rows.Add(new ItemImportWindow.ImportLine { Row = row });
            }
            // Classify against the database, not merely against other rows of the file.
            adminRepo.MarkLoaderRows(rows.Select(line => line.Row).ToList());

            // Rows that rename an existing code get their own status instead of new or existing.
            foreach (KeyValuePair<AdminRepository.ImportRow, string> rename in AdminRepository.PlanRenames(rows.Select(line => line.Row).ToList(), adminRepo.AllItemCodes()))
                if (rename.Key.Status == StringTable.Xm() || rename.Key.Status == StringTable.XN())
                    rename.Key.Status = StringTable.Xn() + rename.Value + StringTable.StringAt621() + rename.Key.Code;
            return rows;
        }

        /// <summary>Split one CSV line, honouring double-quoted fields.</summary>
        private static List<string> SplitCsv(string line)
        {
            // Fields are separated by ';' only when outside quotes. A doubled quote inside quotes
            // yields one quote, so "a""b";c gives [a"b, c]. An unclosed quote absorbs the rest of
            // the line, separators included.
            List<string> result = new List<string>(); System.Text.StringBuilder sb = new System.Text.StringBuilder(); bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (inQuotes)
                {
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (ch == '"') inQuotes = false;
                    else sb.Append(ch);
                }
                else if (ch == '"') inQuotes = true;
                else if (ch == ';') { result.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            // The last field is always added, so an empty line gives one empty field and a
            // trailing ';' gives a trailing empty field.
            result.Add(sb.ToString()); return result;
        }
        // ------------------- Export -------------------

        private void Template_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog d = new SaveFileDialog { Filter = StringTable.XO(), FileName = StringTable.Xo() };
            if (d.ShowDialog(this) != true) return;

            // Falls back to 22 when the setting is missing, unparsable, not positive, or cannot be
            // read.
            int bw = 22;
            try
            {
                if (int.TryParse(new SettingsRepository(adminRepo.Db).Get(StringTable.CachedString17(), StringTable.iU(), StringTable.j()), out int bwv) && bwv > 0) bw = bwv;
            }
            catch (System.Exception) { }

            // Wraps each value between StringAt506 markers, replacing inner occurrences with Nu. A
            // null value becomes the empty fallback.
            System.Func<string, string> w = v => StringTable.StringAt506() + (v ?? StringTable.j()).Replace(StringTable.StringAt506(), StringTable.Nu()) + StringTable.StringAt506();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(StringTable.XP());
            // Writes one line per item: code, name, print name, the name's character count (0 when
            // null), and the width bw.
            foreach (Torvetia.Data.ItemRow it in adminRepo.Items(StringTable.j()))
                sb.Append(w(it.Code)).Append(';').Append(w(it.Name)).Append(';').Append(w(it.PrintName)).Append(';').Append((it.Name ?? StringTable.j()).Length).Append(';').Append(bw).Append(StringTable.Xp());

            try
            {
                // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                File.WriteAllText(d.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            }
            catch (System.Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught and shown. Any other exception propagates
                // out of the handler.
                summaryText.Text = ex.Message;
                return;
            }
            summaryText.Text = StringTable.XQ() + d.FileName;
        }
    }
}
