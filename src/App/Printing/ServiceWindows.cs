/*
 * Turns an issued invoice into output: a service slip on the fiscal device, a PDF saved to disk or
 * mailed as an attachment, and a copy read back from the fiscal journal. The static InvoiceActions
 * class holds these steps, and most of them return an error or outcome text (or null) instead of
 * throwing, so windows can show the result in a status line. InvoiceActionsWindow connects those
 * steps to buttons and, when it loads, can mail a copy on a background task that reports back on
 * the UI thread. ShowFiscalDocumentByNumber reads a journal document and opens FiscalSlipWindow,
 * which shows the lines and can print them or save them as a PDF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using App.Resources;
using Torvetia.Admin;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Pdf;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Services;

namespace App.Printing
{
    /// <summary>Invoice output actions: print slip on the device, save or e-mail the PDF, mail setup check, fiscal journal copy.</summary>
    internal static class InvoiceActions
    {
        public const string OnDeviceAllowedSetting = "Invoice.OnDeviceAllowed";

        /// <summary>Whether printing invoices on the fiscal device is allowed (off by default).</summary>
        public static bool IsOnDeviceAllowed(ISettingsRepository repo)
        {
            // Reads a boolean using a section and a key taken from StringTable, passing false as
            // the default value.
            return repo.GetBool(StringTable.CachedString74(), StringTable.OnDeviceAllowedKey(), false);
        }

        public const string PrintOnSetting = "Invoice.PrintOn";
        public const string MailOnSetting = "Invoice.MailOn";

        /// <summary>Printable characters per slip line, a little inside the device's own limits.</summary>
        public static int SlipLineWidth(IFiscalDevice dev)
        {
            var caps = dev.Capabilities;
            // Takes the narrower of the free-text limit and the column count, subtracts 2, and
            // never goes below 16. With FreeTextMax 40 and Columns 32 the width is 30; with
            // FreeTextMax 12 the result would be 10, so 16 is used instead.
            return Math.Max(16, Math.Min(caps.FreeTextMax, caps.Columns) - 2);
        }

        /// <summary>Message when no fiscal printer is available, else null.</summary>
        private static string NoDeviceReason(IFiscalDevice dev)
        {
            // An UnavailableFiscalDevice is treated the same as null, so callers get one message
            // for both cases instead of a failure from a device call.
            return dev == null || dev is UnavailableFiscalDevice
                ? StringTable.NoDeviceMessage()
                : null;
        }

        /// <summary>Prints the invoice slip on the device and logs the print.</summary>
        /// <param name="auto">true for an automatic print.</param>
        /// <returns>Error message, or null on success.</returns>
        public static string PrintInvoiceSlip(IFiscalDevice dev, InvoiceRepository invRepo, IssuedInvoice inv, int userId, bool auto)
        {
            string noDev = NoDeviceReason(dev);
            // Passing the reason text back keeps this method's contract: a string means an error
            // and null means success.
            if (noDev != null) return noDev;
            try
            {
                // The slip text is built for the usable slip width and also receives the auto
                // flag. A print failure returns here, so nothing is logged for a slip that was not
                // printed.
                dev.PrintServiceSlip(InvoiceSlip.Text(inv, SlipLineWidth(dev), auto), null);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            // The device document number is read after printing. Only a positive LastDocNo is
            // kept, so 0 or a negative value leaves num null.
            long? num = null;
            try
            {
                // A failed status read is ignored because the slip has already been printed; the
                // log entry simply has no number.
                long lastDocNo = dev.ReadStatus().LastDocNo;
                if (lastDocNo > 0) num = lastDocNo;
            }
            catch (Exception) { } // num stays null
            // Log the print — a log failure must not break anything.
            try
            {
                // Records the invoice, the acting user, whether the print was automatic or from
                // the dialog, and the device number when it is known.
                invRepo.LogDevicePrint(inv.Id, userId, auto ? StringTable.PrintModeAuto() : StringTable.PrintModeDialog(), num);
            }
            catch (Exception) { }
            // Returns success even if the status read or the log write failed, because the slip
            // itself was printed.
            return null;
        }

        /// <summary>Asks which form the invoice takes. Yes = false, No = true, null = cancel.</summary>
        public static bool? ConfirmInvoiceOutputMode(Window owner, IssuedInvoice inv)
        {
            // Yes is the default button, so pressing Enter picks the answer that maps to false.
            MessageBoxResult r = MessageBox.Show(owner,
                StringTable.DocumentPrefix() + inv.DocNo + StringTable.OutputModeQuestionSuffix(),
                StringTable.OutputModeTitle(),
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question,
                MessageBoxResult.Yes);
            // Yes gives false and No gives true. Both callers pass this value as the printLayout
            // argument to InvoicePdf.Render, so No selects the print layout.
            if (r == MessageBoxResult.Yes) return false;
            if (r == MessageBoxResult.No) return true;
            // Cancel or closing the box gives null, and both callers then drop the action without
            // any message.
            return null;
        }

        /// <summary>
        /// Asks for the layout first, then for a file name that defaults to prefix + DocNo +
        /// extension, then renders and writes the PDF. Cancelling either dialog ends the method
        /// silently.
        /// </summary>
        public static void SaveInvoicePdf(Window owner, IssuedInvoice inv)
        {
            bool? printLayout = ConfirmInvoiceOutputMode(owner, inv);
            if (!printLayout.HasValue) return;
            var dlg = new SaveFileDialog
            {
                Filter = StringTable.PdfFilter(),
                FileName = StringTable.PdfFileNamePrefix() + inv.DocNo + StringTable.PdfExtension()
            };
            if (dlg.ShowDialog(owner) != true) return;
            try
            {
                // The PDF is rendered with the current local time. Any render or write failure is
                // shown as a warning instead of reaching the button handler.
                File.WriteAllBytes(dlg.FileName, InvoicePdf.Render(inv, printLayout.Value, DateTime.Now));
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, StringTable.SaveErrorPrefix() + ex.Message,
                    StringTable.PdfTitle(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Make sure this terminal can send mail at all: if the settings aren't there and the opener is a
        /// supervisor, offer to enter them right there. Anyone else gets a plain notice.
        /// </summary>
        /// <returns>true when mail is configured.</returns>
        public static bool EnsureMailConfigured(Window owner, ISettingsRepository repo, User opener)
        {
            MailConfig cfg;
            // If Load throws, the result is handled like an unset configuration, so the user sees
            // the set-up path instead of an exception.
            try { cfg = MailConfig.Load(repo, null); }
            catch (Exception) { cfg = new MailConfig(); } // unreadable settings => treat as unset
            if (cfg.IsConfigured) return true;

            // This comparison relies on the enum's numeric order: Supervisor and any role with a
            // higher value may enter settings.
            if (opener != null && opener.Role >= UserRole.Supervisor)
            {
                var offer = MessageBox.Show(owner,
                    StringTable.MailNotSetUpOffer(),
                    StringTable.MailTitle(),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (offer != MessageBoxResult.Yes) return false;
                var w = new MailSettingsWindow(repo) { Owner = owner };
                w.ShowDialog();
                // The answer is whatever the settings window reports in Configured after it
                // closes; MailConfig is not loaded again here.
                return w.Configured;
            }

            // Reached when there is no opener or the opener's role is below Supervisor.
            MessageBox.Show(owner, StringTable.MailNotSetUp(),
                StringTable.MailTitle(),
                MessageBoxButton.OK, MessageBoxImage.Asterisk);
            return false;
        }

        /// <summary>
        /// Well-formed addresses, separated by ',' or ';'. Checks a shape, not a real mailbox.
        /// </summary>
        public static bool AreValidEmailAddresses(string csv)
        {
            var parts = new List<string>();
            // Splits on both separators and drops empty pieces. Whitespace-only pieces are removed
            // by the Trim check below, so input made only of separators or spaces yields no parts
            // and returns false.
            foreach (var raw in (csv ?? StringTable.CachedString19()).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = raw.Trim();
                if (t.Length > 0) parts.Add(t);
            }
            if (parts.Count == 0) return false;
            foreach (string a in parts)
            {
                try
                {
                    var ma = new MailAddress(a);
                    // A bare address, not a display name, with a dotted host.
                    if (ma.Address != a || !ma.Host.Contains(StringTable.CachedString224()))
                        return false;
                }
                catch (Exception) { return false; }
            }
            // Reached only when every part passed both checks.
            return true;
        }

        /// <summary>
        /// Current registered email address of a partner, or null.
        /// </summary>
        public static string FindPartnerEmail(AdminRepository admin, int? partnerId)
        {
            if (partnerId == null) return null; // unregistered — no email to offer
            try
            {
                // Loads the partner list with a StringTable argument and picks the partner by id.
                // An email that is blank or whitespace counts as no address.
                var p = admin.Partners(StringTable.CachedString19())
                             .FirstOrDefault(x => x.Id == partnerId.Value);
                return p != null && !string.IsNullOrWhiteSpace(p.Email) ? p.Email.Trim() : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Saves the address to the registered partner when it has none yet; an existing address is never overwritten.
        /// </summary>
        public static bool SavePartnerEmail(AdminRepository admin, int? partnerId, string email, int userId)
        {
            // There is nothing to store without both a registered partner and a non-blank address.
            if (partnerId == null || string.IsNullOrWhiteSpace(email)) return false;
            try
            {
                var p = admin.Partners(StringTable.CachedString19())
                             .FirstOrDefault(x => x.Id == partnerId.Value);
                // Returns false without writing, so the caller can tell the user that nothing was
                // stored.
                if (p == null || !string.IsNullOrWhiteSpace(p.Email)) return false;
                p.Email = email.Trim();
                // Saved under the acting user's id. Any repository failure is reported as false
                // instead of being thrown.
                admin.SavePartner(p, userId);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Modal email-address prompt, repeated until the address is valid. null = cancel.
        /// </summary>
        public static string PromptForEmail(Window owner, string contextName, string prefill)
        {
            // The first prompt uses the caller's prefill. After each rejected entry a new window
            // is created, prefilled with the rejected text, because a WPF window cannot be shown
            // again once it has closed.
            var w = new TextPromptWindow(
                StringTable.SendInvoiceTitle(),
                StringTable.StringAt481() + contextName + StringTable.RecipientPromptSuffix(),
                prefill) { Owner = owner };
            // The loop ends when the user cancels or closes the prompt, and the method then
            // returns null.
            while (w.ShowDialog() == true)
            {
                string v = (w.Value ?? StringTable.CachedString19()).Trim();
                if (AreValidEmailAddresses(v)) return v;
                MessageBox.Show(owner,
                    StringTable.StringAt481() + v + StringTable.InvalidAddressSuffix(),
                    StringTable.MailTitle(),
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                w = new TextPromptWindow(
                    StringTable.SendInvoiceTitle(),
                    StringTable.RecipientRetryPrompt(), v) { Owner = owner };
            }
            return null;
        }

        /// <summary>
        /// Render the invoice PDF to a temp file and send it to the given address. Null = success.
        /// </summary>
        public static string SendInvoiceByEmail(ISettingsRepository repo, IssuedInvoice inv, string to, bool printLayout = true)
        {
            // Without an issuer, the sender name falls back to a StringTable value. The name is
            // passed as SendAs's first argument and also ends the message body.
            string shop = inv.Issuer != null ? inv.Issuer.Name : StringTable.CachedString19();
            string docDate = inv.DocDate.ToString(StringTable.CachedString11());
            // Each call gets its own directory named from a new GUID, so two sends of the same
            // DocNo cannot collide on the file name.
            string tmpDir = Path.Combine(Path.GetTempPath(),
                StringTable.TempDirPrefix() + Guid.NewGuid().ToString(StringTable.GuidFormat()));
            string tmpPath = Path.Combine(tmpDir, StringTable.PdfFileNamePrefix() + inv.DocNo + StringTable.PdfExtension());
            try
            {
                Directory.CreateDirectory(tmpDir);
                // printLayout defaults to true when the caller does not pass it.
                File.WriteAllBytes(tmpPath, InvoicePdf.Render(inv, printLayout, DateTime.Now));
                var svc = new EmailService(repo);
                // The subject is prefix + DocNo + separator + date. The body repeats these and
                // adds the total formatted by Fmt.Money, and the temp PDF is attached.
                svc.SendAs(shop, to,
                    StringTable.DocumentPrefix() + inv.DocNo + StringTable.StringAt700() + docDate,
                    StringTable.MailBodyIntro() + inv.DocNo
                    + StringTable.StringAt700() + docDate
                    + StringTable.StringAt629() + Fmt.Money(inv.TotalCents) + StringTable.MailBodyFromLabel() + shop,
                    tmpPath, null);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // The recursive delete also removes the PDF. It runs after success or failure, and
                // a delete error is swallowed so it cannot replace the method's result.
                try { Directory.Delete(tmpDir, true); } catch (Exception) { } // temp dir cleanup always runs
            }
        }

        /// <summary>
        /// Recipient prefilled with the partner's address, else the last one used; a new address is saved to a
        /// partner that has none. Returns the outcome text, or null when cancelled.
        /// </summary>
        public static string RunInvoiceEmailFlow(Window owner, ISettingsRepository repo, AdminRepository admin,
            User opener, IssuedInvoice inv)
        {
            // The mail check comes first, so the user is not asked about the layout on a terminal
            // that cannot send.
            if (!EnsureMailConfigured(owner, repo, opener)) return null;
            var printLayout = ConfirmInvoiceOutputMode(owner, inv);
            if (printLayout == null) return null;
            string partnerEmail = FindPartnerEmail(admin, inv.PartnerId);
            // The partner's registered address takes priority; otherwise the last recipient stored
            // in settings is used as the prefill.
            string src = partnerEmail ?? repo.Get(StringTable.CachedString17(), StringTable.LastRecipientKey(), StringTable.CachedString19());
            var w = new TextPromptWindow(
                StringTable.DocumentPrefix() + inv.DocNo + StringTable.SendPromptTitleSuffix(),
                partnerEmail != null ? StringTable.PartnerAddressPrompt() : StringTable.EnterAddressPrompt(),
                src) { Owner = owner };
            if (w.ShowDialog() != true) return null;
            string to = (w.Value ?? StringTable.CachedString19()).Trim();
            // Unlike PromptForEmail, this asks only once; an invalid address is returned as the
            // outcome text instead of prompting again.
            if (!AreValidEmailAddresses(to)) return StringTable.StringAt481() + to + StringTable.InvalidAddressSuffix();
            string err;
            using (new WaitCursorScope()) // sending can take seconds
            {
                err = SendInvoiceByEmail(repo, inv, to, printLayout.Value);
            }
            // On failure the last recipient is not stored and the partner is left unchanged.
            if (err != null)
            {
                return StringTable.SendFailedPrefix() + err;
            }
            // Only an address that was sent to successfully is remembered as the last recipient.
            repo.Set(StringTable.CachedString17(), StringTable.LastRecipientKey(), to);
            // Partner without an address => save it silently.
            bool savedToPartner = partnerEmail == null && SavePartnerEmail(admin, inv.PartnerId, to, opener != null ? opener.Id : 0);
            // The outcome starts with SentToPrefix; InvoiceActionsWindow checks that prefix to
            // colour its status text green.
            return StringTable.SentToPrefix() + to + StringTable.CachedString224() + (savedToPartner ? StringTable.PartnerSavedNote() : StringTable.CachedString19());
        }

        /// <summary>Reads a document from the fiscal journal by number and shows it in a window that can print or save it.</summary>
        public static void ShowFiscalDocumentByNumber(Window owner, IFiscalDevice dev, InvoiceRepository invRepo, IssuedInvoice inv)
        {
            // The device is checked before any prompt, so the user is not asked for a number that
            // could not be read.
            string noDev = NoDeviceReason(dev);
            if (noDev != null) { MessageBox.Show(owner, noDev, StringTable.KlenTitle(), MessageBoxButton.OK, MessageBoxImage.Asterisk); return; }
            long? hinted = null;
            // The stored journal number for this invoice, if there is one, becomes the prefill and
            // selects the wording of the prompt.
            try { hinted = invRepo.KlenDocNo(inv.Id); } catch (Exception) { } // unknown doc — no prefill
            var prompt = new TextPromptWindow(StringTable.DocumentPrefix() + inv.DocNo + StringTable.KlenPromptTitleSuffix(),
                StringTable.KlenPromptPrefix() + (hinted.HasValue ? StringTable.KlenPromptSuggested() : StringTable.KlenPromptEnter()) + StringTable.KlenPromptSuffix(),
                hinted.HasValue ? hinted.Value.ToString() : StringTable.CachedString19()) { Owner = owner };
            if (prompt.ShowDialog() != true) return;
            long no;
            // Accepts only a positive whole number after trimming. " 157 " gives 157, while "0",
            // "-3" and "15a" all show the invalid-number message.
            if (!long.TryParse((prompt.Value ?? StringTable.CachedString19()).Trim(), out no) || no <= 0)
            { MessageBox.Show(owner, StringTable.KlenInvalidNumber(), StringTable.KlenTitle(), MessageBoxButton.OK, MessageBoxImage.Asterisk); return; }
            KlenDocument doc;
            // A read failure is shown with the device's message and ends the action.
            try { doc = dev.ReadKlenDocument(no); }
            catch (Exception ex) { MessageBox.Show(owner, StringTable.StringAt712() + ex.Message, StringTable.KlenTitle(), MessageBoxButton.OK, MessageBoxImage.Exclamation); return; }
            // Removes the StringTable.CarriageReturn text and splits on '\n', giving one list
            // entry per journal line.
            var lines = (doc.RawText ?? StringTable.CachedString19()).Replace(StringTable.CarriageReturn(), StringTable.CachedString19()).Split('\n').ToList();
            // A document with no visible text is reported instead of opening an empty window.
            if (lines.All(string.IsNullOrWhiteSpace))
            { MessageBox.Show(owner, StringTable.KlenEmptyPrefix() + no + StringTable.KlenEmptySuffix(), StringTable.KlenTitle(), MessageBoxButton.OK, MessageBoxImage.Asterisk); return; }
            // The window shows what it will print; printing happens there.
            new FiscalSlipWindow(dev, no, lines, StringTable.PdfFileNamePrefix() + inv.DocNo) { Owner = owner }.ShowDialog();
        }

        /// <summary>Wait cursor for the lifetime of the scope.</summary>
        private sealed class WaitCursorScope : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so this captures the override
            /// that was active before Wait is set. Dispose then restores it, whether it was null or
            /// an outer scope's cursor.
            /// </summary>
            private readonly Cursor _previous = Mouse.OverrideCursor;

            public WaitCursorScope()
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }

            public void Dispose()
            {
                Mouse.OverrideCursor = _previous;
            }
        }
    }

    /// <summary>Shows a fiscal journal document; prints it on the device or saves it as PDF.</summary>
    internal sealed class FiscalSlipWindow : Window
    {
        /// <summary>
        /// The same lines list feeds the text box and both the print and save handlers. pdfName is
        /// the base of the suggested file name and is also passed to PdfLines.
        /// </summary>
        public FiscalSlipWindow(IFiscalDevice dev, long no, List<string> lines, string pdfName)
        {
            Title = StringTable.SlipWindowTitlePrefix() + no;
            Width = 560; Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new System.Windows.Media.FontFamily(StringTable.CachedString174());
            FontSize = 14;
            var msg = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            var panel = new DockPanel { Margin = new Thickness(12) };
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            bar.Children.Add(ControlFactory.CreateButton(StringTable.PrintButton(), (s, e) =>
            {
                try
                {
                    // A header line with the document number goes first. The reported count
                    // includes this header and every wrapped piece, so it can be larger than
                    // lines.Count.
                    var framed = new List<string> { StringTable.StringAt3833() + no };
                    foreach (string l in lines)
                        framed.AddRange(InvoiceSlip.Wrap(l, dev.Capabilities.Columns));
                    dev.PrintServiceSlip(framed, null);
                    msg.Text = StringTable.StringAt3834() + framed.Count + StringTable.PrintedLinesSuffix();
                }
                catch (Exception ex) { msg.Text = StringTable.ErrorPrefix() + ex.Message; }
            }, true));
            bar.Children.Add(ControlFactory.CreateButton(StringTable.SavePdfButton(), (s, e) =>
            {
                var dlg = new SaveFileDialog
                {
                    Filter = StringTable.PdfFilter(),
                    FileName = pdfName + StringTable.StringAt3835() + no + StringTable.PdfExtension()
                };
                if (dlg.ShowDialog(this) != true) return;
                try
                {
                    // PDF names the document too, so a saved copy can't travel ambiguously.
                    var doc = new List<string> { StringTable.StringAt3833() + no, StringTable.CachedString19() };
                    doc.AddRange(lines);
                    File.WriteAllBytes(dlg.FileName, InvoiceSlip.PdfLines(doc, pdfName));
                    msg.Text = StringTable.SavedToPrefix() + dlg.FileName;
                }
                catch (Exception ex) { msg.Text = StringTable.SaveErrorPrefix() + ex.Message; }
            }, false));
            bar.Children.Add(ControlFactory.CreateButton(StringTable.CachedString143(), (s, e) => Close(), false));
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);
            DockPanel.SetDock(msg, Dock.Bottom);
            panel.Children.Add(msg);
            // The text box is added last, so with DockPanel's default LastChildFill it takes the
            // space between the top button bar and the bottom message.
            panel.Children.Add(new TextBox
            {
                Text = string.Join(Environment.NewLine, lines),
                IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily(StringTable.CachedString353()),
                FontSize = 13,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            Content = panel;
        }
    }

    /// <summary>Actions for an issued invoice: print on the device, view, save as PDF, e-mail; optionally
    ///  mails a copy automatically when it opens.</summary>
    internal sealed class InvoiceActionsWindow : Window
    {
        /// <summary>
        /// Set in OnClosed so the background mail continuation can tell that the window is gone.
        /// </summary>
        private bool _closed;

        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            base.OnClosed(e);
        }

        /// <summary>
        /// device is a factory that is called on each print click, so a failure to get the device
        /// is handled at click time. doPrint controls whether the print button exists; isReprint
        /// picks its label and colours the message red.
        /// </summary>
        public InvoiceActionsWindow(IssuedInvoice inv, InvoiceRepository invRepo, ISettingsRepository repo,
                         AdminRepository admin, User user, Func<IFiscalDevice> device,
                         bool doPrint, bool isReprint, string message, string mailTo = null)
        {
            Title = StringTable.DocumentPrefix() + inv.DocNo;
            Width = 620;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new System.Windows.Media.FontFamily(StringTable.CachedString174());
            FontSize = 14;
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = StringTable.DocumentPrefix() + inv.DocNo + StringTable.TotalSeparator() + Fmt.Money(inv.TotalCents) + StringTable.CachedString224(),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            var lead = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Text = message ?? StringTable.CachedString19()
            };
            if (isReprint) lead.Foreground = System.Windows.Media.Brushes.Firebrick;
            panel.Children.Add(lead);
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = System.Windows.Media.Brushes.DarkGreen };
            var bar = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            Button defaultBtn = null;
            // The print button exists only when printing was requested and a device factory was
            // supplied.
            if (doPrint && device != null)
            {
                defaultBtn = ControlFactory.CreateButton(isReprint ? StringTable.PrintAgainButton() : StringTable.PrintButton(), (s, e) =>
                {
                    IFiscalDevice dev = null;
                    // If the factory throws, dev stays null, and PrintInvoiceSlip turns that into
                    // the no-device message.
                    try { dev = device(); } catch (Exception) { } // unavailable device => same "not printed" state
                    // The first print from a window that is not a reprint is logged as automatic.
                    // After a success, isReprint becomes true, so later clicks are logged as
                    // dialog prints and show the reprint message; the button label does not
                    // change.
                    string err = InvoiceActions.PrintInvoiceSlip(dev, invRepo, inv, user.Id, !isReprint);
                    status.Foreground = err == null ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.Firebrick;
                    status.Text = err == null ? (isReprint ? StringTable.StringAt3837() : StringTable.StringAt3836()) : StringTable.ErrorPrefix() + err;
                    if (err == null) isReprint = true;
                }, true);
                bar.Children.Add(defaultBtn);
            }
            // The view button becomes the default button when there is no print button.
            var view = ControlFactory.CreateButton(StringTable.ShowInvoiceButton(), (s, e) => InvoicePrinter.PrintInvoice(inv, this), !doPrint);
            bar.Children.Add(view);
            if (defaultBtn == null) defaultBtn = view;
            bar.Children.Add(ControlFactory.CreateButton(StringTable.SavePdfButton(), (s, e) => InvoiceActions.SaveInvoicePdf(this, inv), false));
            bar.Children.Add(ControlFactory.CreateButton(StringTable.EmailButton(), (s, e) =>
            {
                string outcome = InvoiceActions.RunInvoiceEmailFlow(this, repo, admin, user, inv);
                // A null outcome means the user cancelled, and the status text is left as it was.
                if (outcome != null)
                {
                    status.Foreground = outcome.StartsWith(StringTable.SentToPrefix()) ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.Firebrick;
                    status.Text = outcome;
                }
            }, false));
            var close = ControlFactory.CreateButton(StringTable.CloseButton(), (s, e) => Close(), false);
            // IsCancel lets Escape close the window.
            close.IsCancel = true;
            bar.Children.Add(close);
            panel.Children.Add(bar);
            panel.Children.Add(status);
            Content = panel;
            Loaded += (s, e) =>
            {
                // Focus goes to the print button if it exists, otherwise to the view button.
                defaultBtn.Focus();
                // Mail the copy automatically to the given address; none => only the manual send.
                if (string.IsNullOrWhiteSpace(mailTo)) return;
                status.Foreground = System.Windows.Media.Brushes.DimGray;
                status.Text = StringTable.StringAt3839() + mailTo + StringTable.StringAt601();
                // The send runs off the UI thread and always uses the false layout. The
                // continuation is scheduled on the UI context captured in Loaded, so it can update
                // status safely.
                Task.Run(() => InvoiceActions.SendInvoiceByEmail(repo, inv, mailTo, false)).ContinueWith(
                    (t) =>
                    {
                        // If the task faulted, the innermost exception's message is used;
                        // otherwise the returned text is used, where null means it was sent.
                        string err = t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result;
                        status.Foreground = err == null ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.Firebrick;
                        status.Text = err == null
                            ? StringTable.StringAt3842() + mailTo + StringTable.CachedString224()
                            : StringTable.StringAt3840() + err + StringTable.StringAt3841();
                        // Remember an address that worked; ignore a save failure.
                        if (err == null) { try { repo.Set(StringTable.CachedString17(), StringTable.LastRecipientKey(), mailTo); } catch (Exception) { } }
                        else if (_closed)
                            // The window is gone, so the failure is shown on its own.
                            MessageBox.Show(StringTable.DocumentPrefix() + inv.DocNo + StringTable.CachedString182() + status.Text, StringTable.MailTitle(),
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            };
        }
    }
}
