/*
 * Builds a cleanup proposal without modifying the input document. It walks the paragraphs in order
 * and can collapse repeated spaces and tabs. In plain-text documents only, it can also fold a
 * paragraph into the last one kept when they look like a wrapped line or a hyphen-split word. Each
 * change adds a note, and CleanupPreview receives both the untouched original and the cleaned
 * copy.
 */
using System.Text.RegularExpressions;

namespace Talbelix.Documenti.Core;

public static class TextCleanup
{
    public static CleanupPreview Preview(DocumentContent original, CleanupOptions options)
    {
        var paragraphs = new List<Paragraph>();
        var notes = new List<string>();
        // Rich documents still get space normalization, but every merge below is gated on
        // pureText.
        bool pureText = !DocumentModel.HasRichContent(original);
        if (!pureText && (options.JoinWrappedLines || options.Dehyphenate))
            notes.Add("Unione righe e ricomposizione trattini sospese per questo documento ricco, per preservare formattazione e posizioni di tabelle, immagini e note. Operare su una copia di solo testo per queste proposte.");
        for (int i = 0; i < original.Paragraphs.Count; i++)
        {
            Paragraph paragraph = original.Paragraphs[i];
            string text = paragraph.Text;
            IReadOnlyList<InlineSpan>? runs = paragraph.Runs;
            if (options.NormalizeSpaces)
            {
                // Runs are rewritten only when their joined text matches the paragraph text
                // exactly. Otherwise only the plain text is normalized and Runs passes through
                // unchanged.
                if (runs is not null && string.Concat(runs.Select(r => r.Text)) == text)
                {
                    // Collassa gli spazi ripetuti anche all'interno dei frammenti,
                    // lasciando invariati quelli con formula o campo di testo.
                    runs = runs.Select(r => r.Formula is not null || r.TextField is not null
                            ? r
                            : r with { Text = Regex.Replace(r.Text, "[ \\t]{2,}", " ") })
                        .ToArray();
                    text = string.Concat(runs.Select(r => r.Text));
                }
                else
                    text = Regex.Replace(text, "[ \\t]{2,}", " ");
                // The comparison is against the source text, so the note appears only when
                // something actually collapsed.
                if (text != paragraph.Text)
                    notes.Add($"Spazi ripetuti normalizzati nel paragrafo di origine {i + 1}.");
            }
            // previous is the last kept paragraph, possibly already merged, so a chain of wrapped
            // lines folds into a single paragraph.
            var previous = paragraphs.Count > 0 ? paragraphs[^1] : null;
            // Both paragraphs must be Normal style, non-empty and not structural lines, which also
            // guarantees that the [^1], [^2] and [0] indexing below is in range.
            bool richPair = pureText && previous is not null
                && previous.Style == ParagraphStyle.Normal && paragraph.Style == ParagraphStyle.Normal
                && previous.Text.Length > 0 && text.Length > 0
                && !OcrTextCleanup.IsStructuralLine(previous.Text) && !OcrTextCleanup.IsStructuralLine(text);
            // Dehyphenation is tested before joining. For example, "infor-" followed by "mazione"
            // becomes "informazione": there must be a letter before the hyphen and a lowercase
            // first letter after it.
            if (richPair && options.Dehyphenate && previous!.Text.EndsWith('-') && previous.Text.Length > 1
                && char.IsLetter(previous.Text[^2]) && char.IsLower(text[0]))
            {
                paragraphs[^1] = previous with { Text = previous.Text[..^1] + text };
                notes.Add($"Proposta di ricomposizione con trattino prima del paragrafo di origine {i + 1}: richiede controllo umano.");
                continue;
            }
            // For example, "della" followed by "casa" becomes "della casa". A previous line ending
            // in . ! ? : or ; is left as is. With Dehyphenate off, a trailing hyphen is joined
            // with a space.
            if (richPair && options.JoinWrappedLines
                && !".!?:;".Contains(previous!.Text[^1]) && char.IsLower(text[0]))
            {
                paragraphs[^1] = previous with { Text = previous.Text + " " + text };
                notes.Add($"Proposta di unione righe prima del paragrafo di origine {i + 1}: richiede controllo umano.");
                continue;
            }
            // Keeps the normalized text and runs, not the source values.
            paragraphs.Add(paragraph with { Text = text, Runs = runs });
        }
        var cleaned = original with { Paragraphs = paragraphs.ToArray() };
        return new CleanupPreview(original, cleaned, notes.ToArray());
    }
}
