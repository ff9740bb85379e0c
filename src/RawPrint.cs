/*
 * Sends a byte array straight to a named Windows printer through the spooler functions in
 * winspool.Drv. The data type is RAW, so the bytes reach the printer without a driver rendering
 * them. SendBytes opens the printer, starts one document and one page, and copies the bytes to
 * unmanaged memory for a single write. It then ends the page and the document and closes the
 * handle.
 */
using System;
using System.Runtime.InteropServices;

namespace PelmeVio
{
    /// <summary>Прямая передача сырых байт в принтер (ESC/POS) через winspool</summary>
    internal static class RawPrint
    {
        /// <summary>
        /// Sequential layout with ANSI strings matches the level-1 DOCINFO structure that the A
        /// entry points take. A null output file sends the job to the printer rather than to a
        /// file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName = "Mimeto Label";
            [MarshalAs(UnmanagedType.LPStr)] public string? pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType = "RAW";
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

        public static bool SendBytes(string printerName, byte[] data, out string? error)
        {
            error = null;
            // A failed open returns before the try block, so ClosePrinter only ever receives a
            // handle that was opened.
            if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
            {
                error = "Не удалось открыть принтер «" + printerName + "»";
                return false;
            }
            bool ok = false;
            try
            {
                var di = new DOCINFOA();
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // WritePrinter takes a pointer, so the managed array is copied into a
                        // buffer that the finally block frees even if the copy or the write
                        // throws.
                        IntPtr p = Marshal.AllocCoTaskMem(data.Length);
                        try
                        {
                            Marshal.Copy(data, 0, p, data.Length);
                            ok = WritePrinter(hPrinter, p, data.Length, out int _);
                        }
                        finally { Marshal.FreeCoTaskMem(p); }
                        // Page and document are ended only when they were started, in reverse
                        // order of opening.
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
            }
            catch (Exception ex) { error = ex.Message; }
            finally { ClosePrinter(hPrinter); }
            // The result comes from WritePrinter's return value alone. When that is false and no
            // exception occurred, a generic message is set.
            if (!ok && error == null) error = "Принтер не принял данные";
            return ok;
        }
    }
}
