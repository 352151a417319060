/*
 * Converts a plain-text proof and its character legend into Unicode Braille, and checks the
 * declared Word languages of a paragraph before Italian transcription. LegendMap.Load decodes the
 * legend using a byte order mark or else the chosen encoding. It parses each "character
 * punto/punti digits" line into a cell in the U+2800 block and keeps a hash of the raw legend
 * bytes. ToBraille decodes a proof with the same Decode rules and replaces each character through
 * that map. ScriptDetector walks a paragraph's runs, classifies each rune by code point range, and
 * throws when foreign-language text lies outside the supplied context ranges.
 */
using System.Runtime;
using System.Security.Cryptography;
using CompoundFile;
using System.Text;
using System.Text.RegularExpressions;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Core.Braille
{
    /// <summary>Opzioni di lettura di una bozza Braille WinTalBra.</summary>
    /// <param name="Encoding">Codifica della bozza: UTF-8, Windows‑1252 o DOS‑850.</param>
    /// <param name="ExpectedPages">Numero atteso di pagine.</param>
    public sealed record WinTalBraProofOptions(
        WinTalBraProofEncoding Encoding,
        int ExpectedPages
    );
}

namespace BrailleColumnTablePreparation
{
    /// <summary>La legenda dei caratteri dichiara la cella Braille dei simboli della bozza.</summary>
    internal sealed partial class LegendMap
    {
        /// <summary>
        /// Size limit for a legend, 64 KiB. Load reads one byte more than this, so a full buffer
        /// proves the limit was exceeded.
        /// </summary>
        internal const int MaximumBytes = 1024 * 64;
        /// <summary>
        /// Maps each legend character to its Braille cell character in the U+2800 block. The space
        /// character is always present and maps to the blank cell.
        /// </summary>
        private readonly Dictionary<
            char,
            char
        > _mappings;

        /// <summary>
        /// Uppercase hex SHA-256 of the raw legend bytes, byte order mark included, computed before
        /// decoding.
        /// </summary>
        internal string Sha256 { get; }
        internal int CharacterCount =>
            _mappings.Count;
        /// <summary>
        /// Counts distinct cells, so two characters declared with the same dots count once. The
        /// blank cell of the built-in space mapping is counted too.
        /// </summary>
        internal int PatternCount =>
            _mappings.Values.Distinct().Count();

        private LegendMap(
            Dictionary<
                char,
                char
            > mappings,
            string sha256
        )
        {
            _mappings = mappings;
            Sha256 = sha256;
        }

