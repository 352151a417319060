/*
 * Checks a DocumentContent in two ways. HasRichContent reports whether the content holds anything
 * beyond plain styled paragraphs. Validate walks the whole content in a fixed order: page layout,
 * metadata and counts, body paragraphs, section starts, notes, tables and their cells, images, and
 * finally ids. It throws InvalidDataException at the first hard violation and only collects softer
 * problems as warnings. The character, formula and field counters are shared by the body, note and
 * cell passes, so their limits apply to the document as a whole.
 */
using System.IO;
using System.Xml;

namespace Talbelix.Documenti.Core;

public static class DocumentModel
{
    /// <summary>
    /// Returns true when any paragraph has a section layout, runs, formatting, bookmarks, a page
    /// break or a horizontal rule, or when the document has a page layout, metadata, or at least
    /// one note, table or image. A null Notes, Tables or Images collection makes its lifted
    /// comparison false, so null and empty are treated alike.
    /// </summary>
    public static bool HasRichContent(DocumentContent document)
    {
        return document.Paragraphs.Any(paragraph => paragraph.SectionPageLayout is not null
            || paragraph.Runs is not null || paragraph.Formatting is not null
            || (paragraph.Bookmarks?.Count ?? 0) > 0 || paragraph.PageBreakBefore || paragraph.HorizontalRule)
            || document.PageLayout is not null
            || document.Notes?.Count > 0 || document.Tables?.Count > 0
            || document.Images?.Count > 0 || document.Metadata is not null;
    }

