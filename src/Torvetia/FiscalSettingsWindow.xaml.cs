/*
 * Edits the fiscal device connection settings kept in one settings section, detects which device
 * dialect answers on the chosen port or host, and runs check, clock, test-receipt and rounding
 * operations against it. The constructor fills the port list and then loads the saved values into
 * the controls. Every action builds a fresh transport and device from what the controls show at
 * that moment, not from what is saved, through BuildTransport and BuildDevice. Detection and the
 * column check leave state in two fields that Save_Click reads. Save_Click writes every control
 * back and closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using App.Resources;
using Torvetia.Admin;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Fiscal;
using Torvetia.Fiscal.Daisy;
using Torvetia.Fiscal.Datecs;
using Torvetia.Fiscal.Tremol;

namespace Torvetia
{
    public partial class FiscalSettingsWindow : Window
    {
        /// <summary>
        /// Every read and write goes through this repository. Reads use Setting, which fixes the
        /// section, and writes pass the same section explicitly.
        /// </summary>
        private readonly ISettingsRepository _settings;
        /// <summary>
        /// Null until EnsurePrinting runs. Save_Click treats a non-null value as a reason to
        /// rewrite the columns, source and date keys even when the column count is unchanged.
        /// </summary>
        private string _columnsSource;
        /// <summary>
        /// Set only by DescribeCardSlot when a payment slot is found. Save_Click writes it only
        /// when non-null, so an earlier saved slot is kept otherwise.
        /// </summary>
        private string _cardSlot;

        public FiscalSettingsWindow(ISettingsRepository settings)
        {
            InitializeComponent();
            _settings = settings;

            // The port list is filled before the saved values load, so the saved port text written
            // by LoadFromSettings replaces the first-port default that UpdateComAvailability may
            // pick.
            UpdateComAvailability();
            LoadFromSettings();
        }

        /// <summary>
        /// Wraps Get with the one fixed section that every key in this window lives in, so callers
        /// pass only the key and its fallback.
        /// </summary>
        private string Setting(string key, string fallback)
            => _settings.Get(StringTable.CachedString17(), key, fallback);

        /// <summary>
        /// ShowStatus replaces the status text and AppendStatus adds to it. A multi-part report
        /// therefore starts with ShowStatus and continues with AppendStatus, and both make the
        /// status border visible.
        /// </summary>
        private void ShowStatus(string text) { StatusText.Text = text; StatusBorder.Visibility = Visibility.Visible; }
        private void AppendStatus(string text) { StatusText.Text += text; StatusBorder.Visibility = Visibility.Visible; }

        private void LoadFromSettings()
        {
            // The saved device kind maps to combo indices 1 to 5 by exact string match, and
            // anything else selects 0. This table must stay in step with the switch in Save_Click,
            // which writes the same strings back for the same indices.
            string deviceKind = Setting(StringTable.CachedString37(), StringTable.CachedString79());
            if (deviceKind == StringTable.CachedString197())
                DeviceModeBox.SelectedIndex = 1;
            else if (deviceKind == StringTable.CachedString198())
                DeviceModeBox.SelectedIndex = 2;
            else if (deviceKind == StringTable.CachedString199())
                DeviceModeBox.SelectedIndex = 3;
            else if (deviceKind == StringTable.CachedString200())
                DeviceModeBox.SelectedIndex = 4;
            else if (deviceKind == StringTable.CachedString201())
                DeviceModeBox.SelectedIndex = 5;
            else
                DeviceModeBox.SelectedIndex = 0;
            // Matched case-insensitively. Index 1 is what IsTcp treats as the network connection.
            ConnectionTypeBox.SelectedIndex = string.Equals(Setting(StringTable.CachedString80(), StringTable.CachedString81()),
                StringTable.CachedString202(), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            PortBox.Text = Setting(StringTable.CachedString82(), StringTable.CachedString83());
            // SelectItemByContent falls back to the last item when the saved baud text matches no
            // entry.
            SelectItemByContent(BaudRateBox, Setting(StringTable.CachedString84(), StringTable.CachedString85()));
            HostBox.Text = Setting(StringTable.CachedString203(), StringTable.CachedString204());
            TcpPortBox.Text = Setting(StringTable.CachedString86(), StringTable.CachedString87());
            TcpPasswordBox.Text = Setting(StringTable.CachedString88(), StringTable.CachedString19());
            // Unlike the connection type, this is an exact, case-sensitive comparison. Save_Click
            // writes back exactly one of the two compared strings.
            EncodingBox.SelectedIndex = Setting(StringTable.CachedString91(), StringTable.CachedString92()) == StringTable.CachedString205() ? 1 : 0;
            OperatorNumberBox.Text = Setting(StringTable.CachedString89(), StringTable.CachedString70());
            OperatorPasswordBox.Text = Setting(StringTable.CachedString90(), StringTable.CachedString70());
            // Round-trips with Save_Click, which writes the same two strings for checked and
            // unchecked.
            LogCheckBox.IsChecked = Setting(StringTable.CachedString93(), StringTable.CachedString69()) == StringTable.CachedString70();
            SerialNumberBox.Text = Setting(StringTable.CachedString42(), StringTable.CachedString19());
            int savedColumns;
            // Only a positive integer is shown. A saved "0", a negative number or non-numeric text
            // leaves the box empty.
            ColumnsBox.Text = int.TryParse(Setting(StringTable.CachedString206(), StringTable.CachedString19()), out savedColumns) && savedColumns > 0
                ? savedColumns.ToString()
                : StringTable.CachedString19();
            // An empty column box gets a fixed label. Otherwise the label comes from the saved
            // source and verification date through SourceMark.
            DateLabel.Text = ColumnsBox.Text.Length == 0
                ? StringTable.CachedString210()
                : SourceMark(Setting(StringTable.CachedString207(), StringTable.CachedString208()), Setting(StringTable.CachedString209(), StringTable.CachedString19()));
            ModelBox.Text = Setting(StringTable.CachedString40(), StringTable.CachedString19());
            // Runs once after all controls are loaded, so panel visibility matches the loaded
            // connection type and device mode.
            UpdateState();
        }

        /// <summary>
        /// Picks one of three prefixes by comparing the source with the two source markers that
        /// EnsurePrinting assigns, with any other value taking the third. It appends a separator
        /// and the date only when a date is given, so a blank date yields the prefix alone.
        /// </summary>
        private static string SourceMark(string source, string verified)
        {
            string date = string.IsNullOrEmpty(verified) ? StringTable.CachedString19() : StringTable.CachedString211() + verified;
            if (source == StringTable.CachedString212())
                return StringTable.CachedString214() + date;
            if (source == StringTable.CachedString213())
                return StringTable.CachedString215() + date;
            return StringTable.CachedString216() + date;
        }

        private static void SelectItemByContent(ComboBox combo, string value)
        {
            // Compares each item's content as a string against the value. The first exact match is
            // selected and the method returns.
            foreach (ComboBoxItem item in combo.Items)
                if ((string)item.Content == value)
                {
                    combo.SelectedItem = item;
                    return;
                }
            // No match selects the last item. On an empty combo this is index -1, which clears the
            // selection.
            combo.SelectedIndex = combo.Items.Count - 1;
        }

        private bool IsTcp => ConnectionTypeBox.SelectedIndex == 1;

        private void ConnectionTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateState();

        private void DeviceModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateState();

        private void UpdateState()
        {
            if (SerialPanel == null || TcpPanel == null)
                return; // designer builds before the controls are initialised

            Visibility comVisibility = IsTcp ? Visibility.Collapsed : Visibility.Visible; // COM
            Visibility tcpVisibility = IsTcp ? Visibility.Visible : Visibility.Collapsed; // Ethernet
            PortLabel.Visibility = comVisibility;
            SerialPanel.Visibility = comVisibility;
            BaudLabel.Visibility = comVisibility;
            BaudRateBox.Visibility = comVisibility;
            HostLabel.Visibility = tcpVisibility;
            TcpPanel.Visibility = tcpVisibility;
            // The TCP password panel is shown only in network mode with device mode 4. This
            // matches BuildTransport, which passes the password only in that case.
            if (TcpPasswordPanel != null)
                TcpPasswordPanel.Visibility = tcpVisibility == Visibility.Visible && DeviceModeBox.SelectedIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshPorts_Click(object sender, RoutedEventArgs e) => UpdateComAvailability();

        private void UpdateComAvailability()
        {
            // The typed port is read before the item source is replaced and then put back, so a
            // port that is not in the current list stays entered after a refresh.
            string selected = PortBox.Text;
            PortBox.ItemsSource = SerialPort.GetPortNames();
            if (!string.IsNullOrEmpty(selected))
            {
                PortBox.Text = selected;
            }
            else if (PortBox.Items.Count > 0)
            {
                // The first listed port is chosen only when nothing was typed and at least one
                // port exists.
                PortBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Reads the connection controls as they are now. int.Parse throws on a non-numeric TCP
        /// port, so every caller reaches this inside a try block or passes it on as a delegate.
        /// </summary>
        private IFiscalTransport BuildTransport()
        {
            if (IsTcp)
            {
                // The password argument is null for every mode except 4.
                return new TcpFiscalTransport(
                    HostBox.Text.Trim(),
                    int.Parse(TcpPortBox.Text.Trim()),
                    DeviceModeBox.SelectedIndex == 4 ? TcpPasswordBox.Text.Trim() : null);
            }
            // The baud rate is the selected item's text parsed as an integer. This needs a
            // selected item, which SelectItemByContent provides whenever the combo has items.
            return new SerialFiscalTransport(
                PortBox.Text.Trim(),
                int.Parse(((ComboBoxItem)BaudRateBox.SelectedItem).Content.ToString()),
                5);
        }

        private IFiscalDevice BuildDevice()
        {
            IFiscalTransport transport = BuildTransport();
            // Encoding index 1 gives 0 and index 0 gives 1251. Only the two device constructions
            // that take a code page, mode 2 and the default, use this value.
            int deviceCodePage = EncodingBox.SelectedIndex == 1 ? 0 : 1251;
            // Text that is not an integer falls back to operator 1.
            if (!int.TryParse(OperatorNumberBox.Text.Trim(), out int opno))
                opno = 1;
            // A new log writer is created per device when logging is on. When it is off, null is
            // passed, which the explicit cast to Action<string> makes type-check in the
            // conditional.
            Action<string> log = LogCheckBox.IsChecked == true
                ? new FiscalComLog(FiscalComLog.DefaultPath()).Write
                : (Action<string>)null;
            // Modes 5, 4, 3 and 2 each get their own device type. The default case covers mode 1,
            // mode 0 and any other index, all with the CashRegister variant.
            switch (DeviceModeBox.SelectedIndex)
            {
                case 5:
                    return new DaisyFiscalDevice(transport, OperatorPasswordBox.Text.Trim(), opno, log, 'C', 'N');
                case 4:
                    return new TremolZfpFiscalDevice(transport, OperatorPasswordBox.Text.Trim(), opno, log, null, null);
                case 3:
                    return new DatecsXFiscalDevice(transport, OperatorPasswordBox.Text.Trim(), 1, opno, log);
                case 2:
                    return new DatecsFiscalDevice(transport, OperatorPasswordBox.Text.Trim(), 1, deviceCodePage, opno, log, DatecsVariant.FiscalPrinter);
                default:
                    return new DatecsFiscalDevice(transport, OperatorPasswordBox.Text.Trim(), 1, deviceCodePage, opno, log, DatecsVariant.CashRegister);
            }
        }

        private void Detect_Click(object sender, RoutedEventArgs e)
        {
            // Device info and column detection run only after a dialect has been found and the
            // controls have been switched to it, so BuildDevice then builds the matching device
            // type.
            if (DetectDevice())
                ReadDeviceInfo();
        }

        /// <summary>
        /// Tries three protocols in a fixed order and stops at the first reply that fits. Each
        /// attempt opens its own transport in a using block, so the port is released before the
        /// next attempt opens it. An exception in an attempt moves on to the next one. A reply
        /// without an exception that fails the field checks also falls through, and only after all
        /// three fail is the failure message shown.
        /// </summary>
        private bool DetectDevice()
        {
            ShowStatus(StringTable.CachedString217());
            ClockBorder.Visibility = Visibility.Collapsed;

            // Holding BuildTransport as a delegate lets each attempt open a new transport from the
            // same control values.
            Func<IFiscalTransport> open = BuildTransport;
            try
            {
                using (IFiscalTransport transport = open())
                using (DatecsXProtocol protocol = new DatecsXProtocol(transport, null))
                {
                    DatecsXResponse reply = protocol.Send((byte)0x5A, StringTable.CachedString218(), 1500);
                    // Accepted only with error code 0 and at least eight fields. Field 0 becomes
                    // the model and field 6 the serial number, and the mode switches to 3.
                    if (reply.ErrorCode == 0 && reply.Fields.Length >= 8)
                    {
                        var model = reply.Fields[0].Trim();
                        DeviceModeBox.SelectedIndex = 3;
                        ModelBox.Text = model;
                        SerialNumberBox.Text = reply.Fields[6].Trim();
                        ShowStatus(StringTable.CachedString219() + model + StringTable.CachedString41() + reply.Fields[6].Trim() + StringTable.CachedString220());
                        ApplyOperators(DeviceOperators.ReadX(protocol, 30), 3, model);
                        return true;
                    }
                }
            }
            catch (Exception) { /* try the next dialect */ }

            try
            {
                using (IFiscalTransport transport = open())
                using (DatecsProtocol protocol = new DatecsProtocol(transport, 1251, null))
                {
                    var d = protocol.Send((byte)0x5A, StringTable.CachedString19(), 1500);
                    // Null data becomes an empty string, which splits into a single field and so
                    // fails every length check below.
                    string[] fields = (d.Data ?? StringTable.CachedString19()).Split(',');
                    // The mode 5 test must come before the generic branch at the next if, because
                    // both accept three or more fields. A reply matches when the second-to-last
                    // field starts with the marker string, or when there are exactly six fields
                    // and field 0 contains the separator string.
                    if (fields.Length >= 3
                        && (fields[fields.Length - 2].Trim().StartsWith(StringTable.CachedString221(), StringComparison.OrdinalIgnoreCase)
                            || (fields.Length == 6 && fields[0].Trim().Contains(StringTable.CachedString211()))))
                    {
                        string isl = fields[fields.Length - 2].Trim();
                        DeviceModeBox.SelectedIndex = 5;
                        // The model is a fixed prefix plus the first space-separated word of field
                        // 0. The serial number is the second-to-last field; for six fields that is
                        // field 4.
                        ModelBox.Text = StringTable.CachedString222() + fields[0].Trim().Split(' ')[0];
                        SerialNumberBox.Text = isl;
                        ShowStatus(StringTable.CachedString223() + isl + StringTable.CachedString224());
                        ApplyOperators(DeviceOperators.Read112(protocol, 30), 5, ModelBox.Text);
                        return true;
                    }
                    // Any other reply with at least three fields is taken as mode 1 or 2. It
                    // counts as a printer (mode 2) when the model starts with one of three
                    // prefixes.
                    if (fields.Length >= 3)
                    {
                        string model = fields[0].Trim();
                        string isl = fields[fields.Length - 2].Trim();
                        bool printer = model.StartsWith(StringTable.CachedString225(), StringComparison.OrdinalIgnoreCase)
                            || model.StartsWith(StringTable.CachedString226(), StringComparison.OrdinalIgnoreCase)
                            || model.StartsWith(StringTable.CachedString227(), StringComparison.OrdinalIgnoreCase);
                        DeviceModeBox.SelectedIndex = printer ? 2 : 1;
                        ModelBox.Text = model;
                        SerialNumberBox.Text = isl;
                        ShowStatus(StringTable.CachedString219() + model + StringTable.CachedString41() + isl + StringTable.CachedString228() + (printer ? StringTable.CachedString230() : StringTable.CachedString229()));
                        if (printer)
                            ReadPrintSettings(protocol);
                        // The operator read passes 16 for printers and 30 otherwise, and the
                        // dialect passed on is the same 2 or 1 as the mode.
                        ApplyOperators(DeviceOperators.Read112(protocol, printer ? 16 : 30), printer ? 2 : 1, model);
                        return true;
                    }
                }
            }
            catch (Exception) { /* wrong device, closed port, or no response */ }

            try
            {
                using (IFiscalTransport transport = open())
                using (TremolZfpProtocol protocol = new TremolZfpProtocol(transport, null))
                {
                    // This protocol's Send takes two timeout values. The reply must report Ok and
                    // carry at least two semicolon-separated fields, with field 0 used as the
                    // serial number.
                    ZfpReply d = protocol.Send((byte)0x60, StringTable.CachedString19(), 1500, 2000);
                    string[] fields = (d.Data ?? StringTable.CachedString19()).Split(';');
                    if (d.Ok && fields.Length >= 2)
                    {
                        DeviceModeBox.SelectedIndex = 4;
                        SerialNumberBox.Text = fields[0].Trim();
                        string model = StringTable.CachedString231();
                        // A second query supplies the model from its fourth field when present. A
                        // failure here only keeps the generic name and does not fail the
                        // detection.
                        try
                        {
                            ZfpReply versionReply = protocol.Send((byte)0x21, StringTable.CachedString19(), 1500, 2000);
                            string[] v = (versionReply.Data ?? StringTable.CachedString19()).Split(';');
                            if (versionReply.Ok && v.Length >= 4 && v[3].Trim().Length > 0)
                                model = v[3].Trim();
                        }
                        catch (Exception) { /* keep the generic name */ }
                        ModelBox.Text = model;
                        ShowStatus(StringTable.CachedString219() + model + StringTable.CachedString41() + fields[0].Trim()
                            + StringTable.CachedString232() + DescribeCardSlot(transport));
                        ApplyOperators(DeviceOperators.ReadTremol(protocol, 20), 4, model);
                        return true;
                    }
                }
            }
            catch (Exception) { /* wrong device, closed port, or no response */ }

            // Names the host in network mode and the COM port otherwise.
            ShowStatus(StringTable.CachedString233() + (IsTcp ? HostBox.Text : PortBox.Text) + StringTable.CachedString224());
            return false;
        }

        /// <summary>
        /// Builds a temporary device on the caller's open transport to look up a payment slot. The
        /// result is a status fragment, and any exception yields an empty string so the detection
        /// message still shows.
        /// </summary>
        private string DescribeCardSlot(IFiscalTransport transport)
        {
            try
            {
                TremolZfpFiscalDevice detector = new TremolZfpFiscalDevice(transport, StringTable.CachedString69(), 1, null, null, null);
                string number = detector.FindPaymentSlot(7);
                string label = Setting(StringTable.CachedString234(), StringTable.CachedString70());
                // When no slot is found, the text names the slot saved in the settings instead,
                // and _cardSlot stays as it was.
                if (number == null)
                    return StringTable.CachedString235() + label + StringTable.CachedString236();
                // Stored before the names are read, so a slot found here is still saved by
                // Save_Click even if reading the names throws and the returned text is empty.
                _cardSlot = number;
                string[] names = detector.ReadPaymentNames();
                // The slot's name is added only when the slot number parses and is below the
                // length of the name list; otherwise nothing is added.
                string name = int.TryParse(number, out int index) && index < names.Length
                    ? StringTable.CachedString237() + names[index] + StringTable.CachedString238()
                    : StringTable.CachedString19();
                // When the found slot equals the saved one the text simply ends. Otherwise it also
                // names the saved slot, which Save_Click will then replace.
                return StringTable.CachedString239() + number + name
                    + (number == label
                        ? StringTable.CachedString224()
                        : StringTable.CachedString240() + label + StringTable.CachedString241());
            }
            catch (Exception)
            {
                return StringTable.CachedString19();
            }
        }

        /// <summary>
        /// Fills the operator fields from the first operator the device reported and appends a
        /// summary of all of them. An empty list appends a notice and leaves both operator fields
        /// unchanged.
        /// </summary>
        private void ApplyOperators(List<DeviceOperator> all, int dialect, string model)
        {
            if (all.Count == 0)
            {
                AppendStatus(StringTable.CachedString242());
                return;
            }
            DeviceOperator first = all[0];
            OperatorNumberBox.Text = first.No.ToString();
            string operatorOutcome;
            // The password is chosen in priority order. A password reported by the device wins.
            // Next is the saved password, but only when it is non-blank, the saved operator number
            // equals this operator's number and, for dialect 2, it matches a pattern. Last come
            // factory hints for the dialect and model.
            if (first.Password != null)
            {
                OperatorPasswordBox.Text = first.Password;
                operatorOutcome = StringTable.CachedString243();
            }
            else if (!string.IsNullOrWhiteSpace(Setting(StringTable.CachedString90(), null))
                && Setting(StringTable.CachedString89(), StringTable.CachedString70()) == first.No.ToString()
                && (dialect != 2 || Regex.IsMatch(Setting(StringTable.CachedString90(), StringTable.CachedString19()).Trim(), StringTable.CachedString244())))
            {
                OperatorPasswordBox.Text = Setting(StringTable.CachedString90(), StringTable.CachedString19());
                operatorOutcome = StringTable.CachedString245();
            }
            else
            {
                List<string> factory = DeviceOperators.FactoryHints(dialect, model, first.No);
                if (factory.Count > 0)
                {
                    // The first hint fills the box and any further hints are only listed. For
                    // example, three hints use the first and list the other two joined by a
                    // separator.
                    OperatorPasswordBox.Text = factory[0];
                    operatorOutcome = StringTable.CachedString246() + factory[0];
                    if (factory.Count > 1)
                        operatorOutcome += StringTable.CachedString247() + string.Join(StringTable.CachedString39(), factory.GetRange(1, factory.Count - 1)) + StringTable.CachedString23();
                }
                else
                    operatorOutcome = StringTable.CachedString248();
            }

            StringBuilder menuText = new StringBuilder();
            menuText.Append(StringTable.CachedString249());
            int listed = 0;
            foreach (DeviceOperator o in all)
            {
                // Checked before an entry is appended, so at most six operators are listed. The
                // total count is added only when a seventh exists; for example, eight operators
                // show six entries and then the count 8.
                if (listed == 6)
                {
                    menuText.Append(StringTable.CachedString250() + all.Count + StringTable.CachedString23());
                    break;
                }
                // The separator goes before every entry except the first, and an operator without
                // a name gets placeholder text.
                menuText.Append(listed == 0 ? StringTable.CachedString19() : StringTable.CachedString251()).Append(o.No).Append(StringTable.CachedString211())
                    .Append(string.IsNullOrEmpty(o.Name) ? StringTable.CachedString252() : o.Name);
                listed++;
            }
            // Ends with the operator that was applied and how its password was chosen.
            menuText.Append(StringTable.CachedString253() + first.No + (string.IsNullOrEmpty(first.Name) ? StringTable.CachedString19() : StringTable.CachedString211() + first.Name)
                + StringTable.CachedString254() + operatorOutcome + StringTable.CachedString224());
            AppendStatus(menuText.ToString());
        }

        /// <summary>
        /// Asks a mode 2 device for a flag string in the third-to-last field of the reply and
        /// applies bit 8 to the encoding box. Any exception or a malformed flag string leaves all
        /// controls unchanged.
        /// </summary>
        private void ReadPrintSettings(DatecsProtocol protocol)
        {
            try
            {
                var d = protocol.Send((byte)0x5A, StringTable.CachedString255(), 1500);
                string[] fields = (d.Data ?? StringTable.CachedString19()).Split(',');
                string bits = fields.Length >= 4 ? fields[fields.Length - 3].Trim() : StringTable.CachedString19();
                // Needs at least 16 characters made only of '0' and '1'. Trimming both digits from
                // the ends leaves text only if some other character is present, because a stray
                // character keeps whatever surrounds it.
                if (bits.Length < 16 || bits.Trim('0', '1').Length > 0)
                    return;
                // For example, "0000010010000000" has '1' at index 5 and at index 8, so the
                // encoding box moves to index 1 and the message uses the index 5 variant.
                bool stamped = bits[8] == '1';
                EncodingBox.SelectedIndex = stamped ? 1 : 0;
                AppendStatus(StringTable.CachedString256() + (bits[5] == '1' ? StringTable.CachedString258() : StringTable.CachedString257()) + StringTable.CachedString259()
                    + (stamped ? StringTable.CachedString205() : StringTable.CachedString92())
                    + StringTable.CachedString260() + (bits[7] == '1' ? StringTable.CachedString262() : StringTable.CachedString261())
                    + StringTable.CachedString224());
            }
            catch (Exception)
            {
                // A firmware that does not expose the print bits is left alone.
            }
        }

        /// <summary>
        /// Uses the device type selected by detection. Errors are appended rather than shown alone,
        /// so the detection report stays visible.
        /// </summary>
        private void ReadDeviceInfo()
        {
            try
            {
                using (IFiscalDevice device = BuildDevice())
                {
                    // GetInfo runs before the capabilities are read in EnsurePrinting, the same
                    // order Check_Click uses.
                    device.GetInfo();
                    EnsurePrinting(device);
                }
            }
            catch (Exception ex)
            {
                AppendStatus(StringTable.CachedString263() + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the column box with the device's column count and records where the count came
        /// from. The previous box text is kept only to report a difference.
        /// </summary>
        private void EnsurePrinting(IFiscalDevice device)
        {
            FiscalCapabilities detected = device.Capabilities;
            string value = ColumnsBox.Text.Trim();
            // This marker is what SourceMark and Save_Click later use to tell a count reported by
            // the device from any other.
            _columnsSource = detected.ColumnsFromDevice ? StringTable.CachedString212() : StringTable.CachedString213();
            ColumnsBox.Text = detected.Columns.ToString();
            DateLabel.Text = SourceMark(_columnsSource, DateTime.Now.ToString(StringTable.CachedString11()));

            string outcome = StringTable.CachedString264() + detected.Columns + StringTable.CachedString265() + (detected.ColumnsFromDevice ? StringTable.CachedString214() : StringTable.CachedString215()) + StringTable.CachedString23();
            // A difference is reported only when the box had a value. For example, a box holding
            // 32 with 48 detected shows 48 and also mentions 32, while an empty box mentions
            // nothing extra.
            if (value.Length > 0 && value != detected.Columns.ToString())
                outcome += StringTable.CachedString266() + value;
            AppendStatus(outcome + StringTable.CachedString224());
        }

        private void Check_Click(object sender, RoutedEventArgs e)
        {
            // Starts a fresh status report and hides any earlier clock warning.
            ShowStatus(StringTable.CachedString267());
            ClockBorder.Visibility = Visibility.Collapsed;
            try
            {
                using (IFiscalDevice device = BuildDevice())
                {
                    FiscalDeviceInfo info = device.GetInfo();
                    // Null info values become empty strings in the boxes, while the status line
                    // below concatenates them directly.
                    SerialNumberBox.Text = info.SerialNumber ?? StringTable.CachedString19();
                    ModelBox.Text = info.Model ?? StringTable.CachedString19();
                    ShowStatus(StringTable.CachedString268() + info.Model + StringTable.CachedString41() + info.SerialNumber + (string.IsNullOrEmpty(info.FiscalMemoryNumber) ? StringTable.CachedString19() : StringTable.CachedString269() + info.FiscalMemoryNumber));
                    EnsurePrinting(device);
                    DateTime deviceTime = device.ReadClock();
                    // The absolute difference catches a device clock that is either ahead or
                    // behind. For example, with a tolerance of 2 minutes, a device 5 minutes
                    // behind gives |-5| > 2 and shows the warning panel instead of a confirmation.
                    if (Math.Abs((deviceTime - DateTime.Now).TotalMinutes) > Services.FiscalFactory.ClockToleranceMinutes)
                    {
                        ClockText.Text = StringTable.CachedString270() + deviceTime.ToString(StringTable.CachedString271())
                            + StringTable.CachedString272() + DateTime.Now.ToString(StringTable.CachedString271());
                        ClockBorder.Visibility = Visibility.Visible;
                    }
                    else
                        AppendStatus(StringTable.CachedString273() + deviceTime.ToString(StringTable.CachedString271()) + StringTable.CachedString274());
                }
            }
            catch (Exception ex)
            {
                ShowStatus(StringTable.CachedString275() + ex.Message);
            }
        }

        /// <summary>
        /// Writes the PC's local time and reads the clock back, so the status shows what the device
        /// actually holds. The clock warning is hidden only after both calls succeed.
        /// </summary>
        private void SetClock_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (IFiscalDevice device = BuildDevice())
                {
                    device.SetClock(DateTime.Now);
                    DateTime deviceTime = device.ReadClock();
                    ShowStatus(StringTable.CachedString276() + deviceTime.ToString(StringTable.CachedString271()));
                    ClockBorder.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                ShowStatus(StringTable.CachedString277() + ex.Message);
            }
        }

        private void TestReceipt_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(StringTable.CachedString278(),
                    StringTable.CachedString279(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            StringBuilder report = new StringBuilder();
            // Declared outside the try so the catch can cancel a receipt and the finally can
            // dispose the device. It stays null if BuildDevice throws, which the null-conditional
            // Dispose allows.
            IFiscalDevice device = null;
            // Names the stage in progress. The catch reports it, so each stage updates it before
            // its device call.
            string step = StringTable.CachedString280();
            // True only between a successful OpenReceipt and CloseReceipt. The catch cancels the
            // receipt only in that window, never one that was not opened here.
            bool receiptOpen = false;
            try
            {
                device = BuildDevice();
                FiscalDeviceInfo info = device.GetInfo();
                report.AppendLine(StringTable.CachedString281() + info.Model + StringTable.CachedString41() + info.SerialNumber + StringTable.CachedString23());

                step = StringTable.CachedString282();
                FiscalStatusInfo status = device.ReadStatus();
                report.AppendLine(StringTable.CachedString283() + (status.PaperOk ? StringTable.CachedString285() : StringTable.CachedString284()) + (status.ReceiptOpen ? StringTable.CachedString287() : StringTable.CachedString286()) + StringTable.CachedString288() + status.RawStatus + StringTable.CachedString289());
                // A receipt already open on the device is cancelled first, so OpenReceipt starts
                // clean.
                if (status.ReceiptOpen)
                {
                    device.CancelReceipt();
                    report.AppendLine(StringTable.CachedString290());
                }

                step = StringTable.CachedString291();
                // The third argument comes from UnpCounter.Next, which gets the serial number from
                // a second GetInfo call and the repository. Its middle argument is a value from
                // this window's section when a key in another section equals a given string, and a
                // fixed string otherwise.
                device.OpenReceipt(0, null, UnpCounter.Next(device.GetInfo().SerialNumber,
                    _settings.Get(StringTable.CachedString74(), StringTable.CachedString292(), StringTable.CachedString293()) == StringTable.CachedString294()
                        ? _settings.Get(StringTable.CachedString17(), StringTable.CachedString296(), StringTable.CachedString297())
                        : StringTable.CachedString295(),
                    _settings));
                receiptOpen = true;
                report.AppendLine(StringTable.CachedString298());

                step = StringTable.CachedString299();
                // The price is scaled by 10000, the same scaling the rounding probe applies to
                // cents. The line is voided right after with the same price and quantity, leaving
                // a zero total for the zero cash payment.
                device.AddSaleLine(StringTable.CachedString300(), 'Б', 100L * 10000L, decimal.One);
                report.AppendLine(StringTable.CachedString301());

                step = StringTable.CachedString302();
                device.VoidSaleLine(StringTable.CachedString303(), 'Б', 100L * 10000L, decimal.One);
                report.AppendLine(StringTable.CachedString304());

                step = StringTable.CachedString305();
                // A payment failure is only recorded, and the test goes on to close the receipt.
                try
                {
                    device.Payment(PaymentKind.Cash, 0L);
                    report.AppendLine(StringTable.CachedString306());
                }
                catch (Exception paymentError)
                {
                    report.AppendLine(StringTable.CachedString307() + paymentError.Message + StringTable.CachedString308());
                }

                step = StringTable.CachedString309();
                FiscalReceiptResult result = device.CloseReceipt();
                receiptOpen = false;
                report.AppendLine(StringTable.CachedString310() + result.ReceiptNo + StringTable.CachedString23());
                report.AppendLine(StringTable.CachedString311());
            }
            catch (Exception ex)
            {
                report.AppendLine(StringTable.CachedString312() + step + StringTable.CachedString313());
                report.AppendLine(StringTable.CachedString314() + ex.Message);
                if (receiptOpen)
                {
                    try
                    {
                        device.CancelReceipt();
                        report.AppendLine(StringTable.CachedString315());
                    }
                    catch (Exception)
                    {
                        report.AppendLine(StringTable.CachedString316());
                    }
                }
            }
            finally
            {
                // Runs on success, on failure and after the early catch path, so the transport
                // never stays open.
                device?.Dispose();
            }
            ShowStatus(report.ToString());
        }

        /// <summary>
        /// Sells each probe case on one open receipt, measures how much each line raised the device
        /// subtotal, and asks FiscalRoundingProbe.Detect which rounding those increments fit. A
        /// detected mode is saved together with the model, serial number and time it was found on.
        /// </summary>
        private void RoundingProbe_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(StringTable.CachedString317(),
                    StringTable.CachedString318(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            StringBuilder report = new StringBuilder();
            IFiscalDevice device = null;
            bool receiptOpen = false;
            try
            {
                device = BuildDevice();
                FiscalDeviceInfo info = device.GetInfo();
                report.AppendLine(StringTable.CachedString319() + info.Model + StringTable.CachedString41() + info.SerialNumber);

                // Devices that cannot report a subtotal stop here. The return still passes through
                // the finally, which disposes the device.
                if (!device.Capabilities.CanReadSubtotal)
                {
                    ShowStatus(report.ToString() + StringTable.CachedString320());
                    return;
                }

                if (device.ReadStatus().ReceiptOpen)
                {
                    device.CancelReceipt();
                    report.AppendLine(StringTable.CachedString321());
                }

                device.Capabilities.LineRounding = FiscalRounding.HalfUp; // a probe has to add as printed
                device.OpenReceipt(0, null, null);
                receiptOpen = true;

                var cases = FiscalRoundingProbe.Cases;
                long[] increments = new long[cases.Length];
                // The subtotal before the first line is the baseline for the first increment.
                long subtotal = device.ReadSubtotal().TotalCents;
                for (int i = 0; i < cases.Length; i++)
                {
                    FiscalRoundingProbe.Case probe = cases[i];
                    device.AddSaleLine(StringTable.CachedString322() + (i + 1), 'Б', probe.PriceCents * 10000L, probe.Qty);
                    long now = device.ReadSubtotal().TotalCents;
                    increments[i] = now - subtotal; // what the sale added — independent of the starting total
                    subtotal = now;
                    // Each report line shows the unrounded price times quantity next to the
                    // increment the device actually added, both in currency units.
                    report.AppendLine(StringTable.CachedString323() + (probe.PriceCents / 100.0M).ToString(StringTable.CachedString150(), CultureInfo.InvariantCulture) + StringTable.CachedString324() + probe.Qty.ToString(StringTable.CachedString325(), CultureInfo.InvariantCulture)
                        + StringTable.CachedString326() + (probe.PriceCents * probe.Qty / 100.0M).ToString(StringTable.CachedString327(), CultureInfo.InvariantCulture)
                        + StringTable.CachedString328() + (increments[i] / 100.0M).ToString(StringTable.CachedString150(), CultureInfo.InvariantCulture));
                }

                device.CancelReceipt(); // a probe has to cost nothing
                receiptOpen = false;
                report.AppendLine(StringTable.CachedString329());

                // A null result means the increments fit no rounding mode, and nothing is saved.
                FiscalRounding? detected = FiscalRoundingProbe.Detect(increments);
                if (detected is null)
                    report.AppendLine(StringTable.CachedString330());
                else
                {
                    _settings.Set(StringTable.CachedString17(), StringTable.CachedString331(), detected.Value.ToString());
                    _settings.Set(StringTable.CachedString17(), StringTable.CachedString332(),
                        info.Model + StringTable.CachedString41() + info.SerialNumber + StringTable.CachedString251() + DateTime.Now.ToString(StringTable.CachedString7()));
                    report.AppendLine(StringTable.CachedString333() + FiscalRoundingProbe.Name(detected.Value) + StringTable.CachedString334());
                }
            }
            catch (Exception ex)
            {
                report.AppendLine(StringTable.CachedString335() + ex.Message);
                if (receiptOpen)
                {
                    try
                    {
                        device.CancelReceipt();
                        report.AppendLine(StringTable.CachedString315());
                    }
                    catch (Exception)
                    {
                        report.AppendLine(StringTable.CachedString316());
                    }
                }
            }
            finally
            {
                device?.Dispose();
            }
            ShowStatus(report.ToString());
        }

        /// <summary>
        /// Only mode 3 has the payments window. BuildDevice is passed as a method, so that window
        /// builds its devices from this window's current controls.
        /// </summary>
        private void Payments_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceModeBox.SelectedIndex != 3)
            {
                ShowStatus(StringTable.CachedString336());
                return;
            }
            new DatecsPaymentsWindow(BuildDevice, _settings) { Owner = this }.ShowDialog();
        }

        private void TimeCheck_Click(object sender, RoutedEventArgs e)
        {
            new TimeCheckWindow(BuildDevice) { Owner = this }.ShowDialog();
        }

        private void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the log path with its associated program. Any failure shows the path
                // instead.
                System.Diagnostics.Process.Start(FiscalComLog.DefaultPath());
            }
            catch (Exception)
            {
                ShowStatus(StringTable.CachedString337() + FiscalComLog.DefaultPath());
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // An empty column box is allowed and saves as the default marker. Any other text must
            // be an integer from 16 to 96 inclusive, so "12" and "abc" are rejected, while "48"
            // passes.
            int manual = 0;
            string manualText = ColumnsBox.Text.Trim();
            if (manualText.Length > 0)
            {
                if (!int.TryParse(manualText, out manual) || manual < 16 || manual > 96)
                {
                    ShowStatus(StringTable.CachedString338());
                    return;
                }
            }
            string device;
            // Mirrors the mapping in LoadFromSettings, so a saved kind reloads to the same index.
            switch (DeviceModeBox.SelectedIndex)
            {
                case 1: device = StringTable.CachedString197(); break;
                case 2: device = StringTable.CachedString198(); break;
                case 3: device = StringTable.CachedString199(); break;
                case 4: device = StringTable.CachedString200(); break;
                case 5: device = StringTable.CachedString201(); break;
                default: device = StringTable.CachedString79(); break;
            }
            string section = StringTable.CachedString17();
            _settings.Set(section, StringTable.CachedString37(), device);
            _settings.Set(section, StringTable.CachedString80(), IsTcp ? StringTable.CachedString202() : StringTable.CachedString81());
            _settings.Set(section, StringTable.CachedString82(), PortBox.Text.Trim());
            // Requires a selected baud item, which SelectItemByContent provides whenever the combo
            // has items.
            _settings.Set(section, StringTable.CachedString84(), ((ComboBoxItem)BaudRateBox.SelectedItem).Content.ToString());
            _settings.Set(section, StringTable.CachedString203(), HostBox.Text.Trim());
            _settings.Set(section, StringTable.CachedString86(), TcpPortBox.Text.Trim());
            // Saved whatever the mode, though only mode 4 over the network uses it.
            _settings.Set(section, StringTable.CachedString88(), TcpPasswordBox.Text.Trim());
            _settings.Set(section, StringTable.CachedString91(), EncodingBox.SelectedIndex == 1
                ? StringTable.CachedString205()
                : StringTable.CachedString92());
            _settings.Set(section, StringTable.CachedString93(), LogCheckBox.IsChecked == true ? StringTable.CachedString70() : StringTable.CachedString69());
            _settings.Set(section, StringTable.CachedString89(), OperatorNumberBox.Text.Trim());
            _settings.Set(section, StringTable.CachedString90(), OperatorPasswordBox.Text.Trim());
            _settings.Set(section, StringTable.CachedString42(), SerialNumberBox.Text.Trim());
            _settings.Set(section, StringTable.CachedString40(), ModelBox.Text.Trim());
            if (_cardSlot != null)
                _settings.Set(section, StringTable.CachedString234(), _cardSlot);
            string columnsText = ColumnsBox.Text.Trim();
            // Normalises the text through int.Parse, so "048" saves as "48". The parse cannot fail
            // here because the check at the top already accepted it.
            string columns = columnsText.Length == 0 ? StringTable.CachedString69() : int.Parse(columnsText).ToString();
            // The columns, source and date are rewritten when the count differs from the saved one
            // or when detection set a source during this session. A manual change without
            // detection records the default source marker used by LoadFromSettings.
            if (columns != Setting(StringTable.CachedString206(), StringTable.CachedString69()) || _columnsSource != null)
            {
                _settings.Set(section, StringTable.CachedString206(), columns);
                _settings.Set(section, StringTable.CachedString207(), _columnsSource ?? StringTable.CachedString208());
                _settings.Set(section, StringTable.CachedString209(), DateTime.Now.ToString(StringTable.CachedString11()));
            }
            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            DialogResult = true;
        }
    }
}
