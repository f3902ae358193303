using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Printing;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Devices;

namespace Torvetia.Admin
{
    /// <summary>Настройките на една група устройства (DeviceCatalog): модел, COM порт и скорост или адрес и порт
    /// в мрежата. Записват се в обхвата на устройствата под „група“ + наставка, откъдето ги четат
    /// ScaleConfig.From и PayTerminalConfig.From. Тестът получава панела с набраното в него.</summary>
    public sealed class DevicePanel : StackPanel
    {
        private readonly ISettingsRepository _settings;
        private readonly DeviceGroup _group;
        private readonly ComboBox _model = new ComboBox { Width = 360, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly ComboBox _port = new ComboBox { IsEditable = true, Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly ComboBox _baud = new ComboBox { IsEditable = true, Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly CheckBox _tcp = new CheckBox { Content = "По мрежата (TCP)", Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBox _host = new TextBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBox _tcpPort = new TextBox { Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        public DevicePanel(ISettingsRepository settings, DeviceGroup group, Func<DevicePanel, string> test)
        {
            _settings = settings;
            _group = group;
            Margin = new Thickness(12);
            // An empty tag means no device. ModelKey then returns "" and that is saved.
            _model.Items.Add(new ComboBoxItem { Content = "(няма)", Tag = "" });
            foreach (var m in group.Models)
                _model.Items.Add(new ComboBoxItem { Content = m.Name, Tag = m.Key, IsEnabled = m.Implemented });
            // Ports found on this machine. The box is editable, so a name that is not listed can
            // be typed.
            foreach (var name in SerialPort.GetPortNames()) _port.Items.Add(name);
            foreach (var baud in new[] { "9600", "19200", "38400", "57600", "115200" }) _baud.Items.Add(baud);

            Add("Модел", _model);
            Add("COM порт", _port);
            // Картовият терминал се чете само с модел и порт (PayTerminalConfig).
            var network = group.Key != DeviceCatalog.TerminalKey;
            if (network)
            {
                Add("Скорост", _baud);
                Children.Add(_tcp);
                Add("Адрес", _host);
                Add("Мрежов порт", _tcpPort);
            }

            var model = Read(DeviceCatalog.ModelSuffix, "");
            // Selects the stored model. An unknown key leaves nothing selected, and the next line
            // falls back to "(няма)".
            foreach (ComboBoxItem item in _model.Items)
                if ((string)item.Tag == model) _model.SelectedItem = item;
            if (_model.SelectedItem == null) _model.SelectedIndex = 0;
            _port.Text = Read(DeviceCatalog.PortSuffix, "COM1");
            _baud.Text = Read(DeviceCatalog.BaudSuffix, "9600");
            // TCP is stored as "1", anything else reads as serial.
            _tcp.IsChecked = Read(DeviceCatalog.TcpSuffix, "0") == "1";
            _host.Text = Read(DeviceCatalog.HostSuffix, "");
            // Везната слуша по подразбиране на 5001 (ScaleConfig), принтерът — на 9100.
            _tcpPort.Text = Read(DeviceCatalog.TcpPortSuffix, group.Key == DeviceCatalog.ScaleKey ? "5001" : "9100");

            var bar = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // The card terminal saves only model and port, matching the fields shown for it.
            bar.Children.Add(ControlFactory.CreateButton("Запиши", (_, _) => { Save(network); _status.Text = "Записано."; }, true));
            if (test != null)
            {
                bar.Children.Add(ControlFactory.CreateButton("Тест", (_, _) =>
                {
                    // The test gets the values currently in the panel, saved or not. Its result or
                    // exception text goes to the status line.
                    try { _status.Text = test(this); }
                    catch (Exception ex) { _status.Text = "Грешка: " + ex.Message; }
                }, false));
            }
            Children.Add(bar);
            Children.Add(_status);
        }

        public string ModelKey => (_model.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        public string Port => _port.Text.Trim();
        /// <summary>
        /// Unparsable input gives 9600 for baud and 0 for the TCP port. Save writes these numbers,
        /// not the typed text.
        /// </summary>
        public int Baud => int.TryParse(_baud.Text.Trim(), out var b) ? b : 9600;
        public bool IsTcp => _tcp.IsChecked == true;
        public string Host => _host.Text.Trim();
        public int TcpPort => int.TryParse(_tcpPort.Text.Trim(), out var p) ? p : 0;

        private void Add(string label, FrameworkElement editor)
        {
            Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2), Foreground = Brushes.DimGray });
            Children.Add(editor);
        }

        /// <summary>
        /// Keys are the group key plus the suffix, so each group keeps its own values in the same
        /// scope.
        /// </summary>
        private string Read(string suffix, string fallback) => _settings.Get(StringTable.CachedString17(), _group.Key + suffix, fallback);

        private void Save(bool network)
        {
            Write(DeviceCatalog.ModelSuffix, ModelKey);
            Write(DeviceCatalog.PortSuffix, Port);
            if (!network) return;
            Write(DeviceCatalog.BaudSuffix, Baud.ToString());
            Write(DeviceCatalog.TcpSuffix, IsTcp ? "1" : "0");
            Write(DeviceCatalog.HostSuffix, Host);
            Write(DeviceCatalog.TcpPortSuffix, TcpPort.ToString());
        }

        private void Write(string suffix, string value) => _settings.Set(StringTable.CachedString17(), _group.Key + suffix, value);
    }
}
