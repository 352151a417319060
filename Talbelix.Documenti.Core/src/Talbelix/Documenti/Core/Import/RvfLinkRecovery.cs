/*
 * Recovers hyperlink targets and checkpoints from RVF formatting data by pairing per-style Jump
 * flags with quoted tag tokens. ReadTextStyles (or ReadHexTextStyles) fills a per-style Jump table
 * and a fallback reason message, and Resolve then looks up a run's style index in that table. Only
 * one style collection is accepted per instance, and a second read clears the table.
 * DecodeTagToken and EncodeTagToken are inverse framings of a tag on one text line, and decoded
 * tags and checkpoint names must be encodable as UTF-8 and valid as XML text.
 */
using System.Text;
using System.Xml;
using CompoundFile;

namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// Recupero sicuro dei collegamenti da alcune versioni storiche di RVF.
///
/// Questo componente legge esclusivamente i dati di formato recuperati dal
/// decompressore RVF: Jump nelle collezioni carattere, riferimenti per run e
/// tag tra virgolette.
/// </summary>
public sealed class RvfLinkRecovery
{
    /// <summary>
    /// Upper bound on decoded tag length; the raw token limit is derived from it.
    /// </summary>
    public const int MaximumTagCharacters = 65_536;
    public const int MaximumBookmarkCharacters = 256;

    /// <summary>
    /// Throws on unpaired surrogates instead of substituting them, so ValidateXmlCharacters can
    /// reject text that cannot be exported.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Entry N holds style N's Jump value, or null when that style has no boolean Jump.
    /// </summary>
    private IReadOnlyList<bool?> _jumps = Array.Empty<bool?>();
    private bool _stylesSeen;
    /// <summary>
    /// Message reported by Resolve when a tag is present but the style index has no table entry;
    /// ReadTextStyles replaces it after each read.
    /// </summary>
    private string _styleProblem = "Collezione di stili carattere non disponibile: nessun collegamento dedotto.";
    /// <summary>
    /// Incremented on every read attempt, including failed and ambiguous ones.
    /// </summary>
    private long _styleRevision;

    /// <summary>
    /// Versione monotona dell'ultimo esito di lettura delle collezioni carattere.
    /// </summary>
    internal long StyleRevision => _styleRevision;

    /// <summary>
    /// Copies the jump table into a new array and carries the current problem message across.
    /// </summary>
    internal RvfLinkRecovery Clone() => new()
    {
        _jumps = _jumps.ToArray(),
        _styleProblem = _styleProblem,
    };

