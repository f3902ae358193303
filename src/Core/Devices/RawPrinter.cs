/*
 * Sends a byte array to a Windows print queue unchanged through the spooler API. Send opens the
 * printer, starts a document with the RAW data type so the driver passes the bytes through, wraps
 * one write in a page, and then ends the page, the document and the handle in reverse order. Every
 * failing step raises a Win32Exception carrying the last Windows error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Torvetia.Devices
{
    /// <summary>Праща байтове на принтер в Windows както са (RAW), през спулера.</summary>
    public static class RawPrinter
    {
        /// <summary>
        /// Mirrors DOC_INFO_1, so the field order must stay as it is. Because it is a class, it is
        /// passed by reference, which matches level 1 in StartDocPrinter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            public string Name;
            public string OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo doc);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

        /// <summary>
        /// Each call creates one spool job named docName.
        /// </summary>
        public static void Send(string printerName, byte[] data, string docName)
        {
            if (!OpenPrinter(printerName, out var h, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "принтерът \"" + printerName + "\" не е намерен");
            try
            {
                // StartDocPrinter returns the job id, or 0 on failure. OutputFile stays null, so
                // the job goes to the printer.
                if (StartDocPrinter(h, 1, new DocInfo { Name = docName, DataType = "RAW" }) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    if (!StartPagePrinter(h)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    // A short write counts as a failure as well.
                    if (!WritePrinter(h, data, data.Length, out var written) || written != data.Length)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    // The finally blocks run EndDocPrinter and ClosePrinter even when a write
                    // throws.
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }
    }
}