        /// <summary>
        /// Matches a first non-space character, then whitespace, then "punto" or "punti" as a whole
        /// word. Lines that do not match are ignored rather than rejected.
        /// </summary>
        [GeneratedRegex(
            @"^\s*(\S)\s+punt[oi]\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        )]
        private static partial Regex CharacterPattern();

        /// <summary>
        /// Reads, decodes and parses a legend stream, throwing BraillePreparationException on
        /// oversize input, bad bytes, malformed dot lists or conflicting entries.
        /// </summary>
        internal static LegendMap Load(
            Stream source,
            WinTalBraProofEncoding encoding
        )
        {
            // The buffer is MaximumBytes + 1 long. A 65536-byte file gives count 65536 < 65537 and
            // is accepted, while anything longer fills the buffer and is rejected.
            var bytes = new byte[MaximumBytes + 1];
            int count = source.ReadAtLeast(
                bytes,
                bytes.Length,
                false
            );
            // ReadAtLeast with throwOnEndOfStream false returns fewer bytes at end of stream, so
            // only an oversize source reaches the full buffer length.
            if (count == bytes.Length)
                throw new BraillePreparationException(
                    "La legenda della bozza WinTalBra supera 64 KiB."
                );
            var content = bytes.AsSpan(0, count);
            var (text, _) = Decode(content, encoding, "legenda");
            using var reader = new StringReader(text);
            // The space entry is seeded so proofs can contain blanks without a legend line, and so
            // a count of 1 at the end means no line was parsed.
            var mappings = new Dictionary<
                char,
                char
            >
            {
                [' '] = '\u2800'
            };
            int lineNumber = 0;
            while (true)
            {
                var line = reader.ReadLine();
                lineNumber++;
                if (line == null)
                {
                    break;
                }
                // Only the leading part of the line is matched here; the dot digits are parsed by
                // hand from the rest.
                var match = CharacterPattern()
                    .Match(line);
                if (
                    !match.Success
                )
                {
                    continue;
                }

                char character = match.Groups[1]
                    .Value[0];
                // Takes the text after "punto"/"punti" with leading blanks removed. It is empty
                // when the match reaches the end of the line, and then the empty-digits check
                // below throws.
                var remainder =
                    match.Length < line.Length
                    ? line.AsSpan(match.Length,
                        line.Length - match.Length)
                    .TrimStart()
                    : [];
                // Counts the leading run of ASCII digits in the remainder; any text after them
                // must start with whitespace.
                int digits = 0;

                while (digits < remainder.Length && char.IsAsciiDigit(remainder[digits]))
                {
                    digits++;
                }

                // Rejects control and lone surrogate characters (proof text is mapped one UTF-16
                // unit at a time), a missing dot list, and digits glued to other text such as
                // "12a".
                if (
                    char.IsControl(character) || char.IsSurrogate(character) ||
                    remainder[..digits].IsEmpty ||
                    (
                        digits < remainder.Length && !char.IsWhiteSpace(remainder[digits])
                    )
                )
                {
                    throw LegendError(lineNumber);
                }

                // Builds the cell as a bit mask, dot n setting bit n-1, the standard Unicode
                // Braille layout.
                int cells = 0;
                foreach (char digit in remainder[..digits])
                {
                    if (digit is < '1' or > '6')
                    {
                        throw LegendError(lineNumber);
                    }

                    // Worked example: "punti 125" gives 1 + 2 + 16 = 19. Digits 0, 7, 8 and 9 were
                    // already rejected, and a repeated dot such as "11" throws.
                    int bit = 1 << (digit - '1');
                    if ((cells & bit) != 0)
                    {
                        throw LegendError(lineNumber);
                    }

                    cells |= bit;
                }

                // With mask 19 this yields U+2813. An empty mask cannot occur because at least one
                // digit is required.
                char translatedCharacter = (char)(0x2800 + cells);
                // A character repeated with the same cell is accepted; only a different cell for
                // the same character is an error.
                if (
                    mappings.TryGetValue(
                        character,
                        out char previous
                    ) &&
                    previous != translatedCharacter
                )
                {
                    throw new BraillePreparationException(
                        $"Legenda WinTalBra, riga {lineNumber}: U+{(int)character:X4} è associato a due celle diverse."
                    );
                }

                mappings[character] = translatedCharacter;
            }
            // Only the seeded space is present, meaning no line of the legend matched the expected
            // form.
            if (mappings.Count == 1)
            {
                throw new BraillePreparationException("Nella legenda mancano le associazioni carattere-punti. Scegli Caratteri di bozza.txt della stessa conversione.");
            }

            // The hash covers the bytes as read, so two legends with the same text in different
            // encodings hash differently.
            return new(
                mappings,
                Convert.ToHexString(SHA256.HashData(content))
            );
        }

        /// <summary>
        /// Decodes a proof and returns its text with every character replaced by its cell, together
        /// with the encoding name used by Decode.
        /// </summary>
        internal (
            string Text,
            string
        )
        ToBraille(
            byte[] bytes,
            WinTalBraProofEncoding encoding
        )
        {
            var (decoded, encoding_name) = Decode(
                bytes,
                encoding,
                "bozza"
            );
            var transcribed = new char[decoded.Length];
            for (int i = 0;
                 i < decoded.Length;
                 i++)
            {
                var character = decoded[i];
                // Line feed, form feed and carriage return pass through unchanged so the line and
                // page breaks of the proof survive.
                if (character is '\n' or '\f' or '\r')
                {
                    transcribed[i] = character;
                }
                else if (!_mappings.TryGetValue(character, out transcribed[i]))
                {
                    // The position is the 1-based UTF-16 index in the decoded text, not a byte
                    // offset in the file.
                    throw new BraillePreparationException($"Bozza WinTalBra, posizione {i + 1}: U+{(int)character:X4} non è nella legenda. Controlla codifica e coppia di file.");
                }
            }
            // The output has exactly as many characters as the decoded text, one cell or break per
            // input unit.
            return (new(transcribed), encoding_name);
        }

        /// <summary>
        /// A byte order mark overrides the chosen encoding. Order matters: FF FE 00 00 is checked
        /// as UTF-32 before the two-byte FF FE rule, which catches only inputs shorter than 4
        /// bytes. Without a mark, the option picks CP1252, CP850 or strict UTF-8.
        /// </summary>
        private static (string Text, string EncodingName) Decode(
            ReadOnlySpan<byte> bytes,
            WinTalBraProofEncoding encoding,
            string part
        )
        {
            // skip is the length of the recognised byte order mark, so the mark never reaches the
            // decoded text.
            Encoding result;
            string name;
            int skip;
            (result, name, skip) = bytes.Length switch
            {
                >= 4 when bytes[0] == 0xff && bytes[1] == 0xfe && (bytes[2] != 0 || bytes[3] != 0) =>
                    (new UnicodeEncoding(false, false, true), "UTF-16 LE con BOM", 2),
                >= 4 when bytes[0] == 0xff && bytes[1] == 0xfe && bytes[2] == 0 && bytes[3] == 0 =>
                    throw new BraillePreparationException($"La {part} WinTalBra dichiara UTF-32. Usa una copia UTF-8 o la codifica originale."),
                >= 4 when bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0xfe && bytes[3] == 0xff =>
                    throw new BraillePreparationException($"La {part} WinTalBra dichiara UTF-32. Usa una copia UTF-8 o la codifica originale."),
                >= 3 when bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf =>
                    (new UTF8Encoding(false, true), "UTF-8 con BOM", 3),
                >= 2 when bytes[0] == 0xff && bytes[1] == 0xfe =>
                    (new UnicodeEncoding(false, false, true), "UTF-16 LE con BOM", 2),
                >= 2 when bytes[0] == 0xfe && bytes[1] == 0xff =>
                    (new UnicodeEncoding(true, false, true), "UTF-16 BE con BOM", 2),
                _ when encoding == WinTalBraProofEncoding.Windows1252 => (Code(1252), "Windows CP1252",
                    0),
                _ when encoding == WinTalBraProofEncoding.Dos850 => (Code(850), "DOS CP850", 0),
                _ when encoding == WinTalBraProofEncoding.Utf8 =>
                    (new UTF8Encoding(false, true), "UTF-8", 0),
                _ => throw new BraillePreparationException("Scegli una codifica WinTalBra supportata.")
            };
            // Every decoder chosen above is strict, so invalid bytes raise
            // DecoderFallbackException instead of being replaced.
            try
            {
                return (result.GetString(bytes[skip..]), name);
            }
            catch (DecoderFallbackException exception)
            {
                throw new BraillePreparationException($"La {part} WinTalBra contiene byte non validi per {name}.", exception);
            }
        }

        /// <summary>
        /// Fetches a code page from the code-pages provider with exception fallbacks, making CP1252
        /// and CP850 decoding strict as well.
        /// </summary>
        private static Encoding Code(
            int codePage
        ) =>
            CodePagesEncodingProvider.Instance.GetEncoding(codePage,
                EncoderFallback
                    .ExceptionFallback,
                DecoderFallback
                    .ExceptionFallback)!;

        /// <summary>
        /// Shared error for malformed dot lists, naming the 1-based legend line.
        /// </summary>
        private static
            BraillePreparationException
            LegendError(
                int line
            ) => new(
                $"Legenda WinTalBra, riga {line}: servono punti distinti da 1 a 6 per ogni carattere.");
    }

    /// <summary>
    /// Checks that text declared in a non-Italian language in Word is covered by an ordinary
    /// context range before transcription.
    /// </summary>
    internal static class ScriptDetector
    {
        /// <summary>
        /// Classifies a code point by fixed ranges. Complex ranges are tested first, then East
        /// Asian ranges (which include non-letters), then Latin ranges for letters only. Any other
        /// letter is Undetermined.
        /// </summary>
        private static ScriptKind Script(
            System.Text.Rune rune
        )
        {
            int value = rune.Value;
            if ((value is >= 0x0590 and <= 0x08ff) ||
                (value is >= 0xfb1d and <= 0xfdff) ||
                (value is >= 0xfe70 and <= 0xfeff) ||
                (value is >= 0x10ec0 and <= 0x10eff) ||
                (value is >= 0x1ee00 and <= 0x1eeff))
            {
                return ScriptKind.Complex;
            }

            if (
                (value is >= 0x1100 and <= 0x11ff) ||
                (value is >= 0x2e80 and <= 0x2fdf) ||
                (value is >= 0x3000 and <= 0x31ff) ||
                (value is >= 0x3400 and <= 0x4dbf) ||
                (value is >= 0x4e00 and <= 0x9fff) ||
                (value is >= 0xa960 and <= 0xa97f) ||
                (value is >= 0xac00 and <= 0xd7ff) ||
                (value is >= 0xf900 and <= 0xfaff) ||
                (value is >= 0xff61 and <= 0xffdc) ||
                (value is >= 0x1aff0 and <= 0x1b16f) ||
                (value is >= 0x1f200 and <= 0x1f2ff) ||
                (value is >= 0x20000 and <= 0x2ee5f) ||
                (value is >= 0x2f800 and <= 0x2fa1f) ||
                (value is >= 0x30000 and <= 0x3347f)
            )
            {
                return ScriptKind.EastAsian;
            }

            // Digits, punctuation and symbols outside the ranges above are Common and may later
            // inherit a neighbour's script.
            if (!Rune.IsLetter(rune)) return ScriptKind.Common;
            if
            (
                value <= 0x052f ||
                (value is >= 0x1c80 and <= 0x1c8f) ||
                (value is >= 0x1d00 and <= 0x1dbf) ||
                (value is >= 0x1e00 and <= 0x1fff) ||
                (value is >= 0x2c60 and <= 0x2c7f) ||
                (value is >= 0xa640 and <= 0xa69f) ||
                (value is >= 0xa720 and <= 0xa7ff) ||
                (value is >= 0xab30 and <= 0xab6f) ||
                (value is >= 0xff21 and <= 0xff5a)
            )
            {
                return ScriptKind.Latin;
            }

            return ScriptKind.Undetermined;
        }

        /// <summary>
        /// Null, blank, "it" and any "it-" tag count as Italian. For example "it-CH" is not
        /// foreign, while "en-US" and "ita" are.
        /// </summary>
        private static bool IsForeignLanguage(
            string? language
        ) =>
            !string.IsNullOrWhiteSpace(language) &&
            !language.Equals(
                "it",
                StringComparison.OrdinalIgnoreCase
            ) &&
            !language.StartsWith(
                "it-",
                StringComparison.OrdinalIgnoreCase
            );

        /// <summary>
        /// Throws when a rune in a foreign-language run is not wholly inside a context range. The
        /// offset counts UTF-16 units over all runs, including skipped ones, so it must match the
        /// offsets used in contexts.
        /// </summary>
        internal static void ApplyLanguageContexts(
            Paragraph paragraph,
            string documentLanguage,
            int number,
            IReadOnlyList<BrailleContextRange> contexts
        )
        {
            // Running UTF-16 offset of the current rune in the whole paragraph text.
            var offset = 0;
            int contextIndex = 0;
            // contextIndex only moves forward, so contexts must be ordered by CharacterOffset for
            // later runs to find their range.
            foreach (var run in paragraph.EffectiveRuns)
            {
                var format = WordRunLanguages.FromFormatting(run.Formatting);
                string runLanguage = format.Latin ?? documentLanguage;
                bool hasScriptLanguage = format.ComplexScript is not null ||
                                         format.EastAsian is not null;
                // Reset per run, so a trailing mark cannot inherit the script of the previous run.
                var inheritedScript = ScriptKind.Common;
                // Formula runs and runs with no foreign Latin, complex or East Asian language are
                // skipped entirely, but their length still advances the offset.
                if (run.Formula is not null ||
                    (!IsForeignLanguage(runLanguage) &&
                     !IsForeignLanguage(format.ComplexScript) &&
                     !IsForeignLanguage(format.EastAsian)))
                {
                    offset += run.Text.Length;
                    continue;
                }

                // Runes keep surrogate pairs together, so a supplementary character advances the
                // offset by 2.
                foreach (var rune in run.Text.EnumerateRunes())
                {
                    int characterOffset = offset;
                    offset += rune.Utf16SequenceLength;
                    // Whitespace breaks inheritance, so a mark after a space does not take the
                    // script of the previous word.
                    if (Rune.IsWhiteSpace(rune))
                    {
                        inheritedScript = ScriptKind.Common;
                        continue;
                    }

                    // Drops contexts that end at or before this rune; a context covering [10, 15)
                    // is passed once the rune starts at 15.
                    while (contextIndex < contexts.Count &&
                           contexts[contextIndex].CharacterOffset +
                           contexts[contextIndex].Length <=
                           characterOffset)
                    {
                        contextIndex++;
                    }

                    // The rune must lie wholly inside the current context. With a context at 10 of
                    // length 5, a one-unit rune at 14 ends at 15 and is covered, while a two-unit
                    // rune at 14 ends at 16 and is not.
                    bool inOrdinaryContext = contextIndex < contexts.Count &&
                                             contexts[contextIndex]
                                                 .CharacterOffset <=
                                             characterOffset &&
                                             !(contexts[contextIndex]
                                                   .CharacterOffset +
                                               contexts[
                                                   contextIndex]
                                               .Length <
                                               offset);
                    // Without complex-script or East Asian language properties, the run's Latin
                    // language (or the document language) decides.
                    string segmentLanguage = runLanguage;
                    if (hasScriptLanguage)
                    {
                        var script = Script(rune);
                        var category = Rune.GetUnicodeCategory(rune);
                        // Marks and closing punctuation take the script of the previous rune, so a
                        // "." after a Complex-range letter counts as Complex and uses the
                        // complex-script language.
                        if (script == ScriptKind.Common &&
                            category
                                is System.Globalization.UnicodeCategory.NonSpacingMark
                                or
                                System.Globalization.UnicodeCategory
                                    .SpacingCombiningMark
                                or
                                System.Globalization.UnicodeCategory
                                    .EnclosingMark
                                or
                                System.Globalization.UnicodeCategory
                                    .ClosePunctuation
                                or
                                System.Globalization.UnicodeCategory
                                    .FinalQuotePunctuation
                                or
                                System.Globalization.UnicodeCategory
                                    .OtherPunctuation)
                        {
                            script = inheritedScript;
                        }

                        // Common runes leave the inherited script unchanged, so a run of marks
                        // keeps the last real script.
                        if (script != ScriptKind.Common) inheritedScript = script;
                        // East Asian and Complex runes use the matching Word property, falling
                        // back to the run language when it is unset.
                        if (script == ScriptKind.EastAsian)
                            segmentLanguage = format.EastAsian ?? runLanguage;
                        else if (script == ScriptKind.Complex)
                            segmentLanguage = format.ComplexScript ?? runLanguage;
                        else if (!inOrdinaryContext &&
                                 script == ScriptKind.Undetermined &&
                                 (IsForeignLanguage(format.ComplexScript) ||
                                  IsForeignLanguage(format.EastAsian)))
                        {
                            // An Undetermined letter gives no reliable language when the run
                            // declares foreign script languages, so it is refused unless a context
                            // covers it.
                            throw new BraillePreparationException(
                                $"Paragrafo {number}: la scrittura del brano e le sue lingue Word richiedono una verifica prima della trascrizione italiana."
                            );
                        }
                    }

                    // Any rune resolving to a foreign language outside a context stops
                    // preparation; Italian text needs no context.
                    if (!inOrdinaryContext && IsForeignLanguage(segmentLanguage))
                    {
                        throw new BraillePreparationException(
                            $"Paragrafo {number}: lingua dichiarata {segmentLanguage} senza un trascrittore letterario disponibile. Verificare i metadati o assegnare contesti appropriati."
                        );
                    }
                }
            }
        }

        private enum ScriptKind
        {
            Latin,
            EastAsian,
            Complex,
            Common,
            Undetermined
        }
    }
}
