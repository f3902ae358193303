/*
 * Holds a user account with its role rank, level and operator data; a new User starts as an active
 * cashier at level 1, and a larger UserRole value permits more.
 */
namespace Torvetia.Core.Models
{
    public class User
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Compared by rank, so Supervisor (5) can do what Cashier (1) can.
        /// </summary>
        public int Role { get; set; } = UserRole.Cashier;
        public int Level { get; set; } = 1;
        public int? OperatorNo { get; set; }
        public string UnpCode { get; set; }
        public bool IsActive { get; set; } = true;
        public bool HideOnLogin { get; set; }
    }

    /// <summary>Ролите са подредени по ранг: по-голямото число може повече.</summary>
    public static class UserRole
    {
        public const int Cashier = 1;
        public const int Supervisor = 5;
        public const int Admin = 9;
    }
}
