/*
 * Wraps the Windows spooler's ANSI entry points in winspool.Drv so that a byte array becomes one
 * RAW print job. SendStringToPrinter only encodes the text and passes it to SendBytesToPrinter.
 * SendBytesToPrinter opens the printer, starts a document and a page, and writes the bytes from an
 * unmanaged copy. It then ends the page and the document and closes the handle, in the reverse
 * order of opening. No state is kept between calls, because each call opens and closes its own
 * printer handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SelriRex
{
    /// <summary>
    /// Sends bytes to a printer through the Windows spooler as one RAW job, so ESC/POS commands
    /// reach the printer untouched.
    /// </summary>
    class RawPrinterHelper
    {
        /// <summary>
        /// The sequential ANSI layout makes this class marshal as the three-string structure that
        /// StartDocPrinter takes at level 1. pOutputFile stays null, so the job goes to the printer
        /// and not to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// One RAW job with the given bytes; false when the printer cannot be opened or a spooler
        /// call fails.
        /// </summary>
        public static bool SendBytesToPrinter(string szPrinterName, byte[] bytes)
        {
            IntPtr hPrinter;
            bool sucesso = false;
            DOCINFOA di = new DOCINFOA();
            di.pDocName = "SelriRex";
            // RAW tells the spooler to pass the bytes through without rendering them, so ESC/POS
            // sequences such as the cut command arrive as sent.
            di.pDataType = "RAW";

            // The name is put in Unicode normalization form C before it is marshalled as an ANSI
            // string. When the open fails, nothing else runs and the method returns false.
            if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
            {
                // Each End or Close call below runs only when its matching Start or Open returned
                // true. A failed StartDoc or StartPage therefore skips the write and leaves
                // sucesso false, and the handle is still closed.
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // WritePrinter takes a pointer, so the bytes are copied into a CoTaskMem
                        // block. The finally block frees it even when the copy or the write
                        // throws.
                        IntPtr pBytes = Marshal.AllocCoTaskMem(bytes.Length);
                        try
                        {
                            Marshal.Copy(bytes, 0, pBytes, bytes.Length);
                            int dwWritten;
                            // Success needs both a true return and a complete write. For example,
                            // a 4-byte cut command of which the spooler accepts only 3 bytes gives
                            // false.
                            sucesso = WritePrinter(hPrinter, pBytes, bytes.Length, out dwWritten) && dwWritten == bytes.Length;
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(pBytes);
                        }
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            return sucesso;
        }

        /// <summary>
        /// The text goes to the printer in the ANSI code page, as the spooler takes it.
        /// </summary>
        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            return SendBytesToPrinter(szPrinterName, Encoding.Default.GetBytes(szString));
        }
    }
}
