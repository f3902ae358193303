using System.Collections.Generic;
using System.Linq;
using Torvetia.Core.Models;

namespace Torvetia.Core.Services.Licensing
{
    /// <summary>
    /// Free режим (изтекъл лиценз): продава се каталогът, какъвто е бил, когато лицензът е
    /// замръзнал — неговите артикули с неговите цени. Артикул извън него не се продава.
    /// </summary>
    public sealed class FrozenCatalog
    {
        /// <summary>LicenseManager го задава, докато лицензът е замразен; иначе null.</summary>
        public static FrozenCatalog Current { get; set; }

        private readonly Dictionary<int, Item> _items;

        public FrozenCatalog(IEnumerable<Item> items)
        {
            _items = items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>Артикулът от замразения каталог, или null и причината в blocked.</summary>
        public Item Apply(Item item, out string blocked)
        {
            blocked = null;
            if (item != null && _items.TryGetValue(item.Id, out Item frozen)) return frozen;
            blocked = "„" + item?.Name + "“ не е в каталога на Free режима: нови артикули се продават с лиценз.";
            return null;
        }
    }
}
