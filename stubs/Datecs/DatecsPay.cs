// Stand-in for the Datecs card terminal library (namespace Datecs) and the terminal behind it: a
// terminal on the given port with no card presented. It has only the members that
// Torvetia.Services.Payments.DatecsPayTerminal calls, spelled as it calls them. A purchase waits
// CardWaitMs for a card that never comes and ends declined; a void finds no transaction; the state,
// the last record and the end-of-day report come from what this stand-in itself has done.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Datecs
{
    public delegate void TransactionHandler(TLV[] tags);

    public delegate void StatusMessageHandler(EMV_UI_STATUS_MESSAGE message);

    public static class Language
    {
        public static int Current;

        public static void SetLanaguage(int language) { Current = language; }
    }

    public enum Reversal { None, Reversal_R, HangTransaction_C }

    public enum PPErrors { DT_PPAD_ENO_DATA = 1, DT_PPAD_EEND_OF_DAY_NEEDED, DT_PPAD_ENOT_CONNECTED, DT_PPAD_EBUSY, DT_PPAD_ENO_TRANSACTION, DT_PPAD_EBAD_AMOUNT }

    public enum TRANSACTION_RECORD_TYPE { LAST_RECORDS }

    public enum TRANSACTION_RESULT { APPROVED, DECLINED, ERROR, TRY_AGAIN, TRY_OTHER_IF }

    public enum PAYMENT_INTERFACE { PAYMENT_INTERFACE_UNKNOWN }

    public enum EMV_UI_STATUS_MESSAGE
    {
        PRESENT_CARD, PRESENT_CARD_AGAIN, INSERT_CARD, USE_CHIP_READER, TRY_OTHER_CARD, TRY_ANOTHER_CARD, TRY_OTHER_INTERFACE,
        PAY_CL_UI_TRY_AGAIN, PAY_CL_UI_CARD_COLLISION, SEE_PHONE, PROCESSING, START_SELECTING_CHIP_APP, START_ENTERING_PIN,
        PAY_CL_UI_ENTER_PIN, WRONG_PIN_ENTER_IT_AGAIN, ENTER_PIN_LAST_TRY, PIN_OK, PAY_CL_UI_ENTER_PIN_SUCCESS,
        ONLINE_AUTHORIZATION, CARD_OK_REMOVE_CARD, REMOVE_CARD, PAY_CL_UI_APPROVED, PAY_CL_UI_DECLINED, PAY_CL_UI_ERROR_PROCESSING,
    }

    public sealed class PinpadException : Exception
    {
        public readonly PPErrors errorCode;

        public PinpadException(PPErrors code, string message) : base(message) { errorCode = code; }
    }

    public sealed class PinPadInfo
    {
        public string ModelName;
        public string SerialNumber;
        public string TerminalID;
        public string FirmwareVersion;
    }

    public sealed class PinPadStatus
    {
        public Reversal Rvrsl;
        public bool EndOfDayRequred;
    }

    public sealed class DatecsPay
    {
        /// <summary>How long a purchase waits for a card.</summary>
        public static int CardWaitMs = 1000;

        private sealed class Terminal
        {
            public TLV[] Last;
            public readonly List<TLV[]> Batch = new List<TLV[]>();
            public int Counter;
            public bool Pending;
        }

        private static readonly Dictionary<string, Terminal> Terminals = new Dictionary<string, Terminal>();
        private readonly string _port;
        private readonly ManualResetEvent _end = new ManualResetEvent(false);
        private Terminal _terminal;
        public bool connected;

        public event TransactionHandler OnTransactionComplete;
        public event TransactionHandler OnIntermediateTransactionComplete;
        public event StatusMessageHandler ОnTransactionStatusMessage;

        public DatecsPay(string port) { _port = port; }

        public void Connect()
        {
            if (string.IsNullOrEmpty(_port)) return;
            lock (Terminals)
            {
                if (!Terminals.TryGetValue(_port, out _terminal)) Terminals[_port] = _terminal = new Terminal();
            }
            connected = true;
        }

        public void Disconnect() { connected = false; }

        public PinPadInfo GetPinPadInfo()
        {
            Check();
            // Model, serial, terminal ID and firmware are fixed or built from the port here; a
            // real terminal reports its own.
            return new PinPadInfo { ModelName = "Stand-in", SerialNumber = "SI-" + _port, TerminalID = TerminalId, FirmwareVersion = "1.0" };
        }

        public PinPadStatus GetPinPadStatus()
        {
            Check();
            // End of day is never reported as needed here, while a real terminal sets this when
            // its batch must be closed.
            lock (_terminal) return new PinPadStatus { Rvrsl = _terminal.Pending ? Reversal.HangTransaction_C : Reversal.None, EndOfDayRequred = false };
        }

        public TLV[] GetReportTags_AllWithTLV(TRANSACTION_RECORD_TYPE type)
        {
            Check();
            lock (_terminal)
            {
                if (_terminal.Last == null) throw new PinpadException(PPErrors.DT_PPAD_ENO_DATA, "Няма записи.");
                return _terminal.Last;
            }
        }

        public void StartPurchase(string amount)
        {
            Check();
            decimal value;
            if (!decimal.TryParse((amount ?? "").Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) || value <= 0)
                throw new PinpadException(PPErrors.DT_PPAD_EBAD_AMOUNT, "Невалидна сума: " + amount);
            Begin(() =>
            {
                Status(EMV_UI_STATUS_MESSAGE.PRESENT_CARD);
                bool cancelled = _end.WaitOne(CardWaitMs);
                TLV[] tags;
                lock (_terminal)
                {
                    tags = Record(_terminal, (long)(value * 100), cancelled ? "Операцията е прекъсната." : "Не е представена карта.");
                    _terminal.Last = tags;
                    _terminal.Batch.Add(tags);
                }
                Complete(tags);
            });
        }

        /// <summary>Nothing is ever approved here, so there is no transaction to void.</summary>
        public void StartVoidPurchase(string amount, string rrn, string authCode)
        {
            Check();
            throw new PinpadException(PPErrors.DT_PPAD_ENO_TRANSACTION, "Няма одобрена транзакция с RRN " + rrn + ".");
        }

        /// <summary>Closes the batch: returns its records and completes with an approved result.</summary>
        public TLV[][] StartEndOfDay()
        {
            Check();
            TLV[][] report;
            lock (_terminal)
            {
                report = _terminal.Batch.ToArray();
                _terminal.Batch.Clear();
            }
            var now = DateTime.Now;
            Begin(() => Complete(new[]
            {
                new TLV(Transaction.TagResult, new[] { (byte)TRANSACTION_RESULT.APPROVED }),
                new TLV(Transaction.TagDate, Transaction.Bcd(now.ToString("yyMMdd", CultureInfo.InvariantCulture))),
                new TLV(Transaction.TagTime, Transaction.Bcd(now.ToString("HHmmss", CultureInfo.InvariantCulture))),
            }));
            return report;
        }

        public void EndTransaction() { _end.Set(); }

        private const string TerminalId = "SI000001";

        private void Check()
        {
            if (!connected) throw new PinpadException(PPErrors.DT_PPAD_ENOT_CONNECTED, "Няма връзка с терминала на " + _port + ".");
        }

        /// <summary>One operation at a time, run on a worker thread as the terminal answers later.</summary>
        private void Begin(Action work)
        {
            lock (_terminal)
            {
                if (_terminal.Pending) throw new PinpadException(PPErrors.DT_PPAD_EBUSY, "Терминалът изпълнява друга операция.");
                _terminal.Pending = true;
            }
            _end.Reset();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { work(); }
                catch (Exception) { }
                finally { lock (_terminal) _terminal.Pending = false; }
            });
        }

        private void Status(EMV_UI_STATUS_MESSAGE message)
        {
            var h = ОnTransactionStatusMessage;
            if (h != null) h(message);
        }

        private void Complete(TLV[] tags)
        {
            lock (_terminal) _terminal.Pending = false;
            var h = OnTransactionComplete;
            if (h != null) h(tags);
        }

        private static TLV[] Record(Terminal t, long cents, string error)
        {
            var now = DateTime.Now;
            return new[]
            {
                new TLV(Transaction.TagResult, new[] { (byte)TRANSACTION_RESULT.DECLINED }),
                new TLV(Transaction.TagAmount, Transaction.Bcd(cents.ToString("D12", CultureInfo.InvariantCulture))),
                new TLV(Transaction.TagCurrency, Encoding.ASCII.GetBytes("BGN")),
                new TLV(Transaction.TagNumber, Transaction.Bcd((++t.Counter).ToString("D8", CultureInfo.InvariantCulture))),
                new TLV(Transaction.TagDate, Transaction.Bcd(now.ToString("yyMMdd", CultureInfo.InvariantCulture))),
                new TLV(Transaction.TagTime, Transaction.Bcd(now.ToString("HHmmss", CultureInfo.InvariantCulture))),
                new TLV(Transaction.TagTerminalId, Encoding.ASCII.GetBytes(TerminalId)),
                new TLV(Transaction.TagErrorCode, new byte[] { 0, 1 }),
                new TLV(Transaction.TagErrorMessage, Encoding.UTF8.GetBytes(error)),
            };
        }
    }
}
