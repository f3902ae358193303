using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Data;
using Torvetia.Services;

namespace Torvetia.Admin
{
    /// <summary>Складови документи със задна дата: докъде назад може потребителят и проверката преди запис.</summary>
    public static class BackdateHelper
    {
        // Дни назад (раздел Sk.Purchases): за касиер и за администратор.
        private const string DaysKey = Sk.BackdateDays;
        private const string SupervisorDaysKey = "BackdateDaysSupervisor";

        /// <summary>Най-ранният ден, с който потребителят може да запише или анулира складов документ.</summary>
        public static DateTime GetEarliestBackdate(User user, ISettingsRepository settings)
        {
            bool supervisor = user.Role >= UserRole.Supervisor;
            int days = int.TryParse(settings.Get(Sk.Purchases, supervisor ? SupervisorDaysKey : DaysKey, supervisor ? "31" : "0"), out var d) && d > 0 ? d : 0;
            return DateTime.Today.AddDays(-days);
        }

        /// <summary>Поле за дата от най-ранния позволен ден до днес.</summary>
        public static SmartDateBox CreateDateBox(User user, ISettingsRepository settings)
            => new SmartDateBox
            {
                SelectedDate = DateTime.Today, DisplayDateStart = GetEarliestBackdate(user, settings), DisplayDateEnd = DateTime.Today,
                AllowEmpty = false, Width = 130,
            };

        /// <summary>
        /// Проверява датата на документа: днес — без задна дата; по-рано — от началото на деня, ако е позволено и ако
        /// потребителят потвърди по-късните ревизии на артикулите. Иначе false и причината в error.
        /// </summary>
        public static bool TryValidateStockSave(Window owner, StockRepository stock, ISettingsRepository settings, User user, IEnumerable<int> itemIds,
            DateTime? date, string caption, out DateTime? operationUtc, out StockSaveOptions options, out string error)
        {
            operationUtc = null;
            error = null;
            options = new StockSaveOptions { CorrectSold = settings.GetBool(StringTable.CachedString74(), StringTable.aae(), true) };
            var day = (date ?? DateTime.Today).Date;
            if (day > DateTime.Today) { error = caption + ": датата е в бъдещето."; return false; }
            if (day == DateTime.Today) return true;
            var earliest = GetEarliestBackdate(user, settings);
            if (day < earliest) { error = caption + ": най-ранната позволена дата е " + earliest.ToString("dd.MM.yyyy") + "."; return false; }
            operationUtc = day.ToUniversalTime();
            var later = stock.RevisionsAfter(itemIds, operationUtc.Value);
            if (later.Count > 0 && MessageBox.Show(owner,
                    caption + " с дата " + day.ToString("dd.MM.yyyy") + " е преди ревизии на същите артикули:\n"
                    + string.Join("\n", later.Take(12).Select(r => r.ItemName + " — № " + r.DocNo + " от " + r.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm")))
                    + (options.CorrectSold ? "\nТе ще получат поправка, за да остане преброеното." : "") + "\nДа се запише ли?",
                    caption, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                error = caption + ": не е записано.";
                return false;
            }
            return true;
        }
    }
}
