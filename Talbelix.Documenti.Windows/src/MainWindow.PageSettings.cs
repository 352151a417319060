/*
 * Edits the current document's page setup and its header and footer variants through modal
 * dialogs, then hands each edited layout to a commit step along with a readable summary.
 * PageSettings edits the document-level sheet, margins and yes/no flags as text fields and commits
 * through CommitStructure. ManagePageStoriesInLayout lists the six header/footer slots of either
 * the document layout or a section's layout, then edits one slot's plain template and alignment,
 * removes it, or passes it to EditRichPageStory. EditRichPageStory edits one run of one paragraph
 * of a rich story per call. Both story paths rebuild the layout with the new story in the chosen
 * slot and commit it through CommitPageStoryLayout, and a cancelled dialog returns without any
 * change.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Core = Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    private void PageSettings()
    {
        // Formats with the current culture, so the numbers shown match the locale the user types
        // in; for example, 12.5 shows as "12,5" under an Italian culture.
        static string N(double n) => n.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // With no open document there is nothing to edit, so the method returns quietly.
        if (Current == null)
            return;
        Core.DocumentContent content = GetContent(Current);
        // A document without its own layout starts from a fixed default layout built from
        // literals, whose first two values (210 and 297) become the width and height shown in the
        // dialog.
        Core.DocumentPageLayout page = content.PageLayout ?? new(210, 297, false, 20, 20, 20, 20,
            10, 10, false, false, null, null, null, null, null, null);
        // Each entry is a key, a label and the current value as text; booleans are shown as "sì"
        // or "no", and the keys are what d["..."] reads back below.
        var d = new EditorForm("Pagina del documento", [("width", "Larghezza foglio in mm", N(page.WidthMillimeters)), ("height", "Altezza foglio in mm", N(page.HeightMillimeters)), ("landscape", "Orientamento orizzontale: sì o no", page.Landscape ? "sì" : "no"), ("left", "Margine sinistro in mm", N(page.MarginLeft)), ("right", "Margine destro in mm", N(page.MarginRight)), ("top", "Margine superiore in mm", N(page.MarginTop)), ("bottom", "Margine inferiore in mm", N(page.MarginBottom)), ("header", "Distanza intestazione dal bordo in mm", N(page.HeaderDistance)), ("footer", "Distanza piè di pagina dal bordo in mm", N(page.FooterDistance)), ("first", "Prima pagina con testate diverse: sì o no", page.DifferentFirstPage ? "sì" : "no"), ("even", "Pagine pari con testate diverse: sì o no", page.DifferentEvenPages ? "sì" : "no"), ("mirror", "Margini speculari: sì o no", page.MirrorMargins ? "sì" : "no")]) { Owner = this };
        // A false or null dialog result (cancel or close) leaves the document untouched.
        if (!d.ShowDialog().GetValueOrDefault())
            return;
        // The `with` copy keeps every property the dialog does not show, such as the header and
        // footer stories. The two numbers after each field are passed to Number: 50 and 550 for
        // the sheet sides, 0 and 500 for margins and distances.
        Core.DocumentPageLayout edited = page with
        {
            WidthMillimeters = Number(d["width"], 50, 550),
            HeightMillimeters = Number(d["height"], 50, 550),
            Landscape = Yes(d["landscape"]),
            MarginLeft = Number(d["left"], 0, 500),
            MarginRight = Number(d["right"], 0, 500),
            MarginTop = Number(d["top"], 0, 500),
            MarginBottom = Number(d["bottom"], 0, 500),
            HeaderDistance = Number(d["header"], 0, 500),
            FooterDistance = Number(d["footer"], 0, 500),
            DifferentFirstPage = Yes(d["first"]),
            DifferentEvenPages = Yes(d["even"]), MirrorMargins = Yes(d["mirror"])
        };
        // Commits the old content and the content returned by SetLayout. When the document has
        // sections, a note is appended saying that mirror margins and the even-page choice reach
        // every section while the sections' other settings are kept.
        CommitStructure("Verifica pagina del documento", content, Core.DocumentPages.SetLayout(content,
            edited), DescribePage(edited) +
            (Core.DocumentSections.HasSections(content) ? "\n\nMargini speculari e scelta delle pagine pari sono applicati a tutte le sezioni; le altre impostazioni delle sezioni successive restano conservate." : ""));
    }
    /// <summary>
    /// -1 selects the document-level layout rather than a section's.
    /// </summary>
    private void ManagePageStories() => ManagePageStoriesInLayout(-1);
    /// <summary>
    /// A sectionStart below 1 (including 0) means the document layout; otherwise it is a paragraph
    /// index whose SectionPageLayout is edited.
    /// </summary>
    private void ManagePageStoriesInLayout(int sectionStart)
    {
        if (Current == null)
            return;
        Core.DocumentContent content = GetContent(Current);
        // If that paragraph no longer carries a section layout, the index is stale and the method
        // throws rather than editing the wrong layout.
        Core.DocumentPageLayout layout = sectionStart < 1
            ? content.PageLayout ?? new(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, null,
                null, null, null, null, null)
            : content.Paragraphs[sectionStart].SectionPageLayout ??
                throw new System.IO.InvalidDataException(
                    "L'inizio della sezione non è più presente.");
        // The label order must match the order of Stories(layout) and of both destination
        // switches: 0 header, 1 footer, 2 first-page header, 3 first-page footer, 4 even-page
        // header, 5 even-page footer.
        string[] labels =
        [
            "Intestazione generale/dispari",
            "Piè di pagina generale/dispari",
            "Intestazione prima pagina",
            "Piè di pagina prima pagina",
            "Intestazione pagine pari",
            "Piè di pagina pagine pari"
        ];
        System.Collections.Generic.IReadOnlyList<Core.DocumentPageText?> stories =
            Core.DocumentPages.Stories(layout);
        // Each row shows the label and the story's plain text, or "Assente" when the slot is
        // empty. Action indices are 0 for plain edit, 1 for remove and 2 for rich edit.
        var d = new StructureManagerDialog("Testate del documento",
            [.. labels.Select((label, i) => label + ": " +
                (stories[i] is { } s ? Core.DocumentPages.PlainText(s) : "Assente"))],
            ["_Modifica testo e allineamento", "_Rimuovi variante",
                "Modifica parti e formattazione _ricca"]) { Owner = this };
        if (!d.ShowDialog().GetValueOrDefault())
            return;
        int destination = d.SelectedIndex;
        // This stays null for the remove action, so the switch below clears the selected slot.
        Core.DocumentPageText? replacement = null;
        if (d.ActionIndex == 2)
        {
            // The rich editor commits its own result, so this path returns instead of reaching the
            // commit below.
            EditRichPageStory(content, layout, destination, sectionStart);
            return;
        }
        if (d.ActionIndex == 0)
        {
            // A story with rich paragraphs is refused here, and the message directs the user to
            // the rich editor so its formatted parts are kept.
            if (stories[destination]?.RichParagraphs != null)
                throw new System.IO.InvalidDataException(
                    "Questa testata contiene parti formattate. Usare Modifica parti " +
                    "e formattazione ricca per conservarle.");
            // An empty slot starts as an empty, left-aligned template.
            Core.DocumentPageText current = stories[destination] ?? new("",
                Core.ParagraphAlignment.Left, null);
            var e = new EditorForm(labels[destination], [("text",
                "Testo: {pagina}, {pagine}; doppie parentesi per testo letterale", current.Template),
                ("align", "Allineamento: sinistra, centro o destra", current.Alignment ==
                    Core.ParagraphAlignment.Center ? "centro" : current.Alignment ==
                    Core.ParagraphAlignment.Right ? "destra" : "sinistra")]) { Owner = this };
            // Finds the template box by its automation name, which begins "Testo:" like the label
            // above, and turns it into a multi-line, wrapping field.
            foreach (TextBox text in StructureDescendants(e).OfType<TextBox>().Where(t =>
                AutomationProperties.GetName(t).StartsWith("Testo:",
                    StringComparison.Ordinal)))
            {
                text.AcceptsReturn = true;
                text.TextWrapping = TextWrapping.Wrap;
                text.MinHeight = 100;
            }
            if (!e.ShowDialog().GetValueOrDefault())
                return;
            // Case and surrounding spaces are ignored. Any other word throws before the layout is
            // changed.
            Core.ParagraphAlignment alignment = e["align"].Trim().ToLowerInvariant() switch
            {
                "sinistra" => Core.ParagraphAlignment.Left,
                "centro" => Core.ParagraphAlignment.Center,
                "destra" => Core.ParagraphAlignment.Right,
                _ => throw new System.ArgumentException(
                    "Specificare sinistra, centro o destra.")
            };
            // Replacing "\r\n" before a lone '\r' stops a Windows line break from becoming two
            // breaks; for example, "a\r\nb\rc" becomes "a\nb\nc".
            replacement = current with
            {
                Template = e["text"].Replace("\r\n", "\n").Replace('\r', '\n'),
                Alignment = alignment
            };
        }
        // Any index above 4 falls to the even-page footer.
        Core.DocumentPageLayout edited = destination switch
        {
            0 => layout with { Header = replacement },
            1 => layout with { Footer = replacement },
            2 => layout with { FirstHeader = replacement },
            3 => layout with { FirstFooter = replacement },
            4 => layout with { EvenHeader = replacement },
            _ => layout with { EvenFooter = replacement }
        };
        CommitPageStoryLayout(content, edited, sectionStart, "Verifica testate",
            DescribePage(edited) + "\n\nUna variante assente resta vuota quando attiva. Prima pagina è una scelta della sezione; pagine pari e margini speculari appartengono al documento.");
    }
    /// <summary>
    /// Walks a two-level choice: first a paragraph, then a run within it. The last row of each list
    /// appends a new empty item, and only the selected run and its paragraph's alignment and
    /// direction are rewritten.
    /// </summary>
    private void EditRichPageStory(Core.DocumentContent before, Core.DocumentPageLayout layout,
        int destination, int sectionStart = -1)
    {
        static string Flag(bool value) => value ? "sì" : "no";
        // A missing story starts empty. The `!` on the next line relies on ToRichStory returning a
        // story whose RichParagraphs is set.
        var story = Core.DocumentPages.ToRichStory(Core.DocumentPages.Stories(layout)[destination] ??
            new("", Core.ParagraphAlignment.Left, null));
        var paragraphs = story.RichParagraphs!.ToList();
        // Each field entry ties a paragraph index and a run index to a dynamic page field.
        var fields = (story.RichFields ?? []).ToList();
        var pDialog = new StructureManagerDialog("Paragrafi della testata ricca",
            [.. paragraphs.Select((p, i) => $"Paragrafo {i + 1}: {p.Text}"), "Nuovo paragrafo"],
            ["_Modifica una parte"]) { Owner = this };
        if (!pDialog.ShowDialog().GetValueOrDefault())
            return;
        int pi = pDialog.SelectedIndex;
        // Choosing the extra "Nuovo paragrafo" row (index equal to the count) appends a Normal
        // paragraph holding one empty run.
        if (pi == paragraphs.Count)
            paragraphs.Add(new("", Core.ParagraphStyle.Normal) { Runs =
                [new("", null)] });
        Core.Paragraph paragraph = paragraphs[pi];
        var runs = paragraph.EffectiveRuns.ToList();
        var sDialog = new StructureManagerDialog("Parti del paragrafo",
            [.. runs.Select((part, i) => $"Parte {i + 1}: {part.Text}"), "Nuova parte"],
            ["_Modifica testo e carattere"]) { Owner = this };
        if (!sDialog.ShowDialog().GetValueOrDefault())
            return;
        int ri = sDialog.SelectedIndex;
        // Choosing "Nuova parte" appends an empty, unformatted run in the same way.
        if (ri == runs.Count)
            runs.Add(new("", null));
        Core.InlineSpan run = runs[ri];
        // Missing formatting becomes a default object so the `with` expressions below have
        // something to copy.
        Core.InlineFormatting font = run.Formatting ?? new();
        Core.ParagraphFormatting pFormat = paragraph.Formatting ?? new();
        // The field type shown comes from the entry matching this paragraph and run. Unset font,
        // size and colour are shown as Segoe UI, 10 and #000000, and are written back as explicit
        // values when the dialog is confirmed.
        var d = new EditorForm("Parte della testata ricca", [("text",
            "Testo letterale, usato solo per il tipo testo", run.Text), ("field",
            "Tipo della parte: testo, pagina o pagine", fields.FirstOrDefault(f =>
                f.ParagraphIndex == pi && f.RunIndex == ri)?.Field switch
            {
                Core.DocumentPageField.PageNumber => "pagina",
                Core.DocumentPageField.PageCount => "pagine",
                _ => "testo"
            }), ("link", "Destinazione del collegamento: http, https o mailto; vuoto per nessuno",
                run.Link ?? ""),
            ("font", "Carattere", font.FontName ?? "Segoe UI"), ("size", "Dimensione in punti",
                (font.FontSize ?? 10).ToString(System.Globalization.CultureInfo.CurrentCulture)),
            ("bold", "Grassetto: sì o no", Flag(font.Bold)), ("italic", "Corsivo: sì o no", Flag(
                font.Italic)), ("underline", "Sottolineato: sì o no", Flag(font.Underline)),
            ("color", "Colore esadecimale", font.Color ?? "#000000"),
            ("align", "Allineamento paragrafo: sinistra, centro o destra", pFormat.Alignment ==
                Core.ParagraphAlignment.Center ? "centro" : pFormat.Alignment ==
                Core.ParagraphAlignment.Right ? "destra" : "sinistra"),
            ("rtl", "Paragrafo da destra a sinistra: sì o no", Flag(pFormat.RightToLeft))]) { Owner = this };
        if (!d.ShowDialog().GetValueOrDefault())
            return;
        // Both answers are parsed before the field list or the runs change, so an invalid word
        // throws with nothing committed.
        Core.ParagraphAlignment alignment = d["align"].Trim().ToLowerInvariant() switch
        {
            "sinistra" => Core.ParagraphAlignment.Left,
            "centro" => Core.ParagraphAlignment.Center,
            "destra" => Core.ParagraphAlignment.Right,
            _ => throw new System.ArgumentException("Specificare sinistra, centro o destra.")
        };
        Core.DocumentPageField? field = d["field"].Trim().ToLowerInvariant() switch
        {
            "testo" => null,
            "pagina" => Core.DocumentPageField.PageNumber,
            "pagine" => Core.DocumentPageField.PageCount,
            _ => throw new System.ArgumentException("Specificare testo, pagina o pagine.")
        };
        // Clears any earlier entry for this run before adding the chosen one, so a run never
        // carries two fields from this edit.
        fields.RemoveAll(f => f.ParagraphIndex == pi && f.RunIndex == ri);
        if (field is { } chosen)
            fields.Add(new(pi, ri, chosen));
        // A field run stores the literal placeholder "{pagina}" or "{pagine}", and the typed text
        // is ignored.
        string text = field == null
            ? d["text"].Replace("\r\n", "\n").Replace('\r', '\n')
            : field is Core.DocumentPageField.PageNumber ? "{pagina}" : "{pagine}";
        // A blank link is stored as null; otherwise the link is trimmed.
        string? link = string.IsNullOrWhiteSpace(d["link"]) ? null : d["link"].Trim();
        // The run is rebuilt from the dialog values; 6 and 72 are passed to Number as the size
        // range.
        runs[ri] = new(text,
            font with
            {
                FontName = d["font"],
                FontSize = Number(d["size"], 6, 72),
                Bold = Yes(d["bold"]),
                Italic = Yes(d["italic"]),
                Underline = Yes(d["underline"]),
                Color = d["color"]
            }, null, null, link);
        // The paragraph's Text is rebuilt from its runs; for example, runs "Pagina " and
        // "{pagina}" give "Pagina {pagina}".
        paragraphs[pi] = paragraph with { Text = string.Concat(runs.Select(r => r.Text)),
            Runs = runs.ToArray(), Formatting = pFormat with { Alignment = alignment,
                RightToLeft = Yes(d["rtl"]) } };
        // An empty field list is passed as null rather than as an empty array.
        Core.DocumentPageText replacement = Core.DocumentPages.FromRichParagraphs(
            [.. paragraphs], fields.Count == 0 ? null : fields.ToArray());
        Core.DocumentPageLayout edited = destination switch
        {
            0 => layout with { Header = replacement },
            1 => layout with { Footer = replacement },
            2 => layout with { FirstHeader = replacement },
            3 => layout with { FirstFooter = replacement },
            4 => layout with { EvenHeader = replacement },
            _ => layout with { EvenFooter = replacement }
        };
        CommitPageStoryLayout(before, edited, sectionStart, "Verifica modifica della testata ricca",
            DescribePage(edited) +
            "\n\nLe parti non selezionate e le scelte di attivazione sono conservate. " +
            "Soltanto le parti scelte come pagina o pagine sono campi dinamici; le altre " +
            "parentesi restano letterali.");
    }
    /// <summary>
    /// The margins listed are those of odd pages. With mirror margins, even pages swap left and
    /// right; for example, left 25 and right 15 become left 15 and right 25. Numbers use up to two
    /// decimals, so 20 prints as "20" and 12.5 as "12.5".
    /// </summary>
    private static string DescribePage(Core.DocumentPageLayout p)
    {
        return $"Foglio: {p.PhysicalWidth:0.##} per {p.PhysicalHeight:0.##} mm. Margini sinistro/superiore/destro/inferiore sulle pagine dispari: {p.MarginLeft:0.##}, {p.MarginTop:0.##}, {p.MarginRight:0.##}, {p.MarginBottom:0.##} mm. Prima pagina diversa: {(p.DifferentFirstPage ? "sì" : "no")}. Pagine pari diverse: {(p.DifferentEvenPages ? "sì" : "no")}. Margini speculari: {(p.MirrorMargins ? $"sì; sulle pagine pari sinistro {p.MarginRight:0.##} e destro {p.MarginLeft:0.##} mm" : "no")}.\n" +
            string.Join("\n", Core.DocumentPages.ReadingDescriptions(p));
    }

    /// <summary>
    /// Exposes ComposePages so that code outside the window can get a paginator for the given
    /// content.
    /// </summary>
    internal static DocumentPaginator CreatePagePaginator(Core.DocumentContent content) =>
        ComposePages(content);
}
