/*
 * Builds a separate table-of-contents document from a source document's heading paragraphs, and
 * ties every step to a SHA-256 fingerprint of that source. Fingerprint hashes a normalized JSON
 * serialization of the document. CapturePagination binds a paragraph-to-page map to that hash.
 * Preview checks the options and the map, collects headings and produces a new document plus a
 * text description. Apply re-hashes the current document and returns the preview's copy only when
 * the hash still matches, so a preview of a document edited since then is refused.
 */
using System.Text.Json;
using System.Xml;

namespace Talbelix.Documenti.Core;

public static class DocumentContents
{
    /// <summary>
    /// Preview enforces these limits: at most 10,000 entries, 4096 characters per heading before
    /// trimming, and 1,000,000 characters summed over all included headings.
    /// </summary>
    public const int MaximumEntries = 10_000, MaximumHeadingCharacters = 4096, MaximumTotalHeadingCharacters = 1_000_000;
    /// <summary>
    /// Metadata key under which the generated document stores the source fingerprint.
    /// </summary>
    public const string SourceKey = "talbelix.contents.source-sha256";
    public static string Fingerprint(DocumentContent source)
    {
        DocumentModel.Validate(source);
        // Custom metadata is copied into an ordinal SortedDictionary so the JSON lists its keys in
        // sorted order, and two documents that differ only in key insertion order hash the same.
        // The with-expressions replace only the local variable, not the caller's document.
        if (source.Metadata?.Custom is { } custom) source = source with { Metadata = source.Metadata with { Custom = new SortedDictionary<string, string>(custom.ToDictionary(static pair => pair.Key, static pair => pair.Value), StringComparer.Ordinal) } };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(source);
        // 67,108,864 bytes is 64 MiB; larger serializations are rejected before hashing.
        if (bytes.Length > 67_108_864) throw new InvalidDataException("Documento oltre64MiB per la verifica del sommario.");
        // The hash comes back as 64 uppercase hex characters, and Preview and Apply compare this
        // string by plain equality.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }
    /// <summary>
    /// Validates a paragraph-to-page map and stores it with the current fingerprint, so Preview can
    /// later tell that the map belongs to an older version of the document.
    /// </summary>
    public static DocumentPaginationSnapshot CapturePagination(DocumentContent source, int pageCount, IReadOnlyList<DocumentParagraphPage> paragraphPages)
    {
        ArgumentNullException.ThrowIfNull(paragraphPages);
        var fingerprint = Fingerprint(source);
        // The map needs exactly one entry per paragraph, and pageCount must lie in 1..100,000.
        if (pageCount is < 1 or > 100_000 || paragraphPages.Count != source.Paragraphs.Count) throw new InvalidDataException("Mappa pagine incompleta o numero pagine fuori limite.");
        var pages = new DocumentParagraphPage[paragraphPages.Count];
        var previousPage = 0;
        for (var index = 0; index < pages.Length; index++)
        {
            var page = paragraphPages[index];
            // Entry i must describe paragraph i, and page numbers may never decrease. Pages
            // 1,1,2,3 pass, while 1,3,2 fails at index 2 because 2 < 3. previousPage starts at 0,
            // so the first entry only needs a page of at least 1.
            if (page is null || page.ParagraphIndex != index || page.PageNumber < 1 || page.PageNumber > pageCount || page.PageNumber < previousPage) throw new InvalidDataException("Mappa pagine non ordinata, duplicata o con riferimenti fuori intervallo.");
            // Copying into a fresh array keeps later changes to the caller's list out of the
            // snapshot.
            pages[index] = page; previousPage = page.PageNumber;
        }
        return new DocumentPaginationSnapshot(fingerprint, pageCount, pages);
    }
    public static DocumentContentsPreview Preview(DocumentContent source, DocumentContentsOptions? options = null, DocumentPaginationSnapshot? pagination = null)
    {
        // The default options enable page numbers, so a call without options still needs a
        // matching pagination snapshot.
        options ??= new("Sommario", 1, 9, true);
        var fingerprint = Fingerprint(source);
        if (string.IsNullOrWhiteSpace(options.Title) || options.Title.Length > 256 || options.Title.Any(char.IsControl) || options.MinimumLevel is < 1 or > 9 || options.MaximumLevel < options.MinimumLevel || options.MaximumLevel > 9) throw new ArgumentException("Scegliere un titolo di massimo256caratteri e livelli da1a9 in ordine.");
        // VerifyXmlChars rejects characters that XML cannot carry, and its XmlException is
        // rethrown as InvalidDataException.
        try { XmlConvert.VerifyXmlChars(options.Title); XmlConvert.VerifyXmlChars(source.Author); } catch (XmlException exception) { throw new InvalidDataException("Titolo o autore del sommario con caratteri non validi.", exception); }
        // A snapshot is accepted only when its fingerprint equals the source's current one and it
        // has one entry per paragraph; otherwise the page numbers could describe another version
        // of the document.
        if (options.IncludePageNumbers && (pagination is null || pagination.DocumentSha256 != fingerprint || pagination.ParagraphPages.Count != source.Paragraphs.Count)) throw new InvalidDataException("Calcolare le pagine del documento corrente prima del sommario: una mappa assente o obsoleta non viene riutilizzata.");
        if (!options.IncludePageNumbers && pagination is not null) throw new ArgumentException("La mappa pagine deve essere assente quando il sommario è senza numeri.");
        var entries = new List<DocumentContentsEntry>(); int skipped=0, characters=0; var embedded = DocumentEmbeddedIndex.Read(source);
        for (var i = 0; i < source.Paragraphs.Count; i++)
        {
            // Paragraphs inside an embedded index block read from the source are skipped, so an
            // existing contents block is not listed as headings.
            if (embedded is not null && i >= embedded.StartParagraphIndex && i < embedded.StartParagraphIndex + embedded.ParagraphCount) continue;
            // The style's numeric value serves as the heading level that is compared against the
            // chosen range.
            var paragraph = source.Paragraphs[i]; var level = (int)paragraph.Style;
            if (level < options.MinimumLevel || level > options.MaximumLevel) continue;
            // Blank headings inside the range are not listed, but they are counted in skipped and
            // reported in the description.
            if (string.IsNullOrWhiteSpace(paragraph.Text)) { skipped++; continue; }
            // The count check runs before Add, so the 10,001st heading throws. The characters
            // total adds untrimmed lengths.
            if (entries.Count == MaximumEntries || paragraph.Text.Length > MaximumHeadingCharacters || (characters += paragraph.Text.Length) > MaximumTotalHeadingCharacters) throw new InvalidDataException("Sommario oltre i limiti di titoli o caratteri; ridurre i livelli o suddividere il documento.");
            try { XmlConvert.VerifyXmlChars(paragraph.Text); } catch (XmlException exception) { throw new InvalidDataException("Titolo sorgente con caratteri Unicode non validi.", exception); }
            // Line breaks and tabs become spaces so each entry stays on one line: "Intro\r\nParte"
            // becomes "Intro  Parte" with two spaces.
            var heading = paragraph.Text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            // The null-forgiving access holds because IncludePageNumbers implies that pagination
            // passed the check above.
            entries.Add(new(i, level, heading, options.IncludePageNumbers ? pagination!.ParagraphPages[i].PageNumber : null));
        }
        if (entries.Count == 0) throw new InvalidDataException("Nessun titolo non vuoto nei livelli scelti. Applicare gli stili Titolo1–9 nel documento sorgente.");
        // The title is paragraph 0 of the new document, so entry k becomes paragraph k + 1.
        var paragraphs = new List<Paragraph> { new(options.Title, ParagraphStyle.Heading1) };
        foreach (var entry in entries)
        {
            var text=entry.Text + (entry.PageNumber is { } page ? " — pagina " + page.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
            // The second formatting value is (level − MinimumLevel) × 12. With a minimum of 2, a
            // level-4 heading gets 24 and a level-2 heading gets 0.
            paragraphs.Add(new(text, ParagraphStyle.Normal) { Formatting = new(ParagraphAlignment.Left, (entry.Level-options.MinimumLevel)*12,0,0,0,0,1,false,ListKind.None,0,null) });
        }
        // The page basis is stored as, for example, "current-physical-pages:37" with page numbers,
        // or as "none" without them.
        var pageBasis = options.IncludePageNumbers ? pagination!.PageCount : (int?)null; var metadata = new SortedDictionary<string,string>(StringComparer.Ordinal) { [SourceKey]=fingerprint, ["talbelix.contents.kind"]="independent-heading-report", ["talbelix.contents.levels"]=$"{options.MinimumLevel}-{options.MaximumLevel}", ["talbelix.contents.page-basis"]=pageBasis is { } numberOfPages ? "current-physical-pages:" + numberOfPages.ToString(System.Globalization.CultureInfo.InvariantCulture) : "none" };
        var contents = new DocumentContent(options.Title, source.Author, paragraphs.ToArray()) { Metadata = new(source.Metadata?.Language ?? "it", "Sommario dei titoli", "Copia indipendente dei titoli del documento sorgente; rigenerare dopo le modifiche.", null, null, null, metadata) };
        // Each target links generated paragraph index + 1 (skipping the title) to the source
        // paragraph the heading came from, and the fingerprint ties this navigation to that source
        // version.
        contents = DocumentIndexNavigation.Attach(contents, fingerprint, [.. entries.Select((entry, paragraph) => new DocumentIndexTarget(paragraph + 1, entry.ParagraphIndex, null))], null, true, true);
        // The assembled document is validated before the preview exposes it.
        DocumentModel.Validate(contents);
        var basis=pageBasis is { } count ? $"Pagine fisiche calcolate sul documento sorgente corrente: {count}. I numeri si riferiscono a quella copia e alla sua impaginazione; rigenerare dopo ogni modifica.\n" : "Sommario senza numeri di pagina.\n";
        var description = $"Titoli inclusi: {entries.Count}. Livelli: {options.MinimumLevel}–{options.MaximumLevel}. Titoli vuoti esclusi: {skipped}.\n{basis}Il risultato contiene soltanto i titoli in una nuova copia, con autore e impronta della sorgente. Il corpo, gli allegati e le impostazioni del documento originale restano nella scheda sorgente. Nessun numero di pagina originale eBiblos o Braille viene dedotto.\n\n{string.Join("\n", entries.Select(static entry=>$"Livello {entry.Level}. {entry.Text}" + (entry.PageNumber is {} page ? $". Pagina {page}." : "")))}";
        return new(fingerprint, contents, entries, skipped, pageBasis, description);
    }
    public static DocumentContent Apply(DocumentContent current, DocumentContentsPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Re-hashing rejects a preview made before any edit that changed the serialized content.
        // The current document is only hashed; the returned result is the preview's copy.
        if (Fingerprint(current) != preview.DocumentSha256) throw new InvalidDataException("Il documento è cambiato dopo l'anteprima: rigenerare il sommario dalla copia corrente.");
        var result = preview.CreateCopy(); DocumentModel.Validate(result); return result;
    }
}
