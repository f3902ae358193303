using System;

namespace Torvetia.Data
{
    /// <summary>Базата е записана от по-нова версия: схемата ѝ е по-висока от тази на програмата.</summary>
    public sealed class DbNewerException : Exception
    {
        public int DbVersion { get; }
        public int AppVersion { get; }

        // Най-ниската схема на програма, която още може да работи с тази база.
        public int MinSchema { get; }

        // Версията на програмата, която е записала схемата.
        public string CompatNote { get; }

        public bool Compatible => AppVersion >= MinSchema;

        public DbNewerException(int dbVersion, int appVersion, int minSchema, string compatNote)
            : base("Базата е със схема " + dbVersion + ", по-нова от схемата на програмата (" + appVersion + ").")
        {
            DbVersion = dbVersion;
            AppVersion = appVersion;
            MinSchema = minSchema;
            CompatNote = compatNote;
        }
    }
}
