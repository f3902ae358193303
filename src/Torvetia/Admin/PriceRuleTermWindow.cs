using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Torvetia.Core.Models;
using Torvetia.Data;

namespace Torvetia.Admin
{
    /// <summary>Условие (или изключение) на ценови ред: видът (по номерата на PriceRuleTermKind) и за кой
    /// артикул, група, клиент, група клиенти или оператор; „всеки“ — TargetId null.</summary>
    internal sealed class PriceRuleTermWindow : PromptWindow
    {
        /// <summary>
        /// SelectedIndex is cast straight to PriceRuleTermKind when the term is built and when
        /// targets are filled. The names must stay in the enum's numeric order.
        /// </summary>
        private static readonly string[] KindNames =
        {
            "Артикул", "Група артикули", "Клиент", "Група клиенти", "Оператор", "В бележката има артикул", "В бележката има група",
        };

        private readonly AdminRepository _repo;
        private readonly ComboBox _kind = new ComboBox();
        private readonly ComboBox _target = new ComboBox { IsEditable = true, IsTextSearchEnabled = true };

        public PriceRuleTerm Term { get; private set; }

        public PriceRuleTermWindow(AdminRepository repo, bool isException) : base(isException ? "Изключение" : "Условие", 480)
        {
            _repo = repo;
            Line("Вид");
            foreach (var name in KindNames) _kind.Items.Add(name);
            // The handler is attached before SelectedIndex is set to 0, so that assignment fills
            // the target list for the first kind.
            _kind.SelectionChanged += (_, _) => FillTargets();
            Body.Children.Add(_kind);
            Line("За кого");
            Body.Children.Add(_target);
            _kind.SelectedIndex = 0;
            Buttons(() =>
            {
                // An editable combo has no SelectedItem when the typed text matches no entry. Only
                // a picked item, including "(всеки)", is accepted.
                if (_target.SelectedItem is not ComboBoxItem item)
                {
                    Error.Text = "Изберете от списъка.";
                    return false;
                }
                // The "(всеки)" entry carries a null Tag, so it becomes a term with a null
                // TargetId.
                Term = new PriceRuleTerm { Kind = (PriceRuleTermKind)_kind.SelectedIndex, TargetId = (int?)item.Tag, IsException = isException };
                return true;
            });
        }

        private void FillTargets()
        {
            IEnumerable<KeyValuePair<int, string>> list;
            switch ((PriceRuleTermKind)_kind.SelectedIndex)
            {
                case PriceRuleTermKind.Item:
                case PriceRuleTermKind.DocContainsItem:
                    list = _repo.Items("").Select(i => new KeyValuePair<int, string>(i.Id, i.Code + " " + i.Name));
                    break;
                case PriceRuleTermKind.ItemGroup:
                case PriceRuleTermKind.DocContainsGroup:
                    list = _repo.Groups(1).Select(g => new KeyValuePair<int, string>(g.Id, g.Name));
                    break;
                case PriceRuleTermKind.Partner:
                    list = _repo.Partners("").Select(p => new KeyValuePair<int, string>(p.Id, p.Name));
                    break;
                case PriceRuleTermKind.PartnerGroup:
                    list = _repo.Groups(2).Select(g => new KeyValuePair<int, string>(g.Id, g.Name));
                    break;
                // The default branch covers User and any index past the known kinds.
                default:
                    list = _repo.Users().Select(u => new KeyValuePair<int, string>(u.Id, u.DisplayName));
                    break;
            }
            // The list is rebuilt on every kind change, so a target picked for the previous kind
            // is dropped.
            _target.Items.Clear();
            // "(всеки)" is always first and is preselected, so OK works without picking a specific
            // target.
            _target.Items.Add(new ComboBoxItem { Content = "(всеки)", Tag = null });
            foreach (var x in list) _target.Items.Add(new ComboBoxItem { Content = x.Value, Tag = (int?)x.Key });
            _target.SelectedIndex = 0;
        }
    }
}