    /// <summary>
    /// Legge la prima collezione carattere disponibile.  Istanze multiple impediscono
    /// di assumere una corrispondenza unica, quindi ogni riferimento resta conservato
    /// senza attivare il Jump.
    /// </summary>
    public bool ReadTextStyles(byte[] block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // The revision increases before any outcome, so callers see a change even when the read
        // fails.
        _styleRevision++;

        // Once any collection has been read, each later one empties the table, so every tagged
        // Resolve reports the ambiguity message.
        if (_stylesSeen)
        {
            _jumps = Array.Empty<bool?>();
            _styleProblem = "Collezioni carattere multiple: associazione Jump ambigua, collegamenti non applicati.";
            return false;
        }
        _stylesSeen = true;

        try
        {
            var styles = new StyleCollection.StyleBlockReader(block).ReadStyleCollection();
            // Maps each style in order to its Jump flag, so list position equals style index.
            _jumps = styles.Select(static style => style.TryGetValue("Jump", out var value) && value is bool jump ? jump : (bool?)null).ToArray();
            _styleProblem = "Riferimento a uno stile carattere non riconosciuto.";
            return true;
        }
        catch (Exception error) when (error is InvalidDataException or DecoderFallbackException or XmlException)
        {
            _jumps = Array.Empty<bool?>();
            _styleProblem = "Collezione carattere non decodificabile: nessun collegamento applicato. " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Oversized or malformed hex still goes through ReadTextStyles with an empty block. It
    /// therefore uses up the one accepted read and bumps the revision. 4,194,304 hex digits decode
    /// to 2,097,152 bytes.
    /// </summary>
    public bool ReadHexTextStyles(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        if (hex.Length > 4_194_304)
        {
            return ReadTextStyles(Array.Empty<byte>());
        }

        try
        {
            return ReadTextStyles(Convert.FromHexString(hex));
        }
        catch (FormatException)
        {
            return ReadTextStyles(Array.Empty<byte>());
        }
    }

    public RvfLinkResolution Resolve(int? styleIndex, string? rawTagToken)
    {
        var decodedTag = DecodeTagToken(rawTagToken);
        // The unsigned cast also rejects negatives: -1 becomes 4294967295, which is never below
        // Count.
        bool? jump = styleIndex is { } index && (uint)index < _jumps.Count ? _jumps[index] : null;
        // With no tag (token "0" or an empty quoted string), no URL is produced. The Jump value is
        // still reported.
        if (string.IsNullOrEmpty(decodedTag))
        {
            return new RvfLinkResolution(
                null,
                decodedTag,
                jump,
                jump == true
                    ? "Jump presente senza destinazione esplicita: conservato senza creare un URL."
                    : "Nessuna destinazione esplicita nel tag.");
        }

        // A tag whose style has no table entry reports the stored problem, which explains why the
        // table is empty or why the index is unknown.
        if (styleIndex is not { } selectedIndex || selectedIndex < 0 || selectedIndex >= _jumps.Count)
        {
            return new RvfLinkResolution(null, decodedTag, null, _styleProblem);
        }
        if (jump != true)
        {
            return new RvfLinkResolution(null, decodedTag, jump, "Tag conservato come dato inerte: Jump non è esplicitamente vero per questo stile.");
        }
        // Only destinations accepted here reach ValidateDestination, and its result becomes the
        // URL.
        if (!DocumentLinkEditing.IsSupportedDestination(decodedTag))
        {
            return new RvfLinkResolution(null, decodedTag, true, "Destinazione non supportata o ambigua: tag conservato senza attivare collegamenti interni, file o altri protocolli.");
        }

        return new RvfLinkResolution(
            DocumentLinkEditing.ValidateDestination(decodedTag),
            decodedTag,
            true,
            "Destinazione esplicita recuperata; nessun indirizzo è stato aperto.");
    }

    /// <summary>
    /// Decodifica il tag RVF tra virgolette e le relative virgolette doppie.
    /// `0` è riservato all'assenza di tag; una stringa vuota verificata è conservata.
    /// </summary>
    public static string? DecodeTagToken(string? token)
    {
        // Resolve and TryReadCheckpoint pass their token straight through, so a null token fails
        // here.
        ArgumentNullException.ThrowIfNull(token);
        if (token == "0")
        {
            return null;
        }
        // Each character can be a doubled quote, plus the two outer quotes: 65,536 × 2 + 2 =
        // 131,074 raw characters at most.
        if (token.Length < 2 || token.Length > MaximumTagCharacters * 2L + 2L || token[0] != '"' || token[^1] != '"')
        {
            throw new InvalidDataException("Tag RVF non riconosciuto o oltre i limiti: atteso zero o stringa tra virgolette.");
        }

        // Caps the initial buffer so an oversized token cannot force a large allocation.
        var decoded = new StringBuilder(Math.Min(token.Length, MaximumTagCharacters));
        for (var i = 1; i < token.Length - 1; i++)
        {
            var value = token[i];
            if (value == '"')
            {
                // The pairing quote must lie inside the outer quotes. For the token """ the inner
                // quote at index 1 has only the closing quote after it, so decoding throws.
                if (i + 1 >= token.Length - 1 || token[i + 1] != '"')
                {
                    throw new InvalidDataException("Virgolette del tag RVF non raddoppiate.");
                }
                // Skips the second quote of the pair so that only one quote is appended. For
                // example, "a""b" decodes to a"b.
                i++;
            }
            else if (value is '\n' or '\r')
            {
                throw new InvalidDataException("Riga di tag RVF interrotta da un separatore non codificato.");
            }

            // Control characters 1 and 2 stand for CR and LF, which cannot appear raw on the line.
            decoded.Append(value switch
            {
                '\u0001' => '\r',
                '\u0002' => '\n',
                _ => value,
            });
            // Checked after each append, so decoding stops as soon as the limit is passed.
            if (decoded.Length > MaximumTagCharacters)
            {
                throw new InvalidDataException("Tag RVF oltre il limite di caratteri conservabili.");
            }
        }

        var result = decoded.ToString();
        ValidateXmlCharacters(result);
        return result;
    }

    /// <summary>
    /// Codifica un tag come una riga testuale indipendente dalla piattaforma.
    /// </summary>
    public static string EncodeTagToken(string? value)
    {
        // Null and empty both encode as "0", which DecodeTagToken returns as null.
        if (string.IsNullOrEmpty(value))
        {
            return "0";
        }
        if (value.Length > MaximumTagCharacters)
        {
            throw new InvalidDataException("Tag RVF oltre il limite di caratteri conservabili.");
        }
        ValidateXmlCharacters(value);
        // Quotes are doubled first, then CR and LF become control characters 1 and 2, mirroring
        // the decoder.
        return "\"" +
            value.Replace("\"", "\"\"", StringComparison.Ordinal)
                .Replace('\r', '\u0001')
                .Replace('\n', '\u0002') +
            "\"";
    }

    /// <summary>
    /// Legge un checkpoint formato da una sola riga con il nome e da due flag
    /// espliciti `0` o `1`.
    /// </summary>
    public static bool TryReadCheckpoint(
        string? rawTagToken,
        IReadOnlyList<string> trailingFields,
        IReadOnlyList<string> lines,
        out RvfRecoveredCheckpoint? checkpoint,
        out string reason)
    {
        ArgumentNullException.ThrowIfNull(trailingFields);
        ArgumentNullException.ThrowIfNull(lines);
        checkpoint = null;
        string? decodedTag;
        try
        {
            decodedTag = DecodeTagToken(rawTagToken);
        }
        catch (InvalidDataException error)
        {
            reason = error.Message;
            return false;
        }
        // Both flags must be exactly "0" or "1", and the name must occupy exactly one line.
        if (trailingFields.Count != 2 ||
            trailingFields.Any(static field => field != "0" && field != "1") ||
            lines.Count != 1)
        {
            reason = "Checkpoint fuori dal framing verificato: occorrono una riga e due flag booleani espliciti.";
            return false;
        }

        var rawName = lines[0];
        // The substitution below replaces characters one for one, so this length check also bounds
        // the decoded name.
        if (rawName is null || rawName.Length > MaximumBookmarkCharacters || rawName.Contains('\r') || rawName.Contains('\n'))
        {
            reason = "Nome del checkpoint mancante, eccessivo o con separatori di riga non codificati.";
            return false;
        }

        var name = rawName
            .Replace('\u0001', '\r')
            .Replace('\u0002', '\n');
        try
        {
            ValidateXmlCharacters(name);
        }
        catch (InvalidDataException error)
        {
            reason = error.Message;
            return false;
        }

        // CR and LF from the substitution are control characters, so any name containing them is
        // rejected here too.
        if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl))
        {
            reason = "Nome del checkpoint vuoto o con caratteri di controllo: conservato senza creare un segnalibro.";
            return false;
        }

        checkpoint = new RvfRecoveredCheckpoint(name, decodedTag, trailingFields[0] == "1" ? 1 : 0, trailingFields[1] == "1" ? 1 : 0);
        // Only a checkpoint with no tag and both flags 0 gets the applicable message. Other forms
        // still return true, with a message asking that the data be preserved.
        reason = decodedTag is null && checkpoint.FirstFlag == 0 && checkpoint.SecondFlag == 0
            ? "Checkpoint riconosciuto; applicabile soltanto all'inizio esatto del paragrafo dell'item seguente."
            : "Checkpoint decodificato ma tag o flag avanzati non applicati; conservare i dati originali.";
        return true;
    }

    private static void ValidateXmlCharacters(string text)
    {
        try
        {
            // The byte count is discarded; the call is made only for the exception raised on
            // unencodable text.
            _ = Utf8.GetByteCount(text);
            XmlConvert.VerifyXmlChars(text);
        }
        catch (Exception error) when (error is EncoderFallbackException or XmlException)
        {
            // Both failure kinds are rethrown as InvalidDataException, which callers such as
            // TryReadCheckpoint catch.
            throw new InvalidDataException("Testo del tag o checkpoint RVF non valido o non esportabile.", error);
        }
    }
}
