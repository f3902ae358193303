/*
 * Asks for the payment date and a note for an invoice paid by bank transfer; the caller reads Date
 * and Note afterwards. The confirm handler always returns true, so nothing is checked here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Torvetia.Core.Services;
using Torvetia.Services;

namespace Torvetia.Admin
{
    /// <summary>Плащане на фактура по банков път: датата на плащането (днес отначало) и бележка.</summary>
    internal sealed class BankPaidDialog : PromptWindow
    {
        private readonly SmartDateBox _date = new SmartDateBox { SelectedDate = DateTime.Today, Width = 130, AllowEmpty = false, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBox _note = new TextBox { Padding = new Thickness(6), MaxLength = 500 };

        /// <summary>
        /// An empty box falls back to today, and the time part is dropped.
        /// </summary>
        public DateTime Date => (_date.SelectedDate ?? DateTime.Today).Date;
        public string Note => _note.Text.Trim();

        public BankPaidDialog(long totalCents, string docNo) : base("Платена по банков път", 440)
        {
            Line("Фактура " + docNo + " на стойност " + Fmt.Money(totalCents) + ".");
            Line("Дата на плащането:");
            Body.Children.Add(_date);
            Line("Бележка (напр. платежно нареждане):");
            Body.Children.Add(_note);
            Buttons(() => true);
            // Focus starts on the note because the date already defaults to today.
            Loaded += (_, _) => _note.Focus();
        }
    }
}
