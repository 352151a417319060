/*
 * Records how many physical pages each document section occupies, pairing the caller's per-section
 * counts with the paragraph ranges from DocumentSections.Ranges and stamping the result with the
 * source fingerprint. Capture lays the sections out as consecutive page runs. SectionAtPage finds
 * the section that owns a page, and VerifySource lets callers reject the record once the document
 * has changed.
 */
namespace Talbelix.Documenti.Core;

/// <summary>Assegnazione delle pagine fisiche a una sezione del documento.</summary>
public sealed record DocumentSectionPageRange(int SectionIndex, int StartParagraphIndex, int EndParagraphIndex, int StartPageIndex, int PageCount);

/// <summary>Risultato read-only e fedele dell'impaginazione per sezioni.</summary>
public sealed class DocumentSectionPagination
{
    public string DocumentSha256 { get; }
    public int PageCount { get; }
    public IReadOnlyList<DocumentSectionPageRange> Sections { get; }
    /// <summary>
    /// The array is exposed through a read-only wrapper, so callers cannot reorder or replace
    /// ranges that SectionAtPage relies on.
    /// </summary>
    private DocumentSectionPagination(string sha256, int pageCount, DocumentSectionPageRange[] sections) { DocumentSha256 = sha256; PageCount = pageCount; Sections = Array.AsReadOnly(sections); }

    /// <summary>Registra i conteggi di pagine per sezione senza ridistribuire o modificare le pagine.</summary>
    public static DocumentSectionPagination Capture(DocumentContent source, IReadOnlyList<int> sectionPageCounts)
    {
        ArgumentNullException.ThrowIfNull(sectionPageCounts);
        var ranges = DocumentSections.Ranges(source);
        // Counts map one-to-one to sections by position, so a list that is too short or too long
        // cannot be partially applied.
        if (sectionPageCounts.Count != ranges.Count) throw new InvalidDataException("Il conteggio delle pagine deve includere tutte le sezioni del documento.");
        var assigned = new DocumentSectionPageRange[ranges.Count]; var start = 0;
        for (var index = 0; index < assigned.Length; index++) {
            // Each section needs 1 to 100000 pages, and the running total may not pass 100000. The
            // test is written as start > 100000 - count so it cannot overflow: start 99999 with
            // count 2 gives 99999 > 99998 and is rejected.
            var count = sectionPageCounts[index]; if (count is < 1 or > 100000 || start > 100000 - count) throw new InvalidDataException("Numero di pagine delle sezioni non valido o totale oltre100000.");
            // Page runs are contiguous and ascending: counts [3, 2] give starts 0 and 3.
            var range = ranges[index]; assigned[index] = new(index, range.StartParagraphIndex, range.EndParagraphIndex, start, count); start += count;
        }
        // After the loop, start holds the total number of pages.
        return new(DocumentContents.Fingerprint(source), start, assigned);
    }

    /// <summary>Ricerca binaria della sezione che contiene una pagina valida del totale fisico.</summary>
    public DocumentSectionPageRange SectionAtPage(int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        var low = 0; var high = Sections.Count - 1;
        // The search depends on the ascending, gap-free runs that Capture builds. With runs at 0
        // (3 pages) and 3 (2 pages), page 4 first tests middle 0: 4 >= 3, so low becomes 1. It
        // then tests middle 1, whose run covers pages 3 and 4, and returns it.
        while (low <= high) { var middle = low + ((high - low) / 2); var candidate = Sections[middle]; if (pageIndex < candidate.StartPageIndex) high = middle - 1; else if (pageIndex >= candidate.StartPageIndex + candidate.PageCount) low = middle + 1; else return candidate; }
        throw new InvalidDataException("Pagina non associata a una sezione.");
    }

    /// <summary>Impedisce statistiche disallineate dopo modifica del documento o delle intestazioni referenziate.</summary>
    public void VerifySource(DocumentContent current) { if (DocumentContents.Fingerprint(current) != DocumentSha256) throw new InvalidDataException("L'impaginazione delle sezioni è riferita a una sorgente modificata: ricalcolare le pagine."); }
}
