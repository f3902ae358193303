using System.Linq;
using System.Windows;
using App.Printing;
using Torvetia.Admin;
using Torvetia.Core.Models;
using Torvetia.Data;
using Torvetia.Fiscal;

namespace Torvetia
{
    // The sale screen's hooks to the admin window, the unknown-code dialog and the delivery window.
    public partial class MainWindow
    {
        partial void HookAdmin()
        {
            // No follow-up action when admin is opened from the button.
            adminButton.Click += (_, _) => OpenAdmin(null);
            _vm.UnknownCodeHandler = HandleUnknownCode;
            _vm.DeliveryRequested += (_, _) =>
            {
                // The request is ignored without a message when the sale cannot take a delivery.
                if (!_vm.CanDeliver) return;
                // The fiscal device is passed as a function, so the window reads whichever device
                // is current when it needs it.
                new DeliveryWindow(new StockRepository(_db), _admin, _items, _settings, _vm.CurrentOperator, () => _vm.FiscalDevice, null) { Owner = this }.ShowDialog();
            };
            Loaded += (_, _) =>
            {
                // Checked once when the sale screen loads. Only a Supervisor or higher is
                // reminded, and accepting opens the unknown-codes list.
                int count = new UnknownCodeRepository(_db).PendingCount();
                if (count > 0 && _vm.CurrentOperator.Role >= UserRole.Supervisor
                    && new UnknownCodesReminder(count) { Owner = this }.ShowDialog() == true)
                    OpenAdmin(w => w.ShowUnknownCodes());
            };
        }

        /// <summary>Администрацията: за оператор, чиято роля я позволява, или след вход на такъв.</summary>
        private void OpenAdmin(System.Action<AdminWindow> then)
        {
            var user = _vm.CurrentOperator;
            // Relies on role order: Supervisor and every role above it open admin directly.
            if (user.Role < UserRole.Supervisor)
            {
                var login = new AdminLoginWindow(_users, false) { Owner = this };
                if (login.ShowDialog() != true || login.User == null) return;
                if (login.User.Role < UserRole.Supervisor) { ShowToastPublic("Администрацията е само за управител."); return; }
                user = login.User;
            }
            var w = new AdminWindow(user, _db, _users, _keys, _cashBook, _settings, () => _vm.FiscalDevice, (IFiscalDevice d) => _vm.SetFiscalDevice(d)) { Owner = this };
            // Runs after the admin window has loaded, so the follow-up action finds its content
            // built.
            if (then != null) w.Loaded += (_, _) => then(w);
            w.ShowDialog();
            // These run after the modal closes. Catalog, sale settings and focus are refreshed
            // every time, whatever was changed.
            if (w.DatabaseReset) _vm.ClearSale();
            if (w.KeysChanged) _vm.ReloadBindings();
            _vm.ReloadSaleSettings();
            _vm.ReloadCatalog();
            FocusInput();
        }

        /// <summary>Код, който няма в номенклатурата: пропуснатите кодове не питат; свързан или нов артикул
        /// се добавя веднага.</summary>
        private bool HandleUnknownCode(UnknownCodeRequest req)
        {
            // A code marked as ignored is refused with no dialog.
            if (new UnknownCodeRepository(_db).Ignored().Any(c => c.Code == req.Code)) return false;
            var w = new UnknownCodeWindow(_db, _users, _vm.CurrentOperator, req) { Owner = this };
            if (w.ShowDialog() != true) return false;
            // Resubmits the input so the now-known code is added to the sale. Other accepted
            // outcomes still return true.
            if (w.Outcome == UnknownCodeOutcome.Attached || w.Outcome == UnknownCodeOutcome.NewItem) _vm.SubmitInput(req.Input);
            return true;
        }
    }
}
