/*
 * Loads a liblouis shared library at runtime, binds its exports to delegates, and exposes
 * text-to-braille translation plus conversion between braille cells and display-table characters.
 * The constructor also registers a table resolver that maps table names to caller-supplied file
 * paths held in native memory. Strings cross the boundary in the library's own wide-character
 * width, 2 or 4 bytes in native byte order. Every braille result is checked to lie in the Unicode
 * braille block before it is returned. Per-call buffers are freed at once, while the library
 * handle and resolver allocations live until Dispose.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Minimal Liblouis wrapper. The generic BRF table is accepted by the current library in either
/// UTF-16 or UTF-32 wide-character form, detected natively rather than by operating-system name.
/// </summary>
internal sealed class LibLouisNative : IDisposable
{

    private IntPtr _library;
    private readonly CheckFunction _check;
    private readonly TranslateFunction _translate;
    private readonly FreeFunction _free;
    private readonly TableResolver _resolver;
    private bool _disposed;
    public string Version { get; }
    public int CharacterSize { get; }

    /// <summary>
    /// Each table name maps to a native two-slot pointer array whose first entry is the UTF-8 file
    /// path and whose second is null.
    /// </summary>
    private readonly Dictionary<string, IntPtr> _resolved = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries are added in pairs: the UTF-8 path, allocated with CoTaskMem, then its pointer
    /// array, allocated with HGlobal. Release relies on this alternation to choose the matching
    /// free call.
    /// </summary>
    private readonly List<IntPtr> _allocations = new();

    public LibLouisNative(string libraryPath, IReadOnlyDictionary<string, string> files)
    {
        try
        {
            _library = NativeLibrary.Load(libraryPath);
            // A missing export makes GetExport throw, which the catch below turns into a load
            // failure after releasing whatever was already allocated.
            var version = Function<VersionFunction>("lou_version");
            var size = Function<SizeFunction>("lou_charSize");
            _check = Function<CheckFunction>("lou_checkTable");
            _translate = Function<TranslateFunction>("lou_translateString");
            _free = Function<FreeFunction>("lou_free");
            // Version falls back to a placeholder when the native string pointer yields null.
            Version = Marshal.PtrToStringUTF8(version()) ?? "sconosciuta";
            CharacterSize = size();
            if (CharacterSize is not 2 and not 4)
            {
                throw new BraillePreparationException("Liblouis restituisce una dimensione widechar non supportata: " + CharacterSize);
            }
            foreach (var item in files)
            {
                var name = Marshal.StringToCoTaskMemUTF8(item.Value);
                _allocations.Add(name);
                // Each path gets a null-terminated list holding one file name, the form the
                // resolver hands back to liblouis.
                var nameAndFile = Marshal.AllocHGlobal(2 * IntPtr.Size);
                _allocations.Add(nameAndFile);
                Marshal.WriteIntPtr(nameAndFile, 0, name);
                Marshal.WriteIntPtr(nameAndFile, IntPtr.Size, IntPtr.Zero);
                _resolved.Add(item.Key, nameAndFile);
            }
            // The resolver runs as a native callback, so every exception is swallowed and unknown
            // names return null. The delegate is kept in a field so it is not collected while
            // registered.
            _resolver = (table, _) =>
            {
                try
                {
                    var name = Marshal.PtrToStringUTF8(table);
                    return name is not null && _resolved.TryGetValue(name, out var pointer) ? pointer : IntPtr.Zero;
                }
                catch
                {
                    return IntPtr.Zero;
                }
            };
            Function<RegisterResolver>("lou_registerTableResolver")(_resolver);
        }
        catch (Exception exception)
        {
            // Tables were never loaded on this path, so only the library handle and allocations
            // are freed. Preparation exceptions pass through unchanged, and any other failure is
            // wrapped with its message.
            Release(false);
            if (exception is BraillePreparationException)
            {
                throw;
            }
            throw new BraillePreparationException(
                "Caricamento Liblouis fallito. Verificare file, architettura e dipendenze native: " + exception.Message,
                exception);
        }
    }

    private T Function<T>(string name) where T : Delegate
    {
        var address = NativeLibrary.GetExport(_library, name);
        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }

    /// <summary>
    /// Returns true when lou_checkTable reports nonzero for the table name; the UTF-8 copy of the
    /// name is freed either way.
    /// </summary>
    public bool CheckTable(string table)
    {
        var nativeTable = Marshal.StringToCoTaskMemUTF8(table);
        try { return _check(nativeTable) != 0; }
        finally { Marshal.FreeCoTaskMem(nativeTable); }
    }

    public string Translate(string source, string table)
    {
        // A 16-bit build cannot carry characters above U+FFFF, so any surrogate is rejected before
        // encoding.
        if (CharacterSize == 2)
        {
            foreach (var character in source)
            {
                if (char.IsSurrogate(character))
                {
                    throw new BraillePreparationException("Questa build Liblouis usa widechar a 16 bit: per caratteri oltre U+FFFF serve una build a 32 bit.");
                }
            }
        }
        var bytes = EncodeInput(source, CharacterSize);
        var count = bytes.Length / CharacterSize;
        // At least one character of space is allocated, so an empty input still yields a valid
        // pointer.
        var input = Marshal.AllocHGlobal(Math.Max(CharacterSize, bytes.Length));
        var nativeTable = Marshal.StringToCoTaskMemUTF8(table);
        try
        {
            Marshal.Copy(bytes, 0, input, bytes.Length);
            // The output buffer starts at four cells per input character plus 16, with a minimum
            // of 64, and doubles on each retry. Once it passes 8000000 it jumps past the 16000000
            // limit, so the loop ends. For 10 characters the sizes are 64, 128, 256 and so on.
            for (var outputCount = Math.Max(64, checked(count * 4 + 16));
                outputCount <= 16000000;
                outputCount = outputCount > 8000000 ? 16000001 : checked(outputCount * 2))
            {
                var output = Marshal.AllocHGlobal(checked(outputCount * CharacterSize));
                try
                {
                    var inputLength = count;
                    var outputLength = outputCount;
                    // A zero return means liblouis refused the translation, which aborts without a
                    // partial result.
                    if (_translate(nativeTable, input, ref inputLength, output, ref outputLength, IntPtr.Zero, IntPtr.Zero, 0x44) == 0)
                    {
                        throw new BraillePreparationException("Liblouis ha rifiutato la traduzione. Nessun risultato parziale viene esportato.");
                    }
                    // Written-back lengths outside the buffers actually passed would make the copy
                    // below read foreign memory, so they abort the call.
                    if (inputLength < 0 || inputLength > count || outputLength < 0 || outputLength > outputCount)
                    {
                        throw new BraillePreparationException("Liblouis ha restituito lunghezze native non valide.");
                    }
                    // Consuming only part of the input means the output buffer filled, so the loop
                    // retries with a larger buffer instead of returning a truncated result.
                    if (inputLength != count)
                    {
                        continue;
                    }
                    var outputBytes = new byte[checked(outputLength * CharacterSize)];
                    Marshal.Copy(output, outputBytes, 0, outputBytes.Length);
                    return DecodeBraille(outputBytes, CharacterSize);
                }
                finally { Marshal.FreeHGlobal(output); }
            }
            throw new BraillePreparationException("La traduzione supera il limite dell'anteprima; il documento non è stato troncato.");
        }
        finally
        {
            Marshal.FreeHGlobal(input);
            Marshal.FreeCoTaskMem(nativeTable);
        }
    }

    /// <summary>
    /// Converts braille cells to display characters one for one, so the output buffer has the same
    /// byte size as the input. It is decoded in the same width, and invalid sequences throw.
    /// </summary>
    public string DotsToCharacters(string cells, string displayTable)
    {
        BraillePaginator.EnsureBrailleOnly(cells);
        var input = EncodeInput(cells, CharacterSize);
        var inputPointer = Marshal.AllocHGlobal(Math.Max(4, input.Length));
        var outputPointer = Marshal.AllocHGlobal(Math.Max(4, input.Length));
        var nativeTable = Marshal.StringToCoTaskMemUTF8(displayTable);
        try
        {
            Marshal.Copy(input, 0, inputPointer, input.Length);
            var convert = Function<DotsToCharFunction>("lou_dotsToChar");
            if (convert(nativeTable, inputPointer, outputPointer, cells.Length, 0) == 0)
            {
                throw new BraillePreparationException("La tabella di visualizzazione Liblouis ha rifiutato la conversione BRF.");
            }
            var output = new byte[input.Length];
            Marshal.Copy(outputPointer, output, 0, output.Length);
            var encoding = CharacterSize == 2
                ? (Encoding)new UnicodeEncoding(!BitConverter.IsLittleEndian, false, true)
                : new UTF32Encoding(!BitConverter.IsLittleEndian, false, true);
            return encoding.GetString(output);
        }
        finally
        {
            Marshal.FreeHGlobal(inputPointer);
            Marshal.FreeHGlobal(outputPointer);
            Marshal.FreeCoTaskMem(nativeTable);
        }
    }

    public string CharactersToDots(string characters, string displayTable)
    {
        // Only the 64 characters from space to underscore are accepted; lower-case letters and
        // anything else are refused before liblouis is called.
        if (characters.Any(c => c is < (char)32 or > (char)95))
        {
            throw new BraillePreparationException(
                "Il profilo BRF a sei punti accetta soltanto i 64 caratteri ASCII da spazio a underscore. Minuscole e altre codifiche richiedono un profilo distinto.");
        }

        var input = EncodeInput(characters, CharacterSize);
        var inputPointer = Marshal.AllocHGlobal(Math.Max(4, input.Length));
        var outputPointer = Marshal.AllocHGlobal(Math.Max(4, input.Length));
        var nativeTable = Marshal.StringToCoTaskMemUTF8(displayTable);
        try
        {
            Marshal.Copy(input, 0, inputPointer, input.Length);
            // lou_charToDots has the same signature as lou_dotsToChar, so the same delegate type
            // binds it; the result must still decode into the braille block.
            var convert = Function<DotsToCharFunction>("lou_charToDots");
            if (convert(nativeTable, inputPointer, outputPointer, characters.Length, 0x40) == 0)
            {
                throw new BraillePreparationException("La tabella di visualizzazione Liblouis ha rifiutato la lettura BRF.");
            }
            var output = new byte[input.Length];
            Marshal.Copy(outputPointer, output, 0, output.Length);
            return DecodeBraille(output, CharacterSize);
        }
        finally
        {
            Marshal.FreeHGlobal(inputPointer);
            Marshal.FreeHGlobal(outputPointer);
            Marshal.FreeCoTaskMem(nativeTable);
        }
    }

    /// <summary>
    /// Encodes without a byte-order mark, in the machine's byte order and in the width reported by
    /// lou_charSize; invalid UTF-16 such as a lone surrogate throws.
    /// </summary>
    internal static byte[] EncodeInput(string source, int characterSize) => characterSize switch
    {
        2 => new UnicodeEncoding(!BitConverter.IsLittleEndian, false, true).GetBytes(source),
        4 => new UTF32Encoding(!BitConverter.IsLittleEndian, false, true).GetBytes(source),
        _ => throw new ArgumentOutOfRangeException(nameof(characterSize)),
    };

    /// <summary>
    /// Reads each 2- or 4-byte value in native order and accepts only U+2800 to U+28FF, so the cast
    /// to char loses nothing. A buffer that is not a whole number of characters throws.
    /// </summary>
    internal static string DecodeBraille(byte[] output, int characterSize)
    {
        if (output.Length % characterSize != 0)
        {
            throw new BraillePreparationException("Buffer Braille incompleto.");
        }
        var result = new System.Text.StringBuilder(output.Length / characterSize);
        for (var index = 0; index < output.Length; index += characterSize)
        {
            var value = characterSize == 2 ? BitConverter.ToUInt16(output, index) : BitConverter.ToUInt32(output, index);
            if (value is < 0x2800 or > 0x28ff)
            {
                throw new BraillePreparationException("L'uscita Liblouis contiene caratteri fuori dall'intervallo Braille Unicode; esportazione interrotta.");
            }
            result.Append((char)value);
        }
        return result.ToString();
    }

    public void Dispose()
    {
        Release(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs only once. lou_free is called only from Dispose, because the constructor's failure path
    /// passes false. Even indexes of _allocations are CoTaskMem paths and odd ones are HGlobal
    /// arrays.
    /// </summary>
    private void Release(bool freeTables)
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_library != IntPtr.Zero)
        {
            if (freeTables)
            {
                _free();
            }
            NativeLibrary.Free(_library);
            _library = IntPtr.Zero;
        }
        for (var index = 0; index < _allocations.Count; index++)
        {
            if ((index & 1) == 0)
            {
                Marshal.FreeCoTaskMem(_allocations[index]);
            }
            else
            {
                Marshal.FreeHGlobal(_allocations[index]);
            }
        }
        _allocations.Clear();
        // Keeps the resolver delegate reachable until the library has been freed.
        GC.KeepAlive(_resolver);
    }

    /// <summary>
    /// The two lengths in TranslateFunction are passed by reference because liblouis writes back
    /// how much input it consumed and how much output it produced.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate int CheckFunction(IntPtr table);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate int DotsToCharFunction(IntPtr table, IntPtr input, IntPtr output, int length, int mode);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void FreeFunction();
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void RegisterResolver(TableResolver resolver);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate int SizeFunction();
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate IntPtr TableResolver(IntPtr table, IntPtr baseFile);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int TranslateFunction(IntPtr table, IntPtr input, ref int inputLength, IntPtr output, ref int outputLength, IntPtr typeform, IntPtr spacing, int mode);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate IntPtr VersionFunction();
}
