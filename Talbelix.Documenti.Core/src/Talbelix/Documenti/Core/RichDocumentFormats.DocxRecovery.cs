/*
 * Builds a reading copy of a DOCX in which tables nested inside table cells become labelled
 * paragraphs of their containing cell. Loading stops with an InvalidDataException when content
 * could be lost or hidden text could be shown. ElementWrapper resolves vanish rules across
 * document defaults, style basedOn chains, enclosing tables and runs, and each result is true,
 * false or indeterminate. IRecoveryHandler keeps per-load state: ValidateTableBody sets the
 * expected nested-table count, AppendNestedTable flattens and counts tables, and
 * ValidateParagraphRuns records note ids. BuildReadableCopyNote compares the counts and note ids,
 * so it must run after every table and paragraph has been read.
 */
namespace Talbelix.Documenti.Core;
using System.IO.Compression;
using System.Xml.Linq;

public static partial class RichDocumentFormats
{
    /// <summary>A reading copy of a DOCX whose tables hold tables: the inner tables become paragraphs of their cell.</summary>
    public static LoadResult RecoverNestedWordTables(Stream input) => LoadDocx(input, new IRecoveryHandler());

    /// <summary>
    /// Paragraph, character and table style vanish rules are tri-state; an indeterminate identity or
    /// a conflicting duplicate in any applicable style layer fails closed.
    /// </summary>
    private sealed partial class ElementWrapper
    {
        /// <summary>
        /// Indexes the w:style children of the given styles element by (type, styleId). A missing
        /// type counts as "paragraph" and a missing id as "". A lookup keeps duplicates so they can
        /// later be reported as conflicts rather than silently merged.
        /// </summary>
        internal ElementWrapper(XElement? settings)
        {
            var styleParts = settings?.Elements(WordNamespace + "style").ToArray() ?? [];
            styles = styleParts.ToLookup(
                x => ((string?)x.Attribute(WordNamespace + "type") ?? "paragraph", (string?)x.Attribute(WordNamespace + "styleId") ?? ""));
            // Records the default style per type. If two styles of one type are both marked
            // default, the later one wins.
            foreach (var style in styleParts)
            {
                var isDefault = (string?)style.Attribute(WordNamespace + "default");
                if ((isDefault == "1" || isDefault == "true" || isDefault == "on")
                    && style.Attribute(WordNamespace + "styleId") is { } id)
                    defaults[(string?)style.Attribute(WordNamespace + "type") ?? "paragraph"] = id.Value;
            }
            // When no style contains any w:vanish, ResolveStyleVisibility can answer false without
            // walking any chain.
            hasStyleVisibility = styleParts.Any(s => s.Descendants(WordNamespace + "vanish").Any());
            // The document-wide default can itself be null when the rPr default holds several
            // vanish elements or an unrecognised value.
            defaultHidden = ParseVanishSetting(settings?.Element(WordNamespace + "docDefaults")?.Element(WordNamespace + "rPrDefault")?.Element(WordNamespace + "rPr")?
                .Elements(WordNamespace + "vanish"));
        }

        /// <summary>
        /// Maps zero vanish elements to false and exactly one to its val. A missing val, "true",
        /// "on" or "1" gives true, and "false", "off" or "0" gives false. Any other value, or a
        /// second element, gives null.
        /// </summary>
        private static bool? ParseVanishSetting(IEnumerable<XElement>? settings)
        {
            if (settings is null) return false;
            using var state = settings.GetEnumerator();
            if (!state.MoveNext()) return false;
            var value = (string?)state.Current.Attribute(WordNamespace + "val");
            if (state.MoveNext()) return null;
            return value switch
            {
                null or "true" or "on" or "1" => true,
                "false" or "off" or "0" => false,
                _ => null
            };
        }

