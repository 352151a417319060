/*
 * Builds a single XHTML proof page that sets each Braille row beside the source text it came from.
 * Create takes the pages chosen by the page range from the print plan and refuses oversized
 * output. It then walks every row, linking table cells or body paragraphs to shared reference
 * entries through AddReference. Finally it adds an appendix holding the full text of each distinct
 * reference. FindParagraph resolves table markers through a per-table layout cache, and Safe
 * cleans every text before it enters the XML tree.
 */
using System.Xml;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Produces an HTML proof of the Braille pages with the associated document text.
/// </summary>
public static class BrailleProofHtml
{
    /// <summary>
    /// Maximum number of emitted cells accepted in one proof.
    /// </summary>
    public const int MaximumCells = 250000;
    private static readonly XNamespace Html = "http://www.w3.org/1999/xhtml";
    /// <summary>
    /// Dot descriptions for all 256 patterns of the Unicode Braille block, U+2800 to U+28FF,
    /// indexed by code point minus 0x2800.
    /// </summary>
    private static readonly string[] Patterns = Enumerable.Range(0, 256).Select(pattern => BrailleInspector.DescribePattern((char)(0x2800 + pattern))).ToArray();

    /// <summary>
    /// Creates an HTML document.
    /// </summary>
    public static string Create(PaginatedBraille document, DocumentContent source, string pageRange = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        var pages = BraillePrintPlanBuilder.Build(document, new BraillePrintSelection(pageRange, BraillePageParity.All, false, 1, true)).Document.Pages;
        // The check uses the full grid size rather than the cells actually used, and multiplies as
        // long so it cannot overflow. For example, 300 pages of 25 lines by 40 cells gives
        // 300,000, which is over the limit.
        if ((long)pages.Count * document.Options.LinesPerPage * document.Options.CellsPerLine > MaximumCells)
            throw new BraillePreparationException("La bozza supera 250.000 celle. Indica un intervallo di pagine più piccolo.");

        // Tables are numbered by their position from 1. ToDictionary throws if two tables share an
        // Id.
        var tables = (source.Tables ?? []).Select((table, index) => (Table: table, Number: index + 1)).ToDictionary(item => item.Table.Id);
        // Layouts are analysed lazily by FindParagraph, once per table Id, and reused for later
        // rows.
        var layouts = new Dictionary<string, DocumentTableLayout>();
        // Each distinct source text is stored once under its key, however many rows refer to it.
        var references = new Dictionary<string, (string Title, string Text, string Summary, string Anchor)>();
        // Running total of UTF-16 characters across distinct reference texts, which AddReference
        // caps at two million.
        var sourceCharacters = 0L;
        var title = string.IsNullOrWhiteSpace(source.Title) ? "Documento Braille" : source.Title;
        var navigation = Link("ol", pages.Select(page => Link("li", Anchor(PageAnchor(page.Number), $"Pagina Braille {page.Number}"))));
        var root = Link("main",
            Link("h1", "Bozza di controllo Braille"),
            Link("p", Safe(title)),
            Link("p", "Le celle riproducono l’impaginazione Braille. Apri i punti per conoscere le colonne esatte. Il testo a fianco è il contesto registrato da Syvolor per la riga, il paragrafo o la cella della tabella. I caratteri del testo possono corrispondere a più celle."),
            Link("nav", new XAttribute("aria-label", "Pagine Braille"), navigation));

        foreach (var page in pages)
        {
            var body = Link("tbody");
            for (var index = 0; index < page.Rows.Count; index++)
            {
                var row = page.Rows[index];
                // Rows must be numbered 1, 2, 3 and so on in order; otherwise row anchors could
                // repeat.
                if (row.Number != index + 1) throw new BraillePreparationException("La numerazione delle righe Braille non è univoca.");
                // For example, row 5 of page 3 gets the anchor "pagina-3-r5".
                var rowAnchor = $"{PageAnchor(page.Number)}-r{row.Number}";
                var context = Link("td");
                if (row.OriginalPage is { } originalPage)
                    context.Add(Link("p", "Pagina sorgente " + Safe(originalPage.Label) + "."));
                if (row.TableCells is { } overflow)
                {
                    BrailleColumnTables.Slice(row, document.Options);
                    foreach (var cell in overflow)
                    {
                        // Cells whose table is missing from the source are skipped without a
                        // reference.
                        if (!tables.TryGetValue(cell.TableId, out var tableInfo)) continue;
                        var description = cell.IsCaption
                            ? $"Didascalia della tabella {tableInfo.Number}"
                            : $"Tabella {tableInfo.Number}, riga {cell.Row}, colonna {cell.Column}, paragrafo {cell.Paragraph}";
                        // A cell whose row, column or paragraph cannot be resolved yields null, so
                        // it adds no reference.
                        var referenceText = cell.IsCaption ? tableInfo.Table.Caption : TableCellText(cell, tableInfo.Table, ref layouts);
                        // The key makes each table paragraph and caption unique; table 2, row 1,
                        // column 3, paragraph 1 gives "t2-1-3-1-False". A width of 4 starting at
                        // column 5 is shown as columns 5–8.
                        if (referenceText is not null)
                            AddReference($"t{tableInfo.Number}-{cell.Row}-{cell.Column}-{cell.Paragraph}-{cell.IsCaption}", description, referenceText, rowAnchor, context, $"Colonne Braille {cell.StartColumn}–{cell.StartColumn + cell.Width - 1}. ", ref references, ref sourceCharacters);
                    }
                    if (row.RepeatedTableHeader == true) context.Add(Link("p", "Intestazione tabellare ripetuta."));
                }
                else if (row.Role != "riferimento pagina originale" && row.SourceParagraph is { } sourceParagraph
                    && sourceParagraph is >= 1 && sourceParagraph <= source.Paragraphs.Count)
                    AddReference($"p{sourceParagraph}", $"Paragrafo {sourceParagraph}", source.Paragraphs[sourceParagraph - 1].Text, rowAnchor, context, "", ref references, ref sourceCharacters);
                if (!context.HasElements)
                    context.Add(Link("p", "Contesto sorgente non disponibile per questa riga."));
                // Gives each cell's 1-based column with its dot description, for example "1: …; 2:
                // …", for the expandable panel.
                var colContext = string.Join("; ", row.Cells.Select((cell, column) => $"{column + 1}: {Patterns[cell - 0x2800]}"));
                // The raw cells are hidden from assistive technology; the details panel carries
                // the readable dot description instead.
                body.Add(Link("tr", new XAttribute("id", rowAnchor), Link("th", new XAttribute("scope", "row"), row.Number),
                    Link("td", Safe(row.Role), row.GeneratedHyphen is not null ? " con trattino di sillabazione" : null),
                    Link("td", Link("code", new XAttribute("aria-hidden", "true"), row.Cells),
                        Link("details", Link("summary", $"Punti per colonna, riga {row.Number}"), Link("p", colContext))),
                    context));
            }
            root.Add(Link("section", new XAttribute("class", "proof-page"), new XAttribute("id", PageAnchor(page.Number)),
                Link("h2", $"Pagina Braille {page.Number}"),
                Link("table", Link("caption", $"Griglia di {document.Options.CellsPerLine} colonne e {document.Options.LinesPerPage} righe"),
                    Link("thead", Link("tr", new[] { "Riga", "Tipo", "Celle e punti", "Testo di riferimento" }.Select(heading => Link("th", new XAttribute("scope", "col"), heading)))), body)));
        }

        // Each appendix section id is "source-" plus the key, matching the links AddReference
        // writes. Its back link points to the row that first registered the text.
        if (references.Count > 0)
            root.Add(Link("section", Link("h2", "Testo integrale dei riferimenti"),
                references.Select(pair => Link("section", new XAttribute("id", "source-" + pair.Key),
                    Link("h3", pair.Value.Title),
                    Link("p", new XAttribute("class", "source-text"), pair.Value.Text),
                    Link("p", Anchor(pair.Value.Anchor, "Vai alla prima riga della bozza che richiama questo testo")))
                )));

        var html = new XDocument(
            new XDocumentType("html", null, null, null),
            Link("html", new XAttribute("lang", "it"),
                Link("head",
                    Link("meta", new XAttribute("charset", "utf-8")),
                    Link("meta", new XAttribute("name", "viewport"), new XAttribute("content", "width=device-width, initial-scale=1")),
                    Link("title", "Bozza di controllo Braille"),
                    Link("style", "body{font:1rem/1.45 system-ui,sans-serif;margin:1rem}main{max-width:85rem;margin:auto}table{border-collapse:collapse;width:100%}th,td{border:1px solid;padding:.4rem;text-align:left;vertical-align:top}td p{margin:.15rem 0}code{white-space:pre-wrap;font-size:1.12em;overflow-wrap:anywhere}.source-text{white-space:pre-wrap}:target{outline:2px solid currentColor;outline-offset:2px}@media print{body{margin:0}.proof-page{break-before:page}tr{break-inside:avoid}nav{display:none}}")),
                Link("body", root)));
        // Formatting is disabled so that no whitespace is added inside the pre-wrapped code and
        // source text.
        return html.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Every element is created in the XHTML namespace.
    /// </summary>
    private static XElement Link(string name, params object[] content) => new(Html + name, content);
    private static XElement Anchor(string target, string text) => Link("a", new XAttribute("href", "#" + target), text);
    private static string PageAnchor(int page) => $"pagina-{page}";
    /// <summary>
    /// Code units of the Basic Multilingual Plane that XML does not allow are replaced with U+FFFD.
    /// Characters outside that plane are kept as they are.
    /// </summary>
    private static string Safe(string value) => string.Concat(value.EnumerateRunes().Select(rune => rune.IsBmp && !XmlConvert.IsXmlChar((char)rune.Value) ? "�" : rune.ToString()));

    /// <summary>
    /// Converts a marker's 1-based row, column and paragraph into a paragraph of the table. It
    /// returns null when any index is below 1 or beyond the layout, or when no anchor exists at
    /// that position.
    /// </summary>
    private static Paragraph? FindParagraph(BrailleTableCellSpan marker, DocumentTable table, ref Dictionary<string, DocumentTableLayout> layouts)
    {
        if (marker.Paragraph < 1 || marker.Row < 1 || marker.Column < 1) return null;
        if (!layouts.TryGetValue(table.Id, out var layout)) layouts.Add(table.Id, layout = DocumentTableLayout.Analyze(table));
        if (marker.Row > layout.RowCount || marker.Column > layout.ColumnCount) return null;
        var anchor = layout.FindAnchor(marker.Row - 1, marker.Column - 1);
        return anchor is not null && marker.Paragraph <= anchor.Cell.Paragraphs.Count ? anchor.Cell.Paragraphs[marker.Paragraph - 1] : null;
    }

    private static string? TableCellText(BrailleTableCellSpan marker, DocumentTable table, ref Dictionary<string, DocumentTableLayout> layouts)
        => FindParagraph(marker, table, ref layouts)?.Text;

    /// <summary>
    /// The first call for a key checks the size budget, cleans the text and builds a summary; later
    /// calls reuse that stored entry, so its title and anchor come from the first row. Every call
    /// adds one linked line to the row's context.
    /// </summary>
    private static void AddReference(string key, string description, string text, string anchor, XElement context, string prefix, ref Dictionary<string, (string Title, string Text, string Summary, string Anchor)> references, ref long sourceCharacters)
    {
        if (!references.TryGetValue(key, out var existing))
        {
            // The total is raised before the test, so the text that crosses the limit throws. The
            // count uses the uncleaned length.
            if ((sourceCharacters += text.Length) > 2_000_000) throw new BraillePreparationException("Il contesto della bozza supera due milioni di caratteri. Indica un intervallo più piccolo.");
            var safe = Safe(text);
            var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(safe);
            var summary = new System.Text.StringBuilder();
            // The summary counts text elements (grapheme clusters), so combined characters are
            // never split.
            for (var index = 0; index < 78 && enumerator.MoveNext(); index++) summary.Append(enumerator.GetTextElement());
            // One more element after 78 means the text was cut. A text of 100 elements therefore
            // shows 78 plus an ellipsis.
            if (enumerator.MoveNext()) summary.Append('…');
            existing = (description, safe, summary.ToString(), anchor);
            references.Add(key, existing);
        }
        context.Add(Link("p", prefix, Anchor("source-" + key, description), ": ", existing.Summary));
    }
}
