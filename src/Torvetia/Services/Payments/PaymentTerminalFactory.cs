/*
 * Builds the configured payment terminal: settings are read under a fixed StringTable section, and
 * only models accepted by IsDatecsPayDirect get a DatecsPayTerminal.
 */
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Devices;

namespace Torvetia.Services.Payments
{
    /// <summary>Платежный терминал по модели из настроек.</summary>
    public static class PaymentTerminalFactory
    {
        public static IPaymentTerminal Create(ISettingsRepository settings)
        {
            return Create(PayTerminalConfig.From(delegate(string k, string def) { return settings.Get(StringTable.CachedString17(), k, def); }));
        }

        public static IPaymentTerminal Create(PayTerminalConfig cfg)
        {
            if (PayTerminals.IsDatecsPayDirect(cfg.Model))
                return new DatecsPayTerminal(cfg.Model, cfg.Port);
            // Any other model yields null, not an exception.
            return null;
        }
    }
}