        // Combine only explicit effective vanish rules. Static w:semiHidden or locked/private UI
        // state are deliberately NOT hidden-content rules.
        private bool? ResolveStyleVisibility(string type, string? id)
        {
            // Styles are toggled with XOR down the basedOn chain. For example, A (vanish on) based
            // on B (vanish on) gives false ^ true ^ true = false, while a null at any layer makes
            // the whole result null.
            if (!hasStyleVisibility) return false;
            // An absent or unknown style id falls back to the default style of that type. If there
            // is none, the layer contributes nothing.
            if (id is null || !styles.Contains((type, id))) id = defaults.GetValueOrDefault(type);
            if (id is null) return false;
            // Results are cached per (type, resolved id), so each chain is walked once per load.
            if (effects.TryGetValue((type, id), out var cached)) return cached;
            string originalKey = id;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            bool? effect = false;
            while (id is not null)
            {
                // A repeated id means a basedOn cycle, and more than 256 steps is treated the same
                // way. Both make the result indeterminate.
                if (!seen.Add(id) || seen.Count > 256) { effect = null; break; }
                // Taking two is enough to tell whether the id is unique; two or more matching
                // styles make the result indeterminate.
                var candidates = styles[(type, id)].Take(2).ToArray();
                // A basedOn target that does not exist ends the walk and keeps the effect
                // collected so far.
                if (candidates.Length == 0) break;
                if (candidates.Length != 1) { effect = null; break; }
                var style = candidates[0];
                // A vanish anywhere other than the style's own rPr, outside revision records and
                // paragraph properties, makes the effect indeterminate unless it explicitly says
                // false.
                if (style.Descendants(WordNamespace + "vanish").Where(x => x.Parent?.Name != WordNamespace + "rPr" || x.Parent?.Parent != style)
                    .Any(x => ParseVanishSetting([x]) != false && !x.Ancestors().Any(a =>
                        a.Name == WordNamespace + "rPrChange" || a.Name == WordNamespace + "pPrChange" ||
                        a.Name == WordNamespace + "tblPrChange" || a.Name == WordNamespace + "pPr")))
                { effect = null; break; }
                // Any non-false vanish in a table style is indeterminate. Paragraph and character
                // styles XOR in only their direct rPr vanish.
                if (type == "table")
                {
                    if (style.Descendants(WordNamespace + "vanish").Any(x => ParseVanishSetting([x]) != false)) { effect = null; break; }
                }
                else
                    effect = effect ^ ParseVanishSetting(style.Element(WordNamespace + "rPr")?.Elements(WordNamespace + "vanish"));
                // Continues with the parent style; a style without basedOn ends the loop.
                id = (string?)style.Element(WordNamespace + "basedOn")?.Attribute(WordNamespace + "val");
            }
            // The cache is keyed by the id the walk started from after default substitution, not
            // by the last id reached.
            effects[(type, originalKey)] = effect;
            return effect;
        }

        /// <summary>
        /// Throws if any non-empty text run belonging directly to this paragraph could be hidden or
        /// has an ambiguous visibility. Deleted runs are skipped.
        /// </summary>
        internal void ValidateParagraphVisibility(XElement first)
        {
            var paragraphStyle = (string?)first.Element(WordNamespace + "pPr")?.Element(WordNamespace + "pStyle")?.Attribute(WordNamespace + "val");
            // The default, the paragraph style and each enclosing table style are combined with
            // XOR, so null from any layer propagates.
            var paragraphHidden = defaultHidden ^ ResolveStyleVisibility("paragraph", paragraphStyle);
            if (hasStyleVisibility)
                foreach (var table in first.Ancestors(WordNamespace + "tbl"))
                    paragraphHidden ^= ResolveStyleVisibility("table",
                        (string?)table.Element(WordNamespace + "tblPr")?.Element(WordNamespace + "tblStyle")?.Attribute(WordNamespace + "val"));
            // Word runs and Office Math runs are both checked.
            foreach (var run in first.Descendants().Where(x => x.Name is var n && (n == WordNamespace + "r" || n == DocumentMath.OfficeMath + "r")))
            {
                // Runs of nested paragraphs are left to their own paragraph's check, and runs
                // inside w:del are never displayed.
                if (run.Ancestors(WordNamespace + "p").FirstOrDefault() != first || run.Ancestors(WordNamespace + "del").Any()) continue;
                // Runs with no non-empty text cannot reveal anything and are skipped.
                if (!run.Elements().Any(x => x.Name is var nm && (nm == WordNamespace + "t" || nm == DocumentMath.OfficeMath + "t") && x.Value.Length > 0))
                    continue;
                var properties = run.Element(WordNamespace + "rPr");
                // An explicit vanish on the run replaces everything inherited. Without one, the
                // paragraph result is XORed with the character style, which falls back to the
                // default character style.
                var inheritedHidden = properties?.Elements(WordNamespace + "vanish").ToArray() is null or { Length: 0 }
                    ? paragraphHidden ^
                        ResolveStyleVisibility("character", (string?)properties?.Element(WordNamespace + "rStyle")?.Attribute(WordNamespace + "val"))
                    : ParseVanishSetting(properties?.Elements(WordNamespace + "vanish"));
                // Both true and null stop the load, so uncertainty is treated like hidden text.
                if (inheritedHidden != false)
                    throw new System.IO.InvalidDataException("Il documento Word contiene testo nascosto o una regola di visibilità ambigua. Syvolor ha interrotto l’apertura per evitare di mostrare il contenuto nascosto. Conserva l’originale. In Word crea una copia, elimina il testo da tenere riservato oppure rendilo visibile intenzionalmente, quindi apri la copia in Syvolor.");
            }
        }
    }

