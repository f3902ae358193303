/*
 * Process-wide static slots for two repositories, null until code assigns them.
 */
using Torvetia.Data;

namespace Torvetia.Services
{
    public static class RestaurantHub
    {
        public static RestaurantRepository Repo { get; set; }
        public static ItemRepository Items { get; set; }
    }
}
