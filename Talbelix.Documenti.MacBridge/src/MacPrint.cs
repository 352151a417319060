/*
 * Prepares a document for printing and folds the printed page layout back into it. Require rejects
 * content with notes or formulas, and both entry points run it first. Describe turns paragraphs,
 * tables and images into a plain object tree for layout, tagged with the caller's hash. Refresh
 * later takes the page map from that layout, checks that its hash matches, and refills the page
 * fields from it.
 */
using System.Globalization;
using Talbelix.Documenti.Core;
internal sealed record MacPhysicalPageMap(
    string SourceModelSha256,
    int PageCount,
    DocumentParagraphPage[] Paragraphs,
    DocumentTextFieldPage[] Fields);

internal static class MacPrint
{
    /// <summary>
    /// Runs the model validation first, then throws rather than print a document whose notes or
    /// formulas would otherwise be dropped.
    /// </summary>
    private static void Require(DocumentContent? d)
    {
        DocumentModel.Validate(d);
        // A null Notes list counts as none, so notes are detected either by entries in the list or
        // by any run that carries a NoteId.
        if (d.Notes?.Count > 0 ||
            MacTextProperties.Targets(d).Any(t => t.Item2.EffectiveRuns.Any(r => r.NoteId != null)))
            throw new InvalidDataException("La composizione delle note sulle pagine di stampa non è disponibile. Esporta DOCX per conservarle; nessuna nota viene omessa.");
        if (DocumentMath.HasFormulas(d))
            throw new InvalidDataException("La stampa degli oggetti formula originali richiede l’esportazione DOCX; nessuna formula viene omessa.");
    }

    private static object Paragraph(
        Paragraph p,
        int? bodyIndex,
        DocumentListPosition? list)
    {
        return new
        {
            BodyIndex = bodyIndex,
            p.Text,
            Style = (int)p.Style,
            p.Formatting,
            p.PageBreakBefore,
            p.HorizontalRule,
            Prefix = list == null ? "" :
                list.Kind == ListKind.Bulleted ? "• " :
                list.Ordinal.ToString(CultureInfo.InvariantCulture) + ". ",
            Level = list?.Level ?? 0,
            Runs = p.EffectiveRuns.Select((r, i) => new
            {
                r.Text,
                r.Formatting,
                r.Link,
                r.ImageId,
                TextField = (int?)r.TextField,
                i,
            }).ToArray(),
        };
    }

    public static object Describe(DocumentContent d, string hash)
    {
        Require(d);
        // The plan is indexed by body paragraph position, so plan[i] gives the list position for
        // paragraph i.
        var plan = DocumentListSequences.Plan(d);
        return new
        {
            Hash = hash,
            d.Title,
            Views = MacSections.Views(d),
            Parts = d.Paragraphs.Select((p, i) =>
                Paragraph(p, i, plan[i])).ToArray(),
            Tables = (d.Tables ?? Array.Empty<DocumentTable>()).Select(t =>
            {
                var layout = DocumentTableLayout.Analyze(t);
                return new
                {
                    t.Id,
                    t.AnchorParagraphIndex,
                    Caption = t.Caption ?? "",
                    layout.RowCount,
                    layout.ColumnCount,
                    Cells = layout.Anchors.Select(a =>
                    {
                        // Cell paragraphs are numbered from their own cell's list plan, with no
                        // body index, so they never share numbering with body paragraphs.
                        var cellPlan = DocumentListSequences.Plan(a.Cell.Paragraphs, null);
                        return new
                        {
                            a.RowIndex,
                            a.ColumnIndex,
                            a.RowSpan,
                            a.ColumnSpan,
                            Paragraphs = a.Cell.Paragraphs.Select((p, i) =>
                                Paragraph(p, null, cellPlan[i])).ToArray(),
                        };
                    }).ToArray(),
                };
            }).ToArray(),
            Images = (d.Images ?? Array.Empty<DocumentImage>()).Select(i => new
            {
                i.Id,
                Data = Convert.ToBase64String(i.Data),
                i.MediaType,
                i.AltText,
                i.Width,
                i.Height,
                i.AnchorParagraphIndex,
            }).ToArray(),
            HasPageFields = DocumentTextFields.HasPageFields(d),
            Warnings = DocumentTextFields.Warnings(d),
        };
    }

    public static DocumentContent Refresh(
        DocumentContent d,
        string hash,
        MacPhysicalPageMap map)
    {
        Require(d);
        // An ordinal string comparison, so a map computed for any other copy of the document is
        // refused and the pages must be recomputed.
        if (map.SourceModelSha256 != hash)
            throw new InvalidDataException(
                "La mappa fisica appartiene a una copia diversa: ricalcola le pagine.");
        // Page fields are captured from the page count and the paragraph and field placements, and
        // are then written into the returned content.
        var captured = DocumentTextFields.CapturePageFields(
            d,
            map.PageCount,
            map.Paragraphs,
            map.Fields);
        return DocumentTextFields.RefreshPaginated(d, captured);
    }
}
