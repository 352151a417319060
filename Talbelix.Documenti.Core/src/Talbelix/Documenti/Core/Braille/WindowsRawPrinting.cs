/*
 * Sends prepared braille bytes straight to a Windows print queue through the winspool API, and
 * lists the installed queues. GetInstalledPrinterNames reads queue names from EnumPrinters,
 * resizing its buffer and retrying until the list stops changing. The Submit overloads all lead to
 * BrailleSpoolSubmission. It gets a factory that opens a NativeSession per printer name, and that
 * session wraps the native open, document, page, write, end, abort and close calls on a single
 * printer handle. Every public entry point checks for Windows before any native call is made.
 */
namespace Talbelix.Documenti.Core.Braille;

using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

public sealed record RawPrintRequest(string PrinterName,string DocumentName,int ByteCount,string Sha256,string ProfileName);

public static class RawPrinterService
{
    /// <summary>
    /// Matches the native DOC_INFO_1 layout with Unicode strings, as expected by StartDocPrinterW
    /// at level 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct DocInfo1 { public string DocumentName; public string? OutputFile; public string DataType; }
    [DllImport("winspool.drv",EntryPoint="EnumPrintersW",ExactSpelling=true,CharSet=CharSet.Unicode,SetLastError=true)] private static extern bool EnumPrinters(uint flags,string? name,uint level,IntPtr buffer,uint size,out uint needed,out uint count);
    [DllImport("winspool.drv",CharSet=CharSet.Unicode,SetLastError=true)] private static extern bool OpenPrinter(string name,out IntPtr handle,IntPtr defaults);
    [DllImport("winspool.drv",CharSet=CharSet.Unicode,SetLastError=true)] private static extern uint StartDocPrinter(IntPtr handle,uint level,ref DocInfo1 info);
    [DllImport("winspool.drv",SetLastError=true)] private static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv",SetLastError=true)] private static extern bool WritePrinter(IntPtr handle,IntPtr data,int count,out int written);
    [DllImport("winspool.drv",SetLastError=true)] private static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv",SetLastError=true)] private static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv",SetLastError=true)] private static extern bool AbortPrinter(IntPtr handle);
    [DllImport("winspool.drv",SetLastError=true)] private static extern bool ClosePrinter(IntPtr handle);
    /// <summary>
    /// Matches the native PRINTER_INFO_4 layout; Name and Server point into the buffer filled by
    /// EnumPrinters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo4
    {
        public IntPtr Name;
        public IntPtr Server;
        public uint Attributes;
    }
    public static IReadOnlyList<string> GetInstalledPrinterNames()
    { RequireWindows(); return ReadInstalledQueues(); }
    private static IReadOnlyList<string> ReadInstalledQueues()
    {
        uint needed=0;
        // The first attempt passes a null buffer of size zero only to learn the required size.
        // Later attempts allocate that size, and the list may grow again between calls, so up to
        // four attempts are made.
        for(var attempt=0;attempt<4;attempt++)
        {
            var buffer=needed==0?IntPtr.Zero:Marshal.AllocHGlobal(checked((int)needed));
            try
            {
                // Flags 0x6 combine local and connected printers, and level 4 selects
                // PRINTER_INFO_4 entries.
                if(!EnumPrinters(0x6,null,4,buffer,needed,out var required,out var count))
                {
                    var win32=Marshal.GetLastWin32Error();
                    // Only error 122, insufficient buffer, with a larger required size leads to a
                    // retry. Any other failure, or a size that did not grow, throws the Win32
                    // error.
                    if(win32!=122||required<=needed)throw new Win32Exception(win32,"Elenco stampanti non riuscito.");
                    // Caps the allocation at 16 MiB.
                    if(required>16777216)throw new InvalidOperationException("L'elenco delle stampanti supera il limite previsto.");
                    needed=required;continue;
                }
                var size=Marshal.SizeOf<PrinterInfo4>();
                // On success the filled size must fit the buffer, and count entries of the struct
                // size must fit within it before any entry is read.
                if(required>needed||(ulong)count*(ulong)size>required)throw new InvalidOperationException("Il servizio di stampa ha restituito un elenco incompleto.");
                var result=new List<string>();
                for(var index=0;index<count;index++)
                {
                    var item=Marshal.PtrToStructure<PrinterInfo4>(IntPtr.Add(buffer,checked(index*size)));
                    // Names are read through RawPrinterQueueProbe.ReadString with the buffer and
                    // its filled size, and blank names are skipped.
                    var name=RawPrinterQueueProbe.ReadString(buffer,required,item.Name);if(!string.IsNullOrWhiteSpace(name))result.Add(name);
                }
                // Duplicate queue names are removed by ordinal comparison, keeping the first
                // occurrence's order.
                return result.Distinct(StringComparer.Ordinal).ToArray();
            }
            finally{Marshal.FreeHGlobal(buffer);}
        }
        // Reached only after four attempts each found the buffer too small.
        throw new InvalidOperationException("L’elenco delle stampanti continua a cambiare. Aggiorna l’elenco per scegliere la coda.");
    }
    public static bool Submit(BrfExport export,string printerName,string documentName,Func<RawPrintRequest,bool> explicitlyConfirm,EmbosserDeviceProfile deviceProfile,PaginatedBraille document,BraillePrintAttemptLedger? attempts)
    {
        RequireWindows();
        ArgumentNullException.ThrowIfNull(explicitlyConfirm);
        ArgumentNullException.ThrowIfNull(export);
        // Builds the print job from the export, device profile and pagination, then continues
        // through the job overload.
        return Submit(PreparedBraillePrintJob.Prepare(export,deviceProfile,document),printerName,documentName,explicitlyConfirm,attempts);
    }

    public static bool Submit(PreparedBraillePrintJob job,string printerName,string documentName,Func<RawPrintRequest,bool> explicitlyConfirm,BraillePrintAttemptLedger? attempts)
    {
        return Submit(job,printerName,documentName,explicitlyConfirm,attempts,null);
    }

    public static bool Submit(PreparedBraillePrintJob job,string printerName,string documentName,Func<RawPrintRequest,bool> explicitlyConfirm,BraillePrintAttemptLedger? attempts,Guid? repeatConfirmation)
    {
        RequireWindows();
        // The factory opens a new native session for whichever printer name the submission
        // supplies.
        return BrailleSpoolSubmission.Submit(job,printerName,documentName,explicitlyConfirm,name=>new NativeSession(name),attempts,repeatConfirmation);
    }

    public static bool Submit(BrfExport export,string printerName,string documentName,Func<RawPrintRequest,bool> explicitlyConfirm,EmbosserDeviceProfile deviceProfile,PaginatedBraille document)
    {
        return Submit(export,printerName,documentName,explicitlyConfirm,deviceProfile,document,null);
    }
    private sealed class NativeSession:IBrailleSpoolSession,IDisposable
    {
        /// <summary>
        /// Owned printer handle, set to zero once closed.
        /// </summary>
        private IntPtr handle;
        internal NativeSession(string printerName){if(!OpenPrinter(printerName,out handle,IntPtr.Zero))throw Error("Apertura stampante");}
        /// <summary>
        /// The RAW datatype makes the spooler pass the bytes to the printer without driver
        /// rendering.
        /// </summary>
        public void StartDocument(string documentName){var info=new DocInfo1{DocumentName=documentName,DataType="RAW"};if(StartDocPrinter(handle,1,ref info)==0)throw Error("Avvio lavoro");}
        public void StartPage(){if(!StartPagePrinter(handle))throw Error("Avvio pagina");}
        public int Write(byte[] bytes,int offset,int count)
        {
            // Each call sends at most 64 KiB, so the return value can be smaller than the
            // requested count.
            count=Math.Min(count,65536);var pointer=Marshal.AllocHGlobal(count);
            try
            {
                Marshal.Copy(bytes,offset,pointer,count);if(!WritePrinter(handle,pointer,count,out var written))throw Error("Invio dati");
                // The spooler's reported count must lie between zero and the bytes handed over in
                // this block.
                if(written<0||written>count)throw new InvalidOperationException("Il servizio di stampa ha dichiarato più byte di quelli consegnati in questo blocco.");
                return written;
            }
            finally{Marshal.FreeHGlobal(pointer);}
        }
        public void EndPage(){if(!EndPagePrinter(handle))throw Error("Chiusura pagina");}
        public void EndDocument(){if(!EndDocPrinter(handle))throw Error("Chiusura lavoro");}
        public void Abort(){if(!AbortPrinter(handle))throw Error("Annullamento lavoro incompleto");}
        /// <summary>
        /// Zeroing the handle after closing makes repeated Dispose calls harmless.
        /// </summary>
        public void Dispose(){if(handle!=IntPtr.Zero){ClosePrinter(handle);handle=IntPtr.Zero;}}
    }
    private static void RequireWindows(){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("Il servizio RAW è disponibile soltanto su Windows.");}
    /// <summary>
    /// Reads the last Win32 error, so it is called right after the failing native call, before
    /// anything else can overwrite that value.
    /// </summary>
    private static Exception Error(string step)=>new Win32Exception(Marshal.GetLastWin32Error(),step+" non riuscito.");
}
