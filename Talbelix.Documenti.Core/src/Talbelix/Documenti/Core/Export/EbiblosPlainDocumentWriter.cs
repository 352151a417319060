/*
 * Checks a document against a narrow plain-text profile, writes it as one byte array, then reads
 * that array back and rejects any result that does not reproduce the input. The bytes are laid out
 * in order: a header line, an XML bibliography block with a length prefix, two fixed style
 * records, then one record per paragraph holding its UTF-16 text. Prepare returns the bytes along
 * with the input fingerprint and a SHA-256 of the output. RequireCurrent recomputes both values so
 * that a stale preparation can be refused before saving.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>Copia eBiblos fedele ad un contenuto puramente testuale.</summary>
public sealed record EbiblosPlainDocumentResult(
    byte[] Bytes, string InputFingerprint, string ResultSha256, int ParagraphCount,
    int TextUnits, int BibliographicFields, EbiblosRecoveryResult Recovery);

/// <summary>
/// Scrive il profilo eBiblos senza stili, caratteri, tabelle, note, immagini o collegamenti.
/// Tutto viene riletto dal formato e confrontato col modello prima del salvataggio.
/// </summary>
public static class EbiblosPlainDocumentWriter
{
    /// <summary>
    /// Enforced at the start of Prepare; a document must have between 1 and this many paragraphs.
    /// </summary>
    public const int MaximumParagraphs = 10_000;
    /// <summary>
    /// Text units are UTF-16 code units (string.Length) summed over all paragraphs; the
    /// bibliographic limit applies to each field separately.
    /// </summary>
    public const int MaximumTextUnits = 500_000, MaximumBibliographicFieldUnits = 20_000;

    /// <summary>
    /// Checks run in order: structure, each paragraph, bibliography, language, model validation,
    /// then writing and read-back. Any failure throws InvalidDataException, and no partial result
    /// is returned.
    /// </summary>
    public static EbiblosPlainDocumentResult Prepare(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Paragraphs == null || document.Paragraphs.Count < 1 ||
            document.Paragraphs.Count > MaximumParagraphs)
            throw new InvalidDataException("Il profilo eBiblos testuale richiede da uno a diecimila paragrafi.");
        // Content the profile cannot hold is rejected rather than dropped; a null collection
        // counts as empty because null > 0 is false.
        if (document.PageLayout is not null || document.Tables?.Count > 0 || document.Notes?.Count > 0 ||
            document.Images?.Count > 0 || document.Metadata?.Keywords?.Count > 0 ||
            document.Metadata?.Custom?.Count > 0)
            throw new InvalidDataException("Il profilo eBiblos testuale non rappresenta pagine personalizzate, tabelle, note, immagini, parole chiave o metadati personalizzati/provenienza. Usare un formato ricco per conservarli.");

        // The total is kept as a long, and since it never exceeds 500,000 by the return, the (int)
        // cast there cannot truncate.
        long characters = 0;
        foreach (var paragraph in document.Paragraphs)
        {
            // The running total is added inside the condition, so null text throws before anything
            // is added. Example: with paragraphs of 300,000 and 200,001 units, the total reaches
            // 500,001 on the second paragraph and throws.
            if (paragraph is null || paragraph.Text is null ||
                (characters += paragraph.Text.Length) > MaximumTextUnits)
                throw new InvalidDataException("Testo eBiblos nullo o oltre cinquecentomila unità UTF16.");
            RequireUnicode(paragraph.Text);
            if (paragraph.Text.Contains('\u2029'))
                throw new InvalidDataException("Il separatore Unicode di paragrafo U+2029 nel testo non è rappresentabile da questo profilo RVF. Il documento resta intatto.");
            // IsDefault accepts null formatting as well as formatting equal to the plain default.
            if (paragraph.Style != ParagraphStyle.Body || paragraph.SectionPageLayout is not null ||
                paragraph.Bookmarks?.Count > 0 || paragraph.PageBreakBefore || paragraph.HorizontalRule ||
                !IsDefault(paragraph.Formatting))
                throw new InvalidDataException("Il profilo eBiblos testuale non rappresenta titoli, sezioni, segnalibri, interruzioni, righe o formattazione del paragrafo.");
            var runs = paragraph.Runs;
            if (runs is not null)
            {
                // When runs are present, their texts joined in order must equal the paragraph text
                // exactly. The cheap length comparison runs before the string concatenation.
                if (runs.Count > 100_000 || runs.Any(i => i is null || i.Text is null)
                    || runs.Sum(i => (long)i.Text.Length) != paragraph.Text.Length
                    || string.Concat(runs.Select(i => i.Text)) != paragraph.Text)
                    throw new InvalidDataException("Testo e sequenze del paragrafo incoerenti. Nessun elemento viene eliminato.");
                foreach (var r in runs)
                {
                    RequireUnicode(r.Text);
                    // A run may have null formatting or formatting equal by value to a new
                    // InlineFormatting record; anything else throws.
                    if ((r.Formatting is not null && r.Formatting != new InlineFormatting()) ||
                        r.NoteId is not null || r.ImageId is not null || r.Link is not null ||
                        r.Formula is not null || r.TextField.HasValue || r.FieldBookmark is not null)
                        throw new InvalidDataException("Il profilo eBiblos testuale non rappresenta enfasi, font, lingue inline, collegamenti, campi, formule o oggetti.");
                }
            }
        }

        var metadata = document.Metadata;
        // The order of this array decides the XML element order, and it must match restoredFields
        // for the read-back comparison.
        var bibliographic = new[]{
            ("title", document.Title), ("creator", document.Author), ("subject", metadata?.Subject),
            ("description", metadata?.Description), ("publisher", metadata?.Publisher),
            ("copyright", metadata?.Copyright), ("language", metadata?.Language)
        };
        // Title and author may be empty but not null. An empty field is left out of the XML and is
        // expected back as absent.
        if (document.Title is null || document.Author is null) throw new InvalidDataException("Titolo o autore nulli.");
        // Empty values pass, but non-empty values made only of whitespace throw; RequireUnicode
        // runs only on non-null values that pass the length test.
        foreach (var (_, value) in bibliographic)
            if (value is not null &&
                (value.Length > MaximumBibliographicFieldUnits ||
                 value.Length > 0 && string.IsNullOrWhiteSpace(value)))
                throw new InvalidDataException("Campo bibliografico oltre ventimila unità o composto soltanto di spazi: impossibile conservarlo fedelmente nel profilo.");
            else if (value is not null) RequireUnicode(value);
        var language = metadata?.Language;
        if (language is { Length: > 0 })
        {
            string canonical;
            // The language must already be in canonical form: "IT-it" canonicalizes to "it-IT",
            // differs from the input and is rejected, and an empty Name would mean the invariant
            // culture.
            try { canonical = CultureInfo.GetCultureInfo(language).Name; }
            catch (CultureNotFoundException error) { throw new InvalidDataException("Lingua bibliografica non riconosciuta.", error); }
            if (canonical.Length == 0 || canonical != language)
                throw new InvalidDataException("La lingua deve essere un codice riconosciuto nella sua forma canonica, per esempio it o it-IT.");
        }
        DocumentModel.Validate(document);
        // The fingerprint is taken from the input before writing, so RequireCurrent can detect
        // later edits.
        string fingerprint = DocumentContents.Fingerprint(document);
        var xml = new XDocument(new XElement("Biblos", new XElement("Bibliography",
            bibliographic.Where(f => !string.IsNullOrEmpty(f.Item2))
                         .Select(f => new XElement(f.Item1, f.Item2!)))));
        byte[] xmlBytes;
        // No BOM and no declaration are written. Carriage returns in field text become character
        // references, so they are not normalized away on read-back. The stream stays open so
        // ToArray can run after Flush.
        using (var stream = new MemoryStream())
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings
        { Encoding = Utf8, OmitXmlDeclaration = true, Indent = false,
          NewLineHandling = NewLineHandling.Entitize, CloseOutput = false }))
        {
            xml.WriteTo(writer);
            // Without this flush, buffered XML bytes could be missing from ToArray.
            writer.Flush();
            xmlBytes = stream.ToArray();
        }
        if (xmlBytes.Length > 2_097_152)
            throw new InvalidDataException("Bibliografia XML oltre il limite del formato.");

        using var output = new MemoryStream();
        WriteText("EBIBLOS3\r\n");
        // The XML length is written as four little-endian bytes just before the block.
        WriteInt(xmlBytes.Length);
        output.Write(xmlBytes);
        WriteText("-8 1 3 2\r\n");
        // Writes two style records that are identical apart from the header index, which is 1 and
        // then 2.
        for (int header = 1; header <= 2; header++)
        {
            WriteText($"-9 2 0 0 2 0 {header}\r\nBodyStyle\r\n");
            WriteInt(4);
            output.Write([14, 1, 0, 0]);
        }
        foreach (var paragraph in document.Paragraphs)
        {
            WriteText("0 1 0 8 0 0\r\n");
            // The text is encoded as little-endian UTF-16 without a BOM and with no length prefix.
            output.Write(Utf16.GetBytes(paragraph.Text));
            output.Write([41, 32]);
        }
        // The size limit is checked once, after every record has been written in memory.
        if (output.Length > 33_554_432)
            throw new InvalidDataException("Documento eBiblos oltre il limite del formato.");

        byte[] bytes = output.ToArray();
        var recovery = EbiblosTextRecovery.FromBytes(bytes, true);
        // Paragraph texts must come back in the same order, with one fragment per paragraph, no
        // issues, no omitted record types and no unresolved references.
        if (!recovery.Document.Paragraphs.Select(i => i.Text)
                .SequenceEqual(document.Paragraphs.Select(i => i.Text)) ||
            recovery.TextFragments != document.Paragraphs.Count ||
            recovery.Issues.Count != 0 || recovery.OmittedRecordTypes.Count != 0 ||
            recovery.Formatting is not { UnresolvedTextReferences: 0, UnresolvedParagraphReferences: 0 })
            throw new InvalidDataException("Rilettura eBiblos non equivalente al testo: nessun file pronto per il salvataggio.");
        var restored = recovery.Document;
        var restoredMetadata = restored.Metadata;
        var restoredFields = new[]{restored.Title, restored.Author, restoredMetadata?.Subject,
            restoredMetadata?.Description, restoredMetadata?.Publisher, restoredMetadata?.Copyright,
            restoredMetadata?.Language};
        // Null and empty are compared as equal, because empty fields are not written and may come
        // back as null.
        if (!bibliographic.Select(field => field.Item2 ?? "")
                          .SequenceEqual(restoredFields.Select(field => field ?? "")))
            throw new InvalidDataException("La bibliografia non supera la rilettura esatta.");
        EbiblosRecoveryLedgerService.Validate(recovery.Document, recovery.Ledger);
        // The hash is uppercase hexadecimal of the returned bytes. The field count matches the
        // number of XML elements written.
        return new EbiblosPlainDocumentResult(
            bytes, fingerprint, Convert.ToHexString(SHA256.HashData(bytes)), document.Paragraphs.Count,
            (int)characters, bibliographic.Count(f => !string.IsNullOrEmpty(f.Item2)), recovery);

        // Strict UTF-8 with no BOM; these local helpers append to output in call order.
        void WriteText(string value) => output.Write(Utf8.GetBytes(value));
        void WriteInt(int value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            output.Write(bytes);
        }
    }

    /// <summary>
    /// Call this just before saving. It throws if the document's fingerprint or the hash of the
    /// prepared bytes no longer matches what Prepare recorded.
    /// </summary>
    public static void RequireCurrent(DocumentContent document, EbiblosPlainDocumentResult prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        if (DocumentContents.Fingerprint(document) != prepared.InputFingerprint ||
            prepared.Bytes == null || Convert.ToHexString(SHA256.HashData(prepared.Bytes)) != prepared.ResultSha256)
            throw new InvalidDataException("Il documento o la copia preparata sono cambiati. Ripetere la preparazione prima di salvare.");
    }

    /// <summary>
    /// Both tab-stop lists are cleared before comparing, because record equality compares list
    /// references. After that, each list must be null or empty.
    /// </summary>
    private static bool IsDefault(ParagraphFormatting? value) => value is null ||
        value with { TabStops = null, DetailedTabStops = null } ==
            new ParagraphFormatting(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1.0,
                                    false, ListKind.None, 0, null) &&
        value.TabStops?.Count is not > 0 && value.DetailedTabStops?.Count is not > 0;

    /// <summary>
    /// Invalid UTF-16 input throws instead of being replaced.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    // Il formato originario è UTF-16 senza byte-order mark.
    private static readonly Encoding Utf16 = new UnicodeEncoding(false, false, true);

    /// <summary>
    /// XmlConvert.VerifyXmlChars rejects characters not allowed in XML, such as most C0 controls
    /// and unpaired surrogates. Its exception is wrapped so callers only see InvalidDataException.
    /// </summary>
    private static void RequireUnicode(string value)
    {
        try { XmlConvert.VerifyXmlChars(value); }
        catch (XmlException error)
        {
            throw new InvalidDataException("Unicode non esportabile: nessun testo viene sostituito automaticamente.", error);
        }
    }
}
