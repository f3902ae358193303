using System.Collections.Generic;
using Torvetia.Core.Models;

namespace Torvetia.Core.Abstractions
{
    public interface IUserRepository
    {
        User FindByUserName(string userName);

        // Активен потребител с този PIN; блокиран PIN не влиза.
        User FindByPin(string pin);

        bool VerifyPassword(string userName, string password);

        bool MustChangePassword(string userName);

        bool HasPin(int userId);

        // Зает ли е PIN-ът от друг потребител (exceptUserId = 0: от който и да е).
        bool PinInUse(string pin, int exceptUserId);

        bool UnpCodeInUse(string unpCode, int exceptUserId);

        // Активните потребители за бутоните при вход (без скритите).
        IReadOnlyList<User> LoginList();

        int Count();

        int Add(User user, string password, string pin);

        // null за парола или PIN = без промяна.
        void Update(User user, string password, string pin);

        void ClearPin(int userId, int byUserId);

        void BlockPin(int userId);
    }
}