    private sealed partial class IRecoveryHandler
    {
        /// <summary>
        /// Note ids referenced by validated paragraphs, checked against the note list in
        /// BuildReadableCopyNote.
        /// </summary>
        private readonly HashSet<string> referencedNotes = new(StringComparer.Ordinal);
        /// <summary>
        /// labels counts every generated table label across the load; imageCount and imageBytes are
        /// cumulative image totals.
        /// </summary>
        private int labels, imageCount;
        private long imageBytes;
        /// <summary>
        /// nestedTables counts tables flattened so far and also numbers them; expectedTables is set
        /// by ValidateTableBody.
        /// </summary>
        private int nestedTables, expectedTables;
        /// <summary>
        /// Set when an outer table's description was moved into its caption, so the final note can
        /// mention it.
        /// </summary>
        private bool describedOuterTable;

        /// <summary>
        /// Caps images at 4096 and 64 MiB in total, repeats included. Negative sizes are rejected.
        /// </summary>
        internal void AddImageBytes(long bytes)
        {
            // Comparing against the remaining allowance rather than adding first keeps the sum
            // from overflowing. The count is incremented even when the call then throws.
            if (++imageCount > 4096 || bytes < 0 || bytes > 64L * 1024 * 1024 - imageBytes)
                throw new System.IO.InvalidDataException("La copia supera il limite cumulativo delle immagini, comprese le ripetizioni. Suddividere il DOCX originale.");
            imageBytes += bytes;
        }

        /// <summary>
        /// Must run before tables are read, because it fixes how many nested tables the final note
        /// expects.
        /// </summary>
        internal void ValidateTableBody(XElement body)
        {
            var tables = body.Descendants(WordNamespace + "tbl").ToArray();
            // Body children may only be paragraphs, tables and the section properties.
            if (body.Elements().Any(x => x.Name != WordNamespace + "p" && x.Name != WordNamespace + "tbl" && x.Name != WordNamespace + "sectPr"))
                throw new System.IO.InvalidDataException("Il corpo del DOCX contiene blocchi non rappresentabili nella copia di lettura. Conservare il DOCX originale.");
            // Every table must sit either directly in the body or directly in a cell.
            if (tables.Any(x => x.Parent?.Name != WordNamespace + "tc" && x.Parent != body))
                throw new System.IO.InvalidDataException("Una tabella Word si trova in un oggetto diverso da una cella o dal corpo. Conservare il DOCX originale.");
            // Only tables with a table ancestor count. A document with none is rejected and
            // pointed to the ordinary open path.
            expectedTables = tables.Count(x => x.Ancestors(WordNamespace + "tbl").Any());
            if (expectedTables is 0)
                throw new System.IO.InvalidDataException("Il corpo del DOCX non contiene tabelle annidate da recuperare. Usare Apri.");
        }

        internal string BuildOuterTableCaption(XElement table, XElement[] rows, string caption)
        {
            // The presence of tblHeader on any row after the first is rejected, whatever its val.
            if (rows.Skip(1).Any(x => x.Element(WordNamespace + "trPr")?.Element(WordNamespace + "tblHeader") is not null))
                throw new System.IO.InvalidDataException("La tabella Word esterna contiene righe di intestazione oltre la prima. La copia non può conservarle tutte come intestazioni.");
            var description = (string?)table.Element(WordNamespace + "tblPr")?.Element(WordNamespace + "tblDescription")?.Attribute(WordNamespace + "val");
            if (string.IsNullOrWhiteSpace(description)) return caption;
            describedOuterTable = true;
            // For example, caption "Vendite" and description "Totali" give "Vendite. Descrizione:
            // Totali"; an empty caption gives just "Descrizione: Totali".
            return (string.IsNullOrEmpty(caption) ? "" : caption + ". ") + "Descrizione: " + description;
        }

