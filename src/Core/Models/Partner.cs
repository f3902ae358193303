/*
 * Defines one record type for both suppliers and clients. It is plain data with no checks on its
 * fields.
 */
namespace Torvetia.Core.Models
{
    /// <summary>Контрагент: доставчик или клиент (фактури, плащания, кредит).</summary>
    public class Partner
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Eik { get; set; }
        public string City { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        /// <summary>Група контрагенти (partner_groups).</summary>
        public int? GroupId { get; set; }

        /// <summary>
        /// Returns only the name, so a list of partners shows their names.
        /// </summary>
        public override string ToString() => Name;
    }
}
