/*
 * Builds an ASCII text copy of an English document for translation into Braille. Prepare turns the
 * document into bytes only when nothing would be lost in plain text. In order, it checks the
 * declared source and confirmation, the model, document-level structures and language, and then
 * each paragraph, run and character. Meanwhile it keeps a running byte estimate. It then joins
 * paragraphs with CRLF, encodes them as ASCII and checks that the bytes read back to the same text
 * at the expected length.
 */
using System.Text;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Core;

/// <summary>Origine inglese sicura per la traduzione verso Webel BPRT tramite Sparsha.</summary>
public sealed record WebelSparshaSource(string Format, bool EnglishProseConfirmed);

/// <summary>Copia piana non stampante: non invia nulla alla stampante.</summary>
public sealed record WebelSparshaCopy(byte[] Bytes, string Instructions)
{
    public const string Format = "webel-bprt-sparsha-txt";
    public const string SuggestedName = "Testo-per-Webel-Sparsha.txt";
    public const string OriginHelp = "Apri il TXT originale con il testo in inglese da tradurre in Sparsha.";
    public const string Confirmation = "Il documento contiene prosa inglese ancora da tradurre? Un BRF può sembrare testo normale. Scegli Annulla se i caratteri rappresentano punti Braille già composti.";
    private const int MaximumBytes = 2 * 1024 * 1024;
    /// <summary>
    /// A paragraph's formatting must be null or equal to this value to pass the paragraph check.
    /// </summary>
    private static readonly ParagraphFormatting PlainParagraph = new(
        ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1, false, ListKind.None, 0, null);