        internal string BuildReadableCopyNote(IEnumerable<DocumentNote> notes)
        {
            // A mismatch means some nested table was never passed through AppendNestedTable.
            if (nestedTables != expectedTables) throw new System.IO.InvalidDataException("Alcune tabelle interne del DOCX non sono state recuperate. Conservare il DOCX originale.");
            // Every id recorded by ValidateParagraphRuns must exist among the loaded notes,
            // compared ordinally.
            if (referencedNotes.Except(notes.Select(x => x.Id), StringComparer.Ordinal).Any())
                throw new System.IO.InvalidDataException("Il documento Word richiama una nota assente dal file. Conservare il DOCX originale.");
            return $"Copia di lettura Word. Tabelle interne convertite: {nestedTables}. " +
                "Le tabelle esterne restano tabelle. Nella cella che le conteneva, le tabelle interne sono ora " +
                "paragrafi in ordine di lettura. Ogni cella indica riga, colonna ed eventuale unione. " +
                "Per modificare l’impaginazione annidata usare il DOCX originale." +
                (describedOuterTable ? " La descrizione delle tabelle esterne è riportata nella loro didascalia." : "");
        }

        /// <summary>
        /// Checks that the extracted paragraph kept every image, note reference and hyperlink run
        /// of the source paragraph. Otherwise it throws.
        /// </summary>
        internal void ValidateParagraphRuns(XElement paragraph, Paragraph extracted)
        {
            var spans = extracted.Runs ?? [];
            var descendants = paragraph.Descendants().ToArray();
            // Only properties, runs and hyperlinks may appear directly in the paragraph; revision
            // wrappers and other blocks are rejected.
            if (paragraph.Elements().Any(x => x.Name != WordNamespace + "pPr" && x.Name != WordNamespace + "r" && x.Name != WordNamespace + "hyperlink"))
                throw new System.IO.InvalidDataException("Un paragrafo Word contiene blocchi o revisioni non recuperabili nella copia. Conservare il DOCX originale.");
            // Runs inside w:del are excluded from the content and order checks.
            foreach (var run in paragraph.Descendants(WordNamespace + "r").Where(x => x.Parent?.Name != WordNamespace + "del" && x.Ancestors(WordNamespace + "del").Any() is false))
            {
                if (run.Elements().Any(x => x.Name != WordNamespace + "drawing" && x.Name != WordNamespace + "footnoteReference"
                    && x.Name != WordNamespace + "endnoteReference" && x.Name != WordNamespace + "t" && x.Name != WordNamespace + "tab"
                    && x.Name != WordNamespace + "br" && x.Name != WordNamespace + "rPr"))
                    throw new System.IO.InvalidDataException("Un paragrafo Word contiene un simbolo o un oggetto non rappresentabile. Conservare il DOCX originale.");
                int kind = -1;
                foreach (var e in run.Elements().Where(x => x.Name == WordNamespace + "drawing" || x.Name == WordNamespace + "footnoteReference"
                    || x.Name == WordNamespace + "endnoteReference" || (x.Name == WordNamespace + "t" && x.Value.Length > 0) || x.Name == WordNamespace + "tab" || x.Name == WordNamespace + "br"))
                {
                    // Within a run, text, tabs and breaks (0) must come before note references
                    // (1), which must come before drawings (2). For example, t then drawing
                    // passes, but drawing then t throws. Empty w:t elements are ignored.
                    var current = e.Name == WordNamespace + "drawing" ? 2 : (e.Name == WordNamespace + "footnoteReference" || e.Name == WordNamespace + "endnoteReference") ? 1 : 0;
                    if (current < kind) throw new System.IO.InvalidDataException("Un paragrafo Word combina testo, note o immagini in un ordine non conservabile. Conservare il DOCX originale.");
                    kind = current;
                }
            }
            // A reference without an id is recorded as "".
            var noteIds = descendants.Where(x => x.Name == WordNamespace + "footnoteReference" || x.Name == WordNamespace + "endnoteReference")
                .Select(x => (string?)x.Attribute(WordNamespace + "id") ?? "").ToArray();
            var imageReferences = descendants.Count(x => x.Name.LocalName == "blip");
            // Each drawing must hold exactly one blip, the blip total must match the spans
            // carrying an image, and note ids must match the spans' note ids in the same order.
            if (descendants.Any(x => x.Name == WordNamespace + "object" || x.Name == WordNamespace + "pict") ||
                descendants.Any(x => x.Name == WordNamespace + "drawing" && x.Descendants().Count(d => d.Name.LocalName == "blip") != 1) ||
                imageReferences != spans.Count(x => x.ImageId is not null) ||
                !noteIds.SequenceEqual(spans.Where(x => x.NoteId is not null).Select(x => x.NoteId!), StringComparer.Ordinal))
                throw new System.IO.InvalidDataException("Un paragrafo Word contiene un’immagine, una nota, una revisione o un oggetto non recuperabile integralmente. Conservare il DOCX originale.");
            // The number of runs inside hyperlinks must equal the number of linked spans.
            if (descendants.Where(x => x.Name == WordNamespace + "hyperlink").Sum(x =>
                x.Descendants(WordNamespace + "r").Count()) !=
                spans.Count(x => x.Link is not null))
                throw new System.IO.InvalidDataException("Un collegamento Word non è recuperabile integralmente. Conservare il DOCX originale.");
            // Ids are recorded only after all checks pass.
            foreach (var noteId in noteIds) referencedNotes.Add(noteId);
        }

