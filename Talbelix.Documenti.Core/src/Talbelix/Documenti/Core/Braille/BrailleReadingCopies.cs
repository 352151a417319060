
/*
 * Builds a new, linear DocumentContent from a source document for Braille reading, and returns it
 * with a paragraph-by-paragraph origin map, deduplicated warnings and counts of tables, notes,
 * image descriptions and formulas. Prepare walks the body once, emitting at each anchor index any
 * tables, then block images, then the paragraph, all through local functions that share the output
 * list, the running character count, the note queue and the image set. Note references get
 * sequential numbers on first use, and note bodies are written either after each block or in one
 * section at the end. Size limits and unresolvable references abort preparation with
 * BraillePreparationException instead of returning a partial copy.
 */
namespace Talbelix.Documenti.Core.Braille;

/// <summary>Common mode for the reading line and raised-dot line for one Braille table.</summary>
public enum BrailleTableReadingMode
{
    /// <summary>Distinct plain columns, with no repeated headings.</summary>
    Coordinates,

    /// <summary>Plain columns and complete column headings repeated on every reading line.</summary>
    RepeatColumnHeaders
}

/// <summary>Placement of notes in a linearized Braille reading copy.</summary>
public enum BrailleNotePlacement
{
    /// <summary>Collect notes in an ordered section at the end.</summary>
    DocumentEnd,

    /// <summary>Place each note immediately after the first source body block that refers to it, directly or transitively.</summary>
    AfterSourceBlock
}

/// <summary>Prepares explicit editorial copies without altering the source document.</summary>
public static class BrailleReadingCopies
{
    /// <summary>
    /// One repeated heading per 1-based starting column: Text joins the heading levels with ". ",
    /// LastColumn is the last 1-based column the heading covers, and Levels is how many header
    /// cells were joined.
    /// </summary>
    private sealed record ColumnHeading(string Text, int LastColumn, int Levels);

    /// <summary>
    /// Caps the text of one heading cell, a formula reading and the joined multi-level heading
    /// alike.
    /// </summary>
    public const int MaximumRepeatedHeaderCharacters = 240;

    /// <summary>Upper resource limit for a reading copy. Exceeding it stops preparation cleanly.</summary>
    public const int MaximumOutputCharacters = 1_000_000;

    /// <summary>Upper paragraph limit for a reading copy. Exceeding it stops preparation cleanly.</summary>
    public const int MaximumOutputParagraphs = 100_000;

    /// <summary>Use explicit, reproducible default settings: coordinates and notes at the end.</summary>
    public static BrailleReadingCopyPreview Prepare(DocumentContent source)
        => Prepare(source, new(BrailleTableReadingMode.Coordinates, BrailleNotePlacement.DocumentEnd));

