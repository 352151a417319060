/*
 * Builds previews that copy one complete eBiblos sub-document occurrence from a catalog into one
 * of six header or footer slots of the parent's page layout. Each choice is also recorded as an
 * entry in a JSON assignment record kept under a custom metadata key. ReadAssignments parses and
 * checks that record, and ReadRecoveryLedger uses it while reading the parent's recovery ledger.
 * BuildPreview checks the parent, the catalog, every earlier assignment and the chosen occurrence,
 * then builds a new document. BuildRecognizedPreview chains BuildPreview over occurrences whose
 * names map to slots, each step starting from the previous step's copy. Apply accepts a preview
 * only while the current document still hashes to the value the preview carries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// Page header/footer reconstruction from explicit eBiblos sub-document occurrences.
/// </summary>
public static class EbiblosPageStoryReconstruction
{
    /// <summary>
    /// Custom metadata key holding the JSON array of assignments. ReadRecoveryLedger leaves it out
    /// and BuildPreview rewrites it.
    /// </summary>
    public const string AssignmentKey = "talbelix.reconstruction.ebiblos.page-stories-v1";
    /// <summary>
    /// Enforced on read, before one more entry is appended (a count of 64 is already rejected), and
    /// as a sum in the joint path.
    /// </summary>
    public const int MaximumAssignments = 64;
    /// <summary>
    /// The same options serialize and deserialize the record, so what BuildPreview writes must also
    /// pass ReadAssignments. Unknown JSON members are rejected instead of being ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { MaxDepth = 8, RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Requires exactly 64 characters, each a hex digit of either case. A null value gives false
    /// because the lifted comparison null == 64 is false.
    /// </summary>
    internal static bool IsSha256Hex(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Matching is exact and case-sensitive, so "Header" or "header " give null. The suffix "f"
    /// selects the first-page variant and "r" the even-page variant.
    /// </summary>
    internal static ReconstructedPageStory? ParseStoryName(string value) => value switch { "header" => ReconstructedPageStory.Header, "footer" => ReconstructedPageStory.Footer, "headerf" => ReconstructedPageStory.FirstHeader, "footerf" => ReconstructedPageStory.FirstFooter, "headerr" => ReconstructedPageStory.EvenHeader, "footerr" => ReconstructedPageStory.EvenFooter, _ => null };

    /// <summary>
    /// Validates the document, then hashes its default JSON serialization and returns uppercase
    /// hex. Any change to any serialized property gives a different hash.
    /// </summary>
    internal static string ComputeDocumentHash(DocumentContent document)
    {
        DocumentModel.Validate(document);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(document)));
    }

    /// <summary>Exact source identity written by the import/recovery pipeline.</summary>
    public static string ParentSourceIdentity(DocumentContent parent) => ReadRecoveryLedger(parent).SourceSha256;

    /// <summary>
    /// Returns the verified recovery ledger of a main document. It first rejects a bad assignment
    /// record and any independent sub-document copy.
    /// </summary>
    internal static EbiblosRecoveryLedger ReadRecoveryLedger(DocumentContent parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        DocumentModel.Validate(parent);
        // Called only for its checks: a malformed or mismatched assignment record throws here,
        // before any ledger is read.
        ReadAssignments(parent);
        if (parent.Metadata?.Custom?.ContainsKey("talbelix.source.ebiblos.subdocument-origin-v1") == true)
            throw new InvalidDataException("La copia indipendente non è il documento principale.");
        // Remove the stories added by a previous reconstruction before
        // comparing with the ordinary recovered body.
        var custom = new SortedDictionary<string, string>((parent.Metadata?.Custom ?? new Dictionary<string, string>())
            .Where(item => item.Key is not AssignmentKey and not "talbelix.reconstruction.ebiblos.page-geometry-v1")
            .ToDictionary(item => item.Key, item => item.Value), StringComparer.Ordinal);
        // The layout is dropped as well, so stories written by earlier previews do not take part
        // in the ledger read. The untouched parent, with its layout, goes to VerifyAgainstLedger
        // below.
        var baseline = parent with { PageLayout = null };
        // When the parent has no metadata, a new DocumentMetadata("it") serves as the base, so the
        // filtered map can still be attached.
        baseline = baseline with { Metadata = (parent.Metadata ?? new DocumentMetadata("it")) with { Custom = custom } };
        // A missing ledger is an error, not an empty result.
        var ledger = EbiblosRecoveryLedgerService.ReadFromDocument(baseline)
            ?? throw new InvalidDataException("Registro verificabile del documento principale assente.");
        EbiblosPageGeometryRecovery.VerifyAgainstLedger(parent, ledger);
        return ledger;
    }

    /// <summary>
    /// Returns an empty list when there is no metadata or no key. Otherwise it parses and checks
    /// every entry and throws InvalidDataException on any failure, wrapping JSON errors.
    /// </summary>
    public static IReadOnlyList<EbiblosPageStoryAssignment> ReadAssignments(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Metadata?.Custom is not { } custom || !custom.TryGetValue(AssignmentKey, out var json)) return [];
        // The 64 KiB bound counts string characters and is applied before parsing. A key present
        // with a null value is rejected.
        if (json is null || json.Length > 64 * 1024) throw new InvalidDataException("Registro delle assegnazioni di testata oltre il limite o assente.");
        EbiblosPageStoryAssignment[] assignments;
        // A JSON literal null deserializes to null and is rejected here. An empty array passes
        // this step but fails the count check below.
        try { assignments = JsonSerializer.Deserialize<EbiblosPageStoryAssignment[]>(json, Json) ?? throw new InvalidDataException("Registro assegnazioni vuoto."); }
        catch (JsonException exception) { throw new InvalidDataException("Registro delle assegnazioni di testata non valido.", exception); }
        // Every entry is checked, not only the first. Each one must carry schema 1, three
        // 64-character hex fingerprints, a record number from 1 to 100000, a defined destination,
        // texts of at most 4096 characters, and a parent fingerprint equal to the document's
        // "talbelix.source.sha256" value, compared ordinally. A document without that key
        // therefore rejects any non-empty record.
        if (assignments.Length is < 1 or > MaximumAssignments || assignments.Any(value => value is null || value.Schema != 1 || !IsSha256Hex(value.ParentSourceSha256) || !IsSha256Hex(value.RecordSha256) || !IsSha256Hex(value.EmbeddedRvfSha256) || value.RecordNumber is < 1 or > 100000 || !Enum.IsDefined(value.Destination) || value.OriginalName is null || value.OriginalName.Length > 4096 || value.LiteralText is null || value.LiteralText.Length > 4096 || !string.Equals(value.ParentSourceSha256, document.Metadata.Custom.GetValueOrDefault("talbelix.source.sha256"), StringComparison.Ordinal))) throw new InvalidDataException("Identità o limiti delle assegnazioni di testata non validi.");
        return Array.AsReadOnly(assignments);
    }

    /// <summary>
    /// Create a preview that assigns a complete sub-document occurrence to the
    /// chosen page story. Plain previews require uniform text; rich previews
    /// keep the paragraphs' own formatting and links.
    /// </summary>
    public static EbiblosPageStoryPreview Preview(
        DocumentContent parent,
        EbiblosSubdocumentCatalog catalog,
        string occurrenceId,
        ReconstructedPageStory destination) => BuildPreview(parent, catalog, occurrenceId, destination, richReplacement: false);

    public static EbiblosPageStoryPreview PreviewRich(
        DocumentContent parent,
        EbiblosSubdocumentCatalog catalog,
        string occurrenceId,
        ReconstructedPageStory destination) => BuildPreview(parent, catalog, occurrenceId, destination, richReplacement: true);

    private static EbiblosPageStoryPreview BuildPreview(
        DocumentContent parent,
        EbiblosSubdocumentCatalog catalog,
        string occurrenceId,
        ReconstructedPageStory destination,
        bool richReplacement)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(catalog);
        DocumentModel.Validate(parent);
        if (!Enum.IsDefined(destination)) throw new ArgumentOutOfRangeException(nameof(destination));
        // The page layout must already exist. A preview only replaces one story inside it and
        // never creates page dimensions.
        var layout = parent.PageLayout ?? throw new InvalidDataException("Impostare e verificare prima la pagina del documento: le misure originali eBiblos non vengono dedotte.");
        DocumentPages.Validate(layout);
        if (parent.Metadata?.Custom?.ContainsKey("talbelix.source.ebiblos.subdocument-origin-v1") == true)
            throw new InvalidDataException("Selezionare il documento principale recuperato, non una copia indipendente del sottodocumento.");
        var prior = ReadAssignments(parent);
        // The check uses >= because this call appends one entry: 64 prior entries would become 65.
        if (prior.Count >= MaximumAssignments) throw new InvalidDataException("Raggiunto il limite di sessantaquattro assegnazioni esplicite. Il registro viene conservato senza scartare voci.");
        // Copy of the custom metadata without the old record. The extended record is inserted
        // later, and the parent itself is not modified.
        var customBuild = new SortedDictionary<string, string>(
            (parent.Metadata?.Custom ?? new Dictionary<string, string>()).Where(item => item.Key != AssignmentKey).ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal),
            StringComparer.Ordinal);
        // Runs the full ledger verification again through ReadRecoveryLedger.
        var parentHash = ParentSourceIdentity(parent);
        // Besides the matching source hash, EbiblosNestedRecovery.HasUnresolved must report true
        // for the parent.
        if (parentHash != catalog.ParentSourceSha256 || !EbiblosNestedRecovery.HasUnresolved(parent)) throw new InvalidDataException("La sorgente o i controlli del documento principale non corrispondono al catalogo.");
        foreach (var previous in prior)
        {
            // Each earlier entry must match exactly one catalog item on record number, source
            // hash, embedded hash and name. If two items match, SingleOrDefault throws
            // InvalidOperationException.
            var match = catalog.Items.SingleOrDefault(value => value.RecordNumber == previous.RecordNumber && value.SourceSha256 == previous.RecordSha256 && value.Frame?.EmbeddedSha256 == previous.EmbeddedRvfSha256 && value.Name == previous.OriginalName);
            // The earlier item must still be complete, and its paragraph texts joined with "\n"
            // must equal the stored literal text ordinally. This is the same join used for new
            // entries below.
            if (match is null || match.State != EbiblosSubdocumentState.Complete || !string.Equals(string.Join("\n", match.CreateCopy().Paragraphs.Select(paragraph => paragraph.Text)), previous.LiteralText, StringComparison.Ordinal)) throw new InvalidDataException("Un'assegnazione precedente non corrisponde alle occorrenze del catalogo originale.");
        }
        // Looked up by Id. Duplicate ids make SingleOrDefault throw InvalidOperationException.
        var item = catalog.Items.SingleOrDefault(value => value.Id == occurrenceId) ?? throw new InvalidDataException("Occorrenza del sottodocumento non presente nel catalogo.");
        if (item.State != EbiblosSubdocumentState.Complete || item.Frame is null) throw new InvalidDataException("Il sottodocumento è parziale o inerte: conservarne la copia indipendente, senza promuoverlo a testata.");
        var copy = item.CreateCopy();
        // The copy's recorded origin must point back to the same parent hash and record number as
        // the catalog item.
        var origin = EbiblosSubdocumentRecovery.ReadOrigin(copy);
        if (origin.ParentSourceSha256 != parentHash || origin.RecordNumber != item.RecordNumber) throw new InvalidDataException("Provenienza della copia non coerente con il documento principale.");
        // Allows 1 to 128 paragraphs and nothing besides paragraphs. An empty copy is rejected.
        if (copy.Notes?.Count > 0 || copy.Tables?.Count > 0 || copy.Images?.Count > 0 || copy.PageLayout is not null || copy.Paragraphs.Count is < 1 or > 128)
            throw new InvalidDataException("La testata corrente supporta solo testo uniforme, senza note, tabelle, immagini o pagina propria.");
        // format keeps the first run's formatting, and hasFormat tells "no run seen yet" apart
        // from a first run whose formatting is null. paragraphFormat keeps the previous
        // paragraph's formatting.
        InlineFormatting? format = null; bool hasFormat = false; ParagraphFormatting? paragraphFormat = null;
        foreach (var paragraph in copy.Paragraphs)
        {
            // A paragraph without formatting is checked as a left-aligned ParagraphFormatting.
            var referenceParagraphFormat = paragraph.Formatting ?? new ParagraphFormatting(ParagraphAlignment.Left);
            // These rejections apply in rich mode too: non-normal style, breaks, rules, bookmarks,
            // any indent or spacing, a line height other than 1, lists, tab stops and justified
            // alignment.
            if (paragraph.Style != ParagraphStyle.Normal || paragraph.PageBreakBefore || paragraph.HorizontalRule || paragraph.Bookmarks?.Count > 0 ||
                referenceParagraphFormat.IndentLeft != 0 || referenceParagraphFormat.IndentRight != 0 || referenceParagraphFormat.FirstLineIndent != 0 || referenceParagraphFormat.SpaceBefore != 0 || referenceParagraphFormat.SpaceAfter != 0 || referenceParagraphFormat.LineHeight != 1 || referenceParagraphFormat.ListKind != ListKind.None || referenceParagraphFormat.ListLevel != 0 || referenceParagraphFormat.TabStops?.Count > 0 || referenceParagraphFormat.DetailedTabStops?.Count > 0 || referenceParagraphFormat.Alignment == ParagraphAlignment.Justify)
                throw new InvalidDataException("Il sottodocumento contiene struttura o proprietà di paragrafo non rappresentabili in una testata uniforme.");
            // In plain mode every paragraph must share the first paragraph's alignment and
            // direction: a left paragraph followed by a centered one throws. Rich mode allows them
            // to differ.
            if (!richReplacement && paragraphFormat is not null && (paragraphFormat.Alignment != referenceParagraphFormat.Alignment || paragraphFormat.RightToLeft != referenceParagraphFormat.RightToLeft)) throw new InvalidDataException("Allineamenti o direzioni diversi richiedono una testata ricca.");
            paragraphFormat = referenceParagraphFormat;
            foreach (var run in paragraph.EffectiveRuns)
            {
                // Links pass only in rich mode. Notes, images, formulas and text fields are
                // rejected in both modes.
                if (run.NoteId is not null || run.ImageId is not null || (!richReplacement && run.Link is not null) || run.Formula is not null || run.TextField is not null) throw new InvalidDataException("Oggetti o collegamenti nella testata richiedono il modello ricco; nessun elemento viene convertito in solo testo.");
                // In plain mode every run, across all paragraphs, must compare equal to the first
                // run's formatting.
                if (!hasFormat) { format = run.Formatting; hasFormat = true; } else if (!richReplacement && format != run.Formatting) throw new InvalidDataException("Caratteri o enfasi differenti richiedono una testata ricca.");
            }
        }
        var paragraphs = copy.Paragraphs.Select(paragraph => paragraph.Text);
        var text = string.Join("\n", paragraphs);
        // Doubles each brace, so "{page}" becomes "{{page}}" in the plain template. The record
        // stores the unescaped text. Rich mode ignores this and builds the story from the
        // paragraphs themselves.
        var literalTemplate = text.Replace("{", "{{", StringComparison.Ordinal).Replace("}", "}}", StringComparison.Ordinal);
        var reconstructed = richReplacement ? DocumentPages.FromRichParagraphs(copy.Paragraphs) : new DocumentPageText(
            literalTemplate, paragraphFormat!.Alignment, format!, paragraphFormat.RightToLeft);
        // Only the chosen slot changes. The discard arm can only be EvenFooter, because
        // destination was checked as a defined value above.
        var updatedLayout = destination switch
        {
            ReconstructedPageStory.Header => layout with { Header = reconstructed },
            ReconstructedPageStory.Footer => layout with { Footer = reconstructed },
            ReconstructedPageStory.FirstHeader => layout with { FirstHeader = reconstructed },
            ReconstructedPageStory.FirstFooter => layout with { FirstFooter = reconstructed },
            ReconstructedPageStory.EvenHeader => layout with { EvenHeader = reconstructed },
            _ => layout with { EvenFooter = reconstructed }
        };
        DocumentPages.Validate(updatedLayout);
        // Schema 1 entry holding the occurrence's fingerprints and its unescaped joined text,
        // which later calls compare ordinally.
        var ledger = new EbiblosPageStoryAssignment(1, parentHash, item.RecordNumber, item.SourceSha256, item.Frame.EmbeddedSha256, item.Name, destination, text);
        var assignments = prior.Append(ledger).ToArray();
        var ledgerJson = JsonSerializer.Serialize(assignments, Json);
        // Same character limit as ReadAssignments, so an oversized record is never written.
        // Existing entries are kept, and the call fails instead.
        if (ledgerJson.Length > 64 * 1024) throw new InvalidDataException("Registro delle assegnazioni oltre sessantaquattro KiB; nessuna voce viene eliminata.");
        customBuild[AssignmentKey] = ledgerJson;
        var updated = parent with { PageLayout = updatedLayout, Metadata = parent.Metadata! with { Custom = customBuild } };
        // Validating and re-reading the new document means a preview whose record ReadAssignments
        // would reject is never returned.
        DocumentModel.Validate(updated);
        ReadAssignments(updated);
        // The ternary binds first: first-page slots are inactive without DifferentFirstPage,
        // even-page slots without DifferentEvenPages, and Header or Footer never are.
        var inactive = destination is ReconstructedPageStory.FirstHeader or ReconstructedPageStory.FirstFooter
            ? !updatedLayout.DifferentFirstPage
            : destination is ReconstructedPageStory.EvenHeader or ReconstructedPageStory.EvenFooter && !updatedLayout.DifferentEvenPages;
        var explanation =
            $"Assegnazione manuale da record {item.RecordNumber}, nome originale: {item.Name}. " +
            $"Destinazione scelta: {Label(destination)}.\n\nTesto letterale:\n{text}\n\n" +
            "L'eventuale testata precedente della variante scelta viene sostituita soltanto nella nuova copia. " +
            "Formato, margini, distanze e flag prima/pari restano quelli impostati dall'utente. Nessun campo originale o regola di pagina viene attivato automaticamente.\n" +
            (inactive ? "La variante scelta è inattiva: attivarla esplicitamente nelle impostazioni di pagina, dopo la revisione.\n" : "") +
            "Il corpo e i controlli eBiblos restano conservati. Il registro delle posizioni originali diventa obsoleto sulla nuova copia; il registro distinto delle assegnazioni descrive le scelte effettuate e non certifica la resa originale.";
        // The preview holds both the unchanged parent and the updated document.
        return new EbiblosPageStoryPreview(parent, updated, explanation);
    }

    public static EbiblosPageStoryPreview PreviewRecognizedStories(DocumentContent parent, EbiblosSubdocumentCatalog catalog) => BuildRecognizedPreview(parent, catalog, false);
    public static EbiblosPageStoryPreview PreviewRecognizedRichStories(DocumentContent parent, EbiblosSubdocumentCatalog catalog) => BuildRecognizedPreview(parent, catalog, true);

    private static EbiblosPageStoryPreview BuildRecognizedPreview(DocumentContent parent, EbiblosSubdocumentCatalog catalog, bool richReplacement)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(catalog);
        if (ParentSourceIdentity(parent) != catalog.ParentSourceSha256) throw new InvalidDataException("Il catalogo non appartiene alla sorgente del documento principale.");
        if (parent.PageLayout is null) throw new InvalidDataException("Impostare e verificare prima la pagina del documento.");
        // A catalog with skipped items is refused, since a skipped occurrence could share a
        // recognized name.
        if (catalog.SkippedItems != 0) throw new InvalidDataException("Il catalogo è limitato: altre occorrenze potrebbero rendere ambigui i nomi. Usare la selezione manuale e conservare la sorgente.");
        if (catalog.Items.Any(item => item.Frame is null)) throw new InvalidDataException("Un nome o una cornice originale non è verificabile: la ricostruzione congiunta non può escludere occorrenze ambigue. Usare la selezione manuale.");
        // Items with recognized names, sorted by the enum's numeric value, so the assignments are
        // appended in slot order.
        var recognized = catalog.Items.Where(item => ParseStoryName(item.Name) is not null).OrderBy(item => (int)ParseStoryName(item.Name)!.Value).ToArray();
        if (recognized.Length == 0) throw new InvalidDataException("Nessun nome originale esatto riconosciuto fra header, footer, headerf, footerf, headerr e footerr. Le occorrenze restano selezionabili manualmente.");
        // Two items named "header", for example, abort the whole run instead of picking one.
        if (recognized.GroupBy(item => item.Name, StringComparer.Ordinal).Any(group => group.Count() > 1)) throw new InvalidDataException("Nomi originali ripetuti: nessuna occorrenza viene scelta automaticamente. Usare la selezione manuale per record.");
        // Checked up front so that no chain starts that would pass the limit partway. BuildPreview
        // still checks each step.
        if (ReadAssignments(parent).Count + recognized.Length > MaximumAssignments) throw new InvalidDataException("La ricostruzione congiunta supererebbe il limite delle assegnazioni; nessuna voce viene eliminata.");
        var candidate = parent;
        var labels = new List<string>();
        // Each step starts from the previous step's copy, so later steps also verify the entries
        // appended earlier. Any failure throws and no preview is returned.
        foreach (var item in recognized)
        {
            var destination = ParseStoryName(item.Name)!.Value;
            var preview = BuildPreview(candidate, catalog, item.Id, destination, richReplacement);
            candidate = preview.CreateCopy();
            // The label shows the story just written: plain text for rich stories, and the
            // template expanded through DocumentPages.Expand for plain ones.
            labels.Add($"Record {item.RecordNumber}: {item.Name} → {Label(destination)}.\n{(DocumentPages.Stories(candidate.PageLayout)[(int)destination].RichParagraphs is not null ? DocumentPages.PlainText(DocumentPages.Stories(candidate.PageLayout)[(int)destination]) : DocumentPages.Expand(DocumentPages.Stories(candidate.PageLayout)[(int)destination].Template, 0, 1))}");
        }
        // Counted against the final layout, using the same first-page and even-page rules as
        // BuildPreview.
        var inactive = recognized.Count(item => ParseStoryName(item.Name) is ReconstructedPageStory.FirstHeader or ReconstructedPageStory.FirstFooter && !candidate.PageLayout!.DifferentFirstPage || ParseStoryName(item.Name) is ReconstructedPageStory.EvenHeader or ReconstructedPageStory.EvenFooter && !candidate.PageLayout!.DifferentEvenPages);
        var explanation = $"Ricostruzione congiunta di {recognized.Length} testate dai nomi originali esatti, con revisione unica.\n\n{string.Join("\n\n", labels)}\n\nAltre occorrenze conservate senza assegnazione: {catalog.Items.Count - recognized.Length}. Varianti ricostruite ma inattive: {inactive}.\n" +
            "I nomi stabiliscono soltanto la destinazione dei sottodocumenti. Non certificano la precedenza di selezione, le sezioni o l'attivazione originale. I flag prima/pari, i margini, le distanze, i campi e le altre varianti mantengono le scelte correnti. HeaderY e FooterY restano conservati: il consumer di stampa testuale è distinto e include uno scarto dipendente dalla periferica.\nIl contenuto sorgente resta letterale, comprese le parentesi dei campi. Ogni assegnazione conserva record, impronte e nome nel registro delle scelte. Le testate precedenti vengono sostituite soltanto nella nuova copia; le guardie eBiblos e il corpo originale sono conservati. La ricostruzione è atomica: un elemento non rappresentabile interrompe l'intera anteprima.";
        // One preview spans from the original parent to the final candidate, so all assignments
        // are applied together.
        return new EbiblosPageStoryPreview(parent, candidate, explanation);
    }

    /// <summary>Reject a stale preview and clone the previewed document content.</summary>
    public static DocumentContent Apply(DocumentContent current, EbiblosPageStoryPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Any edit to the current document after the preview, such as a changed paragraph, changes
        // its hash and rejects the preview.
        if (ComputeDocumentHash(current) != preview.DocumentSha256) throw new InvalidDataException("Il documento è cambiato dopo l'anteprima. Ripetere la ricostruzione sulla copia attuale.");
        // The returned document is a copy taken from the preview and validated before it is handed
        // back.
        var copy = preview.CreateCopy();
        DocumentModel.Validate(copy);
        return copy;
    }

    /// <summary>
    /// Italian slot labels for the explanations. Values outside the six defined slots throw.
    /// </summary>
    public static string Label(ReconstructedPageStory destination) => destination switch
    {
        ReconstructedPageStory.Header => "Intestazione generale/dispari",
        ReconstructedPageStory.Footer => "Piè di pagina generale/dispari",
        ReconstructedPageStory.FirstHeader => "Intestazione prima pagina",
        ReconstructedPageStory.FirstFooter => "Piè di pagina prima pagina",
        ReconstructedPageStory.EvenHeader => "Intestazione pagine pari",
        ReconstructedPageStory.EvenFooter => "Piè di pagina pagine pari",
        _ => throw new ArgumentOutOfRangeException(nameof(destination))
    };
}