        /// <summary>
        /// Cell paragraphs keep their order. Each nested table is replaced in place by its labelled
        /// paragraphs at one level deeper, and other children are dropped.
        /// </summary>
        internal Paragraph[] ReadCellParagraphs(XElement body, Func<XElement, Paragraph> paragraph, TableBudget limits, int level)
        {
            var result = new List<Paragraph>();
            foreach (var child in body.Elements())
            {
                if (child.Name == WordNamespace + "p") result.Add(paragraph(child));
                else if (child.Name == WordNamespace + "tbl") AppendNestedTable(child, paragraph, limits, level + 1, result);
            }
            return [.. result];
        }

        private void AppendNestedTable(XElement table, Func<XElement, Paragraph> paragraph, TableBudget limits, int level, List<Paragraph> result)
        {
            // Depth above 8 or more than 1024 nested tables in the whole load stops the load. When
            // the depth check fails the counter is not incremented.
            if (level > 8 || ++nestedTables > 1024) throw new System.IO.InvalidDataException("Troppe tabelle interne o più di otto livelli di annidamento. Suddividere una copia del DOCX originale.");
            // Numbers are given in the order tables are started, so a table read inside this one's
            // cells gets a higher number.
            var number = nestedTables;
            // ReadTable receives this handler and the current level.
            var model = RichDocumentFormats.ReadTable(table, "nested-" + number, 0, paragraph, limits, this, level);
            var layout = DocumentTableLayout.Analyze(model);
            var sourceRows = table.Elements(WordNamespace + "tr").ToArray();
            AddTableLabel($"Inizio tabella interna {number}. Righe: {layout.RowCount}. Colonne: {layout.ColumnCount}.");
            if (!string.IsNullOrWhiteSpace(model.Caption)) AddTableLabel("Didascalia: " + model.Caption);
            var innerDescription = (string?)table.Element(WordNamespace + "tblPr")?.Element(WordNamespace + "tblDescription")?.Attribute(WordNamespace + "val");
            if (!string.IsNullOrWhiteSpace(innerDescription)) AddTableLabel("Descrizione: " + innerDescription);
            foreach (var anchor in layout.Anchors)
            {
                // Anchor row indexes are used to index the source w:tr elements directly.
                var rowProperties = sourceRows[anchor.RowIndex].Element(WordNamespace + "trPr")?.Element(WordNamespace + "tblHeader");
                // A tblHeader with no val, or with any val other than "0", "false" or "off", marks
                // the row as a header.
                var repeatedHeader = rowProperties is not null &&
                    (string?)rowProperties.Attribute(WordNamespace + "val") is var value &&
                    value is not "0" and not "false" and not "off";
                // For example, RowIndex 1 with RowSpan 2 gives "Righe 2–3", and ColumnIndex 0 with
                // ColumnSpan 1 gives "colonna 1".
                var range = anchor.RowSpan == 1
                    ? $"Riga {anchor.RowIndex + 1}"
                    : $"Righe {anchor.RowIndex + 1}–{anchor.RowIndex + anchor.RowSpan}";
                var columns = anchor.ColumnSpan == 1
                    ? $"colonna {anchor.ColumnIndex + 1}"
                    : $"colonne {anchor.ColumnIndex + 1}–{anchor.ColumnIndex + anchor.ColumnSpan}";
                AddTableLabel($"{range}, {columns}" + (repeatedHeader ? ", intestazione." : "."));
                result.AddRange(anchor.Cell.Paragraphs);
            }
            AddTableLabel($"Fine tabella interna {number}.");

            void AddTableLabel(string text)
            {
                // The label limit is shared by all nested tables in the load, and each label
                // becomes a Normal paragraph.
                if (++labels > 100000)
                    throw new System.IO.InvalidDataException("La copia supererebbe centomila indicazioni di tabella. Suddividere il DOCX originale.");
                result.Add(new Paragraph(text, ParagraphStyle.Normal));
            }
        }
    }
}
