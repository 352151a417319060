/*
 * Exposes the visible main body of a document as a single string, with each paragraph's visible
 * text joined by "\n", and maps offsets in that string back to paragraphs and inline runs.
 * Parts(d) supplies, per paragraph, its offset in that string, its visible length, whether it is
 * editable and its spans, each with visible text and a protection flag. Resolve, Boundary, Slice
 * and FormatAt turn a global selection into paragraph-local offsets and run slices. Copy, View and
 * SelectionInfo only read the document. Change and FormatSelection build a new DocumentContent
 * with `with` and return it only after ValidateResult accepts it.
 */
using System.Globalization;
using Talbelix.Documenti.Core;

/// <summary>
/// One clipboard paragraph. ValidateFragment requires Text to equal the concatenation of the Runs'
/// text.
/// </summary>
public sealed record MacSimpleParagraph(
    string Text,
    IReadOnlyList<InlineSpan> Runs,
    ParagraphAlignment Alignment);

/// <summary>
/// Schema 1 is the only value ValidateFragment accepts, and it also requires between 1 and 10000
/// paragraphs.
/// </summary>
public sealed record MacSimpleFragment(
    int Schema,
    IReadOnlyList<MacSimpleParagraph> Paragraphs);

/// <summary>
/// When Exportable is false, Fragment is null, only Text can be pasted, and RejectionReason says
/// why. When Exportable is true, RejectionReason is "".
/// </summary>
public sealed record MacBodyCopy(
    string Text,
    bool Exportable,
    string RejectionReason,
    MacSimpleFragment Fragment);

/// <summary>
/// SourceLength is the length of the run's stored text, which need not equal the length of the
/// visible Text shown for it.
/// </summary>
public sealed record MacBodyRunView(
    string Text,
    InlineFormatting? Formatting,
    bool Protected,
    string Link,
    int SourceLength);

/// <summary>
/// Style and ListKind carry the paragraph's enum values cast to int.
/// </summary>
public sealed record MacBodyParagraphView(
    int Index,
    int Style,
    int ListKind,
    bool Editable,
    bool PlaceholderText,
    IReadOnlyList<MacBodyRunView> Runs);

public sealed record MacBodyView(
    string Text,
    IReadOnlyList<MacBodyParagraphView> Paragraphs);

/// <summary>
/// Start and Length are offsets into the joined body text. Replace reads Text and Fragment, toggle
/// reads Trait, style reads Style, and format reads Destination and TypingPatch. Replace and format
/// also honour TypingPatch for the typing format.
/// </summary>
public sealed record MacBodyEdit(
    int Start,
    int Length,
    string Text,
    string Command,
    string Trait,
    string Destination,
    int Style,
    MacSimpleFragment Fragment,
    Dictionary<string, string> TypingPatch);

/// <summary>
/// Selection, clipboard and edit operations on the visible main body of a document.
/// </summary>
static partial class MacBodyEditing
{
    /// <summary>
    /// Returns the paragraphs joined with "\n", the same shape as the body text, so callers can
    /// compare it with plain text; paragraphs "ab" and "c" give "ab\nc".
    /// </summary>
    internal static string ValidateFragment(MacSimpleFragment fragment)
    {
        // The schema, the null paragraph list and the paragraph count are checked before anything
        // else is inspected.
        if (fragment.Schema != 1 || fragment.Paragraphs == null ||
            fragment.Paragraphs.Count is < 1 or > 10000)
            throw new InvalidDataException("Frammento degli appunti non supportato.");
        int total = 0;
        foreach (MacSimpleParagraph p in fragment.Paragraphs)
        {
            // Line or paragraph separators inside a paragraph would create extra paragraphs once
            // the text is joined, so they are rejected along with runs that do not add up to Text.
            if (p == null || p.Text == null || p.Runs == null ||
                !Enum.IsDefined(p.Alignment) ||
                p.Runs.Any(r => r == null) ||
                string.Concat(p.Runs.Select(r => r.Text)) != p.Text ||
                p.Text.IndexOfAny(['\r', '\n', '\u2028', '\u2029']) >= 0)
                throw new InvalidDataException("Testo o segmenti degli appunti non coerenti.");
            // Each paragraph counts its length plus one for a separator, so three 5-character
            // paragraphs total 18. The one-million limit is reached long before checked arithmetic
            // could overflow.
            if ((total = checked(total + p.Text.Length + 1)) > 1000000)
                throw new InvalidDataException("Appunti oltre un milione di caratteri.");
            // Notes, embedded objects and internal links depend on document-local parts;
            // never paste inert markers or dangling targets.
            foreach (InlineSpan r in p.Runs)
            {
                // Any run carrying a note, image, formula, text field or field bookmark makes the
                // whole fragment invalid.
                if (r.NoteId != null || r.ImageId != null || r.Formula != null ||
                    r.TextField.HasValue || r.FieldBookmark != null)
                    throw new InvalidDataException(
                        "Gli appunti semplici non possono includere oggetti incorporati.");
                if (r.Link is { } link)
                {
                    // Links starting with '#' are rejected outright, and every other link must
                    // pass DocumentLinkEditing.ValidateDestination.
                    if (link.StartsWith('#'))
                        throw new InvalidDataException(
                            "Il collegamento interno richiede il documento sorgente.");
                    DocumentLinkEditing.ValidateDestination(link);
                }
            }
        }
        return string.Join("\n", fragment.Paragraphs.Select(p => p.Text));
    }

