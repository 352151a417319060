using Talbelix.Documenti.Core;

static partial class MacBodyEditing
{
    /// <summary>
    /// The visible main body, one part per body paragraph joined by "\n": each run shows its text
    /// (a formula its label), notes, images, formulas, fields and managed chapter prefixes are
    /// protected spans (one without text shows one space, so that edits keep it or refuse it whole),
    /// and a separator (horizontal rule) shows one protected space. Parts inside
    /// managed blocks and separators are not editable.
    /// </summary>
    private static List<Part> Parts(DocumentContent d)
    {
        DocumentModel.Validate(d);
        var anchors = Program.NoteAnchors(d);
        var prefixes = DocumentChapterNumbering.Read(d)?.Headings.ToDictionary(h => h.ParagraphIndex, h => h.Row.Prefix) ?? [];
        List<Part> parts = [];
        int start = 0;
        for (int i = 0; i < d.Paragraphs.Count; i++)
        {
            Paragraph p = d.Paragraphs[i];
            List<Span> spans = [];
            if (p.HorizontalRule && p.Text.Length == 0) spans.Add(new Span(new InlineSpan(" ", null), " ", true));
            else
            {
                // A managed prefix is counted in visible units from the paragraph start; runs that
                // straddle its end are split so that only the prefix is protected.
                int prefix = prefixes.TryGetValue(i, out var text) && p.Text.StartsWith(text, StringComparison.Ordinal) ? text.Length : 0, at = 0;
                foreach (InlineSpan r in p.EffectiveRuns)
                {
                    bool protectedRun = r.NoteId != null || r.ImageId != null || r.Formula != null || r.TextField.HasValue;
                    string visible = r.Formula != null ? FormulaLabel(r.Text) : protectedRun && r.Text.Length == 0 ? " " : r.Text;
                    if (!protectedRun && at < prefix && r.Text.Length > 0)
                    {
                        int cut = Math.Min(prefix - at, r.Text.Length);
                        spans.Add(new Span(r with { Text = r.Text[..cut] }, r.Text[..cut], true));
                        if (cut < r.Text.Length) spans.Add(new Span(r with { Text = r.Text[cut..] }, r.Text[cut..], false));
                    }
                    else if (visible.Length > 0 || protectedRun) spans.Add(new Span(r, visible, protectedRun));
                    at += r.Text.Length;
                }
            }
            int length = spans.Sum(s => s.Visible.Length);
            parts.Add(new Part(i, start, length, anchors[i], spans));
            start += length + 1;
        }
        return parts;
    }
}
