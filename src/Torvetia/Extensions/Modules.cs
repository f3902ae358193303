/*
 * Keeps the registered modules and public extension lists, one per hook, that modules can add to;
 * ModuleLoader registers a module only after its Initialize call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Torvetia.Extensions
{
    /// <summary>Гнезда за разширенията. Тук няма логика за нито един вид артикул.</summary>
    public static class Modules
    {
        private static readonly List<ITorvetiaModule> loaded = new List<ITorvetiaModule>();
        /// <summary>
        /// Exposes the list as read-only, so outside the assembly modules are added only through
        /// Register.
        /// </summary>
        public static IReadOnlyList<ITorvetiaModule> Loaded { get { return loaded; } }

        public static readonly List<ISaleExtension> Sale = new List<ISaleExtension>();
        public static readonly List<IItemEditorExtension> ItemEditor = new List<IItemEditorExtension>();
        public static readonly List<IStornoExtension> Storno = new List<IStornoExtension>();
        public static readonly List<ISaleResolutionExtension> Resolution = new List<ISaleResolutionExtension>();
        public static readonly List<IAdminExtension> Admin = new List<IAdminExtension>();

        public static bool Has(string key)
        {
            // The key comparison ignores case, unlike the ordinal checks the gate makes.
            return loaded.Any(m => string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        internal static void Register(ITorvetiaModule m) { loaded.Add(m); }

        public static bool SellsItemType(int itemType)
        {
            // Type 0 is always sellable without any extension; any other type needs a Sale
            // extension whose Handles accepts it, so 3 with none registered gives false.
            return itemType == 0 || Sale.Any(x => x.Handles(itemType));
        }
    }

    public sealed class SaleLineTag
    {
        public string DisplaySuffix { get; set; }
        public bool QtyFixedOne { get; set; }
        public string NoParkReason { get; set; }
        public object Data { get; set; }
    }
}
