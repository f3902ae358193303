using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Core.Services
{
    /// <summary>Какво е въведеното в продажбата.</summary>
    public enum InputKind
    {
        Empty,
        /// <summary>Кодът на артикул.</summary>
        Code,
        /// <summary>Баркодът на артикул.</summary>
        Barcode,
        /// <summary>Етикет от везна: EAN-13 с 2 отпред, код на артикула (5 цифри) и тегло в грамове (5 цифри).</summary>
        Weighed,
        /// <summary>Нито код, нито баркод: текст, с който се избира артикул от списъка.</summary>
        SaleBinding,
    }

    public enum ResolveKind
    {
        NotFound,
        Single,
        Multiple,
    }

    public sealed class InputMatch
    {
        public InputKind Kind { get; set; }
        /// <summary>Търсеният код: без количеството отпред, а за етикет от везна — кодът на артикула.</summary>
        public string Code { get; set; }
        public decimal Qty { get; set; } = 1m;
        public bool QtyGiven { get; set; }
        public IReadOnlyList<Item> Items { get; set; } = new List<Item>();
    }

    /// <summary>Превръща сканирания или написания код в артикул и количество: „код“, „баркод“, „3*код“, етикет от везна.</summary>
    public sealed class SaleInputResolver
    {
        private readonly IItemRepository _items;

        public SaleInputResolver(IItemRepository items)
        {
            _items = items;
        }

        /// <summary>Количество пред кода над тази граница не се приема (вероятно е сканиран код).</summary>
        public int MaxInlineQty { get; set; } = 100;

        public sealed class Resolution
        {
            public ResolveKind Kind { get; set; }
            public Item Item { get; set; }
            public IReadOnlyList<Item> Choices { get; set; } = new List<Item>();
            public decimal Qty { get; set; } = 1m;
            public bool QtyGiven { get; set; }
            public long? PriceOverrideMicro { get; set; }
            /// <summary>Кодът на артикула от етикет от везна, когато артикул с този код няма.</summary>
            public string UnknownArticleCode { get; set; }
        }

        public Resolution Resolve(string input)
        {
            var m = Resolve(input, true);
            var r = new Resolution { Qty = m.Qty, QtyGiven = m.QtyGiven, Choices = m.Items };
            if (m.Items.Count == 1) { r.Kind = ResolveKind.Single; r.Item = m.Items[0]; }
            else if (m.Items.Count > 1) r.Kind = ResolveKind.Multiple;
            else if (m.Kind == InputKind.Weighed) r.UnknownArticleCode = m.Code;
            return r;
        }

        /// <summary>withQty: „количество*код“ се разделя; без него целият текст е кодът.</summary>
        public InputMatch Resolve(string input, bool withQty)
        {
            var m = new InputMatch { Code = (input ?? "").Trim() };
            if (m.Code.Length == 0) return m;
            int star = m.Code.IndexOf('*');
            if (withQty && star > 0)
            {
                // Количество извън (0, MaxInlineQty] или без код след звездата не е количество.
                if (!decimal.TryParse(m.Code.Substring(0, star).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var q)
                    || q <= 0 || q > MaxInlineQty || star == m.Code.Length - 1)
                {
                    m.Kind = InputKind.SaleBinding;
                    return m;
                }
                m.Qty = q;
                m.QtyGiven = true;
                m.Code = m.Code.Substring(star + 1).Trim();
            }
            var byCode = _items.FindByCode(m.Code);
            var all = new List<Item>();
            if (byCode != null) all.Add(byCode);
            foreach (var item in _items.FindByBarcode(m.Code))
                if (byCode == null || item.Id != byCode.Id) all.Add(item);
            if (all.Count > 0)
            {
                m.Kind = byCode != null ? InputKind.Code : InputKind.Barcode;
                m.Items = all;
                return m;
            }
            if (IsWeighed(m.Code))
            {
                // 2X CCCCC WWWWW K: количеството е теглото, умножено по въведеното пред кода.
                m.Kind = InputKind.Weighed;
                m.Qty *= int.Parse(m.Code.Substring(7, 5), CultureInfo.InvariantCulture) / 1000m;
                m.QtyGiven = true;
                m.Code = m.Code.Substring(2, 5).TrimStart('0');
                var item = m.Code.Length == 0 ? null : _items.FindByCode(m.Code);
                if (item != null) m.Items = new List<Item> { item };
                return m;
            }
            m.Kind = InputKind.SaleBinding;
            return m;
        }

        private static bool IsWeighed(string s)
        {
            if (s.Length != 13 || s[0] != '2' || !s.All(c => c >= '0' && c <= '9')) return false;
            int sum = 0;
            for (int i = 0; i < 12; i++) sum += (s[i] - '0') * (i % 2 == 0 ? 1 : 3);
            return (10 - sum % 10) % 10 == s[12] - '0';
        }
    }
}
