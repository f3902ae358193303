using Torvetia.Core.Services;

namespace Torvetia.Core.Models
{
    /// <summary>Артикул от номенклатурата; ДДС буквата и ставката идват от групата по ДДС.</summary>
    public class Item
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>Името върху касовата бележка; празно — наименованието.</summary>
        public string PrintName { get; set; }
        public int GroupId { get; set; }
        public int VatGroupId { get; set; }
        public string VatLetter { get; set; }
        public decimal VatRatePercent { get; set; }
        public long PriceMicro { get; set; }
        /// <summary>Цената в стотинки.</summary>
        public long Price => Micro.ToCents(PriceMicro);
        public long CostCents { get; set; }
        public string Unit { get; set; }
        public bool WeighOnScale { get; set; }
        /// <summary>0 — стока; друг вид се продава само през модул, който го поема.</summary>
        public int ItemType { get; set; }
        public bool IsActive { get; set; } = true;
        public string PricingJson { get; set; }
        /// <summary>Картинката на плочката; чете се отделно (GetItemImages).</summary>
        public byte[] Image { get; set; }

        public override string ToString() => Code + "  " + Name + "  " + Fmt.Price(PriceMicro);
    }

    /// <summary>Група артикули; ParentId — горната група в дървото.</summary>
    public class Group
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? ParentId { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>Група по ДДС на фискалното устройство (А, Б, В, Г).</summary>
    public class VatGroup
    {
        public int Id { get; set; }
        public string Letter { get; set; }
        public decimal RatePercent { get; set; }
    }

    /// <summary>Клавишна комбинация на действие от екрана за продажба.</summary>
    public class KeyBinding
    {
        public string Action { get; set; }
        public string Gesture { get; set; }
    }
}
