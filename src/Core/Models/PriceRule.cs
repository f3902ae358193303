using System.Collections.Generic;

namespace Torvetia.Core.Models
{
    /// <summary>Ценови ред: условия (и изключения) и едно действие — отстъпка, цена, съобщение или блокиране.</summary>
    public class PriceRule
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>По-големият приоритет се прилага пръв.</summary>
        public int Priority { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>Приложен ли е, следващите редове не се гледат.</summary>
        public bool StopFurther { get; set; }
        public string Note { get; set; }
        /// <summary>0 отстъпка в %, 1 фиксирана цена, 2 отстъпка в сума, 3 съобщение, 4 блокиране със съобщение.</summary>
        public int ActionKind { get; set; }
        /// <summary>0 на ред, 1 на документ (всички засегнати редове заедно).</summary>
        public int ActionScope { get; set; }
        /// <summary>В стотни: 550 — 5,5 %; 1234 — 12,34 без ДДС.</summary>
        public long ActionValue { get; set; }
        public string ActionText { get; set; }
        /// <summary>„yyyy-MM-dd“; null — без граница.</summary>
        public string ValidFrom { get; set; }
        public string ValidTo { get; set; }
        /// <summary>„HH:mm“; двата края заедно или нито един.</summary>
        public string TimeFrom { get; set; }
        public string TimeTo { get; set; }
        /// <summary>Бит i — ден i от седмицата, понеделник е бит 0; 127 — всички дни.</summary>
        public int DaysOfWeek { get; set; } = 127;
        public List<PriceRuleTerm> Terms { get; set; } = new List<PriceRuleTerm>();
    }

    /// <summary>Условие на ценови ред; TargetId null — кой да е.</summary>
    public class PriceRuleTerm
    {
        public int Id { get; set; }
        public int RuleId { get; set; }
        public PriceRuleTermKind Kind { get; set; }
        public int? TargetId { get; set; }
        public bool IsException { get; set; }
    }

    /// <summary>Артикулът и групата засягат реда; клиентът, операторът и съдържанието — целия документ.</summary>
    public enum PriceRuleTermKind
    {
        Item = 0,
        ItemGroup = 1,
        Partner = 2,
        PartnerGroup = 3,
        User = 4,
        DocContainsItem = 5,
        DocContainsGroup = 6,
    }
}
