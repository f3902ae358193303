/*
 * Carries the database, settings and item repositories and the application folder into each
 * module's Initialize call.
 */
using Torvetia.Core.Abstractions;
using Torvetia.Data;

namespace Torvetia.Extensions
{
    public sealed class ModuleContext
    {
        public Db Db { get; set; }
        public ISettingsRepository Settings { get; set; }
        public IItemRepository Items { get; set; }
        public string AppDir { get; set; }
    }
}