    /// <summary>Prepara un documento in prosa inglese che non perde informazioni nel TXT.</summary>
    /// <exception cref="InvalidDataException">Origine, struttura o contenuto inappropriati.</exception>
    /// <remarks>La stampa non è supportata: si prepara la copia per Sparsha.</remarks>
    public static WebelSparshaCopy Prepare(
        DocumentContent document,
        WebelSparshaSource source
    )
    {
        // A null source fails this comparison and throws, so source is non-null from here on.
        if (!string.Equals(source?.Format, "txt", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(OriginHelp);
        if (!source.EnglishProseConfirmed)
            throw new InvalidDataException("Conferma che il documento è prosa inglese ancora da tradurre.");
        DocumentModel.Validate(document);
        if (document.PageLayout is not null || document.Notes?.Count > 0 ||
            document.Tables?.Count > 0 || document.Images?.Count > 0 ||
            (document.Metadata?.HasItalbraTitleHierarchy ?? false) ||
            (document.Metadata?.ItalbraChaptersWithinParts ?? false))
            throw new InvalidDataException(
                "Il documento contiene strutture o impostazioni di pagina che un TXT perderebbe. Usa il documento completo.");
        RequireSupportedLanguage(document.Metadata?.Language);
        // The estimate starts with two bytes for each CRLF between paragraphs and then adds each
        // paragraph's length. Example: "Hi" and "" give 2 + 2 + 0 = 4 bytes for "Hi\r\n".
        long estimate = Math.Max(0, document.Paragraphs.Count - 1L) * 2;
        var hasText = false;
        foreach (var paragraph in document.Paragraphs)
        {
            if (paragraph.Style != ParagraphStyle.Normal ||
                paragraph.SectionPageLayout is not null ||
                (paragraph.Formatting is not null && paragraph.Formatting != PlainParagraph) ||
                (paragraph.Bookmarks?.Count > 0) || paragraph.PageBreakBefore ||
                paragraph.BrailleOddPageBefore || paragraph.BrailleVolumeBreakBefore ||
                paragraph.HorizontalRule)
            {
                throw new InvalidDataException(
                    "Il testo comprende un titolo, un vincolo di impaginazione o una formattazione che la copia TXT perderebbe.");
            }
            if (paragraph.Runs is { } runs)
            {
                var offset = 0;
                foreach (var run in runs)
                {
                    var format = run.Formatting;
                    // Run formatting may differ from the default only in its language: the first
                    // three arguments must be false and the next three null.
                    if (run.NoteId is not null || run.ImageId is not null || run.Link is not null ||
                        run.Formula is not null || run.TextField.HasValue || run.FieldBookmark is not null ||
                        format is not null && format != new InlineFormatting(
                            false, false, false, null, null, null, format.Language))
                        throw new InvalidDataException(
                            "Il testo contiene intervalli o elementi che la copia per Sparsha perderebbe.");
                    // Runs must tile the paragraph text in order. For "Hello", the runs "He" and
                    // "llo" pass, while "He" and "lo" leave offset at 4 and fail the check below.
                    if (!paragraph.Text.AsSpan(offset).StartsWith(run.Text, StringComparison.Ordinal))
                        throw new InvalidDataException(
                            "Il testo contiene intervalli o elementi che la copia per Sparsha perderebbe.");
                    RequireSupportedLanguage(format?.Language);
                    offset += run.Text.Length;
                }
                if (offset != paragraph.Text.Length)
                    throw new InvalidDataException(
                        "Gli intervalli del paragrafo non corrispondono al suo testo.");
            }
            var paragraphText = paragraph.Text;
            for (var index = 0; index < paragraphText.Length; index++)
            {
                var value = paragraphText[index];
                // The accepted range is space to tilde, so tabs, control characters, DEL and any
                // non-ASCII letter are rejected. Each accepted character is exactly one ASCII
                // byte, which keeps the estimate equal to the final size.
                if (value is < ' ' or > '~')
                    throw new InvalidDataException(
                        "Questa copia per Sparsha ammette lettere inglesi, cifre, spazi e punteggiatura ASCII. Controlla accenti, celle Braille, tabulazioni e caratteri di controllo nel testo.");
                if (value != ' ')
                    hasText = true;
            }
            estimate += paragraph.Text.Length;
            // The check runs inside the loop, so an oversized document stops before later
            // paragraphs are examined.
            if (estimate > MaximumBytes)
                throw new InvalidDataException(
                    "Il testo supera 2 MiB. Prepara separatamente i brani da tradurre.");
        }
        // Blank paragraphs are allowed, but at least one character other than a space must appear
        // somewhere.
        if (!hasText)
            throw new InvalidDataException("Il TXT da tradurre è vuoto.");
        var plainText = string.Join(
            "\r\n", document.Paragraphs.Select(paragraph => paragraph.Text));
        var bytes = Encoding.ASCII.GetBytes(plainText);
        // The ASCII encoder would substitute characters it cannot encode, so both the length and a
        // decoded comparison must match the joined text.
        if (bytes.Length != estimate ||
            !Encoding.ASCII.GetString(bytes).AsSpan().SequenceEqual(plainText.AsSpan()))
            throw new InvalidDataException(
                "La rilettura della copia TXT non corrisponde al testo del documento.");
        return new WebelSparshaCopy(
            bytes,
            "Testo inglese per Webel BPRT tramite Sparsha. La copia TXT conserva i capoversi e le righe vuote. Aprila nella postazione già configurata con Sparsha e la Perkins modificata Webel BPRT. In Sparsha scegli l’inglese e il grado Braille richiesto. Verifica i punti e la suddivisione in pagine prima di avviare la stampa. Il file contiene testo da tradurre. Nessun lavoro è stato inviato alla stampante.");
    }
    private static void RequireSupportedLanguage(string? language)
    {
        // Missing language tags pass, as do "en" and any "en-" tag in any case, such as "EN-gb". A
        // tag such as "eng" throws.
        if (string.IsNullOrEmpty(language) ||
            language.Equals("en", StringComparison.OrdinalIgnoreCase) ||
            language.StartsWith("en-", StringComparison.OrdinalIgnoreCase))
            return;
        throw new InvalidDataException(
            "Nel documento è indicata una lingua diversa dall’inglese. Verifica il testo e la sua lingua prima di consegnarlo a Sparsha.");
    }
}
