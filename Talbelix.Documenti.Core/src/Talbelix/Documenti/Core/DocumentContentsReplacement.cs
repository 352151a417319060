/*
 * Builds a checked preview that replaces a run of body paragraphs with a managed contents block,
 * working on a JSON deep copy of the source. PrepareAsync rejects selections whose content the
 * block could not take over. It then has DocumentEmbeddedContents insert the block and removes the
 * selected paragraphs from the copy. DocumentDerivedContent then recomputes fields, contents and
 * analytical-index pages on the result. The preview keeps the source fingerprint, and Apply
 * returns its copy only if the current document still matches it. DocumentDerivedUpdatePreview
 * holds a finished document as serialized bytes and builds a new instance on each request.
 */
#nullable enable

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Talbelix.Documenti.Core;

public static class DocumentContentsReplacement
{
    /// <summary>Prepara una copia completa con un blocco gestito da N paragrafi del corpo.</summary>
    public static async Task<DocumentContentsReplacementPreview> PrepareAsync(
        DocumentContent source,
        int firstParagraph,
        int paragraphCount,
        DocumentContentsOptions? options = null,
        Func<DocumentContent, Task<DocumentTextFieldPagination>>? fieldPages = null,
        Func<DocumentContent, Task<DocumentPaginationSnapshot>>? contentsPages = null,
        Func<DocumentContent, DocumentAnalyticalIndexPlan, Task<DocumentAnalyticalPagination>>? analyticalPages = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sourceHash = DocumentContents.Fingerprint(source);
        var sourceCopy = JsonSerializer.Deserialize<DocumentContent>(JsonSerializer.SerializeToUtf8Bytes(source)) ??
            throw new InvalidDataException("Sorgente non leggibile.");
        if (DocumentContents.Fingerprint(sourceCopy) != sourceHash)
            throw new InvalidDataException("La sorgente è cambiata durante la preparazione.");
        // The selection must fit inside the paragraph list. Example: with 20 paragraphs, first 18
        // and count 3 fails because 18 > 17, while count 2 passes.
        if (firstParagraph < 0 || paragraphCount is < 1 or > 10001 ||
            firstParagraph > sourceCopy.Paragraphs.Count - paragraphCount)
            throw new InvalidDataException("Selezionare da1a10001paragrafi interi del corpo.");
        if (DocumentIndexRegeneration.IsGeneratedReport(sourceCopy) || DocumentEmbeddedContents.Read(sourceCopy) is not null)
            throw new InvalidDataException("Usare il documento completo senza sommario già gestito; per un sommario gestito usare Aggiorna.");
        var end = firstParagraph + paragraphCount;
        var selected = sourceCopy.Paragraphs.Skip(firstParagraph).Take(paragraphCount).ToArray();
        var analytical = DocumentEmbeddedIndex.Read(sourceCopy);
        // This is a half-open overlap test between [first, end) and the index range. Example: an
        // index at start 10 with count 5 covers 10..14, so a selection of 12..13 is refused (12 <
        // 15 and 14 > 10), while one starting at 15 passes.
        if (analytical is not null && firstParagraph < analytical.StartParagraphIndex + analytical.ParagraphCount &&
            end > analytical.StartParagraphIndex)
            throw new InvalidDataException("La selezione interseca un indice analitico gestito.");
        // Tables or images anchored in [first, end) would lose their paragraph when the selection
        // is removed.
        if ((sourceCopy.Tables ?? []).Any(table => table.AnchorParagraphIndex >= firstParagraph && table.AnchorParagraphIndex < end) ||
            (sourceCopy.Images ?? []).Any(image => image.AnchorParagraphIndex >= firstParagraph && image.AnchorParagraphIndex < end))
            throw new InvalidDataException("La selezione contiene ancoraggi di tabelle o immagini: nessun contenuto viene sostituito.");
        for (var index = 0; index < selected.Length; index++)
        {
            var paragraph = selected[index];
            if (paragraph.SectionPageLayout is not null ||
                (index > 0 && (paragraph.PageBreakBefore || paragraph.HorizontalRule)) ||
                paragraph.Bookmarks?.Count > 0 ||
                paragraph.Formatting?.ListKind is not (null or ListKind.None) ||
                paragraph.EffectiveRuns.Any(span => span.Formula is not null || span.TextField is not null ||
                    span.NoteId is not null || span.ImageId is not null))
                throw new InvalidDataException(
                    "La selezione contiene sezioni, interruzioni interne, segnalibri, elenchi o oggetti protetti. Nessun contenuto viene scartato.");
            // Only internal "#" links that resolve to a paragraph outside the selection are
            // accepted. Every other link, including one pointing into the removed paragraphs,
            // stops the preparation.
            foreach (var span in paragraph.EffectiveRuns.Where(span => span.Link is not null))
                if (!span.Link!.StartsWith('#') || !DocumentInternalLinks.TryResolve(sourceCopy, span.Link, out var target) ||
                    target >= firstParagraph && target < end)
                    throw new InvalidDataException("Il blocco contiene un collegamento esterno, ambiguo o non risolto fuori dalla selezione.");
        }
        // In the copy passed to Prepare, the selected paragraphs are set to Normal style and the
        // other paragraphs stay as they are. The block is inserted at firstParagraph.
        var exposed = DocumentEmbeddedContents.Prepare(
            sourceCopy with
            {
                Paragraphs = sourceCopy.Paragraphs.Select((paragraph, index) =>
                    index < firstParagraph || index >= end ? paragraph :
                    paragraph with { Style = ParagraphStyle.Normal }).ToArray()
            },
            firstParagraph,
            options).CreateCopy();
        var region = DocumentEmbeddedContents.Read(exposed)!;
        // region.ParagraphCount is the size of the inserted block, and the selected paragraphs are
        // taken to follow it. Example: first 5 with a block of 4 paragraphs gives removeAt 9.
        var removeAt = firstParagraph + region.ParagraphCount;
        DocumentContent Shift(DocumentContent document)
        {
            // Negative anchors and anchors before removeAt stay as they are. Anchors inside the
            // removed range throw, and later anchors move back by paragraphCount. Example: with
            // removeAt 9 and count 3, anchor 8 stays 8, anchor 10 throws, and anchor 12 becomes 9.
            static int MoveAnchor(int anchor, int firstParagraph, int removeAt, int paragraphCount) =>
                anchor < 0 || anchor < removeAt ? anchor :
                anchor < removeAt + paragraphCount ? throw new InvalidDataException("Ancoraggio nel blocco da sostituire.") :
                anchor - paragraphCount;
            // Drops exactly paragraphCount paragraphs starting at removeAt, which are the original
            // selection.
            var paragraphs = document.Paragraphs.Take(removeAt).Concat(
                document.Paragraphs.Skip(removeAt + paragraphCount)).ToArray();
            // The paragraph at firstParagraph is the first one of the block. It takes over the
            // page, braille page, braille volume and rule flags of the first replaced paragraph,
            // so breaks before the selection are kept.
            paragraphs[firstParagraph] = paragraphs[firstParagraph] with
            {
                PageBreakBefore = selected[0].PageBreakBefore,
                BrailleOddPageBefore = selected[0].BrailleOddPageBefore,
                BrailleVolumeBreakBefore = selected[0].BrailleVolumeBreakBefore,
                HorizontalRule = selected[0].HorizontalRule
            };
            return document with
            {
                Paragraphs = paragraphs,
                Tables = document.Tables?.Select(table => table with
                {
                    AnchorParagraphIndex = MoveAnchor(table.AnchorParagraphIndex, firstParagraph, removeAt, paragraphCount)
                }).ToArray(),
                Images = document.Images?.Select(image => image with
                {
                    AnchorParagraphIndex = MoveAnchor(image.AnchorParagraphIndex, firstParagraph, removeAt, paragraphCount)
                }).ToArray()
            };
        }
        var final = Shift(exposed);
        _ = DocumentEmbeddedContents.Read(final)!;
        // Derived content is computed on the final layout, and the optional pagination callbacks
        // are passed through unchanged.
        var derived = await DocumentDerivedContent.PrepareAsync(
            final,
            fieldPages,
            contentsPages,
            analyticalPages,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The excerpt holds at most 10 paragraphs, each cut to 180 characters and joined by
        // newlines.
        var excerpt = string.Join("\n", selected.Take(10).Select(p => p.Text[..Math.Min(180, p.Text.Length)]));
        // The preview stores the source hash, not the hash of the result, so Apply compares
        // against the document the user started from.
        return new DocumentContentsReplacementPreview(sourceHash, firstParagraph, paragraphCount, excerpt, derived);
    }

    /// <summary>Restituisce una copia indipendente dopo conferma dell’utente.</summary>
    public static DocumentContent Apply(DocumentContent current, DocumentContentsReplacementPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Any change to the document since PrepareAsync alters the fingerprint and makes the
        // preview unusable.
        if (DocumentContents.Fingerprint(current) != preview.SourceSha256)
            throw new InvalidDataException("Sorgente modificata: ripetere la ricostruzione del sommario.");
        // The result comes from the preview, not from current, which only serves for the check.
        return preview.CreateCopy();
    }
}

/// <summary>Opzioni per la ricostruzione congiunta di campi, sommario e indice analitico in una copia.</summary>
public sealed record DocumentDerivedUpdateOptions(
    int MaximumCycles = 8,
    int MaximumMeasurements = 128);

/// <summary>Anteprima atomica di documento completo già coerente.</summary>
public sealed class DocumentDerivedUpdatePreview
{
    /// <summary>
    /// The result is kept as bytes so that each CreateCopy call produces a separate object.
    /// </summary>
    private readonly byte[] _result;

