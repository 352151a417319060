/*
 * Builds an analytical index of terms as a separate document, in four steps that must run in
 * order: Find searches each term and freezes the matches into a plan, CapturePagination takes a
 * page for every match, Preview renders the index document, and Apply returns a fresh copy of it.
 * Each later step recomputes the source fingerprint and rejects a source that changed since Find.
 * The plan hash covers the fingerprint, options, terms, matches and skip counters. Pagination and
 * preview carry that hash forward, so a page map from another search cannot be paired with the
 * plan. Matches the search reports as not replaceable are counted but never indexed.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Piano immutabile della ricerca: conserva l'impronta numeric della sorgente e le
/// occorrenze nei contenitori ancora supportati. Le aree protette sono contate, ma esclude
/// dai valori utilizzabili per l'indice.
/// </summary>
public sealed class DocumentAnalyticalIndexPlan
{
    internal DocumentAnalyticalIndexPlan(string documentSha256, DocumentAnalyticalIndexOptions options,
        string[] terms, List<DocumentIndexOccurrence> occurrences, int skippedProtected, int skippedUnicode)
    {
        DocumentSha256 = documentSha256; Options = options; Terms = Array.AsReadOnly(terms);
        Occurrences = occurrences.AsReadOnly(); SkippedProtectedOccurrences = skippedProtected;
        SkippedUnicodeMatches = skippedUnicode;
        // The parts are joined with newlines, so a change in any part yields a different plan
        // hash. Preview compares this hash with the one stored in the pagination.
        PlanSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            documentSha256 + "\n" + JsonSerializer.Serialize(options) + "\n" +
            JsonSerializer.Serialize(terms) + "\n" + JsonSerializer.Serialize(occurrences) + "\n" +
            skippedProtected.ToString(CultureInfo.InvariantCulture) + "\n" +
            skippedUnicode.ToString(CultureInfo.InvariantCulture))));
    }
    public string DocumentSha256 { get; }
    public string PlanSha256 { get; }
    public DocumentAnalyticalIndexOptions Options { get; }
    public IReadOnlyList<string> Terms { get; }
    public IReadOnlyList<DocumentIndexOccurrence> Occurrences { get; }
    public int SkippedProtectedOccurrences { get; }
    public int SkippedUnicodeMatches { get; }
}

/// <summary>Associazione completa occorrenza-pagina ottenuta dal motore grafico.</summary>
public sealed class DocumentAnalyticalPagination
{
    internal DocumentAnalyticalPagination(string documentSha256, string planSha256, int pageCount,
        DocumentIndexOccurrencePage[] pages)
    { DocumentSha256 = documentSha256; PlanSha256 = planSha256; PageCount = pageCount;
        OccurrencePages = Array.AsReadOnly(pages); }
    public string DocumentSha256 { get; }
    public string PlanSha256 { get; }
    public int PageCount { get; }
    public IReadOnlyList<DocumentIndexOccurrencePage> OccurrencePages { get; }
}

/// <summary>
/// Anteprima separata dall'originale: indica le sole occorrenze rappresentabili e non
/// fonde parole, capitoli, note o confini di pagina. I riferimenti nell'indice sono
/// corpolari; la rigenerazione va rifatta dopo ogni modifica.
/// </summary>
public sealed class DocumentAnalyticalIndexPreview
{
    /// <summary>
    /// The preview keeps serialized JSON bytes rather than the object passed in. Each CreateCopy
    /// therefore deserializes a new, independent document graph.
    /// </summary>
    private readonly byte[] _result;

    internal DocumentAnalyticalIndexPreview(string documentSha256, string planSha256, DocumentContent result,
        List<DocumentAnalyticalIndexEntry> entries, string[] unmatched, string description)
    {
        DocumentSha256 = documentSha256; PlanSha256 = planSha256; Entries = entries.AsReadOnly();
        UnmatchedTerms = Array.AsReadOnly(unmatched); Description = description;
        _result = JsonSerializer.SerializeToUtf8Bytes(result);
        // The limit is 16,777,216 bytes of serialized JSON. When it is exceeded the constructor
        // throws, so Preview fails instead of returning an oversized preview.
        if (_result.Length > 16 * 1024 * 1024)
            throw new InvalidDataException("Indice analitico oltre16MiB: ridurre i termini o suddividere il documento.");
    }
    public string DocumentSha256 { get; }
    public string PlanSha256 { get; }
    public IReadOnlyList<DocumentAnalyticalIndexEntry> Entries { get; }
    public IReadOnlyList<string> UnmatchedTerms { get; }
    public string Description { get; }
    /// <summary>Il modello va clonato anche dai contenitori: niente condivisione con la UI.</summary>
    public DocumentContent CreateCopy() => JsonSerializer.Deserialize<DocumentContent>(_result)
        ?? throw new InvalidDataException("Anteprima dell'indice non leggibile.");
}

public static class DocumentAnalyticalIndex
{
    public const int MaximumTerms = 100;
    public const int MaximumTermCharacters = 256;
    /// <summary>
    /// The same bound also caps the page count accepted by CapturePagination.
    /// </summary>
    public const int MaximumOccurrences = 100000;
    /// <summary>
    /// Metadata key under which Preview records the source fingerprint.
    /// </summary>
    public const string SourceKey = "talbelix.analytical-index.source-sha256";

    /// <summary>
    /// Raccoglie le occorrenze e conta esplicitamente quelle protette da note, campi,
    /// tabelle e simili, in modo che l'utente possa distinguere «non trovato» da
    /// «trovato ma non rappresentabile».
    /// </summary>
    public static DocumentAnalyticalIndexPlan Find(DocumentContent source,
        IReadOnlyList<string> terms, DocumentAnalyticalIndexOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(terms);
        // When no options are given, the defaults use the title "Indice analitico" and two true
        // flags.
        options ??= new("Indice analitico", true, true);
        // The fingerprint is taken from the source as given and later hashed into the plan. Every
        // later step compares against it.
        string fingerprint = DocumentContents.Fingerprint(source);
        if (terms.Count is < 1 or > MaximumTerms || options.Title is null || string.IsNullOrWhiteSpace(options.Title)
            || options.Title.Length > MaximumTermCharacters || options.Title.Any(char.IsControl))
            throw new ArgumentException("Indicare da1a100termini e un titolo di massimo256caratteri.");
        // Duplicate detection follows the case option: "Roma" and "roma" collide only when case is
        // ignored.
        string[] normalized = new string[terms.Count]; var seen = new HashSet<string>(options.IgnoreCase
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        try
        {
            // VerifyXmlChars throws XmlException on characters not allowed in XML. The catch below
            // turns that into InvalidDataException.
            XmlConvert.VerifyXmlChars(options.Title);
            XmlConvert.VerifyXmlChars(source.Author);
            for (int i = 0; i < terms.Count; i++)
            {
                // A null term becomes an empty string and is then rejected. The trimmed text is
                // what gets stored, so " Roma " is indexed as "Roma".
                string value = terms[i]?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumTermCharacters
                    || value.Any(char.IsControl) || !seen.Add(value)) throw new ArgumentException(
                        "Termine vuoto, duplicato o oltre256caratteri; usare un termine o una frase per voce.");
                XmlConvert.VerifyXmlChars(value); normalized[i] = value;
            }
        }
        catch (XmlException error)
        {
            throw new InvalidDataException("Titolo, autore o termini con caratteri Unicode non validi.", error);
        }
        var occurrences = new List<DocumentIndexOccurrence>(); int protectedCount = 0; int unicode = 0;
        // The ten-second budget is checked before and after each term's search. A single slow
        // search is therefore only caught once it has finished.
        var searchWatch = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < normalized.Length; i++)
        {
            if (searchWatch.Elapsed > TimeSpan.FromSeconds(10))
                throw new InvalidDataException("Ricerca dell'indice oltre dieci secondi: ridurre i termini o il documento.");
            // Each term is searched on its own, so text matched by two overlapping terms produces
            // an occurrence for each term.
            DocumentSearchPreview result = DocumentSearch.Find(source, normalized[i], false, options.IgnoreCase,
                new(true, false, false, options.WholeWords));
            // With checked arithmetic, an overflowing total throws OverflowException instead of
            // wrapping.
            unicode = checked (unicode + result.SkippedUnicodeMatches);
            foreach (DocumentTextOccurrence occurrence in result.Occurrences)
            {
                // Protected matches are only counted, and the count is reported in the preview
                // description.
                if (!occurrence.CanReplace) { protectedCount++; continue; }
                // The cap is tested before adding, so at most 100000 occurrences are stored and
                // the next one throws.
                if (occurrences.Count == MaximumOccurrences)
                    throw new InvalidDataException("Indice oltre centomila occorrenze: ridurre i termini.");
                // The term index i points into normalized, which becomes plan.Terms. The paragraph
                // index and UTF-16 offset later order the occurrences for page checks.
                occurrences.Add(new(i, occurrence.Address.ParagraphIndex, occurrence.Utf16Index,
                    occurrence.Length, occurrence.Value));
            }
            if (searchWatch.Elapsed > TimeSpan.FromSeconds(10))
                throw new InvalidDataException("Ricerca dell'indice oltre dieci secondi: ridurre i termini o il documento.");
        }
        // A plan therefore always holds at least one occurrence. A single term with no usable
        // matches does not fail here; it is listed as not found in Preview.
        if (occurrences.Count == 0) throw new InvalidDataException(
            "Nessuna occorrenza testuale utilizzabile per i termini scelti. Controllare parole intere e maiuscole; le corrispondenze protette fra oggetti restano escluse.");
        return new DocumentAnalyticalIndexPlan(fingerprint, options, normalized, occurrences, protectedCount, unicode);
    }

    /// <summary>
    /// Rejects the call when the current source's fingerprint differs from the one captured by
    /// Find.
    /// </summary>
    private static void Verify(DocumentContent current, DocumentAnalyticalIndexPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (DocumentContents.Fingerprint(current) != plan.DocumentSha256)
            throw new InvalidDataException(
                "La sorgente è cambiata dopo la ricerca dell'indice: ripetere ricerca e calcolo delle pagine.");
    }

    /// <summary>
    /// Le pagine possono venire dal motore grafico del client o dalla revisione
    /// documentale dopo HTML/CSS. Ogni occorrenza deve comparire una sola volta.
    /// </summary>
    public static DocumentAnalyticalPagination CapturePagination(DocumentContent source,
        DocumentAnalyticalIndexPlan plan, int pageCount, IReadOnlyList<DocumentIndexOccurrencePage> occurrencePages)
    {
        Verify(source, plan); ArgumentNullException.ThrowIfNull(occurrencePages);
        // The map must hold exactly one entry per plan occurrence, and pageCount must lie between
        // 1 and 100000.
        if (pageCount is < 1 or > MaximumOccurrences || occurrencePages.Count != plan.Occurrences.Count)
            throw new InvalidDataException("Mappa incompleta delle occorrenze o numero pagine fuori limite.");
        var ordered = new DocumentIndexOccurrencePage[occurrencePages.Count];
        for (int i = 0; i < ordered.Length; i++)
        {
            DocumentIndexOccurrencePage page = occurrencePages[i];
            // Entry i must name occurrence i, which makes the list follow plan order with each
            // occurrence exactly once. For three occurrences the indices must be 0, 1, 2 in that
            // order.
            if (page is null || page.OccurrenceIndex != i || page.PageNumber is < 1 || page.PageNumber > pageCount)
                throw new InvalidDataException("Indice, unicità o pagina dell'occorrenza non validi.");
            ordered[i] = page;
        }
        // previous starts at 0, so any valid first page passes. The address (-1, -1) matches no
        // real occurrence.
        int previous = 0; var previousAddress = (ParagraphIndex: -1, Utf16Index: -1);
        // Walking occurrences in source order, page numbers must never decrease. Occurrences at
        // the same address (from different terms) must share a page. Example: (2,0) on page 1,
        // (2,10) on page 3, (5,0) on page 2 is rejected, because 2 is less than 3.
        foreach (int index in Enumerable.Range(0, ordered.Length).OrderBy(i => plan.Occurrences[i].ParagraphIndex)
            .ThenBy(i => plan.Occurrences[i].Utf16Index))
        {
            DocumentIndexOccurrence occurrence = plan.Occurrences[index];
            var address = (occurrence.ParagraphIndex, occurrence.Utf16Index);
            int pageNumber = ordered[index].PageNumber;
            if (pageNumber < previous || address == previousAddress && pageNumber != previous)
                throw new InvalidDataException("Pagine delle occorrenze non coerenti con l'ordine o la stessa posizione sorgente.");
            previousAddress = address; previous = pageNumber;
        }
        // The plan's fingerprint and hash are copied in, binding this pagination to that exact
        // plan.
        return new(plan.DocumentSha256, plan.PlanSha256, pageCount, ordered);
    }
    /// <summary>Costruisce l'anteprima solo quando è presente un'impaginazione completa e coerente.</summary>
    public static DocumentAnalyticalIndexPreview Preview(DocumentContent source, DocumentAnalyticalIndexPlan plan,
        DocumentAnalyticalPagination pagination)
    {
        Verify(source, plan); ArgumentNullException.ThrowIfNull(pagination);
        // Because the plan hash covers the occurrences, pagination captured for another plan of
        // the same document is rejected here.
        if (pagination.DocumentSha256 != plan.DocumentSha256 || pagination.PlanSha256 != plan.PlanSha256
            || pagination.OccurrencePages.Count != plan.Occurrences.Count)
            throw new InvalidDataException("Mappa delle pagine riferita a una ricerca diversa: ripetere il calcolo.");
        // Entries are sorted with Italian culture rules, ignoring case when the plan does. The
        // ordinal tie-break gives a fixed order when the culture comparison finds two terms equal.
        StringComparer comparer = StringComparer.Create(CultureInfo.GetCultureInfo("it-IT"), plan.Options.IgnoreCase);
        var entries = new List<DocumentAnalyticalIndexEntry>(); var unmatched = new List<string>();
        // Groups occurrence indices by term, keeping plan order within each group.
        Dictionary<int, int[]> occurrenceByTerm = Enumerable.Range(0, plan.Occurrences.Count).GroupBy(i => plan.Occurrences[i].TermIndex)
            .ToDictionary(g => g.Key, g => g.ToArray());
        foreach (int term in Enumerable.Range(0, plan.Terms.Count).OrderBy(i => plan.Terms[i], comparer)
            .ThenBy(i => plan.Terms[i], StringComparer.Ordinal))
        {
            // A term with no usable occurrence gets no entry and is listed as unmatched, in the
            // same sorted order.
            if (!occurrenceByTerm.TryGetValue(term, out int[]? indices)) { unmatched.Add(plan.Terms[term]); continue; }
            // Pages are deduplicated and sorted, while the occurrence count keeps every match. For
            // example, occurrences on pages 4, 2, 4 give pages [2, 4] and a count of 3.
            int[] pages = indices.Select(i => pagination.OccurrencePages[i].PageNumber).Distinct().Order().ToArray();
            entries.Add(new(plan.Terms[term], indices.Length, Array.AsReadOnly(pages)));
        }
        // The document is a Heading1 title followed by one Normal paragraph per entry, such as
        // "Roma — pagine 2, 4". The word "pagina" is used when only one page is listed.
        IReadOnlyList<Paragraph> paragraphs = [new(plan.Options.Title, ParagraphStyle.Heading1),
            ..entries.Select(e => new Paragraph($"{e.Term} — {(e.Pages.Count == 1 ? "pagina " : "pagine ")}" +
                string.Join(", ", e.Pages.Select(p => p.ToString(CultureInfo.InvariantCulture))), ParagraphStyle.Normal))];
        // Root metadata records the source fingerprint, the plan hash, the kind of report and the
        // page count the pages refer to.
        SortedDictionary<string, string> rootMetadata = new(StringComparer.Ordinal)
        { [SourceKey] = plan.DocumentSha256, ["talbelix.analytical-index.plan-sha256"] = plan.PlanSha256,
          ["talbelix.analytical-index.kind"] = "independent-term-report",
          ["talbelix.analytical-index.page-basis"] = "occurrence-start-current-physical-pages:" +
              pagination.PageCount.ToString(CultureInfo.InvariantCulture) };
        // The title comes from the options and the author from the source. The language falls back
        // to "it" when the source has no metadata.
        DocumentContent result = new(plan.Options.Title, source.Author, paragraphs.ToArray())
        { Metadata = new(source.Metadata?.Language ?? "it", "Indice analitico", "Indice indipendente dei termini; pagine di inizio delle occorrenze nella copia sorgente corrente. Rigenerare dopo le modifiche.",
            null, null, null, rootMetadata) };
        // Navigation targets are numbered from 1 in entry order. Each target names its term's
        // index by exact ordinal match. Single finds exactly one because Find rejects duplicate
        // terms.
        result = DocumentIndexNavigation.Attach(result, plan.DocumentSha256,
            [.. entries.Select((entry, i) => new DocumentIndexTarget(i + 1, null, [Enumerable.Range(0, plan.Terms.Count).Single(t => plan.Terms[t] == entry.Term)]))],
            plan.Terms, plan.Options.WholeWords, plan.Options.IgnoreCase);
        // The document is validated before the preview is built. The preview constructor may still
        // throw on the size limit.
        DocumentModel.Validate(result);
        // The case line reports "no" when case is ignored, the inverse of the IgnoreCase flag.
        string description = $"Voci trovate: {entries.Count}. Occorrenze testuali: {plan.Occurrences.Count}. " +
            $"Pagine della sorgente: {pagination.PageCount}.\nParole intere: {(plan.Options.WholeWords ? "sì" : "no")}. " +
            $"Distingue maiuscole: {(plan.Options.IgnoreCase ? "no" : "sì")}. " +
            $"Occorrenze protette escluse: {plan.SkippedProtectedOccurrences}. " +
            $"Corrispondenze Unicode incomplete escluse: {plan.SkippedUnicodeMatches}.\n" +
            "Ogni riferimento usa la pagina fisica di inizio della singola occorrenza, anche nei paragrafi che attraversano più pagine. La stessa pagina compare una sola volta per termine. Corpo soltanto; note, celle e testate sono escluse.\n" +
            "L'indice è una copia separata e deve essere rigenerato dopo modifiche alla sorgente o all'impaginazione. Nessun numero originale eBiblos o Braille viene dedotto.\n\n" +
            string.Join("\n", entries.Select(e => $"{e.Term}. Occorrenze: {e.Occurrences}. Pagine: {string.Join(", ", e.Pages)}.")) +
            (unmatched.Count > 0 ? $"\n\nTermini non trovati: {string.Join("; ", unmatched)}." : "");
        return new(plan.DocumentSha256, plan.PlanSha256, result, entries, unmatched.ToArray(), description);
    }

    /// <summary>
    /// The current document is used only to check its fingerprint against the preview. It is not
    /// modified or merged; the caller receives an independent, revalidated copy of the index
    /// document.
    /// </summary>
    public static DocumentContent Apply(DocumentContent current, DocumentAnalyticalIndexPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        if (DocumentContents.Fingerprint(current) != preview.DocumentSha256)
            throw new InvalidDataException(
                "Il documento è cambiato dopo l'anteprima dell'indice: ripetere ricerca e calcolo delle pagine.");
        var result = preview.CreateCopy(); DocumentModel.Validate(result); return result;
    }
}
