using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using App.Printing;
using Dapper;
using Microsoft.Win32;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services.Reports;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Reports;
using Torvetia.Services;

namespace Torvetia.Admin
{
    /// <summary>Справка: периодът и условието за артикулите, заявката ѝ (ReportSqlBuilder) и резултатът
    /// (ReportResult) на екрана, в CSV, Excel, PDF, на принтер или на касовия апарат. Ред с колона „@storno“
    /// отваря сторно на бележката (ReportActions.OpenStorno).</summary>
    public sealed class ReportWindow : Window
    {
        /// <summary>Скритата колона с бележката за сторно („ФП*номер“, както търси StornoWindow).</summary>
        private const string StornoColumn = "@storno";

        private readonly ReportDef _report;
        private readonly ReportRepository _repo;
        private readonly User _user;
        private readonly ISettingsRepository _settings;
        private readonly Func<IFiscalDevice> _device;
        private readonly SmartDateBox _from = new SmartDateBox { Width = 140, Margin = new Thickness(0, 0, 8, 0) };
        private readonly SmartDateBox _to = new SmartDateBox { Width = 140, Margin = new Thickness(0, 0, 8, 0) };
        private readonly TaskRowsEditor _rows;
        private readonly DataGrid _grid = ControlFactory.CreateDataGrid(false);
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly Button _storno;
        private ReportResult _result;

        public ReportWindow(ReportDef report, ReportRepository repo, User user, ISettingsRepository settings, Func<IFiscalDevice> device)
        {
            _report = report;
            _repo = repo;
            _user = user;
            _settings = settings;
            _device = device;
            Title = report.Name;
            Width = 1000;
            Height = 680;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(Theme.FontFamily);
            FontSize = 14;
            try { Background = (Brush)Application.Current.FindResource(Theme.BgKey); } catch (Exception) { }

            _from.SelectedDate = DateTime.Today;
            _to.SelectedDate = DateTime.Today;
            _rows = new TaskRowsEditor(new AdminRepository(repo.Db), null);
            var period = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            period.Children.Add(ControlFactory.CreateTextBlock("От"));
            period.Children.Add(_from);
            period.Children.Add(ControlFactory.CreateTextBlock("до"));
            period.Children.Add(_to);
            period.Children.Add(ControlFactory.CreateButton("Покажи", (_, _) => Run(), true));
            var filter = new Expander { Header = "Условие за артикулите", Content = _rows, Margin = new Thickness(0, 0, 0, 6) };

            var bar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            bar.Children.Add(ControlFactory.CreateButton("CSV", (_, _) => Save("CSV|*.csv", ".csv", r => Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(r.Csv(Rows))).ToArray()), false));
            bar.Children.Add(ControlFactory.CreateButton("Excel", (_, _) => Save("Excel|*.xlsx", ".xlsx", r => r.Xlsx(Rows)), false));
            bar.Children.Add(ControlFactory.CreateButton("PDF", (_, _) => Save("PDF|*.pdf", ".pdf", r => r.Pdf(Rows, InvoiceRepository.IssuerFrom(_settings).Name)), false));
            bar.Children.Add(ControlFactory.CreateButton("Печат", (_, _) => Print(), false));
            bar.Children.Add(ControlFactory.CreateButton("На касовия апарат", (_, _) => PrintOnDevice(), false));
            _storno = ControlFactory.CreateButton("Сторно", (_, _) => Storno(), false);
            _storno.Visibility = Visibility.Collapsed;
            bar.Children.Add(_storno);

            var dock = new DockPanel { Margin = new Thickness(10) };
            foreach (var top in new FrameworkElement[] { new TextBlock { Text = report.Description ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) }, period, filter })
            {
                DockPanel.SetDock(top, Dock.Top);
                dock.Children.Add(top);
            }
            DockPanel.SetDock(bar, Dock.Bottom);
            DockPanel.SetDock(_status, Dock.Bottom);
            dock.Children.Add(bar);
            dock.Children.Add(_status);
            dock.Children.Add(_grid);
            Content = dock;
            Loaded += (_, _) => Run();
        }

        private IEnumerable<DataRow> Rows => _result == null ? Enumerable.Empty<DataRow>() : _result.Table.Rows.Cast<DataRow>();

        private void Run()
        {
            var from = (_from.SelectedDate ?? DateTime.Today).Date;
            var to = (_to.SelectedDate ?? DateTime.Today).Date;
            var rows = _rows.Rows;
            try
            {
                // Само собствените данни: справката се ограничава до продажбите на потребителя.
                var sql = ReportSqlBuilder.Build(_report.Sql ?? "", from, to.AddDays(1), _report.OwnOnly ? _user.Id : (int?)null, rows, out var args);
                var table = new DataTable();
                using (var c = _repo.Db.Open())
                using (var reader = c.ExecuteReader(sql, args))
                    table.Load(reader);
                _result = new ReportResult(table, _report.Name)
                {
                    PeriodText = from.ToString("dd.MM.yyyy") + (to > from ? " – " + to.ToString("dd.MM.yyyy") : ""),
                    FilterText = ReportSqlBuilder.Describe(rows),
                };
            }
            catch (Exception ex)
            {
                _result = null;
                _grid.Columns.Clear();
                _grid.ItemsSource = null;
                _status.Text = "Грешка: " + ex.Message;
                return;
            }
            _grid.Columns.Clear();
            foreach (var col in _result.Visible)
                _grid.Columns.Add(ControlFactory.CreateTextColumn(col.Header, col.Key, 0, col.Numeric, true, col.Format == null ? null : "{0:" + col.Format + "}"));
            _grid.ItemsSource = _result.Table.DefaultView;
            var totals = _result.HasTotals
                ? "    " + string.Join("    ", _result.Visible.Where(c => c.Summable).Select(c => c.Header + ": " + _result.Total(c)))
                : "";
            _status.Text = _result.Table.Rows.Count + " реда" + totals;
            _storno.Visibility = _result.Columns.Any(c => c.Header == StornoColumn) && ReportActions.OpenStorno != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Save(string filter, string extension, Func<ReportResult, byte[]> content)
        {
            if (_result == null) return;
            var dialog = new SaveFileDialog { Filter = filter, FileName = _report.Name + " " + DateTime.Today.ToString("yyyy-MM-dd") + extension };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                File.WriteAllBytes(dialog.FileName, content(_result));
                _status.Text = "Записано: " + dialog.FileName;
            }
            catch (Exception ex)
            {
                _status.Text = "Грешка: " + ex.Message;
            }
        }

        private void Print()
        {
            if (_result == null) return;
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) return;
            dialog.PrintDocument(((IDocumentPaginatorSource)_result.Flow(Rows, false)).DocumentPaginator, _report.Name);
        }

        private void PrintOnDevice()
        {
            if (_result == null) return;
            try
            {
                var dev = _device();
                var caps = dev.Capabilities;
                dev.PrintServiceSlip(_result.ReceiptLines(Rows, Math.Min(caps.FreeTextMax, caps.Columns), 200), _report.Name);
                _status.Text = "Справката е отпечатана на касовия апарат.";
            }
            catch (Exception ex)
            {
                _status.Text = "Грешка: " + ex.Message;
            }
        }

        private void Storno()
        {
            var col = _result?.Columns.FirstOrDefault(c => c.Header == StornoColumn);
            if (col == null || !(_grid.SelectedItem is DataRowView row) || row.Row[col.Key] is DBNull) return;
            ReportActions.OpenStorno?.Invoke(Convert.ToString(row.Row[col.Key]), this);
        }
    }
}
