namespace Torvetia.Core.Models
{
    /// <summary>Справка и правата за нея: от коя роля нагоре и дали само за собствените продажби.</summary>
    public class ReportDef
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        /// <summary>0 винаги, 1 с разширените справки, 2 и с премиум модула.</summary>
        public int Tier { get; set; }
        public int SortOrder { get; set; }
        public int MinRole { get; set; }
        public bool OwnOnly { get; set; }
        /// <summary>Заявката на справката (ReportSqlBuilder: @from, @to, @user, {items}).</summary>
        public string Sql { get; set; }
    }
}
