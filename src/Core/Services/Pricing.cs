using System.Runtime.Serialization;

namespace Torvetia.Core.Services
{
    /// <summary>Правилото за цена на артикул (JSON в items.pricing_json): надценка върху себестоимостта с ДДС.</summary>
    [DataContract]
    public sealed class PricingRule
    {
        [DataMember(Name = "enabled")] public bool Enabled { get; set; }
        /// <summary>Как се прилага предложената цена при приемане на стока.</summary>
        [DataMember(Name = "apply")] public string Apply { get; set; }
        /// <summary>Надценка в %; null — правилото не предлага цена.</summary>
        [DataMember(Name = "markup")] public decimal? Markup { get; set; }

        /// <summary>Празен или повреден текст — няма правило.</summary>
        public static PricingRule FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return Json.Read<PricingRule>(json); }
            catch (SerializationException) { return null; }
        }

        public string ToJson() => Json.Write(this);
    }

    public static class Pricing
    {
        /// <summary>Предложената цена (micro) за себестоимостта; null — правилото не дава цена.</summary>
        public static long? Propose(PricingRule rule, long costGrossCents, decimal vatRate, long origPriceMicro)
        {
            if (rule?.Markup is not decimal markup || costGrossCents <= 0) return null;
            return PriceMath.PriceMicroForMarkup(costGrossCents, markup);
        }
    }
}