    internal DocumentDerivedUpdatePreview(string hash, DocumentContent result, int cycles, int measurements)
    {
        SourceSha256 = hash;
        Cycles = cycles;
        PaginationMeasurements = measurements;
        // These counts are read from the result once, at construction, and do not change
        // afterwards.
        FieldCount = DocumentTextFields.Enumerate(result).Count;
        HasContents = DocumentEmbeddedContents.Read(result) is not null;
        HasAnalyticalIndex = DocumentEmbeddedIndex.Read(result) is not null;
        _result = DocumentEmbeddedIndexes.SerializeToUtf8(result);
    }
    /// <summary>Hash del documento completo conosciuto.</summary>
    public string SourceSha256 { get; }
    public int Cycles { get; }
    public int PaginationMeasurements { get; }
    public int FieldCount { get; }
    public bool HasContents { get; }
    public bool HasAnalyticalIndex { get; }
    public string Description => $"Aggiornamento congiunto nella copia completa. " +
        $"Campi: {FieldCount}. Sommario inserito: {(HasContents ? "sì" : "no")}. " +
        $"Indice analitico inserito: {(HasAnalyticalIndex ? "sì" : "no")}. Testi dei campi, rimandi e pagine sono ricalcolati insieme. " +
        "La copia si apre con un nome nuovo da scegliere; il documento sorgente e la sua cronologia restano disponibili. Ripetere dopo ulteriori modifiche al testo o all’impaginazione.";
    /// <summary>
    /// Each call deserializes a new document. A null result from deserialization raises
    /// InvalidDataException.
    /// </summary>
    public DocumentContent CreateCopy() =>
        JsonSerializer.Deserialize<DocumentContent>(_result) ?? throw new InvalidDataException("Copia aggiornata non leggibile.");
}
