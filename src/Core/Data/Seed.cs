/*
 * Creates the first administrator account only when the user repository reports no users; any
 * existing user, whatever its role, skips it.
 */
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    public static class Seed
    {
        /// <summary>Празна база получава администратор admin с парола admin.</summary>
        public static void EnsureDefaultUsers(IUserRepository users)
        {
            if (users.Count() > 0) return;
            users.Add(new User { UserName = "admin", DisplayName = "Администратор", Role = UserRole.Admin, OperatorNo = 1, HideOnLogin = true },
                "admin", null);
        }
    }
}
