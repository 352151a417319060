/*
 * Turns a DocumentContent into a flat list of Normal-style paragraphs and returns it with a list
 * of warnings. Sections, headings, list items, links, images, notes, tables, page layout and
 * metadata all become bracketed Italian text labels. Project walks the body in order and emits the
 * tables and images anchored at each index before that paragraph. It expands each note inline at
 * its first reference, then appends unreferenced notes, unplaced images and non-empty metadata at
 * the end. The local functions share the image and note dictionaries, the note numbering and state
 * maps, the warning list and a running character total that caps the whole output.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Talbelix.Documenti.Core;

public static class AccessibleTextProjection
{
    // Converts a document with non-textual objects into an ordinary, reviewable
    // text document. It never silently removes an object. Every unsupported object
    // receives an explicit warning, and images without an alternative text are
    // named as requiring human attention. No missing picture description is invented.
    public static AccessibleTextProjectionResult Project(DocumentContent source)
    {
        // Validation messages start the warning list, so they come before the projection's own
        // notices; repeated messages are removed only at the return.
        var warnings = Talbelix.Documenti.Core.DocumentModel.Validate(source).ToList();
        if (Talbelix.Documenti.Core.DocumentMath.HasFormulas(source))
        {
            warnings.Add("Le formule Word sono rese come descrizioni testuali: questa copia perde gli oggetti matematici. Per il Braille matematico usare il documento originale con Impagina ed esporta BRF o PEF.");
        }

        warnings.Add("La copia testuale descrive titoli, elenchi e oggetti mediante etichette. Font, colori, formattazione, impaginazione, posizione grafica e dati binari delle immagini non sono conservati. Conservare il documento originale.");
        warnings.Add("Questa proiezione richiede revisione del contenuto. Non certifica la correttezza di una trascrizione Braille o la resa su un dispositivo.");

        var output = new List<Talbelix.Documenti.Core.Paragraph>();
        // Images and notes are keyed by Id with ordinal comparison, and a null collection counts
        // as empty; ToDictionary throws if two entries share an Id, which aborts the projection.
        var images = (source.Images ?? Array.Empty<Talbelix.Documenti.Core.DocumentImage>()).ToDictionary(static candidate => candidate.Id, StringComparer.Ordinal);
        var notes = (source.Notes ?? Array.Empty<Talbelix.Documenti.Core.DocumentNote>()).ToDictionary(static candidate => candidate.Id, StringComparer.Ordinal);
        // imageOccurrences records every image described at least once, so the end-of-copy pass
        // can list the images that were never placed.
        var imageOccurrences = new HashSet<string>(StringComparer.Ordinal);
        // A note is in state 1 while its paragraphs are being expanded and in state 2 once
        // finished; meeting a note that is still at 1 means a cycle.
        var noteStates = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each note that is found gets a 1-based number in order of first encounter, so the third
        // distinct note reached gets 3.
        var noteNumbers = new Dictionary<string, int>(StringComparer.Ordinal);
        var outputCharacters = 0L;

        void AddOutputParagraph(string value)
        {
            // The total is updated before the test, so the paragraph that would pass 64 MiB of
            // characters (67,108,864) throws instead of being added, and no partial copy is
            // returned.
            if ((outputCharacters += value.Length) > 64 * 1024 * 1024)
            {
                throw new System.IO.InvalidDataException("La copia testuale supera il limite di sicurezza. Suddividere il documento senza omettere contenuti.");
            }
            output.Add(new Talbelix.Documenti.Core.Paragraph(value, Talbelix.Documenti.Core.ParagraphStyle.Normal));
        }

        string DescribeImage(string id)
        {
            // A dangling reference gets a placeholder and a warning but is not recorded as an
            // occurrence, because there is no image entry to account for.
            if (!images.TryGetValue(id, out var image))
            {
                warnings.Add("Un riferimento immagine non trova la risorsa: " + id + ".");
                return "[Immagine " + id + ": risorsa mancante]";
            }
            // The image is recorded before the alt-text check, so an image without a description
            // still counts as placed and is not listed again at the end.
            imageOccurrences.Add(id);
            if (string.IsNullOrWhiteSpace(image.AltText))
            {
                warnings.Add("L'immagine " + id + " non dispone di testo alternativo: il suo contenuto visivo richiede una descrizione umana.");
                return "[Immagine senza descrizione alternativa] Immagine " + id + ".";
            }
            // Sizes use the invariant culture with at most two decimals: 120.5 and 80 read "120.5
            // per 80", and 33.333 becomes 33.33.
            return "[Immagine " + id + ": " + image.AltText + "; dimensioni di impaginazione "
                + image.Width.ToString("0.##", CultureInfo.InvariantCulture) + " per "
                + image.Height.ToString("0.##", CultureInfo.InvariantCulture) + " unità a 96 dpi]";
        }

        string DescribeNote(string id, int depth)
        {
            if (!notes.TryGetValue(id, out var note))
            {
                warnings.Add("Un riferimento nota non trova il contenuto: " + id + ".");
                return "[Nota " + id + ": contenuto mancante]";
            }
            // The number is assigned before the state checks, so repeated and circular references
            // reuse the note's original number.
            if (!noteNumbers.TryGetValue(id, out var number))
            {
                number = noteNumbers.Count + 1;
                noteNumbers[id] = number;
            }
            if (noteStates.GetValueOrDefault(id) == 1)
            {
                warnings.Add("Riferimento circolare fra note rilevato in " + id + ". Il contenuto compare una sola volta e il rimando è segnalato.");
                return "[Rinvio circolare alla nota " + number + "]";
            }
            if (noteStates.GetValueOrDefault(id) == 2)
            {
                return "[Rinvio alla nota " + number + "]";
            }
            // Depth grows by one for the note and by one for each of its paragraphs: a body
            // reference enters at 1 and a note nested inside it at 3, so a chain that reaches
            // depth 65 aborts the projection.
            if (depth > 64)
            {
                throw new System.IO.InvalidDataException("Le note sono annidate oltre il limite di sicurezza. La proiezione è stata interrotta senza restituire una copia incompleta.");
            }
            // Marking the note as in progress before recursing lets a self-reference, direct or
            // through other notes, hit the state-1 check instead of recursing down to the depth
            // limit.
            noteStates[id] = 1;
            var text = string.Join("\n", note.Paragraphs.Select(paragraph => DescribeParagraph(paragraph, depth + 1)));
            noteStates[id] = 2;
            // Joining zero paragraphs gives an empty string, which is replaced with a visible
            // label so the note never prints as blank.
            if (note.Paragraphs.Count == 0)
            {
                text = "nota vuota";
                warnings.Add("La nota " + id + " non contiene paragrafi.");
            }
            return "[Nota " + number + (note.Endnote ? " finale" : "") + ": " + text + "]";
        }

        string DescribeParagraph(Talbelix.Documenti.Core.Paragraph paragraph, int depth = 0)
        {
            var buffer = new ParagraphBuffer { Text = new StringBuilder() };
            if (paragraph.SectionPageLayout is { } sectionLayout)
            {
                buffer.Text.Append("[Inizio nuova sezione]\n")
                    .Append(string.Join("\n", Talbelix.Documenti.Core.DocumentSections.DescribeLayout(sectionLayout)))
                    .Append('\n');
            }
            if (paragraph.PageBreakBefore)
            {
                buffer.Text.Append("[Interruzione di pagina]\n");
            }
            foreach (var bookmark in paragraph.Bookmarks ?? Array.Empty<string>())
            {
                buffer.Text.Append("[Segnalibro: ").Append(bookmark).Append("]\n");
            }
            if (paragraph.Style != Talbelix.Documenti.Core.ParagraphStyle.Normal)
            {
                // The level printed is the numeric value of the ParagraphStyle member.
                buffer.Text.Append("Titolo di livello ").Append((int)paragraph.Style).Append(": ");
            }
            if (paragraph.Formatting is { } formatting && formatting.ListKind != Talbelix.Documenti.Core.ListKind.None)
            {
                // ListLevel is zero-based, so level 0 prints as "livello 1".
                buffer.Text.Append(formatting.ListKind == Talbelix.Documenti.Core.ListKind.Bullet ? "Voce di elenco puntato" : "Voce di elenco numerato")
                    .Append(" (livello ").Append(formatting.ListLevel + 1).Append("): ");
            }

            var runs = paragraph.EffectiveRuns;
            // Checks whether any run holds superscript or subscript characters from the two sets;
            // the >= 128 test skips the set lookups for ASCII characters, which belong to neither
            // set.
            var hasScriptText = runs.Any(static span => span.Text.Any(static character =>
                character >= 128
                && ("⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ᵃᵇᶜᵈᵉᶠᵍʰⁱʲᵏˡᵐⁿᵒᵖʳˢᵗᵘᵛʷˣʸᶻᴬᴮᴰᴱᴳᴴᴵᴶᴷᴸᴹᴺᴼᴾᴿᵀᵁⱽᵂ".Contains(character)
                    || "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑₕᵢⱼₖₗₘₙₒₚᵣₛₜᵤᵥₓᵦᵧᵨᵩᵪ".Contains(character))));
            // Pending is non-null only for such paragraphs: their plain run text collects there
            // and is converted on flush, while other paragraphs append run text directly.
            buffer.Pending = hasScriptText ? new StringBuilder() : null;

            foreach (var span in runs)
            {
                if (buffer.Pending is null)
                {
                    buffer.Text.Append(span.Text);
                }
                else if (span.Formula is not null)
                {
                    // Formula runs bypass the conversion; the pending text is flushed first so it
                    // stays ahead of the formula's text.
                    FlushFormattedText(ref buffer);
                    buffer.Text.Append(span.Text);
                }
                else
                {
                    buffer.Pending.Append(span.Text);
                }

                // Flushing before a link, image or note label keeps the earlier text ahead of the
                // label; a run with text and a link yields the converted text, then the link
                // label.
                if (!string.IsNullOrEmpty(span.Link) || span.ImageId is not null || span.NoteId is not null)
                {
                    FlushFormattedText(ref buffer);
                }
                if (!string.IsNullOrEmpty(span.Link))
                {
                    buffer.Text.Append(" [Collegamento: ").Append(span.Link).Append(']');
                }
                if (span.ImageId is { } imageId)
                {
                    buffer.Text.Append(DescribeImage(imageId));
                }
                if (span.NoteId is { } noteId)
                {
                    // The first reference carries the note's full content, and later ones carry
                    // only a cross-reference.
                    buffer.Text.Append(DescribeNote(noteId, depth + 1));
                }
                // This per-paragraph cap is separate from the running total and is checked after
                // each run, so an oversized run or note expansion is caught as soon as it has been
                // appended.
                if (buffer.Text.Length > 64 * 1024 * 1024)
                {
                    throw new System.IO.InvalidDataException("Paragrafo proiettato troppo grande.");
                }
            }

            // Emits text still pending after the last run; without this a paragraph ending in
            // script characters would lose its tail.
            FlushFormattedText(ref buffer);
            if (paragraph.HorizontalRule)
            {
                buffer.Text.Append("\n[Separatore orizzontale]");
            }
            return buffer.Text.ToString();
        }

        void DescribeTable(Talbelix.Documenti.Core.DocumentTable table)
        {
            AddOutputParagraph("Tabella " + table.Id + (string.IsNullOrWhiteSpace(table.Caption) ? "." : ": " + table.Caption));
            if (table.Rows.Count == 0)
            {
                AddOutputParagraph("[Tabella vuota]");
                warnings.Add("La tabella " + table.Id + " non contiene righe.");
            }

            // Anchors are the cells that start in each row; grouping them by RowIndex gives each
            // row a lookup, and a row with no anchors gets an empty group.
            var layout = Talbelix.Documenti.Core.DocumentTableLayout.Analyze(table);
            var anchorsByRow = layout.Anchors.ToLookup(static anchor => anchor.RowIndex);
            for (var row = 0; row < table.Rows.Count; row++)
            {
                var anchors = anchorsByRow[row].ToArray();
                if (anchors.Length == 0)
                {
                    AddOutputParagraph("Riga " + (row + 1) + (layout.HasVerticalSpans ? ": coperta da celle estese dalle righe precedenti." : ": nessuna cella."));
                }
                foreach (var anchor in anchors)
                {
                    var cell = anchor.Cell;
                    // Row and column print 1-based, and a span ends at row + RowSpan: the cell at
                    // index 2 (Riga 3) with RowSpan 2 reads "estesa fino alla riga 4". With
                    // several header rows, index 1 reads "intestazione di livello 2".
                    AddOutputParagraph("Riga " + (row + 1) + ", colonna " + (anchor.ColumnIndex + 1)
                        + (row < table.HeaderRowCount ? (table.HeaderRowCount > 1 ? $", intestazione di livello {row + 1}" : ", intestazione") : "")
                        + (cell.ColumnSpan > 1 ? ", estesa su " + cell.ColumnSpan + " colonne" : "")
                        + (cell.RowSpan > 1 ? ", estesa fino alla riga " + (row + cell.RowSpan) : "")
                        + ":");
                    if (cell.Paragraphs.Count == 0)
                    {
                        AddOutputParagraph("[Cella vuota]");
                    }
                    foreach (var cellParagraph in cell.Paragraphs)
                    {
                        // Cell paragraphs restart at depth 0, so notes inside cells get the same
                        // nesting allowance as notes in the body.
                        AddOutputParagraph(DescribeParagraph(cellParagraph, 0));
                    }
                }
            }
            AddOutputParagraph("Fine tabella " + table.Id + ".");
        }

        // The page layout is described once, even though the copy itself is
        // intentionally non-paginated.
        if (source.PageLayout is { } pageLayout)
        {
            foreach (var description in Talbelix.Documenti.Core.DocumentPages.ReadingDescriptions(pageLayout))
            {
                AddOutputParagraph(description);
            }

            warnings.Add("Le testate di stampa sono descritte una sola volta, anche le varianti inattive. La copia non riproduce la paginazione; i campi sono etichette descrittive.");
        }

        // The loop runs one step past the last paragraph so tables and images anchored at index
        // Count, after the final paragraph, are still emitted; at each index tables come first,
        // then images, then the paragraph.
        for (var i = 0; i <= source.Paragraphs.Count; i++)
        {
            foreach (var table in (source.Tables ?? Array.Empty<Talbelix.Documenti.Core.DocumentTable>()).Where(table => table.AnchorParagraphIndex == i))
            {
                DescribeTable(table);
            }
            foreach (var image in images.Values.Where(image => image.AnchorParagraphIndex == i))
            {
                AddOutputParagraph(DescribeImage(image.Id));
            }
            if (i < source.Paragraphs.Count)
            {
                AddOutputParagraph(DescribeParagraph(source.Paragraphs[i]));
            }
        }

        foreach (var note in notes.Values)
        {
            // A note missing from noteStates was never reached from the text. Notes expanded
            // inside an earlier unreferenced note are already marked, so they are not repeated
            // here.
            if (!noteStates.ContainsKey(note.Id))
            {
                warnings.Add("La nota " + note.Id + " non è richiamata nel testo: il suo contenuto è riportato alla fine della copia.");
                AddOutputParagraph("Nota non richiamata nel testo: " + DescribeNote(note.Id, 0));
            }
        }
        foreach (var image in images.Values)
        {
            // Only images never described reach this point, so each image appears at least once in
            // the copy.
            if (!imageOccurrences.Contains(image.Id))
            {
                warnings.Add("L'immagine " + image.Id + " non è collocata né richiamata: la sua descrizione è riportata alla fine della copia.");
                AddOutputParagraph("Immagine non collocata: " + DescribeImage(image.Id));
            }
        }

        // Title and author are also present structurally in the returned model.
        // The remaining package metadata is emitted only when non-empty, so the
        // output never contains a synthetic default value.
        if (source.Metadata is { } metadata)
        {
            var fields = new List<(string Name, string Value)>
            {
                ("Lingua", metadata.Language),
                ("Oggetto", metadata.Subject),
                ("Descrizione", metadata.Description),
                ("Editore", metadata.Publisher),
                ("Diritti", metadata.Copyright),
                ("Parole chiave", metadata.Keywords is null ? null : string.Join(", ", metadata.Keywords))
            };
            // Custom entries come after the standard fields, minus any key with the excluded
            // prefix.
            fields.AddRange((metadata.Custom ?? new Dictionary<string, string>())
                .Where(pair => !pair.Key.StartsWith("syvolor.tex.source.tex_figure_", StringComparison.Ordinal))
                .Select(pair => (pair.Key, pair.Value)));
            // The heading is written only when at least one field has a value, so metadata with
            // only empty fields adds nothing.
            if (fields.Any(f => !string.IsNullOrEmpty(f.Value)))
            {
                AddOutputParagraph("Metadati aggiuntivi del documento:");
                foreach (var field in fields.Where(f => !string.IsNullOrEmpty(f.Value)))
                {
                    AddOutputParagraph(field.Name + ": " + field.Value);
                }
            }
        }

        // The returned model holds only title, author and the projected paragraphs, with images,
        // tables and notes present only as text. Distinct drops repeated warnings, so an image
        // without alt text that is referenced twice yields one warning.
        return new AccessibleTextProjectionResult(new Talbelix.Documenti.Core.DocumentContent(
            source.Title,
            source.Author,
            output.ToArray()), warnings.Distinct().ToArray());
    }

    private static void FlushFormattedText(ref ParagraphBuffer projection)
    {
        // Without Pending text there is nothing to convert, which covers paragraphs with no script
        // characters.
        if (projection.Pending is null || projection.Pending.Length == 0)
        {
            return;
        }
        global::CompoundFile.ScriptSpeaker.AppendSpokenScript(projection.Text, projection.Pending.ToString());
        // Clearing keeps already converted text from being appended again at the next flush.
        projection.Pending.Clear();
    }

    /// <summary>
    /// Pairs the paragraph's output builder with the optional builder for text awaiting conversion,
    /// and is passed by ref to FlushFormattedText.
    /// </summary>
    private struct ParagraphBuffer
    {
        public StringBuilder Text;
        public StringBuilder Pending;
    }
}
