/*
 * Reads diagnostic details of a named Windows print queue through the spooler API: driver, port,
 * print processor, default data type, the processor's supported data types, status and job count.
 * Read rejects other platforms before ReadCore makes any native call. ReadCore and ReadDataTypes
 * both ask first for the size, allocate unmanaged memory and fetch, retrying up to three times if
 * the data grew in between. Every string pointer from the spooler goes through ReadString, which
 * requires it to lie inside the same buffer and to end in a null within bounds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace Talbelix.Documenti.Core.Braille;

public static class RawPrinterQueueProbe
{
    /// <summary>
    /// Caps any size the spooler reports at 16 MiB; larger values are rejected before allocation.
    /// </summary>
    private const uint MaximumBuffer = 16 * 1024 * 1024;

    public static BrailleQueueDiagnostic Read(string queueName)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "La lettura della coda Windows richiede Windows.");
        }
        return ReadCore(queueName);
    }

    /// <summary>
    /// Mirrors the Win32 PRINTER_INFO_2 layout field for field, because PtrToStructure reads it
    /// straight from the buffer; order and types must not change. String fields stay IntPtr so
    /// ReadString can check each one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public IntPtr ServerName;

        public IntPtr PrinterName;

        public IntPtr ShareName;

        public IntPtr PortName;

        public IntPtr DriverName;

        public IntPtr Comment;

        public IntPtr Location;

        public IntPtr DevMode;

        public IntPtr SeparatorFile;

        public IntPtr PrintProcessor;

        public IntPtr DataType;

        public IntPtr Parameters;

        public IntPtr SecurityDescriptor;

        public uint Attributes;

        public uint Priority;

        public uint DefaultPriority;

        public uint StartTime;

        public uint UntilTime;

        public uint Status;

        public uint Jobs;

        public uint AveragePagesPerMinute;
    }

    /// <summary>
    /// Called first with a null buffer to learn the required size through needed.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", ExactSpelling = true, SetLastError = true)]
    private static extern bool GetPrinter(
        IntPtr printer,
        uint level,
        IntPtr buffer,
        uint size,
        out uint needed);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(
        string name,
        out IntPtr handle,
        IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", ExactSpelling = true, SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    /// <summary>
    /// At level 1 the buffer starts with an array of entries, each holding one string pointer.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "EnumPrintProcessorDatatypesW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrintProcessorDatatypes(
        string? server,
        string processor,
        uint level,
        IntPtr buffer,
        uint size,
        out uint needed,
        out uint count);

    private static BrailleQueueDiagnostic ReadCore(string? queueName)
    {
        if (string.IsNullOrWhiteSpace(queueName))
        {
            throw new ArgumentException("Scegli una coda di stampa.");
        }

        if (!OpenPrinter(queueName, out IntPtr printer, IntPtr.Zero))
        {
            throw NativeError();
        }

        try
        {
            // The sizing call is expected to fail; only a failure that reports no size is treated
            // as an error.
            if (!GetPrinter(printer, level: 2, IntPtr.Zero, 0, out uint needed) && needed == 0)
            {
                throw NativeError();
            }
            // Retries because the queue data can grow between the sizing call and the fetch.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Rejects sizes too small to hold the structure or above the cap, which also keeps
                // the checked cast to int in range.
                if (needed < Marshal.SizeOf<PrinterInfo2>() || needed > MaximumBuffer)
                {
                    throw new InvalidOperationException(
                        "I dati della coda non hanno una dimensione valida.");
                }
                uint size = needed;
                IntPtr buffer = Marshal.AllocHGlobal(checked((int)size));
                // The local function binds this attempt's buffer and size, so pointers are checked
                // against the memory they came from.
                string ReadText(IntPtr value) => ReadString(buffer, size, value);
                try
                {
                    if (!GetPrinter(printer, 2, buffer, size, out needed))
                    {
                        int error = Marshal.GetLastWin32Error();
                        // 122 is ERROR_INSUFFICIENT_BUFFER. needed now holds the larger size;
                        // finally frees this buffer and the loop retries with that size.
                        if (error == 122 && needed > size)
                        {
                            continue;
                        }
                        throw new Win32Exception(error);
                    }
                    // All strings are copied out before finally frees the buffer their pointers
                    // refer into.
                    var info = Marshal.PtrToStructure<PrinterInfo2>(buffer);
                    string driver = ReadText(info.DriverName);
                    string port = ReadText(info.PortName);
                    string server = ReadText(info.ServerName);
                    string processor = ReadText(info.PrintProcessor);
                    string defaultDataType = ReadText(info.DataType);
                    IReadOnlyList<string>? dataTypes = null;
                    int? dataTypeError = null;
                    // A data-type lookup failure does not fail the diagnostic. A Win32 error is
                    // recorded in dataTypeError, an InvalidOperationException leaves both values
                    // null, and an empty processor name skips the lookup.
                    try
                    {
                        if (processor.Length > 0)
                        {
                            // An empty server name means the local machine and is passed as null.
                            dataTypes = ReadDataTypes(
                                server.Length == 0 ? null : server,
                                processor);
                        }
                    }
                    catch (Win32Exception exception)
                    {
                        dataTypeError = exception.NativeErrorCode;
                    }
                    catch (InvalidOperationException)
                    {
                    }

                    return new BrailleQueueDiagnostic(
                        queueName!,
                        driver,
                        port,
                        processor,
                        defaultDataType,
                        dataTypes,
                        info.Status,
                        info.Jobs,
                        dataTypeError);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            // Reached only after three attempts that each found the data had grown.
            throw new InvalidOperationException("La coda è cambiata durante la lettura. Aggiorna la verifica.");
        }
        finally
        {
            // Closes the handle on every path once OpenPrinter has succeeded.
            ClosePrinter(printer);
        }
    }

    private static IReadOnlyList<string> ReadDataTypes(string? server, string processor)
    {
        bool result = EnumPrintProcessorDatatypes(
            server,
            processor,
            level: 1,
            IntPtr.Zero,
            0,
            out uint needed,
            out _);
        // Success with zero size means the processor lists no data types.
        if (result && needed == 0)
        {
            return [];
        }
        if (!result && needed == 0)
        {
            throw NativeError();
        }
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (needed == 0 || needed > MaximumBuffer)
            {
                throw new InvalidOperationException("Elenco formati della coda non valido.");
            }
            uint size = needed;
            IntPtr buffer = Marshal.AllocHGlobal(checked((int)size));
            try
            {
                if (!EnumPrintProcessorDatatypes(
                        server,
                        processor,
                        1,
                        buffer,
                        size,
                        out needed,
                        out uint count))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 122 && needed > size)
                    {
                        continue;
                    }
                    throw new Win32Exception(error);
                }
                // Each level-1 entry is one pointer, so count pointers must fit in the buffer
                // before any is read; 3 entries on 64-bit need 24 bytes.
                if ((ulong)count * (uint)IntPtr.Size > size)
                {
                    throw new InvalidOperationException("Elenco formati incompleto.");
                }
                var names = new List<string>();
                for (int index = 0; index < (int)count; index++)
                {
                    names.Add(ReadString(
                        buffer,
                        size,
                        Marshal.ReadIntPtr(buffer, checked(index * IntPtr.Size))));
                }
                // Empty names are dropped and duplicates removed case-insensitively, keeping the
                // first spelling.
                return names
                    .Where(value => value.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        throw new InvalidOperationException("I formati della coda sono cambiati durante la verifica.");
    }

    /// <summary>
    /// A null pointer gives an empty string. Otherwise the pointer must fall within [buffer, buffer
    /// + size) at an even offset for UTF-16. The search for the terminator stops at 8192 characters
    /// or the buffer end: with size 1000 and offset 900, at most 50 characters are examined.
    /// </summary>
    internal static string ReadString(IntPtr buffer, uint size, IntPtr value)
    {
        if (value == IntPtr.Zero)
        {
            return "";
        }
        long delta = value.ToInt64() - buffer.ToInt64();
        if (delta < 0 || delta >= size || (delta & 1) != 0)
        {
            throw new InvalidOperationException(
                "Puntatore nei dati della coda non valido.");
        }
        int maximum = Math.Min(8192, checked((int)((size - delta) / 2)));
        for (int index = 0; index < maximum; index++)
        {
            if (Marshal.ReadInt16(value, index * 2) == 0)
            {
                // index is the number of characters before the terminator.
                return Marshal.PtrToStringUni(value, index) ?? "";
            }
        }
        throw new InvalidOperationException("Testo nei dati della coda non terminato o troppo lungo.");
    }

    /// <summary>
    /// Must run right after the failing call, before another native call replaces the last error.
    /// </summary>
    private static Win32Exception NativeError() =>
        new(Marshal.GetLastWin32Error());
}