    /// <summary>
    /// Always returns the plain copied text for a valid selection. A fragment is attached only when
    /// every touched paragraph is ordinary text whose slices rebuild exactly that text.
    /// </summary>
    public static MacBodyCopy Copy(DocumentContent d, int start, int count)
    {
        List<Part> parts = Parts(d);
        // Built the same way as View's text, so the offsets mean the same thing in both.
        string text = string.Join("\n",
            parts.Select(p => string.Concat(p.Spans.Select(s => s.Visible))));
        // Count must be positive and fit after start. With a text of 10 characters, start 8 and
        // count 3 are rejected because only 2 characters remain.
        if (start < 0 || count <= 0 || start > text.Length || count > text.Length - start ||
            count > 1000000)
            throw new InvalidDataException("Seleziona testo entro il limite degli appunti.");
        // Both ends must fall on text-element boundaries, so no surrogate pair or combining
        // sequence is split.
        Boundary(text, start);
        Boundary(text, start + count);
        string copied = text.Substring(start, count);
        // Any structural obstacle exits through this helper with the plain text only.
        MacBodyCopy Complex(string reason) => new(copied, false, reason, null);
        // Resolve maps an offset at a paragraph's end to that paragraph, so a selection ending
        // just before a "\n" does not reach the next paragraph.
        int si = Resolve(parts, start), ei = Resolve(parts, start + count);
        List<MacSimpleParagraph> fragmentParagraphs = [];
        for (int i = si; i <= ei; i++)
        {
            Paragraph p = d.Paragraphs[i];
            // Headings, bookmarks, section layouts, breaks, rules, lists and tab stops cannot
            // travel in a simple fragment.
            if (!parts[i].Editable || p.Style != ParagraphStyle.Normal ||
                p.Bookmarks?.Count > 0 ||
                p.SectionPageLayout != null ||
                p.PageBreakBefore || p.HorizontalRule ||
                (p.Formatting is { } pf &&
                 (pf.ListKind != ListKind.None || pf.TabStops?.Count > 0 ||
                  pf.DetailedTabStops?.Count > 0)))
                return Complex("titoli, segnalibri, sezioni, elenchi o altre proprietà strutturali");
            // Protected spans and links starting with '#' cannot be represented in a simple
            // fragment.
            if (parts[i].Spans.Any(s => s.Protected ||
                (s.Run.Link?.StartsWith('#') ?? false)))
                return Complex(
                    "oggetti, campi, prefissi gestiti o collegamenti interni al documento");
            // A paragraph that anchors a table or image also blocks the fragment, even when the
            // anchored item is not visibly selected.
            if ((d.Tables ?? Array.Empty<DocumentTable>()).Any(t => t.AnchorParagraphIndex == i) ||
                (d.Images ?? Array.Empty<DocumentImage>()).Any(im => im.AnchorParagraphIndex == i))
                return Complex("tabelle o immagini ancorate ai paragrafi");
            // Offsets are local to the paragraph, and only the first and last paragraphs are
            // partial. For a part starting at 10 with length 5 and a selection starting at 12,
            // from is 2.
            int from = i == si ? start - parts[i].Start : 0;
            int to = i == ei ? start + count - parts[i].Start : parts[i].Length;
            List<InlineSpan> runs = Slice(parts[i], from, to);
            fragmentParagraphs.Add(new MacSimpleParagraph(
                string.Concat(runs.Select(r => r.Text)), runs.ToArray(),
                p.Formatting?.Alignment ?? ParagraphAlignment.Left));
        }
        // The fragment is built first and then checked by the same validator that paste uses.
        MacSimpleFragment fragment = new(1, fragmentParagraphs);
        // Comparing the validated text with the copy proves the fragment is equivalent.
        if (ValidateFragment(fragment) != copied)
            return Complex("separatori o proprietà non rappresentabili negli appunti semplici");
        return new MacBodyCopy(copied, true, "", fragment);
    }
    /// <summary>
    /// Keeps text already in one of the two bracketed formula label forms, uses a generic label for
    /// empty text, and otherwise wraps the text, so "x+1" becomes "[Formula: x+1]".
    /// </summary>
    private static string FormulaLabel(string text) =>
        text.EndsWith(']') &&
        (text.StartsWith("[Formula: ", StringComparison.Ordinal) ||
         text.StartsWith("[Formula Word non trascritta: ", StringComparison.Ordinal))
            ? text
            : text.Length == 0 ? "[Formula: oggetto matematico]"
                   : "[Formula: " + text + "]";

