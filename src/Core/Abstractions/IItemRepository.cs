using System.Collections.Generic;
using Torvetia.Core.Models;

namespace Torvetia.Core.Abstractions
{
    /// <summary>Номенклатурата, както я вижда продажбата: само активните артикули и групи.</summary>
    public interface IItemRepository
    {
        Item FindByCode(string code);

        // Един баркод може да е на няколко артикула.
        IReadOnlyList<Item> FindByBarcode(string barcode);

        // По част от името или кода, или по баркод; празен текст — всички.
        IReadOnlyList<Item> Search(string term, int limit);

        // Артикулите на една група; null — на всички групи.
        List<Item> GetTileItems(int? groupId = null);

        IReadOnlyList<Group> GetGroups();

        IDictionary<int, byte[]> GetItemImages(IEnumerable<int> itemIds);
    }
}
