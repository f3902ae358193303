using System;
using System.Text;
using Torvetia.Core.Models;

namespace Torvetia.Devices
{
    /// <summary>Картов терминал, свързан към компютъра.</summary>
    public interface IPaymentTerminal : IDisposable
    {
        CardTerminalState ReadState();
        CardResult Purchase(long amountCents, Action<string> status);
        CardResult Void(long amountCents, string rrn, string authCode, Action<string> status);
        CardResult EndOfDay(Action<string> status);
        /// <summary>Последната транзакция в терминала или null, ако няма.</summary>
        CardResult LastTransaction();
        void Cancel();
    }

    /// <summary>Паспорт и състояние на терминала.</summary>
    public sealed class CardTerminalState
    {
        public bool Online;
        public string Error;
        public string Model;
        public string Serial;
        public string TerminalId;
        public string Firmware;
        public bool HangingTransaction;
        public bool AutoReversed;
        public bool EndOfDayRequired;

        public string ToHumanText()
        {
            if (!Online) return Error ?? "";
            var sb = new StringBuilder();
            sb.Append("Модел: ").Append(Model).Append("\nСериен №: ").Append(Serial)
              .Append("\nTID: ").Append(TerminalId).Append("\nФърмуер: ").Append(Firmware);
            if (HangingTransaction) sb.Append("\nИма висяща транзакция.");
            if (AutoReversed) sb.Append("\nПоследната транзакция е сторнирана автоматично.");
            if (EndOfDayRequired) sb.Append("\nНужен е край на деня.");
            return sb.ToString();
        }
    }

    /// <summary>Модел и порт на терминала от настройките (група Kkt на DeviceCatalog).</summary>
    public sealed class PayTerminalConfig
    {
        public string Model;
        public string Port;

        public static PayTerminalConfig From(Func<string, string, string> read)
        {
            return new PayTerminalConfig
            {
                Model = read(DeviceCatalog.TerminalKey + DeviceCatalog.ModelSuffix, ""),
                Port = read(DeviceCatalog.TerminalKey + DeviceCatalog.PortSuffix, "COM1"),
            };
        }
    }

    /// <summary>Модели картови терминали.</summary>
    public static class PayTerminals
    {
        /// <summary>Datecs терминал по протокола DatecsPay, на свой COM порт.</summary>
        public const string DatecsPay = "datecspay";
        /// <summary>Терминал, управляван през фискалното устройство.</summary>
        public const string ViaFiscal = "fiscal";
        /// <summary>Самостоятелен терминал: сумата се въвежда на него, касиерът потвърждава.</summary>
        public const string Cuples = "cuples";

        public static bool IsDatecsPayDirect(string model) { return model == DatecsPay; }

        public static bool IsViaFiscal(string model) { return model == ViaFiscal; }

        /// <summary>Терминалът е свързан към компютъра и програмата сама пуска плащането.</summary>
        public static bool IsConnected(string model) { return IsDatecsPayDirect(model); }
    }
}