    /// <summary>
    /// Options are checked before the source is read, so invalid options fail even for an empty
    /// document; the remaining checks run in order and the first failure throws.
    /// </summary>
    public static BrailleReadingCopyPreview Prepare(DocumentContent source, BrailleReadingCopyOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Enum.IsDefined rejects integers cast to either enum that match no named member.
        if (!Enum.IsDefined(options.Tables) || !Enum.IsDefined(options.Notes)) throw new BraillePreparationException("Opzioni della copia Braille non riconosciute.");
        var warnings = DocumentModel.Validate(source).ToList();
        if (DocumentTextFields.HasFields(source)) warnings.Add("I campi del documento sono riportati con il valore memorizzato e convertiti in testo nella copia di lettura; aggiornare i campi nella sorgente prima della preparazione.");
        // Notes, images and tables are all checked, so any over-long identifier stops preparation
        // before any output is built.
        if ((source.Notes ?? []).Select(n => n.Id).Concat((source.Images ?? []).Select(i => i.Id)).Concat((source.Tables ?? []).Select(t => t.Id)).Any(Id => Id.Length > 512)) throw new BraillePreparationException("Identificativo di un oggetto oltre 512 caratteri: suddividere o correggere il documento prima della copia.");
        // ToDictionary throws ArgumentException on a repeated note or image Id, so ids must be
        // unique within each list.
        var notes = (source.Notes ?? []).ToDictionary(n => n.Id, StringComparer.Ordinal);
        var images = (source.Images ?? []).ToDictionary(i => i.Id, StringComparer.Ordinal);
        var queue = new List<string>();
        var noteNumbers = new Dictionary<string, int>(StringComparer.Ordinal);
        var seenImages = new HashSet<string>(StringComparer.Ordinal);
        int imageDescriptions = 0, formulas = 0, processed = 0;
        var output = new List<Paragraph>();
        var origins = new List<BrailleCopyOrigin>();
        // Running total of characters already emitted, shared with AddParagraph and AddRichRun to
        // enforce MaximumOutputCharacters.
        long units = 0;

        // A dedicated reading copy cannot act as page artwork. Preserve the
        // headers and footers themselves as ordinary text before the body,
        // replacing field results with positional labels.
        if (source.PageLayout is not null)
        {
            // Page header and footer paragraphs come first and carry no body paragraph number.
            foreach (var paragraph in DocumentPages.BuildReadingParagraphs(source.PageLayout))
                AddParagraph(paragraph, "Testate di stampa");
            warnings.Add("Testate di stampa descritte una volta nella copia; campi numerici sostituiti da etichette, senza applicare la pagina a inchiostro al Braille.");
        }

        // Tables are numbered by their position in the source list, not by anchor order, so
        // "Tabella 2" is always the second listed table even if it appears first in the text.
        var tablesByAnchor = (source.Tables ?? []).Select((table, index) => (Table: table, Number: index + 1)).ToLookup(item => item.Table.AnchorParagraphIndex);
        // Images with a negative anchor never appear here; if no run refers to them they are
        // appended at the end as unplaced images.
        var imageBlocksByAnchor = (source.Images ?? []).Where(image => image.AnchorParagraphIndex >= 0).ToLookup(image => image.AnchorParagraphIndex);
        // The bound is inclusive so tables and images anchored at Paragraphs.Count, after the last
        // paragraph, are still emitted; an anchor at index i is placed before paragraph i.
        for (int sourceIndex = 0; sourceIndex <= source.Paragraphs.Count; sourceIndex++)
        {
        foreach (var occurrence in tablesByAnchor[sourceIndex])
        {
            var table = occurrence.Table;
            var label = "Tabella " + occurrence.Number + " (" + table.Id + ")";
            Add("Inizio tabella " + occurrence.Number + (string.IsNullOrWhiteSpace(table.Caption) ? "." : ": " + table.Caption), label + ", inizio");
            if (table.Rows.Count == 0) { Add("Tabella vuota.", label); warnings.Add(label + " non contiene righe."); }
            var layout = DocumentTableLayout.Analyze(table);
            var repeatedHeadings = ColumnHeadings(table, layout, options, warnings, label);
            // Only cells that start in a row are anchors, so rows fully covered by cells spanning
            // down from above have no entries.
            var spansByRow = layout.Anchors.ToLookup(a => a.RowIndex);
            for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
            {
                var rowSpans = spansByRow[rowIndex].ToArray();
                // Without vertical spans an empty row means the source row has no cells at all.
                if (rowSpans.Length == 0) Add("Riga " + (rowIndex + 1) + (layout.HasVerticalSpans ? ", coperta da celle estese dalle righe precedenti." : ", senza celle."), label + ", riga " + (rowIndex + 1));
                foreach (var spanCell in rowSpans)
                {
                    var cell = spanCell.Cell; var column = spanCell.ColumnIndex + 1;
                    var location = $"{label}, riga {rowIndex + 1}, colonna {column}";
                    // A cell gets the heading of its starting column only outside the header rows
                    // and only if its span ends inside the heading. Example: a heading over
                    // columns 2-3 (LastColumn 3) labels a cell at column 2 spanning 2 columns
                    // (ends at 3), but not one spanning 3 (ends at 4).
                    string repeated = rowIndex >= table.HeaderRowCount && repeatedHeadings.TryGetValue(column, out var heading) && column + cell.ColumnSpan - 1 <= heading.LastColumn ? (heading.Levels > 1 ? ", intestazioni «" : ", intestazione «") + heading.Text + "»" : "";
                    Add($"Riga {rowIndex + 1}, colonna {column}" + (cell.ColumnSpan > 1 ? $", estesa fino alla colonna {column + cell.ColumnSpan - 1}" : "") + (cell.RowSpan > 1 ? $", estesa fino alla riga {rowIndex + cell.RowSpan}" : "") + repeated + (rowIndex < table.HeaderRowCount ? table.HeaderRowCount > 1 ? $", intestazione di livello {rowIndex + 1}." : ", intestazione." : "."), location);
                    if (cell.Paragraphs.Count == 0) Add("Cella vuota.", location);
                    for (int k = 0; k < cell.Paragraphs.Count; k++) AddBody(cell.Paragraphs[k], location + $", paragrafo {k + 1}");
                }
            }
            // Notes referenced anywhere inside the table are placed after the whole table, not
            // after individual cells.
            Add("Fine tabella " + occurrence.Number + ".", label + ", fine"); AddNotesAfterSourceBlock();
        }
        foreach (var image in imageBlocksByAnchor[sourceIndex])
            Add(AddImage(image.Id).TrimStart(), "Immagine a blocco " + image.Id);

        if (sourceIndex < source.Paragraphs.Count)
        {
            // Only source body paragraphs pass a 1-based body paragraph number into the origin
            // map; cells, notes and generated lines pass none.
            AddBody(source.Paragraphs[sourceIndex], "Testo, paragrafo " + (sourceIndex + 1), sourceIndex + 1);
            AddNotesAfterSourceBlock();
        }
        }
        // With DocumentEnd every queued note is still pending here; with AfterSourceBlock the
        // queue is normally already drained and this heading is skipped.
        if (processed < queue.Count) Add("Note raccolte alla fine della copia.", "Sezione note");
        AddNotes();
        // AddNote assigns a number to each unreferenced note; the AddNotes call then writes it
        // with any notes it references, and those nested notes then count as numbered and are not
        // repeated by this loop.
        foreach (var note in source.Notes ?? [])
            if (!noteNumbers.ContainsKey(note.Id))
            {
                warnings.Add("La nota «" + note.Id + "» non è raggiunta da un richiamo: è conservata nella sezione finale.");
                var mark = AddNote(note.Id);
                Add("Nota non richiamata nel testo:" + mark, "Nota non richiamata " + note.Id); AddNotes();
            }
        // Any image neither anchored as a block nor referenced from a run is appended with its
        // description.
        foreach (var image in source.Images ?? [])
            if (!seenImages.Contains(image.Id))
            {
                warnings.Add("L'immagine «" + image.Id + "» non è collocata o richiamata: la descrizione è aggiunta alla fine.");
                Add("Immagine non collocata:" + AddImage(image.Id), "Immagine non collocata " + image.Id);
            }
        warnings.Add("La copia conserva testo, collegamenti e formule riconosciute; le immagini diventano descrizioni e le strutture tabellari sono linearizzate. Conservare il documento originale.");
        if (source.Paragraphs.Any(p => p.Formatting?.DetailedTabStops?.Count > 0)) warnings.Add("Le tabulazioni tipografiche non diventano colonne Braille; usare la preparazione esplicita delle tabulazioni se necessario.");
        if (formulas > 0) warnings.Add("Le formule restano oggetti matematici. Gli elementi ancora non supportati bloccheranno la successiva esportazione Braille completa.");
        if (options.Tables == BrailleTableReadingMode.RepeatColumnHeaders && source.Tables?.Count > 0) warnings.Add("Le intestazioni ripetute sono etichette testuali aggiuntive, conservano le coordinate e consumano spazio. La prima riga originale resta nella copia; nessuna colonna viene dedotta da tabulazioni.");
        if (options.Notes == BrailleNotePlacement.AfterSourceBlock && notes.Count > 0) warnings.Add("Le note, comprese quelle originariamente finali, sono collocate dopo il primo blocco di origine: un paragrafo del corpo oppure una tabella completa. Le note richiamate da altre note seguono nella stessa sezione, una sola volta. I richiami successivi rinviano al numero già assegnato; le note senza richiamo restano alla fine. Non sono note al piede della pagina Braille.");
        // The copy is built only from the generated paragraphs plus the source title, author and
        // metadata.
        var copy = new DocumentContent(source.Title, source.Author, output.ToArray()) { Metadata = source.Metadata };
        DocumentModel.Validate(copy);
        // The image count is the number of descriptions emitted, so an image referenced twice
        // counts twice; the note count is the number of distinct numbered notes.
        return new(source, copy, origins.AsReadOnly(), warnings.Distinct().ToArray(), source.Tables?.Count ?? 0, noteNumbers.Count, imageDescriptions, formulas) { Options = options };

        // Returns an empty map unless repeated headings are requested, the table has rows, the
        // first row is declared a header and, without vertical spans, every row spans exactly
        // ColumnCount columns.
        Dictionary<int, ColumnHeading> ColumnHeadings(DocumentTable table, DocumentTableLayout layout, BrailleReadingCopyOptions options, List<string> warnings, string label)
        {
            var headings = new Dictionary<int, ColumnHeading>();
            if (options.Tables != BrailleTableReadingMode.RepeatColumnHeaders || layout.RowCount == 0) return headings;
            if (!table.FirstRowHeader) { warnings.Add(label + ": prima riga non dichiarata come intestazione; mantenute le coordinate senza dedurre titoli."); return headings; }
            if (!layout.HasVerticalSpans && table.Rows.Any(row => row.Cells.Sum(cell => cell.ColumnSpan) != layout.ColumnCount)) { warnings.Add(label + ": numero di colonne non uniforme; intestazioni non associate automaticamente, tutti i contenuti conservati per coordinate."); return headings; }
            var cellTexts = new Dictionary<DocumentTableAnchor, string>();
            for (int column = 0; column < layout.ColumnCount; column++)
            {
                // headingStart and headingEnd narrow at each level, so every lower header cell
                // must lie inside the span of the one above it.
                int headingStart = 0; int headingEnd = layout.ColumnCount; int headingRow = 0; var headingParts = new List<string>(); int length = 0;
                while (headingRow < table.HeaderRowCount)
                {
                    var anchored = layout.FindAnchor(headingRow, column);
                    // Stops this column if no anchor is found, if the anchor sits outside the
                    // enclosing heading's span, or if it reaches below the header rows.
                    if (anchored is null || anchored.ColumnIndex < headingStart || anchored.ColumnIndex + anchored.ColumnSpan > headingEnd || anchored.RowIndex + anchored.RowSpan > table.HeaderRowCount) { warnings.Add($"{label}, colonna {column + 1}: intestazione con estensione ambigua; mantenute le coordinate."); break; }
                    headingStart = anchored.ColumnIndex; headingEnd = headingStart + anchored.ColumnSpan;
                    // A header cell spanning several columns is converted once, so its text and
                    // any warnings are not repeated for each column it covers.
                    if (!cellTexts.TryGetValue(anchored, out var text))
                    {
                        text = Text(anchored.Cell, headingStart + 1, table.HeaderRowCount > 1, warnings, table.HeaderRowCount > 1 ? label + ", livello " + (headingRow + 1) : label);
                        cellTexts.Add(anchored, text);
                    }
                    if (text is null) break;
                    // The 2 counts the ". " separator placed between levels when they are joined.
                    length += text.Length + (headingParts.Count == 0 ? 0 : 2);
                    if (length > MaximumRepeatedHeaderCharacters) { warnings.Add($"{label}, colonna {column + 1}: intestazioni oltre il limite previsto; mantenute le coordinate."); break; }
                    // Advancing by RowSpan means a header cell spanning two header rows
                    // contributes one level, not two.
                    headingParts.Add(text); headingRow = anchored.RowIndex + anchored.RowSpan;
                }
                // A heading is kept only when the walk reached exactly the end of the header rows.
                // Example: "Dati" over columns 1-2 with "A" and "B" below gives column 1 "Dati. A"
                // with LastColumn 1 and column 2 "Dati. B" with LastColumn 2.
                if (headingRow == table.HeaderRowCount && headingParts.Count > 0) headings.Add(column + 1, new(string.Join(". ", headingParts), headingEnd, headingParts.Count));
            }
            return headings;
        }

        // Prefer a speakable rendering of a heading made of a single formula;
        // plain labels are simple text.
        string? Text(DocumentTableCell cell, int column, bool skipEmptyNoteMarks, List<string> warnings, string label)
        {
            // Matches only a cell holding one plain, non-list paragraph whose single run is a
            // formula with no field, bookmark, image, note or link and whose text equals the
            // paragraph's.
            if (cell.Paragraphs is [{ HorizontalRule: false, SectionPageLayout: null, Formatting: null or { ListKind: ListKind.None } } paragraph]
                && paragraph.Runs is [{ TextField: null, FieldBookmark: null, ImageId: null, NoteId: null, Link: null } run]
                && run.Text == paragraph.Text && run.Formula is { } formula)
            {
                var reading = DocumentMath.Analyze(formula).Result;
                if (reading?.BrailleAvailable != true || string.IsNullOrWhiteSpace(reading.SpokenItalian))
                { warnings.Add($"{label}, colonna {column}. La formula di intestazione richiede verifica. Per i valori della colonna sono indicate le coordinate."); return null; }
                if (reading.SpokenItalian.Length > MaximumRepeatedHeaderCharacters) { warnings.Add($"{label}, colonna {column}. La lettura della formula di intestazione supera {MaximumRepeatedHeaderCharacters} caratteri. Per i valori della colonna sono indicate le coordinate."); return null; }
                // The simple subscript reading is preferred when the analysis provides one.
                return reading.SimpleSubscriptReading ?? reading.SpokenItalian;
            }
            // Rejects rules, runs whose joined text differs from the paragraph text, and runs
            // carrying formulas, fields or images; note marks are tolerated only in multi-level
            // headers and only when their run text is empty.
            if (cell.Paragraphs.Any(p => p.HorizontalRule || p.Runs is not null && (string.Concat(p.Runs.Select(r => r.Text)) != p.Text || p.Runs.Any(r => r.Formula is not null || r.TextField is not null || r.ImageId is not null || r.NoteId is not null && (!skipEmptyNoteMarks || r.Text.Length > 0)))))
            { warnings.Add(label + ", colonna " + column + ": intestazione con oggetti o struttura ambigua; contenuto originale conservato, ripetizione esclusa."); return null; }
            // The sum is taken in long, and each gap between paragraphs counts as one character
            // for the space added when they are joined.
            if (cell.Paragraphs.Sum(p => (long)p.Text.Length) + Math.Max(0, cell.Paragraphs.Count - 1) > MaximumRepeatedHeaderCharacters) { warnings.Add(label + ", colonna " + column + ": intestazione oltre 240 caratteri; ripetizione esclusa, originale conservato."); return null; }
            string text = string.Join(" ", cell.Paragraphs.Select(paragraph => paragraph.Text));
            // Splitting on default separators breaks at any whitespace, collapsing runs of spaces
            // and line breaks to single spaces; for example "  Prezzo\n unitario " becomes "Prezzo
            // unitario".
            text = string.Join(" ", text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
            if (text.Length == 0 || text.Length > MaximumRepeatedHeaderCharacters) { warnings.Add(label + ", colonna " + column + ": intestazione vuota o troppo lunga; mantenute le coordinate."); return null; }
            return text;
        }

        // Add one source fact with its coordinate.
        void AddParagraph(Paragraph paragraph, string location, int? bodyParagraph = null)
        {
            // Both limits are checked before the paragraph is added, so at most
            // MaximumOutputParagraphs paragraphs and MaximumOutputCharacters characters ever reach
            // the copy.
            if (output.Count >= MaximumOutputParagraphs || (units += paragraph.Text.Length) > MaximumOutputCharacters)
                throw new BraillePreparationException("La copia supera un milione di caratteri o centomila paragrafi. Suddividere il documento; nessuna copia parziale è stata restituita.");
            // The origin records the paragraph's 1-based position in the output list, read after
            // the add.
            output.Add(paragraph); origins.Add(new(output.Count, location) { BodyParagraph = bodyParagraph });
        }

        // Add a generated text and its coordinate.
        void Add(string text, string location) => AddParagraph(new(text), location);

        string AddNote(string id)
        {
            if (!notes.ContainsKey(id)) throw new BraillePreparationException("Il richiamo alla nota «" + id + "» non trova il contenuto. Correggere il riferimento prima di preparare la copia.");
            // The first reference to a note assigns the next number and queues it; later
            // references reuse it. Example: references to a, b, a yield marks 1, 2, 1.
            if (!noteNumbers.TryGetValue(id, out int number)) { number = noteNumbers.Count + 1; noteNumbers.Add(id, number); queue.Add(id); }
            return " [Richiamo alla nota " + number + "]";
        }

        string AddImage(string id)
        {
            if (!images.TryGetValue(id, out var image)) throw new BraillePreparationException("Il riferimento all'immagine «" + id + "» non trova la risorsa. Correggerlo prima della copia.");
            // Every call counts a description and marks the image as placed, even when it has no
            // alternative text.
            seenImages.Add(id); imageDescriptions++;
            if (string.IsNullOrWhiteSpace(image.AltText)) { warnings.Add("L'immagine «" + id + "» è priva di descrizione: il suo contenuto visivo non può essere recuperato automaticamente."); return " [Immagine senza descrizione alternativa]"; }
            return " [Descrizione immagine: " + image.AltText + "]";
        }

        // Preserve structured sections and expand notes and images in place.
        void AddBody(Paragraph paragraph, string location, int? bodyParagraph = null)
        {
            // When runs carry note or image references, their joined text must match the paragraph
            // text, because the rebuilt text is taken from the runs.
            if (paragraph.Runs is { } sourceRuns && string.Concat(sourceRuns.Select(run => run.Text)) != paragraph.Text && sourceRuns.Any(run => run.NoteId is not null || run.ImageId is not null))
                throw new BraillePreparationException("Testo e riferimenti a oggetti non corrispondono in " + location + ". Nessun oggetto è stato scartato per creare la copia.");
            var runs = new List<InlineSpan>();
            long paragraphUnits = 0;
            foreach (var run in paragraph.EffectiveRuns)
            {
                // The run's own text keeps its formatting with object references stripped; any
                // image description and note mark follow it as separate plain runs.
                AddRichRun(run with { NoteId = null, ImageId = null, TextField = null, FieldBookmark = null });
                if (run.Formula is not null) formulas++;
                if (run.ImageId is { } imageId) AddRichRun(new(AddImage(imageId)));
                if (run.NoteId is { } noteId) AddRichRun(new(AddNote(noteId)));
            }
            // The section settings are described before the paragraph that carries them.
            if (paragraph.SectionPageLayout is { } nextSection)
            {
                Add("Inizio nuova sezione.", location + ", sezione");
                foreach (var sectionParagraph in DocumentSections.DescribeLayoutParagraphs(nextSection))
                    AddParagraph(sectionParagraph, location + ", impostazioni di sezione");
            }
            // The rebuilt paragraph takes its text from the collected runs and drops its section
            // layout and rule, which are emitted as separate paragraphs.
            AddParagraph(paragraph with { Text = string.Concat(runs.Select(run => run.Text)), Runs = [.. runs], SectionPageLayout = null, HorizontalRule = false }, location, bodyParagraph);
            if (paragraph.HorizontalRule) Add("Separatore di sezione.", location + ", separatore");

            void AddRichRun(InlineSpan run)
            {
                // units does not yet include this paragraph, so the pending run lengths are added
                // to check the limit before AddParagraph counts them.
                if (units + (paragraphUnits += run.Text.Length) > MaximumOutputCharacters)
                    throw new BraillePreparationException("Le descrizioni e i richiami superano il limite della copia. Nessun risultato parziale è stato restituito.");
                runs.Add(run);
            }
        }

        // Write each referenced note once. Nested references extend the same ordered section.
        void AddNotes()
        {
            // The loop condition is read again on each pass, so notes queued while writing a note
            // body are written in the same section, each once.
            while (processed < queue.Count)
            {
                string id = queue[processed++]; var note = notes[id];
                string location = "Nota " + noteNumbers[id] + " (" + id + ")";
                // An original mark takes precedence over an original number; with neither, no
                // origin text is added.
                string origin = note.OriginalMark is { } mark ? ", richiamo originale " + mark : note.OriginalNumber is { } number ? ", numero originale " + number : "";
                Add("Inizio nota " + noteNumbers[id] + origin + (note.Endnote ? ", originariamente finale." : "."), location + ", inizio");
                if (note.Paragraphs.Count == 0) Add("Nota vuota.", location);
                for (int k = 0; k < note.Paragraphs.Count; k++) AddBody(note.Paragraphs[k], location + $", paragrafo {k + 1}");
                Add("Fine nota " + noteNumbers[id] + ".", location + ", fine");
            }
        }

        // Insert references after the nearest body block, placing later nested notes once.
        void AddNotesAfterSourceBlock()
        {
            // Does nothing in DocumentEnd mode or when no newly referenced note is waiting, so no
            // empty note sections are produced.
            if (options.Notes != BrailleNotePlacement.AfterSourceBlock || processed >= queue.Count) return;
            Add("Note relative al blocco precedente.", "Sezione note dopo blocco"); AddNotes();
        }
    }
}