    /// <summary>Nessun controllo sul corpo: il resto del documento resta apribile.</summary>
    public static MacBodyView TryView(DocumentContent d)
    {
        // Only InvalidDataException and ArgumentException become null; any other exception still
        // propagates.
        try { return View(d); }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Each offset is the part's Start plus the visible lengths of the earlier spans in that part,
    /// so it indexes the same joined text that View returns.
    /// </summary>
    public static IReadOnlyList<MacFormulaAnchor> FormulaAnchors(DocumentContent document)
    {
        List<MacFormulaAnchor> anchors = [];
        foreach (Part part in Parts(document))
        {
            int at = part.Start;
            foreach (Span span in part.Spans)
            {
                if (span.Run.Formula != null)
                    anchors.Add(new MacFormulaAnchor(at, span.Visible.Length, span.Visible));
                at += span.Visible.Length;
            }
        }
        return anchors;
    }

    /// <summary>
    /// A paragraph other than the first that starts a Braille volume is reported as not editable. A
    /// paragraph with no spans, or whose visible text is exactly " " or "[Tabella]", is flagged as
    /// placeholder text.
    /// </summary>
    public static MacBodyView View(DocumentContent d)
    {
        List<Part> parts = Parts(d);
        string text = string.Join("\n", parts.Select(p => string.Concat(p.Spans.Select(s => s.Visible))));
        return new MacBodyView(text, parts.Select(p => new MacBodyParagraphView(
            Editable: p.Editable && !(p.Index > 0 && d.Paragraphs[p.Index].BrailleVolumeBreakBefore),
            PlaceholderText: p.Spans.Count == 0 ||
                (string.Concat(p.Spans.Select(s => s.Visible)) is " " or "[Tabella]"),
            Index: p.Index, Style: (int)d.Paragraphs[p.Index].Style,
            ListKind: (int)(d.Paragraphs[p.Index].Formatting?.ListKind ?? ListKind.None),
            Runs: p.Spans.Select(s => new MacBodyRunView(s.Visible, s.Run.Formatting, s.Protected,
                s.Run.Link, s.Run.Text.Length)).ToArray())).ToArray());
    }

    /// <summary>
    /// Linear scan using &lt;=, so with parts at 0 (length 3) and 4 (length 2), position 3 resolves
    /// to part 0 and position 4 to part 1. Positions past the last part's end throw.
    /// </summary>
    private static int Resolve(IReadOnlyList<Part> parts, int position)
    {
        for (int i = 0; i < parts.Count; i++)
            if (position <= parts[i].Start + parts[i].Length) return i;
        throw new InvalidDataException("Posizione fuori dal testo principale.");
    }
    /// <summary>
    /// The text's end is a valid boundary. Any other offset must be one of the text-element starts
    /// reported by StringInfo.ParseCombiningCharacters.
    /// </summary>
    private static void Boundary(string text, int at)
    {
        if (at < 0 || at > text.Length ||
            (at != text.Length && !StringInfo.ParseCombiningCharacters(text).Contains(at)))
            throw new InvalidDataException("La selezione divide un carattere Unicode: scegli caratteri completi.");
    }
    /// <summary>
    /// Cuts runs to the paragraph-local range [from, to). Offsets measured in Visible are applied
    /// to Run.Text, so for unprotected spans the two must line up. With plain spans "ab" and "cd",
    /// the range 1 to 3 yields "b" and "c".
    /// </summary>
    private static List<InlineSpan> Slice(Part part, int from, int to)
    {
        List<InlineSpan> result = [];
        int at = 0;
        foreach (Span span in part.Spans)
        {
            int s = Math.Max(from, at), e = Math.Min(to, at + span.Visible.Length);
            // An empty overlap adds nothing, so a zero-width range returns an empty list.
            if (e > s)
            {
                // Protected spans are kept whole or refused; partial overlap throws.
                if (span.Protected)
                {
                    if (s != at || e != at + span.Visible.Length)
                        throw new InvalidDataException("La selezione attraversa un oggetto protetto.");
                    result.Add(span.Run);
                }
                else result.Add(span.Run with { Text = span.Run.Text.Substring(s - at, e - s) });
            }
            at += span.Visible.Length;
        }
        return result;
    }
    /// <summary>
    /// A position on a span boundary takes the earlier span's formatting. With spans of lengths 2
    /// and 3, position 2 uses the first span. Past the end it returns the last span's formatting,
    /// and with no spans it returns null.
    /// </summary>
    private static InlineFormatting FormatAt(Part part, int position)
    {
        int at = 0;
        InlineFormatting last = part.Spans.FirstOrDefault()?.Run.Formatting;
        foreach (Span s in part.Spans)
        {
            if (position <= at + s.Visible.Length) return s.Run.Formatting;
            last = s.Run.Formatting;
            at += s.Visible.Length;
        }
        return last;
    }
    /// <summary>
    /// Missing formatting starts from a default whose Bold equals implicitBold. Callers pass true
    /// for non-Normal paragraphs, so headings count as bold before the font patch is applied.
    /// </summary>
    private static InlineFormatting Patch(
        InlineFormatting f, Dictionary<string, string> patch, bool implicitBold = false)
    {
        return MacTextProperties.ApplyFont(f ?? new InlineFormatting(implicitBold, false, false, null), patch);
    }
    /// <summary>
    /// Drops empty plain runs and merges neighbouring plain runs with equal formatting, link and
    /// field bookmark; object runs are never merged. If nothing remains, one empty run with
    /// emptyFormat is added, and Text is recomputed from the runs.
    /// </summary>
    private static Paragraph WithRuns(
        Paragraph p, IEnumerable<InlineSpan> source, InlineFormatting emptyFormat = null)
    {
        List<InlineSpan> runs = [];
        foreach (InlineSpan r in source)
        {
            bool plainText = r.NoteId == null && r.ImageId == null && r.Formula == null &&
                !r.TextField.HasValue;
            if (plainText && r.Text.Length == 0) continue;
            if (plainText && runs.LastOrDefault() is { } last && last.NoteId == null &&
                last.ImageId == null && last.Formula == null && !last.TextField.HasValue &&
                // Different links or field bookmarks keep their run boundaries
                // even when the formatting is equal.
                last.Formatting == r.Formatting && last.Link == r.Link &&
                last.FieldBookmark == r.FieldBookmark)
                runs[^1] = last with { Text = last.Text + r.Text };
            else runs.Add(r);
        }
        // A paragraph always keeps at least one run, which carries the typing format.
        if (runs.Count == 0) runs.Add(new InlineSpan("", emptyFormat, null));
        return p with { Text = string.Concat(runs.Select(r => r.Text)), Runs = runs.ToArray() };
    }
    /// <summary>
    /// Every edit path calls this before returning, so an exception here discards the whole edit.
    /// The final loop refuses a bookmark-text or bookmark-page field in the body that ends up in
    /// the same paragraph as its target bookmark.
    /// </summary>
    private static void ValidateResult(DocumentContent d)
    {
        DocumentModel.Validate(d);
        DocumentEmbeddedContents.Read(d);
        DocumentEmbeddedIndex.Read(d);
        DocumentChapterNumbering.Read(d);
        foreach (DocumentTextFieldOccurrence p in DocumentTextFields.Enumerate(d))
            if (p.Address.Scope == DocumentLinkScope.Body &&
                p.Field is DocumentTextField.BookmarkText or DocumentTextField.BookmarkPage &&
                p.FieldBookmark is { } target &&
                d.Paragraphs[p.Address.ParagraphIndex].Bookmarks is { } bookmarks &&
                bookmarks.Contains(target, StringComparer.Ordinal))
                throw new InvalidDataException(
                    "La modifica riunirebbe un campo con il suo paragrafo di destinazione: " +
                    "conserva separati i due paragrafi.");
    }

    /// <summary>
    /// Applies the shared ordinary-text operations on the visible body.
    /// </summary>
    public static DocumentContent Change(DocumentContent d, MacBodyEdit e)
    {
        // The checks and offset resolution below are shared by all commands, including format.
        List<Part> parts = Parts(d);
        if (parts.Count == 0) throw new InvalidDataException("Corpo del documento assente.");
        // The end of the last part equals the length of the joined body text.
        int bodyEnd = parts[^1].Start + parts[^1].Length;
        if (e.Start < 0 || e.Length < 0 || e.Start > bodyEnd || e.Length > bodyEnd - e.Start)
            throw new InvalidDataException("Selezione fuori dal testo principale.");
        int startIndex = Resolve(parts, e.Start), endIndex = Resolve(parts, e.Start + e.Length);
        Part start = parts[startIndex], end = parts[endIndex];
        // Converts the global ends to offsets inside the start and end paragraphs.
        int sourceStart = e.Start - start.Start, sourceEnd = e.Start + e.Length - end.Start;
        Boundary(string.Concat(start.Spans.Select(s => s.Visible)), sourceStart);
        Boundary(string.Concat(end.Spans.Select(s => s.Visible)), sourceEnd);
        // Every paragraph touched by the selection must be editable.
        for (int i = startIndex; i <= endIndex; i++)
            if (!parts[i].Editable)
                throw new InvalidDataException("La selezione include un indice gestito o separatore: usa il comando dedicato.");
        // FormatSelection repeats these checks through Selection.
        if (e.Command == "format") return FormatSelection(d, e);
        if (e.Command == "style")
        {
            // The level must be 0 to 9. It is cast to ParagraphStyle and applied to every touched
            // paragraph, so an empty selection restyles the paragraph containing the caret.
            if (e.Style is < 0 or > 9) throw new InvalidDataException("Livello del titolo da0a9.");
            Paragraph[] ps = d.Paragraphs.Select((p, i) => i < startIndex || i > endIndex ? p :
                p with { Style = (ParagraphStyle)e.Style }).ToArray();
            DocumentContent styled = d with { Paragraphs = ps };
            ValidateResult(styled);
            return styled;
        }
        if (e.Command == "toggle")
        {
            // Toggling needs a non-empty selection and accepts only bold, italic or underline.
            if (e.Length == 0) throw new InvalidDataException("Seleziona il testo per applicare il formato.");
            if (e.Trait is not ("bold" or "italic" or "underline"))
                throw new InvalidDataException("Formato non supportato.");
            // Each overlapping run is recorded with its paragraph index, because the implicit bold
            // default depends on that paragraph's style.
            List<(InlineSpan Run, int Index)> selected = [];
            for (int i = startIndex; i <= endIndex; i++)
            {
                int s = i == startIndex ? sourceStart : 0, en = i == endIndex ? sourceEnd : parts[i].Length;
                int at = 0;
                foreach (Span sp in parts[i].Spans)
                {
                    if (Math.Min(en, at + sp.Visible.Length) > Math.Max(s, at))
                    {
                        if (sp.Protected) throw new InvalidDataException("Seleziona soltanto il testo, oppure usa le proprietà dell’oggetto.");
                        selected.Add((sp.Run, i));
                    }
                    at += sp.Visible.Length;
                }
            }
            if (selected.Count == 0) throw new InvalidDataException("La selezione non contiene testo formattabile.");
            // Runs with no formatting read bold as true in non-Normal paragraphs and every other
            // trait as false.
            bool Trait(InlineSpan run, int index, string trait) => trait switch
            {
                "bold" => run.Formatting?.Bold ?? d.Paragraphs[index].Style != ParagraphStyle.Normal,
                "italic" => run.Formatting?.Italic ?? false,
                _ => run.Formatting?.Underline ?? false
            };
            // Complessivo: tutto formattato rimuove, altrimenti porta tutta la selezione al
            // boolean indicato. Il risultato viene riletto dal medesimo parser del rendering.
            bool remove = selected.All(v => Trait(v.Run, v.Index, e.Trait));
            // A patch sets only the chosen trait. If every selected run is already bold, the patch
            // is bold=false; otherwise it is true.
            var patch = new Dictionary<string, string> { [e.Trait] = remove ? "false" : "true" };
            // Paragraphs are replaced in a copied array, so d's own array is not changed.
            Paragraph[] ps = d.Paragraphs.ToArray();
            for (int i = startIndex; i <= endIndex; i++)
            {
                int s = i == startIndex ? sourceStart : 0, en = i == endIndex ? sourceEnd : parts[i].Length;
                IEnumerable<InlineSpan> styled = Slice(parts[i], s, en).Select(r =>
                    r with { Formatting = Patch(r.Formatting, patch, ps[i].Style != ParagraphStyle.Normal) });
                // The paragraph is rebuilt from the untouched left slice, the patched middle and
                // the untouched right slice. WithRuns then merges runs that have become equal.
                ps[i] = WithRuns(ps[i], Slice(parts[i], 0, s).Concat(styled)
                    .Concat(Slice(parts[i], en, parts[i].Length)));
            }
            DocumentContent result = d with { Paragraphs = ps };
            ValidateResult(result);
            return result;
        }
        // Any command other than format, style or toggle must be replace.
        if (e.Command != "replace")
            throw new InvalidDataException("Comando di modifica del corpo sconosciuto.");
        // A formatted fragment must match the plain text it travels with.
        if (e.Fragment is { } fragment && ValidateFragment(fragment) != e.Text)
            throw new InvalidDataException("Il testo degli appunti non corrisponde al frammento verificato.");
        // CRLF and lone CR become "\n", so "a\r\nb" replaces text with two paragraphs. A
        // fragment's validated text contains no "\r", so when a fragment is present this
        // normalisation changes nothing.
        string replacement = e.Text.Replace("\r\n", "\n").Replace('\r', '\n');
        if (replacement.Length > 1000000)
            throw new InvalidDataException("Inserimento oltre un milione di caratteri.");
        // Throws XmlException for characters that XML does not allow.
        System.Xml.XmlConvert.VerifyXmlChars(replacement);
        // An empty selection with an empty replacement returns d unchanged.
        if (e.Length == 0 && replacement.Length == 0) return d;
        for (int i = startIndex; i <= endIndex; i++)
        {
            // A selection may not cross the start of a Braille volume.
            if (i > startIndex && d.Paragraphs[i].BrailleVolumeBreakBefore)
                throw new InvalidDataException(
                    "La selezione attraversa un inizio di volume Braille. Modifica separatamente i due volumi.");
            // Nor may it cross a section boundary.
            if (i > startIndex && d.Paragraphs[i].SectionPageLayout != null)
                throw new InvalidDataException(
                    "La selezione attraversa un confine di sezione: gestisci prima la sezione dal relativo pannello.");
            // A protected span blocks the edit if it overlaps the range, or if an insertion point
            // falls strictly inside it.
            int from = i == startIndex ? sourceStart : 0, to = i == endIndex ? sourceEnd : parts[i].Length;
            int at = 0;
            foreach (Span s in parts[i].Spans)
            {
                if (s.Protected && (Math.Min(to, at + s.Visible.Length) > Math.Max(from, at) ||
                    (e.Length == 0 && from > at && from < at + s.Visible.Length)))
                    throw new InvalidDataException("Note, immagini, formule, campi e numeri gestiti si modificano dai rispettivi comandi.");
                at += s.Visible.Length;
            }
        }
        // Left keeps what precedes the selection in the start paragraph, and right keeps what
        // follows it in the end paragraph.
        List<InlineSpan> left = Slice(start, 0, sourceStart), right = Slice(end, sourceEnd, end.Length);
        // New text takes the formatting of the character before the caret, then any typing patch.
        InlineFormatting fmt = FormatAt(start, sourceStart);
        if (e.TypingPatch?.Count > 0)
            fmt = Patch(fmt, e.TypingPatch, d.Paragraphs[startIndex].Style != ParagraphStyle.Normal);
        // A link continues only when the runs on both sides of the selection share it, as when
        // typing inside a link.
        string link = left.LastOrDefault()?.Link;
        if (link == null || right.FirstOrDefault()?.Link != link) link = null;
        // Replacing text that lies entirely inside one link keeps the replacement in that link.
        if (link == null && startIndex == endIndex && e.Length > 0 && replacement.Length > 0 &&
            Slice(start, sourceStart, sourceEnd).Select(r => r.Link).Distinct(StringComparer.Ordinal)
                .ToArray() is { Length: 1 } covered && covered[0] != null)
            link = covered[0];
        // One entry per resulting paragraph: "ab\ncd" yields two, and an empty replacement yields
        // one empty entry.
        string[] parsed = replacement.Split('\n');
        // Splitting at the very start of a paragraph pushes the original paragraph after the new ones.
        bool pushOriginal = startIndex == endIndex && sourceStart == 0 && sourceEnd == 0 && parsed.Length > 1;
        // These paragraphs replace the range from startIndex to endIndex.
        List<Paragraph> inserted = [];
        // Bookmarks of every replaced paragraph survive on a single paragraph.
        string[] bookmarks = d.Paragraphs.Skip(startIndex).Take(endIndex - startIndex + 1)
            .SelectMany(p => p.Bookmarks ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal).ToArray();
        // The first piece reuses the start paragraph. The last piece reuses the end paragraph when
        // the selection spans several paragraphs. Middle pieces are copies of the start paragraph
        // with structural marks removed.
        for (int j = 0; j < parsed.Length; j++)
        {
            Paragraph srcp = j == 0 ? d.Paragraphs[startIndex]
                : j == parsed.Length - 1 && endIndex > startIndex ? d.Paragraphs[endIndex]
                : d.Paragraphs[startIndex] with
                {
                    Style = ParagraphStyle.Normal,
                    SectionPageLayout = null,
                    PageBreakBefore = false,
                    BrailleOddPageBefore = false,
                    BrailleVolumeBreakBefore = false,
                    Bookmarks = null,
                    HorizontalRule = false
                };
            // When pushing, every new paragraph before the last becomes Normal. The last one is
            // the original with its layout and break marks cleared, and those marks are restored
            // just below only for volume starts.
            if (pushOriginal) srcp = j != parsed.Length - 1
                ? srcp with { Style = ParagraphStyle.Normal }
                : d.Paragraphs[startIndex] with
                {
                    SectionPageLayout = null,
                    PageBreakBefore = false,
                    BrailleOddPageBefore = false,
                    BrailleVolumeBreakBefore = false
                };
            // The pushed original keeps the volume and page break marks.
            if (pushOriginal && d.Paragraphs[startIndex].BrailleVolumeBreakBefore)
            {
                // True only for the last piece, which is the pushed original.
                bool first = j == parsed.Length - 1;
                srcp = srcp with
                {
                    PageBreakBefore = first,
                    BrailleVolumeBreakBefore = first,
                    BrailleOddPageBefore = first && d.Paragraphs[startIndex].BrailleOddPageBefore
                };
            }
            // Left attaches to the first piece and right to the last; a single piece receives
            // both.
            List<InlineSpan> seg = [];
            if (j == 0) seg.AddRange(left);
            // A formatted fragment brings its own runs and, for whole paragraphs, its alignment.
            if (e.Fragment is { } frag)
            {
                // The fragment's text equals e.Text and contains no "\r", so its paragraph count
                // matches parsed.Length and frag.Paragraphs[j] always exists.
                seg.AddRange(frag.Paragraphs[j].Runs);
                // The fragment's alignment applies to middle pieces, or to every piece when the
                // selection starts at a paragraph start and ends at the end paragraph's end (&&
                // binds tighter than ||).
                if (j > 0 && j < parsed.Length - 1 || (sourceStart == 0 && sourceEnd == end.Length))
                    srcp = srcp with { Formatting = (srcp.Formatting ?? new ParagraphFormatting(
                        ParagraphAlignment.Left)) with { Alignment = frag.Paragraphs[j].Alignment } };
            }
            else if (parsed[j].Length > 0) seg.Add(new InlineSpan(parsed[j], fmt, null, Link: link));
            if (j == parsed.Length - 1) seg.AddRange(right);
            // Collected bookmarks go on the first piece, or on the pushed original. If none were
            // collected, the start paragraph's own Bookmarks value is kept.
            Paragraph np = WithRuns(srcp, seg, fmt) with { Bookmarks = j == (pushOriginal
                ? parsed.Length - 1 : 0) ? (bookmarks.Length > 0 ? bookmarks :
                d.Paragraphs[startIndex].Bookmarks) : null };
            // Only the first piece can keep a section layout.
            if (j > 0) np = np with { SectionPageLayout = null };
            inserted.Add(np);
        }
        // Net change in paragraph count: replacing 3 paragraphs with 1 gives -2.
        int delta = inserted.Count - (endIndex - startIndex + 1);
        // With startIndex 2, endIndex 4 and one inserted paragraph, anchors 1, 3, 4 and 6 become
        // 1, 2, 2 and 4. Without a push, an anchor on startIndex stays in place.
        int Survivor(int anchor) =>
            pushOriginal && anchor == startIndex ? startIndex + inserted.Count - 1
            : anchor <= startIndex ? anchor
            : anchor < endIndex ? startIndex
            : anchor == endIndex ? startIndex + inserted.Count - 1
            : checked(anchor + delta);
        // Paragraphs before and after the range are kept as they are around the inserted ones.
        DocumentContent edited = d with
        {
            Paragraphs = d.Paragraphs.Take(startIndex).Concat(inserted)
                .Concat(d.Paragraphs.Skip(endIndex + 1)).ToArray(),
            // Anchored tables and images follow their surviving paragraph.
            Tables = d.Tables?.Select(t => t with { AnchorParagraphIndex = Survivor(t.AnchorParagraphIndex) }).ToArray(),
            Images = d.Images?.Select(im => im with
            { AnchorParagraphIndex = Survivor(im.AnchorParagraphIndex) }).ToArray()
        };
        // Validation runs on the finished document before it is returned.
        ValidateResult(edited);
        return edited;
    }

    /// <summary>
    /// Applies the same range, boundary and editability checks as Change, and also collects the
    /// selected runs. Start and End are paragraph indices; Left and Right are offsets inside those
    /// paragraphs.
    /// </summary>
    private static (List<Part> Parts, int Start, int End, int Left, int Right, List<(InlineSpan Run, int Index)> Selected) Selection(
        DocumentContent d, MacBodyEdit e)
    {
        List<Part> parts = Parts(d);
        if (parts.Count == 0) throw new InvalidDataException("Corpo assente.");
        int end = parts[^1].Start + parts[^1].Length;
        if (e.Start < 0 || e.Length < 0 || e.Start > end || e.Length > end - e.Start)
            throw new InvalidDataException("Selezione fuori dal documento.");
        int startIndex = Resolve(parts, e.Start), endIndex = Resolve(parts, e.Start + e.Length);
        int startOffset = e.Start - parts[startIndex].Start, endOffset = e.Start + e.Length - parts[endIndex].Start;
        Boundary(string.Concat(parts[startIndex].Spans.Select(s => s.Visible)), startOffset);
        Boundary(string.Concat(parts[endIndex].Spans.Select(s => s.Visible)), endOffset);
        List<(InlineSpan Run, int Index)> selected = [];
        for (int i = startIndex; i <= endIndex; i++)
        {
            if (!parts[i].Editable) throw new InvalidDataException("La selezione appartiene a un indice gestito o separatore.");
            int from = i == startIndex ? startOffset : 0, to = i == endIndex ? endOffset : parts[i].Length;
            int at = 0;
            foreach (Span s in parts[i].Spans)
            {
                if (Math.Min(to, at + s.Visible.Length) > Math.Max(from, at))
                {
                    if (s.Protected)
                        throw new InvalidDataException("Seleziona soltanto testo ordinario: oggetti e prefissi gestiti richiedono il comando dedicato.");
                    selected.Add((s.Run, i));
                }
                at += s.Visible.Length;
            }
        }
        // A collapsed selection may have no runs. A non-empty one must cover at least one ordinary
        // run.
        if (e.Length > 0 && selected.Count == 0)
            throw new InvalidDataException("La selezione non contiene caratteri formattabili.");
        return (parts, startIndex, endIndex, startOffset, endOffset, selected);
    }

    /// <summary>
    /// Returns an anonymous object describing the selection's font values, link state, an excerpt,
    /// the internal link targets and a one-space preview in the typing format.
    /// </summary>
    public static object SelectionInfo(DocumentContent d, MacBodyEdit edit)
    {
        var c = Selection(d, edit);
        // The typing format is computed as Change would compute it for the caret, including any
        // typing patch.
        InlineFormatting f = FormatAt(c.Parts[c.Start], c.Left);
        if (edit.TypingPatch?.Count > 0) f = Patch(f, edit.TypingPatch, d.Paragraphs[c.Start].Style != ParagraphStyle.Normal);
        // Each selected run's font values, with missing formatting defaulting to bold in
        // non-Normal paragraphs.
        var effective = c.Selected.Select(v => MacTextProperties.Font(v.Run with
        {
            Formatting = v.Run.Formatting ?? new InlineFormatting(
                d.Paragraphs[v.Index].Style != ParagraphStyle.Normal, false, false, null)
        })).ToArray();
        var status = MacTextProperties.Font(new InlineSpan("", f ?? new InlineFormatting(
            d.Paragraphs[c.Start].Style != ParagraphStyle.Normal, false, false, null), null));
        List<string> unknown = [];
        // A key on which all selected runs agree takes that value. Otherwise it becomes "" and is
        // listed in unknown. With a collapsed selection the typing format's values stay.
        foreach (string key in status.Keys.ToArray())
            if (effective.Length > 0)
            {
                string[] values = effective
                    .Select(v => v[key]).Distinct(StringComparer.Ordinal).ToArray();
                if (values.Length == 1) status[key] = values[0];
                else
                {
                    status[key] = "";
                    unknown.Add(key);
                }
            }
        // A single link is reported only when every selected run has the same one, which may be
        // null; several values set mixedLinks.
        string[] links = c.Selected
            .Select(v => v.Run.Link).Distinct(StringComparer.Ordinal).ToArray();
        // At most 300 characters. A trailing high surrogate is dropped so the excerpt never ends
        // in half of a pair.
        string excerpt = View(d).Text.Substring(edit.Start, Math.Min(edit.Length, 300));
        if (excerpt.Length > 0 && char.IsHighSurrogate(excerpt[^1])) excerpt = excerpt[..^1];
        return new
        {
            start = edit.Start, length = edit.Length, text = excerpt,
            font = status, unknown,
            link = links.Length == 1 ? links[0] : null,
            mixedLinks = links.Length > 1,
            // Internal link targets available in this document.
            targets = DocumentInternalLinks.Targets(d).Keys.ToArray(),
            preview = new MacBodyView(" ", [new MacBodyParagraphView(0, (int)d.Paragraphs[c.Start].Style, 0, false,
                true, [new MacBodyRunView(" ", f, false, null, 1)])])
        };
    }

    /// <summary>
    /// Returns original, possibly null, when the patch changes nothing. This keeps absent
    /// formatting absent and lets FormatSelection skip paragraphs that did not change.
    /// </summary>
    private static InlineFormatting SelectionFont(
        InlineFormatting original, Dictionary<string, string> patch, bool bold)
    {
        // An unchanged result keeps absent formatting absent.
        InlineFormatting effective = original ?? new InlineFormatting(bold, false, false, null);
        InlineFormatting next = Patch(effective, patch, bold);
        return next == effective ? original : next;
    }

    /// <summary>
    /// A collapsed selection only has its patch and destination validated. A non-empty selection
    /// has its font patch and, when given, its link applied to every selected run.
    /// </summary>
    private static DocumentContent FormatSelection(DocumentContent d, MacBodyEdit edit)
    {
        var c = Selection(d, edit);
        // A missing typing patch is treated as empty.
        var patch = edit.TypingPatch ?? [];
        // Invalid values fail before any collapsed typing state is written.
        Patch(FormatAt(c.Parts[c.Start], c.Left), patch,
            d.Paragraphs[c.Start].Style != ParagraphStyle.Normal);
        // Internal targets are validated against this document.
        string destination = edit.Destination;
        // An empty destination clears the link. A destination starting with '#' is checked against
        // this document's targets; any other must pass DocumentLinkEditing.ValidateDestination.
        if (destination is not null)
        {
            if (edit.Length == 0)
                throw new InvalidDataException("Seleziona il testo prima di applicare un collegamento.");
            destination = destination.Length == 0 ? null
                : destination.StartsWith('#')
                    ? DocumentInternalLinks.ValidateDestination(d, destination)
                    : DocumentLinkEditing.ValidateDestination(destination);
        }
        // Nothing to write for a collapsed selection, or when there is neither a patch nor a
        // destination.
        if (edit.Length == 0 || (patch.Count == 0 && edit.Destination == null)) return d;
        Paragraph[] paragraphs = d.Paragraphs.ToArray();
        for (int i = c.Start; i <= c.End; i++)
        {
            // Offsets inside paragraph i: only the first and last paragraphs are partial.
            int s = i == c.Start ? c.Left : 0, e = i == c.End ? c.Right : c.Parts[i].Length;
            List<InlineSpan> selected = Slice(c.Parts[i], s, e);
            // Runs keep their link unless a destination was given, and keep their formatting when
            // the patch is empty.
            InlineSpan[] styled = selected.Select(r => r with
            {
                Formatting = patch.Count == 0
                    ? r.Formatting
                    : SelectionFont(r.Formatting, patch, paragraphs[i].Style != ParagraphStyle.Normal),
                Link = edit.Destination == null ? r.Link : destination
            }).ToArray();
            // Paragraphs whose slice is unchanged under record equality keep their original runs.
            if (!selected.SequenceEqual(styled))
                paragraphs[i] = WithRuns(paragraphs[i], Slice(c.Parts[i], 0, s).Concat(styled)
                    .Concat(Slice(c.Parts[i], e, c.Parts[i].Length)));
        }
        // The edited paragraphs are placed into a new document and validated before it is
        // returned.
        DocumentContent result = d with { Paragraphs = paragraphs };
        ValidateResult(result);
        return result;
    }

    /// <summary>
    /// Visible is the text a span shows in the body. Protected spans may only be selected as a
    /// whole.
    /// </summary>
    private sealed record Span(InlineSpan Run, string Visible, bool Protected);

    /// <summary>
    /// Start is the paragraph's offset in the joined body text, and Length is its visible length.
    /// </summary>
    private sealed record Part(int Index, int Start, int Length, bool Editable, IReadOnlyList<Span> Spans);
}