    public static IReadOnlyList<string> Validate(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.PageLayout is { } pageLayout) DocumentPages.Validate(pageLayout);
        if (document.Title is null || document.Author is null) throw new InvalidDataException("Metadati principali nulli.");
        if (document.Paragraphs is null || document.Paragraphs.Count > 100_000) throw new InvalidDataException("Numero paragrafi non valido o eccessivo.");
        if (document.Images?.Count > 10_000 || document.Tables?.Count > 10_000 || document.Notes?.Count > 10_000) throw new InvalidDataException("Numero elementi documento eccessivo.");
        var warnings = new List<string>();
        // These totals outlive each ValidateParagraphs call, so every body, note and cell
        // paragraph adds to the same counters.
        long characters = 0, formulaBytes = 0; int formulaCount = 0, textFieldCount = 0;
        // The body flag is true only for document.Paragraphs. Note and cell paragraphs use the
        // default false, which forbids section layouts, Braille breaks and page fields in them.
        void ValidateParagraphs(IEnumerable<Paragraph> paragraphs, bool body = false)
        {
            foreach (var paragraph in paragraphs)
            {
                // Characters are added inside the condition, after the null checks short-circuit.
                // The 64 MiB cap (67,108,864 characters) therefore covers all text in body, notes
                // and cells together.
                if (paragraph is null || paragraph.Text is null
                    || (characters += paragraph.Text.Length) > 64L * 1024 * 1024
                    || !Enum.IsDefined(paragraph.Style)) throw new InvalidDataException("Testo o stile documento non valido.");
                if (paragraph.BrailleVolumeBreakBefore && (!body || !paragraph.PageBreakBefore))
                    throw new InvalidDataException("L’inizio di un volume Braille richiede un salto di pagina nel corpo del documento.");
                if (paragraph.BrailleOddPageBefore && (!body || !paragraph.PageBreakBefore))
                    throw new InvalidDataException("L’inizio su facciata Braille dispari richiede un salto di pagina nel corpo.");
                if (!body && paragraph.SectionPageLayout is not null)
                    throw new InvalidDataException("Gli inizi di sezione sono consentiti soltanto nei paragrafi del corpo, fuori da note e celle.");
                if (paragraph.Runs?.Count > 100_000 || paragraph.Runs?.Any(run => run is null || run.Text is null) == true)
                    throw new InvalidDataException("Sequenze testo non valide.");
                // The runs must spell out the paragraph text exactly; for example, runs "Ab" and
                // "c" match "Abc". A mismatch on its own is only a warning, but it becomes fatal
                // when a run carries a field or a formula.
                var runsMatchText = paragraph.Runs is null || string.Concat(paragraph.Runs.Select(run => run.Text)) == paragraph.Text;
                if (!runsMatchText)
                    warnings.Add("Alcune sequenze formattate non corrispondono al testo modificato: viene usato il testo corrente senza quella formattazione.");
                var formatting = paragraph.Formatting;
                // A list level must be 0 to 8, and line height must be finite and positive.
                // Indents, spacing and simple tab stops only need to be finite, so negative values
                // pass.
                if (formatting is not null && (!Enum.IsDefined(formatting.ListKind) || !double.IsFinite(formatting.LineHeight) || formatting.LineHeight <= 0
                    || formatting.ListLevel is < 0 or > 8
                    || new[] { formatting.IndentLeft, formatting.IndentRight, formatting.FirstLineIndent, formatting.SpaceBefore, formatting.SpaceAfter }.Any(measure => !double.IsFinite(measure))
                    || formatting.TabStops?.Any(tab => !double.IsFinite(tab)) == true))
                    throw new InvalidDataException("Formattazione paragrafo non valida.");
                DocumentListSequences.ValidateListFormatting(paragraph.Formatting);
                foreach (var span in paragraph.Runs ?? [])
                {
                    if (span.FieldBookmark is not null)
                    {
                        // A field bookmark is allowed only on a BookmarkText or BookmarkPage
                        // field, and only when it is portable. The next check enforces the
                        // reverse, so these two field kinds and a bookmark always appear together.
                        if (span.TextField is not (DocumentTextField.BookmarkText or DocumentTextField.BookmarkPage)
                            || !DocumentInternalLinks.IsPortableBookmark(span.FieldBookmark))
                            throw new InvalidDataException("Destinazione REF non valida o separata dal proprio campo.");
                    }
                    if (span.TextField is { } field)
                    {
                        if (field is DocumentTextField.BookmarkText or DocumentTextField.BookmarkPage && span.FieldBookmark is null) throw new InvalidDataException("Campo REF privo del segnalibro di destinazione.");
                        // A page field is allowed only in the body, and its cached text must pass
                        // IsCanonicalPageNumber.
                        if (DocumentTextFields.IsPageField(field) && (!body || !DocumentTextFields.IsCanonicalPageNumber(span.Text)))
                            throw new InvalidDataException("I campi pagina nel testo sono ammessi solo nel corpo con cache vuota o numero decimale positivo entro100000.");
                        // The count grows only for defined field values, with 1,000 allowed
                        // document-wide. A field's text is capped at 4,096 characters and may not
                        // share its run with a formula, note, image or link.
                        if (!Enum.IsDefined(field) || ++textFieldCount > 1_000 || span.Text.Length > 4096
                            || span.Formula is not null || span.NoteId is not null || span.ImageId is not null || span.Link is not null
                            || !runsMatchText) throw new InvalidDataException("Campo del documento non valido, combinato con oggetti o oltre i limiti.");
                        // VerifyXmlChars throws on characters that XML forbids; that error is
                        // rethrown as InvalidDataException with the original kept as the inner
                        // exception.
                        try { XmlConvert.VerifyXmlChars(span.Text); }
                        catch (XmlException error) { throw new InvalidDataException("Risultato del campo con Unicode non valido.", error); }
                    }
                    var formula = span.Formula;
                    if (formula is null) continue;
                    // Each formula counts toward a limit of 1,000. Its OMML length, or 0 when
                    // null, adds to a shared budget of 4,000,000.
                    if (++formulaCount > 1_000 || (formulaBytes += formula.Omml?.Length ?? 0) > 4_000_000)
                        throw new InvalidDataException("Troppe formule o strutture matematiche oltre il limite del documento.");
                    if (!runsMatchText)
                        throw new InvalidDataException("Il testo modificato non corrisponde alle formule conservate: annullare la modifica o rimuovere esplicitamente l'oggetto formula.");
                    var analysis = DocumentMath.Analyze(formula);
                    // The run text must equal the display text computed from the formula itself.
                    if (span.Text != analysis.DisplayText || span.NoteId is not null || span.ImageId is not null || span.Link is not null)
                        throw new InvalidDataException("Riferimento formula o testo associato incoerente.");
                }
                if (paragraph.Formatting?.DetailedTabStops is { } tabs) DocumentTabStops.Validate(tabs);
                // A missing font size defaults to 1, so only sizes that are actually set are
                // checked against the range above 0 up to 1000.
                if (paragraph.Runs?.Any(run => !double.IsFinite(run.Formatting?.FontSize ?? 1) || (run.Formatting?.FontSize ?? 1) is <= 0 or > 1000) == true)
                    throw new InvalidDataException("Dimensione carattere non valida.");
            }
            // List sequences are planned only when some paragraph sets an explicit start number or
            // sequence id. Any sequence other than an IReadOnlyList is copied to an array first.
            if (paragraphs.Any(paragraph => paragraph.Formatting?.ListStartNumber is not null || paragraph.Formatting?.ListSequenceId is not null))
                DocumentListSequences.Plan(paragraphs as IReadOnlyList<Paragraph> ?? paragraphs.ToArray());
        }
        ValidateParagraphs(document.Paragraphs, true);
        // Section starts are checked after the body paragraphs, so their text, runs and formatting
        // have already passed.
        DocumentSections.ValidateSectionStarts(document);
        foreach (var note in document.Notes ?? [])
        {
            // An original number must be numeric and rules out an original mark; an original mark
            // on its own must pass IsValidMarkText.
            if (note?.Paragraphs is null || (note.OriginalNumber is not null && (!DocumentNote.IsNumericNoteId(note.OriginalNumber) || note.OriginalMark is not null))
                || (note.OriginalMark is not null && !DocumentNote.IsValidMarkText(note.OriginalMark)))
                throw new InvalidDataException("Nota o richiamo originale non valido.");
            ValidateParagraphs(note.Paragraphs);
        }
        long rowCount = 0, cellCount = 0, layoutCells = 0;
        foreach (var table in document.Tables ?? [])
        {
            // Unlike images, a table anchor cannot be -1. It ranges from 0 to Paragraphs.Count
            // inclusive.
            if (table?.Rows is null || table.AnchorParagraphIndex < 0 || table.AnchorParagraphIndex > document.Paragraphs.Count || table.Rows.Count > 10_000) throw new InvalidDataException("Posizione o dimensione tabella non valida.");
            // Extra header rows require FirstRowHeader and a value from 1 to Rows.Count − 1; for
            // example, a 3-row table accepts 1 or 2.
            if (table.AdditionalHeaderRows is { } repeatedRows && (!table.FirstRowHeader || repeatedRows is < 1 || repeatedRows >= table.Rows.Count)) throw new InvalidDataException("Il numero di righe consecutive di intestazione supera la tabella.");
            if ((rowCount += table.Rows.Count) > 100_000) throw new InvalidDataException("Il documento supera centomila righe di tabella complessive.");
            var verticalMerge = false;
            foreach (var row in table.Rows)
            {
                if (row?.Cells is null || row.Cells.Count > 1_000) throw new InvalidDataException("Riga tabella non valida.");
                if ((cellCount += row.Cells.Count) > 100_000) throw new InvalidDataException("Il documento supera centomila celle di tabella complessive.");
                // Column spans in a row are summed, so spans of 600 and 500 reach 1,100 and fail
                // even though the row has only two cells.
                var physicalColumns = 0;
                foreach (var cell in row.Cells)
                {
                    if (cell is null || cell.Paragraphs is null || cell.ColumnSpan is < 1 or > 1_000 || cell.RowSpan is < 1 or > 10_000)
                        throw new InvalidDataException("Estensione cella non valida.");
                    verticalMerge |= cell.RowSpan != 1;
                    if ((physicalColumns += cell.ColumnSpan) > 1_000) throw new InvalidDataException("La riga supera mille colonne fisiche, comprese le celle unite.");
                    ValidateParagraphs(cell.Paragraphs);
                }
            }
            if (verticalMerge)
            {
                // The merged grid is built only for tables with vertical merges. RowCount is cast
                // to long before multiplying, and the product is added to a budget of 1,000,000
                // shared by all such tables.
                var layout = DocumentTableLayout.Analyze(table);
                if ((layoutCells += (long)layout.RowCount * layout.ColumnCount) > 1_000_000)
                    throw new InvalidDataException("Il documento supera un milione di posizioni complessive nelle tabelle con unioni verticali.");
            }
        }
        long imageBytes = 0;
        foreach (var image in document.Images ?? [])
        {
            // Each image is capped at MaxImageBytes, and all images together at 64 MiB. Sizes must
            // be finite, above 0 and at most 100000. The anchor may be -1, the record's default,
            // up to Paragraphs.Count.
            if (image?.Data is null || image.Data.Length > DocumentLimits.MaxImageBytes || (imageBytes += image.Data.Length) > 64L * 1024 * 1024
                || !double.IsFinite(image.Width) || !double.IsFinite(image.Height) || image.Width <= 0 || image.Height <= 0
                || image.Width > 100000 || image.Height > 100000 || image.AnchorParagraphIndex < -1 || image.AnchorParagraphIndex > document.Paragraphs.Count)
                throw new InvalidDataException("Immagine non valida o eccessiva.");
            // Other media types are not rejected; they only produce a warning.
            if (image.MediaType is not ("image/png" or "image/jpeg" or "image/gif" or "image/bmp" or "image/tiff"))
                warnings.Add("Un'immagine usa un formato non visualizzato direttamente: i dati restano nel documento TADOC.");
        }
        // Ids are checked within each collection, so an image and a table may share an id. A null
        // collection is skipped, while a null or blank id fails.
        IEnumerable<string>?[] ids = [document.Images?.Select(image => image.Id), document.Tables?.Select(table => table.Id), document.Notes?.Select(note => note.Id)];
        foreach (var collection in ids)
            if (collection?.GroupBy(id => id).Any(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1) == true)
                throw new InvalidDataException("Identificatori elementi duplicati o vuoti.");
        // Distinct collapses repeated messages, so two mismatched paragraphs produce one warning.
        return warnings.Distinct().ToArray();
    }
}
