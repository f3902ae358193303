/*
 * Drives a Datecs pin pad through the DatecsPay library for purchase, void, end of day, status and
 * last-transaction queries. One connection is kept in _pay and reused; EnsurePay reconnects when
 * it is missing or disconnected, and Drop tears it down after failures. Purchase, Void and
 * EndOfDay run through Execute, which blocks on _txEvent until the completion callback stores
 * result tags or OpTimeoutMs passes, while status callbacks reach the caller's delegate. Build
 * turns the tags into a CardResult, including a hex dump of the tags that are not excluded.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using App.Resources;
using Datecs;
using Torvetia.Core.Models;
using Torvetia.Devices;

namespace Torvetia.Services.Payments
{
    /// <summary>Платёжный терминал Datecs по протоколу DatecsPay. Подключение переиспользуется
    /// между операциями и восстанавливается при сбое.</summary>
    public sealed class DatecsPayTerminal : IPaymentTerminal, IDisposable
    {
        /// <summary>
        /// This is the wait limit for the completion callback in Execute; the timeout message shows
        /// it divided by 1000, as 80.
        /// </summary>
        private const int OpTimeoutMs = 80000;
        /// <summary>
        /// Build checks these tag ids in the result tags. A missing result tag forces ERROR, a
        /// missing currency gives null, a missing number leaves Stan unset, and a missing date or
        /// time skips TerminalTime.
        /// </summary>
        private const uint TAG_TR_RESULT = 57093;
        private const uint TAG_TR_CURRENCY = 57127;
        private const uint TAG_TR_NUMBER = 40769;
        private const uint TAG_TERM_DATE = 154;
        private const uint TAG_TERM_TIME = 40737;

        private readonly string _key;
        private readonly string _port;
        /// <summary>
        /// Holds the current connection, or null after Drop; EnsurePay replaces it whenever it
        /// reports not connected.
        /// </summary>
        private DatecsPay _pay;
        /// <summary>
        /// OnTxComplete sets this and Execute reads it after _txEvent fires. It is cleared before
        /// each start, so a null after the signal means the callback delivered no tags.
        /// </summary>
        private TLV[] _txTags;
        /// <summary>
        /// Holds the caller's progress delegate for the running operation. Execute sets it and
        /// clears it in the finally after its wait, and ProgressOut reads it once per message.
        /// </summary>
        private volatile Action<string> _status;
        /// <summary>
        /// As a manual-reset event it stays signaled until Execute resets it before the next start,
        /// so a completion that arrives before WaitOne begins is not lost.
        /// </summary>
        private readonly ManualResetEvent _txEvent = new ManualResetEvent(false);

        public DatecsPayTerminal(string key, string port)
        {
            _key = key;
            _port = port;
            Language.SetLanaguage(1);
        }
        public string Port { get { return _port; } }
        /// <summary>
        /// Returns the cached connection while it reports connected. Otherwise it drops it, opens a
        /// new one and subscribes the callbacks only after Connect succeeds. A failed connect
        /// throws and leaves _pay null.
        /// </summary>
        private DatecsPay EnsurePay()
        {
            DatecsPay p = _pay;
            if (p != null && p.connected) return p;
            Drop();
            p = new DatecsPay(_port);
            p.Connect();
            if (!p.connected) throw new InvalidOperationException(StringTable.DatecsNotConnected() + _port);
            p.OnTransactionComplete += OnTxComplete;
            p.OnIntermediateTransactionComplete += OnTxIntermediate;
            p.ОnTransactionStatusMessage += OnTxStatus;
            _pay = p;
            return p;
        }
        /// <summary>
        /// Looks up a member named padTimeout on DatecsPay by reflection, static or instance and of
        /// any visibility, and disposes it if it is IDisposable; a missing field or any error is
        /// ignored.
        /// </summary>
        private static void ReleasePadTimeout(DatecsPay p)
        {
            if (p == null) return;
            try
            {
                var field = typeof(DatecsPay).GetField("padTimeout", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);
                if (field == null) return;
                // A static field is read with a null target, and an instance field is read from
                // this connection.
                var d = field.GetValue(field.IsStatic ? null : p) as IDisposable;
                if (d != null) d.Dispose();
            }
            catch { }
        }
        private void Drop()
        {
            DatecsPay p = _pay;
            // _pay is cleared before teardown, so a failing unsubscribe or Disconnect still makes
            // the next EnsurePay reconnect.
            _pay = null;
            if (p == null) return;
            ReleasePadTimeout(p);
            try
            {
                // Once unsubscribed, a discarded connection can no longer set _txEvent or report
                // progress for a later operation.
                p.OnTransactionComplete -= OnTxComplete;
                p.OnIntermediateTransactionComplete -= OnTxIntermediate;
                p.ОnTransactionStatusMessage -= OnTxStatus;
                p.Disconnect();
            }
            catch { }
        }
        private void OnTxComplete(TLV[] tags)
        {
            // The tags are stored before Set, so Execute finds them as soon as WaitOne returns.
            _txTags = tags;
            _txEvent.Set();
        }
        private void OnTxIntermediate(TLV[] tags)
        {
            ProgressOut(StringTable.DatecsProcessing());
        }
        private void OnTxStatus(EMV_UI_STATUS_MESSAGE msg)
        {
            string text = MessageText(msg);
            // Statuses that MessageText leaves unmapped return null and are not reported.
            if (text != null) ProgressOut(text);
        }
        private void ProgressOut(string text)
        {
            // The volatile field is read once, so Execute clearing it cannot null it between the
            // check and the call. Exceptions from the delegate are swallowed.
            Action<string> st = _status;
            if (st != null) try { st(text); } catch { }
        }

        /// <summary>
        /// Collects device info and status into one CardTerminalState. Any failure, including a
        /// failed connect, yields Online false with the exception message and drops the connection
        /// so the next call reconnects.
        /// </summary>
        public CardTerminalState ReadState()
        {
            CardTerminalState st = new CardTerminalState();
            try
            {
                DatecsPay p = EnsurePay();
                PinPadInfo info = p.GetPinPadInfo();
                st.Model = info.ModelName;
                st.Serial = info.SerialNumber;
                st.TerminalId = info.TerminalID;
                st.Firmware = info.FirmwareVersion;
                PinPadStatus sts = p.GetPinPadStatus();
                // HangTransaction_C sets HangingTransaction and Reversal_R sets AutoReversed;
                // other values leave both flags false.
                st.HangingTransaction = sts.Rvrsl == Reversal.HangTransaction_C;
                st.AutoReversed = sts.Rvrsl == Reversal.Reversal_R;
                st.EndOfDayRequired = sts.EndOfDayRequred;
                st.Online = true;
            }
            catch (Exception ex)
            {
                st.Online = false;
                st.Error = ex.Message;
                Drop();
            }
            return st;
        }
        public CardResult Purchase(long amountCents, Action<string> status)
        {
            // Zero or negative amounts are declined before the terminal is contacted.
            if (amountCents <= 0) return CardResult.Declined(StringTable.AmountMustBePositive());
            DatecsPay p;
            try { p = EnsurePay(); }
            catch (Exception ex) { return CardResult.Declined(StringTable.TerminalNotReady() + _port + StringTable.ConnectionError() + ex.Message, StringTable.ConnectionRestoration()); }
            // recoverable is true only here, so only a purchase runs an end of day and retries
            // when the terminal demands one.
            return Execute(() => p.StartPurchase(Cents(amountCents)), status, true);
        }
        public void Cancel()
        {
            // Cancel uses only the current connection and never reconnects; no connection or any
            // error is ignored.
            DatecsPay p = _pay;
            if (p == null) return;
            try { p.EndTransaction(); } catch { }
        }
        public CardResult LastTransaction()
        {
            try
            {
                // Only a PinpadException with ENO_DATA is caught; any other exception reaches the
                // caller, unlike in the other operations.
                TLV[] tags = EnsurePay().GetReportTags_AllWithTLV(TRANSACTION_RECORD_TYPE.LAST_RECORDS);
                return tags == null || tags.Length == 0 ? null : Build(tags);
            }
            catch (PinpadException e) when (e.errorCode == PPErrors.DT_PPAD_ENO_DATA)
            {
                return null; // с терминала нечего подтягивать
            }
        }
        public CardResult Void(long amountCents, string rrn, string authCode, Action<string> status)
        {
            DatecsPay p;
            try { p = EnsurePay(); }
            catch (System.Exception ex) { return CardResult.Declined(StringTable.TerminalNotReady() + _port + StringTable.ConnectionError() + ex.Message, StringTable.ConnectionRestoration()); }
            // As a non-recoverable call, Void does not close the day on demand.
            return Execute(() => p.StartVoidPurchase(Cents(amountCents), rrn, authCode), status, false);
        }
        public CardResult EndOfDay(Action<string> status)
        {
            DatecsPay p;
            try { p = EnsurePay(); }
            catch (System.Exception ex) { return CardResult.Declined(StringTable.TerminalNotReady() + _port + StringTable.ConnectionError() + ex.Message, StringTable.ConnectionRestoration()); }
            TLV[][] report = null;
            // report is filled inside the start delegate, so it holds end-of-day data only when
            // StartEndOfDay returned without throwing.
            CardResult r = Execute(() => report = p.StartEndOfDay(), status, false);
            if (r.Approved && report != null)
            {
                try { r.ResultText = new ReceiptFormat().FormatDailyReport(report, false); }
                catch (System.Exception ex) { r.ResultText = StringTable.DailyReportErrorPrefix() + ex.Message; }
            }
            return r;
        }

        /// <summary>
        /// Runs one terminal operation: start it, wait for the completion callback, then build the
        /// result. A PinpadException from start gives Declined with its code; any other exception
        /// drops the connection and gives Unknown; a timeout ends the transaction and gives
        /// Unknown.
        /// </summary>
        private CardResult Execute(Action start, Action<string> status, bool recoverable)
        {
            _status = status;
            try
            {
                // The reset before start keeps an earlier signal or stale tags from completing
                // this operation.
                _txEvent.Reset();
                _txTags = null;
                try { start(); }
                catch (PinpadException e) when (recoverable && e.errorCode == PPErrors.DT_PPAD_EEND_OF_DAY_NEEDED)
                {
                    ProgressOut(StringTable.DatecsEndOfDay());
                    // EndOfDay calls Execute with recoverable false, so this path cannot recurse
                    // further.
                    CardResult closed = EndOfDay(status);
                    if (!closed.Approved)
                        return CardResult.Declined(StringTable.EndOfDayFailed() + closed.ResultText, StringTable.EndOfDayFailedCode());
                    // The nested Execute cleared _status in its finally and used up the event and
                    // tags, so all three are reset before the retry.
                    _status = status;
                    _txEvent.Reset();
                    _txTags = null;
                    start(); // повтор покупки после закрытия дня
                }
            }
            catch (PinpadException e)
            {
                return CardResult.Declined(StringTable.CardTerminal() + e.Message, StringTable.ErrorCode() + ((int)e.errorCode));
            }
            catch (System.Exception ex)
            {
                Drop();
                return CardResult.Unknown(StringTable.CardTerminalError() + ex.Message);
            }
            ReleasePadTimeout(_pay);
            try
            {
                if (!_txEvent.WaitOne(OpTimeoutMs))
                {
                    // The transaction is ended on whatever connection is current, and the result
                    // is Unknown rather than Declined.
                    try { DatecsPay w = _pay; if (w != null) w.EndTransaction(); }
                    catch { }
                    return CardResult.Unknown(StringTable.DatecsTimeoutPrefix() + (OpTimeoutMs / 1000).ToString() + StringTable.DatecsTimeoutSuffix());
                }
                TLV[] tags = _txTags;
                // A signal with null tags drops the connection so the next operation reconnects.
                if (tags == null) { Drop(); return CardResult.Unknown(StringTable.DatecsNoTransactionData()); }
                return Build(tags);
            }
            finally { _status = null; }
        }
        /// <summary>
        /// DetailJson is set before the try, so it is kept when parsing fails; a failure turns the
        /// result into Unknown with the exception message.
        /// </summary>
        private CardResult Build(TLV[] tags)
        {
            CardResult r = new CardResult();
            r.DetailJson = BuildJson(tags);
            try
            {
                Transaction t = new Transaction(tags);
                TRANSACTION_RESULT txResult = TLV.findLastTag(TAG_TR_RESULT, tags) == null ? TRANSACTION_RESULT.ERROR : t.GetResult();
                r.AmountCents = t.GetAmountInt();
                r.AuthCode = Blank(t.GetHostAuthorizationCode());
                r.Rrn = Blank(t.GetHostReferenceNumber());
                r.TerminalId = Blank(t.GetTerminalID());
                r.MerchantId = Blank(t.GetTerminalMerchantID());
                r.Scheme = Blank(t.GetCardScheme());
                r.MaskedPan = Blank(t.GetMaskedPAN());
                r.Aid = Blank(t.GetApplicationIdentifier());
                TLV curTag = TLV.findLastTag(TAG_TR_CURRENCY, tags);
                r.Currency = curTag != null ? Blank(curTag.StringValue) : null;
                int stan;
                // Without the number tag, null is passed and TryParse fails, so Stan stays unset;
                // a non-integer counter is skipped the same way.
                if (int.TryParse(TLV.findLastTag(TAG_TR_NUMBER, tags) != null ? t.GetSequenceCounter() : null, NumberStyles.Integer, CultureInfo.InvariantCulture, out stan)) r.Stan = stan;
                PAYMENT_INTERFACE mode = t.GetPaymentInterface();
                // The interface value is cast directly to CardEntry, so the two enums must share
                // numeric values.
                if (mode != PAYMENT_INTERFACE.PAYMENT_INTERFACE_UNKNOWN) r.Entry = (CardEntry)(int)mode;
                if (TLV.findLastTag(TAG_TERM_DATE, tags) != null && TLV.findLastTag(TAG_TERM_TIME, tags) != null)
                {
                    try { r.TerminalTime = t.GetDate().ToString(StringTable.CachedString271(), CultureInfo.InvariantCulture); }
                    catch { } // некорректная дата в ответе не должна ронять результат
                }
                int hostCode = t.GetHostErrorCode();
                int errCode = t.GetErrorCode();
                // The host code takes precedence over the terminal code. For example, host 0 with
                // error 5 gives the ErrorCode text followed by "5"; with both zero a StringTable
                // text is used.
                r.ResultCode = hostCode != 0 ? StringTable.DatecsHostErrorPrefix() + hostCode.ToString() :
                               errCode != 0 ? StringTable.ErrorCode() + errCode.ToString() : StringTable.StringAt683();
                // Approval needs both APPROVED and IsSuccessful. An ERROR result while the pin pad
                // reports a hanging transaction becomes Unknown. Every other case is Declined,
                // with text chosen for TRY_AGAIN, TRY_OTHER_IF or rejection.
                if (txResult == TRANSACTION_RESULT.APPROVED && t.IsSuccessful())
                {
                    r.Outcome = PaymentState.Accepted;
                    r.ResultText = StringTable.DatecsApproved();
                }
                else if (txResult == TRANSACTION_RESULT.ERROR && IsHangingTransaction())
                {
                    r.Outcome = PaymentState.Unknown;
                    r.ResultText = StringTable.DatecsHangTransactionPrefix() + ErrorMessage(t);
                }
                else
                {
                    r.Outcome = PaymentState.Declined;
                    r.ResultText = (txResult == TRANSACTION_RESULT.TRY_AGAIN ? StringTable.DatecsTryAgain() :
                                    txResult == TRANSACTION_RESULT.TRY_OTHER_IF ? StringTable.DatecsResultTryOtherInterface() : StringTable.DatecsRejected()) + ErrorMessage(t);
                }
            }
            catch (System.Exception ex)
            {
                r.Outcome = PaymentState.Unknown;
                r.ResultText = StringTable.DatecsResultParsePrefix() + ex.Message;
            }
            return r;
        }
        private bool IsHangingTransaction()
        {
            // Checks the live pin pad status rather than the tags, and returns false when there is
            // no connection.
            try { DatecsPay p = _pay; return p != null && p.GetPinPadStatus().Rvrsl == Reversal.HangTransaction_C; }
            catch { return true; } // нельзя проверить - консервативно считаем операцию зависшей
        }
        private static string ErrorMessage(Transaction t)
        {
            string msg = null;
            try { msg = t.GetErrorMessage(); } catch { }
            // A null, empty or failing error message falls back to a StringTable text.
            return string.IsNullOrEmpty(msg) ? StringTable.DatecsControlReceipt() : msg;
        }

        /// <summary>
        /// BuildJson leaves these tag ids out of DetailJson.
        /// </summary>
        private static readonly HashSet<ulong> DangerousTags =
            new HashSet<ulong> { 24352, 90, 87, 86, 24356, 40735, 40736, 40715 };

        /// <summary>
        /// Trims NUL and space characters from both ends and returns null when nothing remains;
        /// null input is first replaced by a StringTable value. Example: "1234\0\0" gives "1234",
        /// and "\0\0" gives null.
        /// </summary>
        private static string Blank(string s)
        {
            s = (s ?? StringTable.CachedString19()).Trim('\0', ' ');
            return s.Length == 0 ? null : s;
        }
        /// <summary>весь набор тегов транзакции для отчётов/поддержки (хекс-значения;
        /// чувствительные данные карты отброшены)</summary>
        private static string BuildJson(TLV[] tags)
        {
            // A null array gives "{}", and null entries and DangerousTags are skipped, with commas
            // only between written entries. Each entry is the tag id in a StringTable hex format,
            // a StringTable separator, then every data byte in pair format.
            StringBuilder sb = new StringBuilder("{");
            bool first = true;
            foreach (TLV tlv in tags ?? new TLV[0])
            {
                if (tlv == null || DangerousTags.Contains(tlv.tag)) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(tlv.tag.ToString(StringTable.HexFormat(), CultureInfo.InvariantCulture)).Append(StringTable.DatecsHexEquals());
                foreach (byte b in tlv.data ?? new byte[0]) sb.Append(b.ToString(StringTable.HexPairFormat(), CultureInfo.InvariantCulture));
                sb.Append('"');
            }
            return sb.Append('}').ToString();
        }
        /// <summary>
        /// Splits cents into whole and fractional parts joined by a StringTable separator; 1234
        /// gives 12 and 34, with the fraction formatted by a StringTable format string.
        /// </summary>
        private static string Cents(long cents) { return (cents / 100).ToString(CultureInfo.InvariantCulture) + StringTable.CachedString224() + (cents % 100).ToString(StringTable.StringAt683(), CultureInfo.InvariantCulture); }
        private static string MessageText(EMV_UI_STATUS_MESSAGE msg)
        {
            // Several statuses share one text, and any status not listed gives null.
            switch (msg)
            {
                case EMV_UI_STATUS_MESSAGE.PRESENT_CARD: return StringTable.DatecsPresentCard();
                case EMV_UI_STATUS_MESSAGE.PRESENT_CARD_AGAIN: return StringTable.DatecsPresentCardAgain();
                case EMV_UI_STATUS_MESSAGE.INSERT_CARD: return StringTable.DatecsInsertCard();
                case EMV_UI_STATUS_MESSAGE.USE_CHIP_READER: return StringTable.DatecsUseChipReader();
                case EMV_UI_STATUS_MESSAGE.TRY_OTHER_CARD:
                case EMV_UI_STATUS_MESSAGE.TRY_ANOTHER_CARD: return StringTable.DatecsTryOtherCard();
                case EMV_UI_STATUS_MESSAGE.TRY_OTHER_INTERFACE: return StringTable.DatecsTryOtherInterface();
                case EMV_UI_STATUS_MESSAGE.PAY_CL_UI_TRY_AGAIN: return StringTable.DatecsClTryAgain();
                case EMV_UI_STATUS_MESSAGE.PAY_CL_UI_CARD_COLLISION: return StringTable.DatecsCardCollision();
                case EMV_UI_STATUS_MESSAGE.SEE_PHONE: return StringTable.DatecsSeePhone();
                case EMV_UI_STATUS_MESSAGE.PROCESSING: return StringTable.DatecsStatusProcessing();
                case EMV_UI_STATUS_MESSAGE.START_SELECTING_CHIP_APP: return StringTable.DatecsSelectApp();
                case EMV_UI_STATUS_MESSAGE.START_ENTERING_PIN:
                case EMV_UI_STATUS_MESSAGE.PAY_CL_UI_ENTER_PIN: return StringTable.DatecsEnterPin();
                case EMV_UI_STATUS_MESSAGE.WRONG_PIN_ENTER_IT_AGAIN: return StringTable.DatecsWrongPinTryAgain();
                case EMV_UI_STATUS_MESSAGE.ENTER_PIN_LAST_TRY: return StringTable.DatecsPinLastTry();
                case EMV_UI_STATUS_MESSAGE.PIN_OK:
                case EMV_UI_STATUS_MESSAGE.PAY_CL_UI_ENTER_PIN_SUCCESS: return StringTable.DatecsPinOk();
                case EMV_UI_STATUS_MESSAGE.ONLINE_AUTHORIZATION: return StringTable.DatecsOnlineAuthorization();
                case EMV_UI_STATUS_MESSAGE.CARD_OK_REMOVE_CARD:
                case EMV_UI_STATUS_MESSAGE.REMOVE_CARD: return StringTable.DatecsRemoveCard();
                case EMV_UI_STATUS_MESSAGE.PAY_CL_UI_APPROVED: return StringTable.DatecsApproved();
                case EMV_UI_STATUS_MESSAGE.PAY_CL_UI_DECLINED: return StringTable.CachedString146();
                case EMV_UI_STATUS_MESSAGE.PAY_CL_UI_ERROR_PROCESSING: return StringTable.DatecsErrorProcessing();
                default: return null;
            }
        }

        public void Dispose()
        {
            // Drop unsubscribes the callbacks before the event they set is disposed.
            Drop();
            _txEvent.Dispose();
        }
    }
}
