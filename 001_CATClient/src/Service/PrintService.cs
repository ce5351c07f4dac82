/*
 * Sends a file's bytes unchanged to a Windows printer through the spooler functions in
 * winspool.drv. PrepareAndPrintFile checks the target printer and copies the file into a temporary
 * folder. It deletes that copy in a finally block once Print returns or throws. Print opens the
 * printer and starts a one-page document whose data type depends on the installed driver. It then
 * streams the file in 1 MB chunks and closes the page, the document and the handle in nested
 * finally blocks, in reverse order of opening. Spooler call failures are logged and end the job
 * without an exception; the driver queries throw Win32Exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using PrinoVan.Enums;
using PrinoVan.Service.PrinterManager;

namespace PrinoVan.Service
{
    public static class PrintService
    {
        enum ACCESS_MASK
        {
            PRINTER_ACCESS_ADMINISTER = 0x00000004,
            PRINTER_ACCESS_USE = 0x00000008,
        }

        /// <summary>
        /// The Unicode char set matches the W entry point, so the strings marshal as UTF-16.
        /// pOutputFile is left null, which sends output to the printer's port.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        private struct PRINTER_DEFAULTS
        {
            public string pDatatype;
            public IntPtr pDevMode;
            public ACCESS_MASK DesiredAccess;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int OpenPrinterW(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint StartDocPrinterW(IntPtr hPrinter, UInt32 Level,
            [MarshalAs(UnmanagedType.Struct)] ref DOC_INFO_1 pDocInfo);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 WritePrinter(IntPtr hPrinter, [In, Out] byte[] pBuf, Int32 cbBuf, ref Int32 pcWritten);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern Int32 ClosePrinter(IntPtr hPrinter);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DRIVER_INFO_3
        {
            public uint cVersion;
            public string pName;
            public string pEnvironment;
            public string pDriverPath;
            public string pDataFile;
            public string pConfigFile;
            public string pHelpFile;
            public IntPtr pDependentFiles; // char array (null-separated)
            public string pMonitorName;
            public string pDefaultDataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrinterDriver(IntPtr hPrinter, string pEnvironment, int Level, IntPtr pDriverInfo, int cbBuf, ref int pcbNeeded);

        public static void PrepareAndPrintFile(string filePath, string printer)
        {
            // "(Default)" is resolved to the system default printer before the installed-printer
            // check.
            if (printer == "(Default)")
            {
                printer = PrinterManagerBase.GetDefaultPrinter();
                Debug.WriteLine($"Default printer selected. Printing to \"{printer}\"");
            }
            // A printer that is not installed, or is filtered out as a CAT printer, ends the call
            // without printing and without throwing.
            if (!PrinterManagerBase.GetInstalledPrinters(PrinterFilter.OnlyNonCatPrinters).Contains(printer))
            {
                Debug.WriteLine($"Printer \"{printer}\" is not installed or a CAT printer");
                return;
            }
            Debug.WriteLine("Printing file: " + filePath + "; Printer: " + printer);
            var fileName = Path.GetFileName(filePath);
            var pathInTemp = Path.Combine(Path.GetTempPath(), "cat-client-print-service");
            Directory.CreateDirectory(pathInTemp);
            var fileInTempPath = Path.Combine(pathInTemp, fileName);
            string fileHashInTempPath = null;
            // If a file with that name is already in the shared temp folder, the copy goes into a
            // new GUID-named subfolder so the earlier copy is not overwritten. That subfolder is
            // remembered for removal.
            if (File.Exists(fileInTempPath))
            {
                fileHashInTempPath = Path.Combine(pathInTemp, Guid.NewGuid().ToString());
                Directory.CreateDirectory(fileHashInTempPath);
                fileInTempPath = Path.Combine(fileHashInTempPath, fileName);
            }

            // The spooler reads this temporary copy, not the caller's file. The finally below
            // removes the copy and, when one was made, its GUID folder.
            File.Copy(filePath, fileInTempPath, true);
            try
            {
                Print(printer, fileInTempPath, fileName);
            }
            finally
            {
                File.Delete(fileInTempPath);
                if (fileHashInTempPath != null)
                {
                    Directory.Delete(fileHashInTempPath);
                }
            }
        }

        static void Print(string printerName, string filePath, string fileName)
        {
            // PrinterSettings only supplies the DEVMODE for the named printer. GetHdevmode
            // allocates global memory, which is why the outer finally frees def.pDevMode.
            PrinterSettings printerSettings = new PrinterSettings();

            printerSettings.PrinterName = printerName;

            // Pointer to a printer object
            IntPtr hPrinter = (IntPtr)0;

            PRINTER_DEFAULTS def = new PRINTER_DEFAULTS
            {
                DesiredAccess = ACCESS_MASK.PRINTER_ACCESS_USE,
                pDevMode = printerSettings.GetHdevmode()
            };

            try
            {
                int rv = OpenPrinterW(printerName, out hPrinter, ref def);

                // OpenPrinterW returns zero on failure; the Win32 error is logged and the job is
                // dropped.
                if (rv == 0)
                {
                    int error = Marshal.GetLastWin32Error();

                    Debug.WriteLine(
                        string.Format("Error printing.: {0} returned error: {1} ({2})",
                            nameof(OpenPrinterW),
                            error,
                            new Win32Exception(error)));

                    return;
                }

                DOC_INFO_1 di = new DOC_INFO_1
                {
                    pDataType = GetPrinterDataType(hPrinter)
                };

                di.pDocName = fileName;

                // Level 1 tells the spooler to read a DOC_INFO_1. The queue shows the file name as
                // the document name.
                uint rc = StartDocPrinterW(hPrinter, 1, ref di);

                if (rc == 0)
                {
                    int error = Marshal.GetLastWin32Error();

                    Debug.WriteLine(
                        string.Format("Error printing.: {0} returned error: {1} ({2})",
                            nameof(StartDocPrinterW),
                            error,
                            new Win32Exception(error)));

                    return;
                }

                try
                {
                    using (var fs = File.OpenRead(filePath))
                    {
                        try
                        {
                            StartPagePrinter(hPrinter);

                            // Write pages
                            byte[] pages = new byte[1048576]; // 1 MB
                            int bytesRead;
                            while ((bytesRead = fs.Read(pages, 0, pages.Length)) != 0)
                            {
                                int bytesWritten = 0;
                                int rw = WritePrinter(hPrinter, pages, bytesRead, ref bytesWritten);

                                // A zero return ends the loop. The finally blocks still end the
                                // page and the document and close the handle.
                                if (rw == 0)
                                {
                                    int error = Marshal.GetLastWin32Error();

                                    Debug.WriteLine(
                                        string.Format("Error printing.: {0} returned error: {1} ({2}) after printing {3} bytes",
                                            nameof(WritePrinter),
                                            error,
                                            new Win32Exception(error).Message,
                                            bytesRead));

                                    return;
                                }
                            }
                        }
                        finally
                        {
                            EndPagePrinter(hPrinter);
                        }
                    }
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
                Marshal.FreeHGlobal(def.pDevMode);
            }
        }

        private static string GetPrinterDataType(IntPtr hPrinter)
        {
            var dependentFiles = GetPrinterDriverDependentFiles(hPrinter);

            // Drivers whose dependent files include a name ending in pipelineconfig.xml get the
            // XPS_PASS data type; all others get RAW. The comparison ignores case, so
            // PipelineConfig.xml also matches.
            return dependentFiles.Any(x => x.EndsWith("pipelineconfig.xml", StringComparison.InvariantCultureIgnoreCase))
                ? "XPS_PASS"
                : "RAW";
        }

        private static string[] GetPrinterDriverDependentFiles(IntPtr hPrinter)
        {
            const int level = 3;
            int needed = 0;

            // First call (with null) to learn required buffer size
            if (GetPrinterDriver(hPrinter, null, level, IntPtr.Zero, 0, ref needed) != 0 ||
                Marshal.GetLastWin32Error() != 122 /*ERROR_INSUFFICIENT_BUFFER*/)
            {
                throw new Win32Exception();
            }

            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (GetPrinterDriver(hPrinter, null, level, buffer, needed, ref needed) == 0)
                    throw new Win32Exception();

                // The strings and the dependent-files pointer all point into buffer, so the list
                // is read before the finally frees it.
                var info = Marshal.PtrToStructure<DRIVER_INFO_3>(buffer);
             
                return ReadMultiSz(info.pDependentFiles);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Reads UTF-16 characters two bytes at a time. A NUL ends the current string, and a NUL
        /// straight after another ends the list. Example: a\0b\0\0 yields [a, b]. A null pointer
        /// yields an empty array, which makes GetPrinterDataType choose RAW.
        /// </summary>
        private static string[] ReadMultiSz(IntPtr ptr)
        {
            List<string> list = new List<string>();
            StringBuilder currentStringBuilder = new StringBuilder();

            if (ptr == IntPtr.Zero)
            {
                return list.ToArray();
            }

            while (true)
            {
                char currentChar = (char)Marshal.ReadInt16(ptr);
                ptr += 2;

                if (currentChar == 0)
                {
                    if (currentStringBuilder.Length == 0)
                    {
                        return list.ToArray();
                    }
                    else
                    {
                        list.Add(currentStringBuilder.ToString());
                        currentStringBuilder.Clear();
                    }
                }
                else
                {
                    currentStringBuilder.Append(currentChar);
                }
            }
        }
    }
}
