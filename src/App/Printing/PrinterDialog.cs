/*
 * Builds and runs a modal WPF window for adding or editing one printer definition, entirely in
 * code. The constructor fills the choice lists, copies the current `PrinterDef` into the controls
 * and lays them out as label/control rows in a two-column grid. `UpdateVisibility` shows only the
 * rows that matter for the selected connection kind. OK runs `Save`, which checks the input and
 * then writes it back into `Result`. The test button sends a code-page sheet for the values on the
 * form without touching `Result`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Drawing.Printing;
using Torvetia.Core.Services.Printing;
using Torvetia.Devices;

namespace App.Printing
{
    /// <summary>Ръчно добавяне/редакция на принтер.</summary>
    internal sealed class PrinterDialog : Window
    {
        /// <summary>Изборът в комбото „команда за кодова таблица“ — думата „не се праща“.</summary>
        const string NoCommand = "не се праща";

        /// <summary>Резултата от диалога — OK публикува тук готовия принтер.</summary>
        public PrinterDef Result { get; private set; }

        readonly TextBox nameBox = new TextBox();
        readonly TextBox hostBox = new TextBox();
        readonly TextBox tcpPortBox = new TextBox();
        readonly TextBox noteBox = new TextBox();
        readonly ComboBox kindCombo = new ComboBox();
        /// <summary>
        /// Editable combos take free text, so the dialog always reads them through `Text`, not
        /// `SelectedItem`.
        /// </summary>
        readonly ComboBox portCombo = new ComboBox { IsEditable = true };
        readonly ComboBox baudCombo = new ComboBox { IsEditable = true };
        readonly ComboBox windowsPrinterCombo = new ComboBox { IsEditable = true };
        readonly ComboBox backupCombo = new ComboBox();
        readonly ComboBox columnsCombo = new ComboBox { IsEditable = true };
        readonly ComboBox codePageCommandCombo = new ComboBox { IsEditable = true };
        readonly ComboBox charsetCombo = new ComboBox();
        readonly Button testButton = new Button { Content = "Тест на лист…", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(10, 2, 10, 2) };
        readonly CheckBox cutCheck = new CheckBox { Content = "Автоматично отрязване на лентата" };
        readonly CheckBox activeCheck = new CheckBox { Content = "Активен" };
        readonly Grid layoutGrid = new Grid();
        /// <summary>
        /// Maps each control passed to `AddRow` to its label, so `SetRowVisible` can hide the label
        /// together with the control.
        /// </summary>
        readonly Dictionary<FrameworkElement, TextBlock> labels = new Dictionary<FrameworkElement, TextBlock>();

        /// <summary>null = нов принтер, иначе редакция на зададения.</summary>
        public PrinterDialog(PrinterDef printer, IList<PrinterDef> otherPrinters)
        {
            Title = printer == null ? "Добавяне на принтер" : "Принтер: " + printer.Name;
            Width = 560;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            FontSize = 14;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // When editing, `Result` is the caller's own object, and a successful `Save` changes
            // it in place. A new printer starts as kind 1 with 42 columns.
            Result = printer ?? new PrinterDef { Name = "Нов принтер", Kind = 1, Columns = 42 };
            // The order of these entries gives the kind numbers used everywhere else: 0 serial, 1
            // network, 2 Windows printer, 3 reports. Reordering them would change the meaning of
            // every stored `Kind`.
            foreach (var kind in new[] { "Свързан отделно", "LAN / Wi-Fi", "Уиндоус принтер", "За отчети (A4, без команди)" })
            {
                kindCombo.Items.Add(kind);
            }
            foreach (var portName in SerialPort.GetPortNames())
            {
                portCombo.Items.Add(portName);
            }
            foreach (var baud in new[] { "9600", "19200", "38400", "57600", "115200" })
            {
                baudCombo.Items.Add(baud);
            }
            foreach (var installed in PrinterSettings.InstalledPrinters)
            {
                windowsPrinterCombo.Items.Add(installed);
            }
            foreach (var columns in new[] { "44", "42", "40", "32", "48", "64", "80" })
            {
                columnsCombo.Items.Add(columns);
            }
            foreach (var option in EscPosCharset.All)
            {
                charsetCombo.Items.Add(option);
            }
            codePageCommandCombo.Items.Add(NoCommand);
            foreach (var command in new[] { "0", "255" })
            {
                codePageCommandCombo.Items.Add(command);
            }
            testButton.Click += (_, __) => PrintCodePageTest();
            // The first entry has a null `Tag`, meaning no backup printer. The other entries carry
            // their printer's `Id`.
            backupCombo.Items.Add(new ComboBoxItem { Content = "Няма (система по подразбиране)", Tag = null });
            foreach (var other in otherPrinters)
            {
                backupCombo.Items.Add(new ComboBoxItem { Content = other.Name, Tag = other.Id });
            }
            nameBox.Text = Result.Name;
            kindCombo.SelectedIndex = Result.Kind;
            portCombo.Text = Result.Port ?? string.Empty;
            baudCombo.Text = Result.Baud.ToString();
            hostBox.Text = Result.Host ?? string.Empty;
            tcpPortBox.Text = Result.TcpPort.ToString();
            windowsPrinterCombo.Text = Result.WinName ?? string.Empty;
            columnsCombo.Text = Result.Columns.ToString();
            // Looks for a list item whose text starts with the stored number followed by " · ". If
            // none matches, the bare number is shown. For example, a `CodePageCmd` of 255 shows
            // "255", and null shows the no-command entry.
            codePageCommandCombo.Text = Result.CodePageCmd == null ? NoCommand : codePageCommandCombo.Items.Cast<object>().Select(item => item.ToString()).FirstOrDefault(item => item.StartsWith(Result.CodePageCmd.Value + " · ")) ?? Result.CodePageCmd.Value.ToString();
            // A missing charset is treated as "utf-8". A code that isn't in `EscPosCharset.All`
            // falls back to its first option.
            charsetCombo.SelectedItem = EscPosCharset.All.FirstOrDefault(option => option.Code == (Result.Charset ?? "utf-8")) ?? EscPosCharset.All[0];
            cutCheck.IsChecked = Result.Cut;
            activeCheck.IsChecked = Result.IsActive;
            noteBox.Text = Result.Note ?? string.Empty;
            // Unboxing a null `Tag` gives a null `int?`, so a printer with no backup selects the
            // first entry. An id that isn't in `otherPrinters` also falls back to the first entry.
            backupCombo.SelectedItem = backupCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (int?)item.Tag == Result.BackupPrinterId) ?? backupCombo.Items[0];
            layoutGrid.Margin = new Thickness(14);
            layoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            layoutGrid.ColumnDefinitions.Add(new ColumnDefinition());
            AddRow("Име", nameBox, "Произволно име, за да го различавате от останалите");
            AddRow("Вид на връзката", kindCombo, null);
            AddRow("COM порт", portCombo, null);
            AddRow("Скорост (baud)", baudCombo, null);
            AddRow("IP адрес / име на компютъра", hostBox, null);
            AddRow("TCP порт", tcpPortBox, "По подразбиране 9100 — рядко се сменя");
            AddRow("Принтер в Уиндоус", windowsPrinterCombo, null);
            AddRow("Символи на ред", columnsCombo, "Този брой се вписва и в Windows драйвера");
            AddRow("Кодова таблица", charsetCombo, null);
            AddRow("Команда за кодова таблица", codePageCommandCombo, "Само за принтер, свързан към компютър. ESC t n.");
            AddRow("", testButton, "Пуска тест лист с името, IP-то и този код като текст");
            AddRow("Принтер при липса", backupCombo, "Ако върху този няма хартия — печата се на избрания тук.");
            AddRow("", cutCheck, null);
            AddRow("", activeCheck, null);
            AddRow("Забележка", noteBox, null);
            kindCombo.SelectionChanged += (_, __) => UpdateVisibility();
            UpdateVisibility();
            var okButton = new Button
            {
                Content = "OK",
                IsDefault = true,
                MinWidth = 110,
                Margin = new Thickness(0, 10, 8, 0)
            };
            okButton.Click += (_, __) => Save();
            var cancelButton = new Button
            {
                Content = "Отказ",
                IsCancel = true,
                MinWidth = 90,
                Margin = new Thickness(0, 10, 0, 0)
            };
            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);
            var root = new StackPanel();
            root.Children.Add(layoutGrid);
            // OK is the default button and Cancel the cancel button, so Enter and Esc trigger
            // them. Cancel closes the window without calling `Save`, leaving `Result` as it was.
            buttons.Margin = new Thickness(14, 0, 14, 14);
            root.Children.Add(buttons);
            Content = root;
        }

        /// <summary>
        /// Each call appends an auto-height grid row: the label in column 0 and a panel in column 1
        /// holding the control plus an optional grey hint. The row index is the row count before
        /// the row is added, so rows appear in call order.
        /// </summary>
        void AddRow(string label, FrameworkElement control, string hint)
        {
            int row = layoutGrid.RowDefinitions.Count;
            layoutGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var labelBlock = new TextBlock
            {
                Text = label,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 8, 4)
            };
            Grid.SetRow(labelBlock, row);
            layoutGrid.Children.Add(labelBlock);
            var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            panel.Children.Add(control);
            if (hint != null)
            {
                panel.Children.Add(new TextBlock { Text = hint, FontSize = 12, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
            }
            Grid.SetRow(panel, row);
            Grid.SetColumn(panel, 1);
            layoutGrid.Children.Add(panel);
            labels[control] = labelBlock;
        }

        /// <summary>
        /// Requires that the control was added through `AddRow`. It hides the panel that `AddRow`
        /// made its parent, so the hint disappears too. Any other control would fail the `labels`
        /// lookup.
        /// </summary>
        void SetRowVisible(FrameworkElement control, bool visible)
        {
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            ((FrameworkElement)control.Parent).Visibility = visibility;
            labels[control].Visibility = visibility;
        }

        void UpdateVisibility()
        {
            // A `SelectedIndex` of -1 matches none of the kind tests, so only the rows guarded by
            // `kind != 3` remain visible.
            int kind = kindCombo.SelectedIndex;
            SetRowVisible(portCombo, kind == 0);
            SetRowVisible(baudCombo, kind == 0);
            SetRowVisible(hostBox, kind == 1);
            SetRowVisible(tcpPortBox, kind == 1);
            // Kinds 2 and 3 both print through an installed Windows printer. Only kind 3 hides the
            // ESC/POS rows, so kind 2 keeps them visible.
            SetRowVisible(windowsPrinterCombo, kind >= 2);
            SetRowVisible(codePageCommandCombo, kind != 3);
            SetRowVisible(charsetCombo, kind != 3);
            SetRowVisible(testButton, kind != 3);
            SetRowVisible(cutCheck, kind != 3);
        }

        /// <summary>
        /// Returns null for "no command", the value 0–255 for a valid entry, and -1 when the text
        /// is invalid. Only leading digits count: "255 · x" gives 255, while "abc", "300" and a
        /// digit run too long for `int` all give -1.
        /// </summary>
        int? ParseCodePageCommand()
        {
            string text = (codePageCommandCombo.Text ?? string.Empty).Trim();
            if (text.Length == 0 || text == NoCommand)
            {
                return null;
            }
            string digits = new string(text.TakeWhile(char.IsDigit).ToArray());
            return digits.Length > 0 && int.TryParse(digits, out int value) && value <= 255 ? value : (int?)-1;
        }

        /// <summary>
        /// Builds a throwaway printer from the connection fields currently on the form, without the
        /// checks that `Save` makes, so the sheet can be tried before saving.
        /// </summary>
        void PrintCodePageTest()
        {
            var testPrinter = new PrinterDef
            {
                Name = nameBox.Text.Trim(),
                Kind = kindCombo.SelectedIndex,
                Port = portCombo.Text.Trim(),
                Host = hostBox.Text.Trim(),
                WinName = windowsPrinterCombo.Text.Trim(),
                Cut = cutCheck.IsChecked == true
            };
            // Unparsable speed or port text falls back to 115200 and 9100, the same defaults
            // `Save` uses.
            testPrinter.Baud = int.TryParse(baudCombo.Text.Trim(), out int number) ? number : 115200;
            testPrinter.TcpPort = int.TryParse(tcpPortBox.Text.Trim(), out number) ? number : 9100;
            Cursor = System.Windows.Input.Cursors.Wait;
            // The call runs on the UI thread while the wait cursor is shown. A null return means
            // the sheet was sent, and any other value is the error text shown to the user.
            string error = Torvetia.Services.Printing.PrintService.CodePageSheet(testPrinter);
            Cursor = null;
            MessageBox.Show(this, error == null ? "Пратено е на принтера." : "Не беше изпратен: " + error, "Кодова таблица");
        }

        /// <summary>
        /// Every check comes before the first write to `Result`. A failed check shows a message and
        /// returns with the dialog still open and `Result` unchanged.
        /// </summary>
        void Save()
        {
            if (nameBox.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Пишете име. По името се познава в таблицата.");
                return;
            }
            // Columns must parse as a number from 16 to 96. For example, "100" or "4x" is
            // rejected.
            if (!int.TryParse(columnsCombo.Text.Trim(), out int columns) || columns < 16 || columns > 96)
            {
                MessageBox.Show(this, "Символите на ред трябва да са число между 16 и 96 (обичайно 42, 44 или 80).");
                return;
            }
            // Unlike the columns field, bad port or speed text is not rejected and quietly becomes
            // the default.
            if (!int.TryParse(tcpPortBox.Text.Trim(), out int tcpPort))
            {
                tcpPort = 9100;
            }
            if (!int.TryParse(baudCombo.Text.Trim(), out int baud))
            {
                baud = 115200;
            }
            int? codePageCommand = ParseCodePageCommand();
            // -1 is the invalid marker from `ParseCodePageCommand`. Null, meaning no command,
            // passes the check.
            if (codePageCommand == -1)
            {
                MessageBox.Show(this, "Невалидна команда за кодова таблица. Празно е без команда, иначе 0-255 (обичайно 0 или 255).");
                return;
            }
            int kind = kindCombo.SelectedIndex;
            // Only the address field needed by the selected kind is required. Kinds 2 and 3 both
            // need a Windows printer name.
            if (kind == 0 && portCombo.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Изберете COM порта.");
                return;
            }
            if (kind == 1 && hostBox.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Напишете IP адреса на принтера.");
                return;
            }
            if (kind >= 2 && windowsPrinterCombo.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Изберете принтер от списъка на Уиндоус.");
                return;
            }
            Result.Name = nameBox.Text.Trim();
            Result.Kind = kind;
            // Fields for other connection kinds are stored as well, so values typed for a kind
            // that isn't selected are kept.
            Result.Port = portCombo.Text.Trim();
            Result.Baud = baud;
            Result.Host = hostBox.Text.Trim();
            Result.TcpPort = tcpPort;
            Result.WinName = windowsPrinterCombo.Text.Trim();
            Result.Columns = columns;
            Result.CodePageCmd = codePageCommand;
            Result.Charset = charsetCombo.SelectedItem is EscPosCharset.Option selected ? selected.Code : "utf-8";
            Result.Cut = cutCheck.IsChecked == true;
            Result.IsActive = activeCheck.IsChecked == true;
            Result.Note = noteBox.Text.Trim();
            // The selected backup entry's `Tag` is either null or another printer's `Id`, and it
            // is unboxed straight into the nullable id.
            Result.BackupPrinterId = (int?)(backupCombo.SelectedItem as ComboBoxItem)?.Tag;
            // Setting `DialogResult` to true closes the window and makes `ShowDialog` return true.
            DialogResult = true;
        }
    }
}
