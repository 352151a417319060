/*
 * Turns plain text into a Unicode Braille preview with liblouis, after checking the source text,
 * verifying every library and table file against its SHA-256 manifest entry, and confirming that
 * the main table declares the Italian six-dot literary profile. Prepare normalizes the text,
 * builds the manifest and opens the native library. For the talbelix-it6.utb table it also
 * rewrites ordinals and math symbols before translating. Each distinct character is first
 * translated alone, and any character that yields only blank cells stops the run with a listed
 * message. All native work runs inside a lock on NativeGate. The result carries per-line output,
 * optional hyphenation and web-address breaks, and a report of versions, hashes and review notes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BrailleColumnTablePreparation;
namespace Talbelix.Documenti.Core.Braille;
public sealed class BraillePreparationService
{
    // Shared process-wide guard for liblouis operations.
    internal static readonly object NativeGate = new();
    /// <summary>
    /// Safe hyphenation accepts this name or talbelix-it6.utb as the main table.
    /// </summary>
    public const string ItalianLiteraryTable = "it-it-comp6.utb";
    /// <summary>
    /// The limit counts UTF-16 code units, so a text made of characters outside the BMP reaches it
    /// at half as many characters.
    /// </summary>
    private const int MaximumSourceUnits = 1_000_000;

    /// <summary>
    /// Public entry: web-address breaks and hyphenation are off, and the report gets the extra
    /// notes about unbroken lines and missing BRF output.
    /// </summary>
    public BraillePreview Prepare(string source, LibLouisConfiguration configuration) =>
        Prepare(source, configuration, allowApproved: false, hyphenateSafely: false, exceptions: null);

    /// <summary>
    /// Internal entry that turns on web-address line breaks, leaves out the three public-only
    /// quality notes, and can request hyphenation with an exception list.
    /// </summary>
    internal BraillePreview PrepareWithOptions(
        string source, LibLouisConfiguration configuration, bool hyphenateSafely = false, string? exceptions = null) =>
        Prepare(source, configuration, allowApproved: true, hyphenateSafely, exceptions);

    /// <summary>
    /// Steps run in a fixed order: null and source checks, NFC, line-ending unification, then under
    /// the lock table verification, native load, table compile check, text preparation, cell
    /// validation, per-line translation and report building.
    /// </summary>
    private BraillePreview Prepare(string source, LibLouisConfiguration configuration, bool allowApproved,
        bool hyphenateSafely = false, string? exceptions = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(configuration);
        ValidateSourceText(source);
        // NFC runs before line endings are unified, so the notes at the end can tell the two
        // changes apart; a source already in NFC compares equal to normalized.
        var normalized = source.Normalize(NormalizationForm.FormC);
        // CRLF is replaced first so each pair becomes one LF, then any lone CR becomes LF.
        // Example: "a\r\nb\rc" becomes three LF-separated lines, the same count as before.
        var lineEndings = normalized.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        lock (NativeGate)
        {
            var main = configuration.MainTableFileName;
            // Hyphenation is refused before any file is hashed when the main table is neither of
            // the two accepted names.
            if (hyphenateSafely && main is not ItalianLiteraryTable and not "talbelix-it6.utb")
                throw new BraillePreparationException(
                    "La sillabazione prudente richiede il profilo letterario italiano a sei punti.");
            // Any manifest, path or hash problem throws here, so LibLouisNative is only built
            // after every listed file has been verified.
            var tables = BuildTableManifest(configuration);
            var native = new LibLouisNative(configuration.LibraryPath, tables);
            try
            {
                // Compile check of the main table and its dependencies before any text is
                // translated.
                if (!native.CheckTable(main))
                    throw new BraillePreparationException(
                        "Liblouis non riesce a compilare la tabella italiana e le sue dipendenze verificate.");
                // Only talbelix-it6.utb gets ordinal rewriting followed by math-symbol conversion;
                // other tables translate the line-normalized text as is. Ordinals go first, so the
                // converter receives text whose ordinals are already rewritten.
                var sourceForBraille = main == "talbelix-it6.utb" ? EscapeBrailleOrdinalOutdices(lineEndings) : lineEndings;
                var preparedForBraille = main == "talbelix-it6.utb"
                    ? MathSymbolConverter.ConvertSymbols(sourceForBraille, configuration.ItalianRecurringDecimals)
                    : sourceForBraille;
                // Split keeps empty lines and always yields at least one element, so the Max over
                // translated lines below cannot fail on empty text.
                var lines = preparedForBraille.Split('\n');
                // Validation runs on the prepared text, so the reported characters and line
                // numbers are those after ordinal and math rewriting.
                ValidateBrailleCells(preparedForBraille, native, main, configuration.ItalianRecurringDecimals);
                // Each line is translated separately, so the output has as many lines as the
                // input; empty lines stay empty without a native call.
                var translatedLines = lines.Select(
                    line => line.Length == 0 ? "" : native.Translate(line, main)).ToArray();
                // Web-address breaks are built only on the internal path and only when some line
                // contains ://; each line is paired by index with its translation.
                var webLines = allowApproved && preparedForBraille.Contains("://", StringComparison.Ordinal)
                    ? lines.Select((line, index) =>
                        BrailleWebAddressBreaks.TryCreate(line, translatedLines[index], native, main)).ToArray()
                    : null;
                // The exception list is parsed only when hyphenation is requested, and a null list
                // is passed to Parse as it is.
                var hyphenationMapper = hyphenateSafely
                    ? new BrailleHyphenator(native, main, ItalianHyphenationExceptions.Parse(exceptions))
                    : null;
                // One hyphenation result per source line, indexed like translatedLines.
                var lineHyphenation = hyphenationMapper is null ? null : lines.Select((line, index) =>
                    hyphenationMapper.Hyphenate(line, translatedLines[index])).ToArray();
                var output = string.Join("\n", translatedLines);
                BuildTableManifest(configuration);
                // The first three notes are always present; the rest depend on the entry point and
                // on what preparation changed.
                var quality = new List<string>
                {
                    "Anteprima sperimentale: manca la validazione di un trascrittore e di lettori Braille italiani.",
                    "Testo letterario semplice: formattazione, tabelle, grafica e matematica strutturata non vengono trascritti.",
                    "Il controllo conservativo rifiuta caratteri isolati che diventano celle vuote; contesti e convenzioni richiedono comunque revisione."
                };
                if (!allowApproved)
                    quality.AddRange([
                        "Le righe e i paragrafi sorgente sono conservati; nessuna impaginazione o sillabazione è applicata.",
                        "Le righe lunghe non vengono spezzate: un taglio arbitrario può separare indicatori Braille dal testo.",
                        "Questo file Unicode non è BRF: nessuna codifica stampante è selezionata e nessuna stampa è disponibile.",
                    ]);
                // Compares the raw source with its NFC form, so this note appears only when
                // normalization changed something.
                if (!string.Equals(source, normalized, StringComparison.Ordinal))
                    quality.Add("Accenti e segni combinati sono stati normalizzati in Unicode NFC senza cambiare il contenuto linguistico.");
                // A reference check: EscapeBrailleOrdinalOutdices returns the same instance when
                // no º or ª is present, and other tables pass lineEndings through unchanged, so in
                // those cases the note is skipped.
                if (!ReferenceEquals(sourceForBraille, lineEndings))
                    quality.Add("Gli ordinali espliciti con º o ª sono trascritti con le cifre abbassate secondo il Codice Braille Italiano.");
                // Any period in the line-normalized text adds the abbreviation note, decimal
                // points included.
                if (lineEndings.Contains('.'))
                    quality.Add("Il punto nelle abbreviazioni richiede revisione editoriale: la tabella non ne riconosce automaticamente tutti i contesti.");
                // The two strings differ only when the source contained CR or CRLF.
                if (!string.Equals(normalized, lineEndings, StringComparison.Ordinal))
                    quality.Add("I separatori di riga CRLF o CR sono stati normalizzati a LF conservando il numero di righe.");
                // The report holds the native version and character size, the upper-cased library
                // hash, the main table, table evidence sorted by ordinal file name, the source
                // line count, and the longest translated line in UTF-16 units.
                return new BraillePreview(
                    output,
                new BrailleReport(
                    native.Version,
                    native.CharacterSize,
                    configuration.LibrarySha256.ToUpperInvariant(),
                    main,
                    tables.OrderBy(static pair => pair.Key, StringComparer.Ordinal)
                          .Select(pair => new BrailleTableEvidence(
                              pair.Key, configuration.TableSha256[pair.Key].ToUpperInvariant())).ToArray(),
                    lines.Length,
                    translatedLines.Max(static line => line.Length),
                    quality))
                {
                    // Both are null when their feature was off; web lines are also null when no
                    // line contained ://.
                    HyphenationLines = lineHyphenation,
                    WebAddressLines = webLines
                };
            }
            finally
            {
                // Disposal runs even when validation or translation throws, and before the lock is
                // released.
                native?.Dispose();
            }
        }
    }

    /// <summary>
    /// Rewrites explicit ordinals such as 3º or 12ª into a fixed prefix cell, then one cell per
    /// digit taken from the raised table, then one cell for º or a different one for ª. All other
    /// text is left untouched.
    /// </summary>
    private static string EscapeBrailleOrdinalOutdices(string source)
    {
        // This early exit returns the same string instance, and Prepare relies on that to decide
        // whether to add the ordinal note.
        if (source.AsSpan().IndexOfAny('º', 'ª') < 0)
            return source;
        // Matches digits followed by º or ª that are not part of a longer token: no letter, mark,
        // digit or underscore on either side, and not directly after a digit plus a decimal,
        // fraction, apostrophe or narrow-space separator. Example: in 1,5º the 5º is skipped
        // because it follows 1 and a comma; 2ºb is skipped because a letter follows.
        return Regex.Replace(source,
            @"(?<![\p{L}\p{M}\p{N}_])(?<![0-9][.,/'’\u00a0\u2009\u202f])([0-9]+)([ºª])(?![\p{L}\p{M}\p{N}_])",
            match =>
            {
                const string raised = "⠴⠂⠆⠒⠲⠢⠖⠶⠦⠔";
                // Leaves three digits unchanged when they follow a space and a digit, so a
                // space-grouped number such as 1 000º is not rewritten as if 000º stood alone.
                if (match.Groups[1].Length == 3 && match.Index >= 2
                    && source[match.Index - 1] == ' ' && char.IsAsciiDigit(source[match.Index - 2]))
                    return match.Value;
                // The capacity is the match length plus one: one prefix cell, one cell per digit
                // and one for the indicator. For 12º that gives the prefix, two digit cells, then
                // the º cell.
                var builder = new StringBuilder(match.Length + 1).Append('⠼');
                foreach (var digit in match.Groups[1].ValueSpan)
                    builder.Append(raised[digit - '0']);
                return builder.Append(match.Groups[2].ValueSpan[0] == 'º' ? '⠕' : '⠁').ToString();
            },
            RegexOptions.CultureInvariant);
    }

    /// Checks every printed scalar before translation.
    private static void ValidateBrailleCells(
        string source, LibLouisNative native, string table, bool italianRecurringDecimals)
    {
        // Holds the distinct scalar values already checked. Each is translated once, so a repeated
        // sign is reported with the line of its first occurrence.
        var reported = new HashSet<int>();
        // Keeps at most eight entries for the message, while unavailableCount keeps counting past
        // that.
        var unavailable = new List<string>();
        var unavailableCount = 0;
        var hasLinkScriptCharacters = false;
        var hasMidlinePeriodContinuation = false;
        var lineNumber = 1;
        foreach (var rune in source.EnumerateRunes())
        {
            // Line breaks advance the counter and are never translated or added to reported.
            if (rune.Value == '\n') lineNumber++;
            else if (reported.Add(rune.Value))
            {
                // Caps native calls at 4096 distinct characters per document.
                if (reported.Count > 4096)
                    throw new BraillePreparationException("Troppi caratteri distinti per l'anteprima letteraria controllata.");
                // Each character is translated in isolation, without context from its neighbours.
                var braille = native.Translate(rune.ToString(), table);
                // A character fails when it is not whitespace and its translation is empty or
                // contains only blank U+2800 cells. The blank Braille cell itself passes only when
                // it translates to exactly one blank cell.
                if (!Rune.IsWhiteSpace(rune) &&
                    (rune.Value != 0x2800 || braille != "\u2800") &&
                    !braille.Any(static cell => cell != '\u2800'))
                {
                    unavailableCount++;
                    // U+00B7, the middle dot, triggers the recurring-decimal advice at the end.
                    if (rune.Value is 183)
                        hasMidlinePeriodContinuation = true;
                    // Any listed subscript or superscript character turns on the advice about
                    // formula contexts.
                    if (rune.IsBmp &&
                        ("₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑₕᵢⱼₖₗₘₙₒₚᵣₛₜᵤᵥₓᵦᵧᵨᵩᵪ".Contains((char)rune.Value) ||
                         "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ᵃᵇᶜᵈᵉᶠᵍʰⁱʲᵏˡᵐⁿᵒᵖʳˢᵗᵘᵛʷˣʸᶻᴬᴮᴰᴱᴳᴴᴵᴶᴷᴸᴹᴺᴼᴾᴿᵀᵁⱽᵂ".Contains((char)rune.Value)))
                        hasLinkScriptCharacters = true;
                    if (unavailable.Count < 8)
                    {
                        // The sign is quoted only when it is a letter, digit, punctuation or
                        // symbol; other failing signs appear by code point alone.
                        var detail = Rune.IsLetterOrDigit(rune) ||
                            Rune.IsPunctuation(rune) || Rune.IsSymbol(rune)
                            ? $" «{rune}»" : "";
                        // Format example: U+00B7 «·», riga 3.
                        unavailable.Add($"U+{(uint)rune.Value:X4}{detail}, riga {lineNumber}");
                    }
                }
            }
        }
        // All failures are gathered before the throw, so one message lists up to eight signs and
        // the count of the rest. Example: 11 failing signs lists 8 and reports 3 more.
        if (unavailableCount > 0)
        {
            var extra = unavailableCount > 8
                ? $" Altri segni da verificare: {unavailableCount - 8}." : "";
            // The middle-dot advice appears only for talbelix-it6.utb, and its wording depends on
            // whether the recurring-decimal option is already on.
            throw new BraillePreparationException(
                "La tabella Braille non produce celle leggibili per questi segni. " +
                string.Join(". ", unavailable) +
                 $".{extra} Le righe si riferiscono al testo preparato per il Braille. " +
                "Cerca i segni nel documento e verifica la trascrizione prima di riprovare." +
                (hasLinkScriptCharacters ? " Per un apice o pedice in una formula, seleziona la formula intera nel documento. Nella preparazione Braille assegna alla selezione il contesto Matematica oppure Chimica e riprova. Per una lettura in parole dei pedici e degli apici numerici puoi creare dal documento una copia testuale accessibile." : "") +
                (hasMidlinePeriodContinuation && table == "talbelix-it6.utb"
                    ? italianRecurringDecimals
                        ? " Il punto mediano segnalato esce dalla convenzione dei decimali periodici. Per un prodotto usa ×."
                        : " Se il punto mediano indica cifre periodiche, attiva "+
                          "«Punto mediano come inizio del periodo nei numeri decimali» "+
                          "nelle opzioni di composizione. Per un prodotto usa ×."
                    : ""));
        }
    }

    /// Rejects oversized text, broken surrogate pairs and control characters other than line breaks.
    internal static void ValidateSourceText(string text)
    {
        // Length is checked before the scan, so oversized input fails before any per-character
        // work.
        if (text.Length > MaximumSourceUnits)
            throw new BraillePreparationException("Documento oltre il limite dell'anteprima: un milione di unità UTF-16.");
        for (var index = 0; index < text.Length; index++)
        {
            var current = text[index];
            if (char.IsHighSurrogate(current))
            {
                // The pre-increment consumes the low surrogate, so the loop's own increment then
                // moves past the whole pair.
                if (index + 1 >= text.Length || !char.IsLowSurrogate(text[++index]))
                    throw new BraillePreparationException("Il testo contiene una sequenza Unicode non valida.");
                continue;
            }
            // A low surrogate reached here has no high surrogate before it.
            if (char.IsLowSurrogate(current))
                throw new BraillePreparationException("Il testo contiene una sequenza Unicode non valida.");
            // CR and LF pass because Prepare unifies them later; tab and every other control
            // character are rejected.
            if (char.IsControl(current) && current is not ('\r' or '\n'))
                throw new BraillePreparationException(
                    "Il testo contiene tabulazioni o caratteri di controllo non supportati. Convertirli esplicitamente prima della trascrizione.");
        }
    }

    /// Verifies every table byte that guides native parsing before constructing liblouis.
    internal static Dictionary<string, string> BuildTableManifest(LibLouisConfiguration configuration)
    {
        // A configuration error message is rethrown as it is, before any file is touched.
        if (configuration.ConfigurationError is { } rejected)
            throw new BraillePreparationException(rejected);
        // Relative paths are refused, so resolution cannot depend on the working directory.
        if (!Path.IsPathFullyQualified(configuration.LibraryPath) ||
            !Path.IsPathFullyQualified(configuration.TablesDirectory))
            throw new BraillePreparationException("Specificare percorsi assoluti della libreria e delle tabelle Liblouis.");
        // The native library is hashed first, separately from the table manifest.
        VerifyFile(configuration.LibraryPath, configuration.LibrarySha256);
        // The manifest must hold between 1 and 1024 entries; a null manifest also fails this
        // pattern.
        if (configuration.TableSha256 is not { Count: > 0 and <= 1024 })
            throw new BraillePreparationException("Serve un manifest esplicito delle tabelle e delle dipendenze, con SHA-256.");
        // The main table's manifest digest must equal MainTableSha256, ignoring letter case, so
        // the two settings cannot disagree.
        if (!configuration.TableSha256.TryGetValue(configuration.MainTableFileName, out var mainDigest) ||
            !string.Equals(mainDigest, configuration.MainTableSha256, StringComparison.OrdinalIgnoreCase))
            throw new BraillePreparationException("Il manifest deve includere l'hash verificato della tabella principale configurata.");
        var fullTablesDirectory = Path.GetFullPath(configuration.TablesDirectory);
        // The tables directory must not be a reparse point; VerifyFile applies the same rule to
        // each file.
        if (!Directory.Exists(fullTablesDirectory) ||
            (File.GetAttributes(fullTablesDirectory) & FileAttributes.ReparsePoint) != 0)
            throw new BraillePreparationException("La cartella delle tabelle deve esistere e non essere un collegamento simbolico.");
        var tables = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (file, expected) in configuration.TableSha256)
        {
            // Names may contain only ASCII letters, digits, dot, hyphen and underscore, so no name
            // carries a directory separator; . and .. are refused explicitly.
            if (string.IsNullOrWhiteSpace(file) ||
                file.Any(static character => !char.IsAsciiLetterOrDigit(character) && character is not '.' and not '-' and not '_') ||
                file is "." or "..")
                throw new BraillePreparationException("Il manifest accetta solo nomi semplici di file, senza directory.");
            var path = Path.Combine(fullTablesDirectory, file);
            VerifyFile(path, expected);
            tables.Add(file, path);
        }
        // The main table's path is present because its name was checked in the manifest above. The
        // decoder throws on invalid UTF-8 bytes.
        var tableText = File.ReadAllText(tables[configuration.MainTableFileName], new UTF8Encoding(false, true));
        // Header markers are matched as plain substrings anywhere in the file: case-sensitive,
        // except monza, which ignores case.
        if (!tableText.Contains("#+language: it", StringComparison.Ordinal) ||
            !tableText.Contains("#+type: literary", StringComparison.Ordinal) ||
            !tableText.Contains("#+dots: 6", StringComparison.Ordinal) ||
            !tableText.Contains("monza", StringComparison.OrdinalIgnoreCase))
            throw new BraillePreparationException(
                "La tabella configurata non dichiara il profilo letterario italiano a sei punti con riferimento Monza previsto.");
        return tables;
    }

    private static void VerifyFile(string path, string? expectedSha256)
    {
        // Requires exactly 64 hex digits in either case; null or shorter values fail.
        if (expectedSha256 is null or { Length: not 64 } || expectedSha256.Any(static c => !Uri.IsHexDigit(c)))
            throw new BraillePreparationException("Ogni dipendenza richiede un hash SHA-256 completo verificato.");
        if (!File.Exists(path))
            throw new BraillePreparationException("Dipendenza Liblouis assente: " + Path.GetFileName(path) + ".");
        // Symbolic links are refused even when their target would hash correctly.
        if ((new FileInfo(path).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new BraillePreparationException("Le dipendenze Liblouis non possono essere collegamenti simbolici.");
        using var stream = File.OpenRead(path);
        // ToHexString produces upper case, so the comparison ignores case and the manifest may use
        // either.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new BraillePreparationException(
                "Hash SHA-256 diverso dal manifest per " + Path.GetFileName(path) + ". Trascrizione interrotta.");
    }
}
