/*
 * Turns a structured document into paginated Braille. ValidateForBraille first rejects content
 * this path cannot carry. PreparePaginated then flattens each paragraph, in reading order, into
 * text items and pre-built cell items. It sends all text items plus note lines through one
 * translator call, and maps the translated lines back onto layout blocks by walking both lists in
 * the same order. When parallel tables are on, tables are spliced in before their anchor
 * paragraphs. The report is then widened for math and note lines and handed to the paginator with
 * a separately translated header. Warnings from every stage are merged and deduplicated on the
 * result.
 */
namespace Talbelix.Documenti.Core.Braille;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BrailleColumnTablePreparation;
using Talbelix.Documenti.Core.Import;

/// <summary>
/// Holds the paginated preparation entry point and its content checks; the only instance state used
/// here is none, each call builds its own translator.
/// </summary>
public sealed class BrailleStructuredDocumentService
{
    /// <summary>
    /// Builds the plain-text prefix that is translated together with the list item: "- " for
    /// bullets, or the ordinal plus ") " for numbered items, so ordinal 3 gives "3) ". A sequence
    /// id below 1, a level outside 0 to 8, an ordinal below 1 or any other kind throws instead of
    /// producing a marker.
    /// </summary>
    public static string ListMarker(DocumentListPosition position)
    {
        ArgumentNullException.ThrowIfNull(position);
        if (position.SequenceId < 1 || position.Level is < 0 or > 8 || position.Ordinal < 1
            || position.Kind is not (ListKind.Numbered or ListKind.Bullet))
            throw new BraillePreparationException("Posizione di elenco non valida per il marcatore Braille.");
        return position.Kind == ListKind.Bullet
            ? "- "
            : position.Ordinal.ToString(CultureInfo.InvariantCulture) + ") ";
    }

    /// <summary>
    /// Returns the document model warnings, but first throws BraillePreparationException for
    /// content the paginated path would lose or misplace. That covers page sections, non-empty
    /// print header stories, images, separators, image references, run text that differs from the
    /// paragraph text, undefined list kinds and right-to-left paragraphs. Notes and tables are
    /// rejected unless their options are on. The flags mirror the structure options, so these
    /// checks follow the same switches that PreparePaginated uses.
    /// </summary>
    internal static IReadOnlyList<string> ValidateForBraille(DocumentContent source,
        bool parallelTables = false, bool horizontalTableMerges = false,
        bool verticalTableMerges = false, bool tableMathematics = false,
        bool tableMixedMathematics = false, bool allowItalbraNotes = false)
    {
        var warnings = DocumentModel.Validate(source);
        BrailleScientificDocumentGuard.RequireVerifiedFormulas(source);
        // The recovery ledger signals unresolved contexts with InvalidDataException; rewrapping it
        // keeps the message but gives callers a single exception type for every preparation
        // failure.
        try
        {
            EbiblosRecoveryLedgerService.RequireNoUnresolvedContexts(source);
        }
        catch (InvalidDataException exception)
        {
            throw new BraillePreparationException(exception.Message, exception);
        }
        if (DocumentSections.HasSections(source))
            throw new BraillePreparationException(
                "Le sezioni di pagina richiedono una copia in ordine di lettura da verificare, per conservarne confini e testate. Nessuna sezione viene omessa.");
        // A story blocks preparation only when it is non-null and its plain text is non-empty, so
        // empty header stories pass.
        if (source.PageLayout is { } pageLayout && DocumentPages.Stories(pageLayout).Any(
            static story => story is not null && !string.IsNullOrEmpty(DocumentPages.PlainText(story))))
            throw new BraillePreparationException(
                "Le testate di stampa richiedono una copia in ordine di lettura da verificare, per conservarne anche i testi. Nessuna testata è stata omessa.");
        if (allowItalbraNotes)
            NoteBraille.ValidateNotes(source);
        // Because && binds tighter than ||, the table clause applies only when parallel tables are
        // off and the note clauses only when Italbra notes are off. Images, horizontal rules and
        // run image ids are rejected in every case.
        if (!parallelTables && source.Tables?.Count > 0 || source.Images?.Count > 0
            || !allowItalbraNotes && source.Notes?.Count > 0
            || source.Paragraphs.Any(paragraph => paragraph.HorizontalRule
                || paragraph.Runs is { } runs && runs.Any(run =>
                    !allowItalbraNotes && run.NoteId is not null || run.ImageId is not null)))
            throw new BraillePreparationException(
                "Tabelle, note, immagini, riferimenti a oggetti e separatori richiedono una copia testuale completa da verificare prima dell'impaginazione. Nessun oggetto è stato omesso.");
        // Later steps slice paragraph.Text by summed run lengths, so the runs must reproduce it
        // exactly; one extra or missing character would shift every offset after it.
        if (source.Paragraphs.Any(static paragraph => paragraph.Runs is not null
            && string.Concat(paragraph.Runs.Select(static run => run.Text)) != paragraph.Text))
            throw new BraillePreparationException(
                "Alcune sequenze formattate non corrispondono al testo: verificare il documento prima della trascrizione, per conservare anche le destinazioni dei collegamenti.");
        if (source.Paragraphs.Any(static paragraph => paragraph.Formatting is { } formatting
            && (!Enum.IsDefined(formatting.ListKind) || formatting.RightToLeft)))
            throw new BraillePreparationException(
                "Tipo di elenco o direzione di scrittura non supportati dal profilo letterario italiano.");
        // At most 64 tables are accepted for column composition, and each one is validated against
        // the merge and mathematics flags before any layout work begins.
        if (parallelTables && source.Tables is { } tables)
        {
            if (tables.Count > 64)
                throw new BraillePreparationException("Massimo sessantaquattro tabelle per la composizione a colonne.");
            foreach (var table in tables)
                BrailleColumnTables.Validate(table, source.Metadata, horizontalTableMerges,
                    verticalTableMerges, tableMathematics, tableMixedMathematics);
        }
        return warnings;
    }

    /// <summary>
    /// Runs validation first, then option checks, context and editorial review rebuilding,
    /// paragraph flattening, one translation pass, block assembly, optional table splicing, report
    /// widening and pagination, in that order. Any BraillePreparationException aborts the whole
    /// call, so no partial result is returned. The contexts and review passed in are replaced by
    /// copies rebuilt against this source, and those copies are the ones placed on the result.
    /// </summary>
    public PaginatedBraille PreparePaginated(DocumentContent source,
        LibLouisConfiguration configuration, BrailleLayoutOptions layout,
        BrailleStructureOptions structure,
        BrailleEditorialReview? editorialReview = null,
        BrailleContextPlan? contexts = null)
    {
        var paginatedSource = source;
        var preparationWarnings = ValidateForBraille(paginatedSource,
            structure.ParallelTables == true, structure.HorizontalTableMerges == true,
            structure.VerticalTableMerges == true,
            structure.TableMathematics == true,
            structure.TableMixedMathematics == true,
            structure.ItalbraNextPageNotes == true)
            .ToList();
        // Layout and structure options are checked only after the content gate, so content errors
        // are reported before option errors.
        BrailleStructuredPaginator.ValidateOptions(layout, structure);
        // The recurring-decimal notation is accepted only with the bundled main table name. The
        // configuration record is copied with the flag on, so the body, header and page label
        // translations all see it.
        if (structure.ItalianRecurringDecimals == true)
        {
            if (configuration.MainTableFileName != "talbelix-it6.utb")
                throw new BraillePreparationException(
                    "La notazione con punto mediano per i numeri periodici richiede il profilo italiano incluso.");
            configuration = configuration with { ItalianRecurringDecimals = true };
            preparationWarnings.Add(
                "Convenzione attiva per questo progetto: il punto mediano fra le cifre decimali " +
                "introduce il periodo. Per una moltiplicazione si usa ×.");
        }
        // Explicit volume starts depend on honored page breaks, so turning breaks off while a
        // paragraph asks for a volume break throws rather than ignoring it.
        if (!structure.HonorPageBreaks && paginatedSource.Paragraphs.Any(
            static p => p.BrailleVolumeBreakBefore))
            throw new BraillePreparationException(
                "Attiva i salti di pagina del documento per rispettare gli inizi di volume indicati nel manoscritto.");
        // Odd-page starts make sense only on double-sided output. Single-sided layouts throw;
        // double-sided ones get a warning about blank backs.
        if (structure.HonorPageBreaks
            && paginatedSource.Paragraphs.Any(static p => p.BrailleOddPageBefore))
        {
            if (!layout.Duplex)
                throw new BraillePreparationException(
                    "Gli inizi su facciata dispari richiedono l’impaginazione fronte-retro.");
            preparationWarnings.Add("I salti su facciata dispari possono aggiungere retri interamente bianchi. Disattiva la soppressione di facciate bianche sul dispositivo.");
        }
        // Widths are canonicalized before they are checked against the usable line, which is cells
        // per line minus both margins, for example 40 − 2 − 1 = 37 cells.
        structure = structure with
        {
            TableColumnWidths = BrailleTableWidths.Canonical(structure.TableColumnWidths)
        };
        BrailleTableWidths.ValidateForSource(paginatedSource,
            structure.TableColumnWidths, layout.CellsPerLine - layout.LeftMargin - layout.RightMargin);
        // Contexts are validated against the source and review, then rebuilt from their ranges for
        // this source. ApplyContexts still runs when no contexts were given.
        if (contexts is not null)
        {
            BrailleContexts.Validate(paginatedSource, contexts, editorialReview);
            contexts = BrailleContexts.Create(paginatedSource, contexts.Ranges);
        }
        BrailleContexts.ApplyContexts(paginatedSource, contexts);
        // The review is rebuilt the same way. Abbreviation marks are applied to a separate copy,
        // paragraphSource, which the flattening loop reads; paginatedSource keeps supplying
        // styles, notes and tables.
        if (editorialReview is not null)
        {
            BrailleEditorialReviewService.Validate(paginatedSource, editorialReview);
            editorialReview = BrailleEditorialReviewService.Create(paginatedSource,
                editorialReview.AbbreviationPoints, editorialReview.OriginalPages);
        }
        var paragraphSource = editorialReview is null ? paginatedSource
            : BrailleEditorialReviewService.ApplyAbbreviationMarks(paginatedSource, editorialReview);
        var hasMath = false;
        var hasChemistry = false;
        // One entry per output item, in reading order. Text is sent to the translator. MathCells
        // holds cells that are already Braille and bypass translation. OriginalCells marks a
        // substring copied through unchanged in that slot. OriginalPage records the original page
        // active when the item was added.
        var rendered = new List<(int Paragraph, string Text, bool PageMarker,
            BrailleOriginalPageStart? OriginalPage, string? MathCells, bool OriginalCells)>();
        // Keeps every context range except the literary six-dot profile, grouped under its
        // one-based paragraph number; literary ranges simply stay in the plain text and use the
        // main table.
        var relevantRanges = contexts is null ? null : contexts.Ranges
            .Where(static r => r.ProfileId != "it-literary-6")
            .GroupBy(static r => r.Paragraph)
            .ToDictionary(static g => g.Key, static g => g.ToArray());
        // Original page starts are keyed by one-based paragraph number; ToDictionary throws if two
        // starts name the same paragraph.
        var originalPages = editorialReview?.OriginalPages?.ToDictionary(static p => p.Paragraph)
            ?? new Dictionary<int, BrailleOriginalPageStart>();
        BrailleOriginalPageStart? activeOriginal = null;
        // The list plan is indexed by zero-based paragraph position and supplies ListMarker's
        // input for each list paragraph.
        var listPlan = DocumentListSequences.Plan(paragraphSource);
        // Notes are laid out only when the Italbra option is on and the source has notes;
        // otherwise pageNotes is empty and labels stays null, which disables every note step
        // below.
        var pageNotes = paginatedSource.Notes is { Count: > 0 } notes && structure.ItalbraNextPageNotes == true
            ? notes
            : Array.Empty<DocumentNote>();
        var labels = pageNotes.Count == 0 ? null : NoteBraille.BuildNoteNumbers(paginatedSource);
        var noteIdsByParagraph = new Dictionary<int, List<string>>();
        if (labels is not null)
        {
            // Italbra notes are limited to the plain literary path, so hyphenation, any context
            // range or any native formula throws.
            if (structure.ItalianHyphenation == true || contexts?.Ranges.Count > 0
                || paginatedSource.Paragraphs.Any(static p => p.EffectiveRuns.Any(
                    static r => r.Formula is not null)))
                throw new BraillePreparationException("Le note Italbra a inizio facciata usano il profilo letterario senza sillabazione, formule o contesti misti. Rivedi le opzioni di composizione.");
            preparationWarnings.Add("Le note brevi aprono la prima facciata utile dopo il loro richiamo. Gli eventuali retri bianchi restano intatti. I numeri originali ripetuti sono distinti con un progressivo dopo la barra.");
            if (pageNotes.Any(static note => note.OriginalMark is not null))
                preparationWarnings.Add("Per le note con richiamo esplicito, il progressivo segue l’ordine di lettura, salta i numeri già attribuiti e affianca il richiamo originale in testa alla nota.");
        }
        // Running total maintained by AddRendered: text length plus math cell length plus one per
        // item for the joining newline, capped at one million.
        long plainUnits = 0;
        for (var paragraphIndex = 0; paragraphIndex < paragraphSource.Paragraphs.Count; paragraphIndex++)
        {
            var paragraph = paragraphSource.Paragraphs[paragraphIndex];
            // The marker is emitted before the paragraph's own items. activeOriginal is set first,
            // so the marker and every later item carry this original page until the next one.
            if (originalPages.TryGetValue(paragraphIndex + 1, out var announcement))
            {
                activeOriginal = announcement;
                AddRendered(paragraphIndex + 1, "Pagina originale " + announcement.Label, true);
            }
            var text = new StringBuilder();
            // List paragraphs get their textual marker at the start of the first text item.
            if (paragraph.Formatting?.ListKind is
                ListKind.Numbered or ListKind.Bullet)
                _ = text.Append(ListMarker(listPlan[paragraphIndex]));
            var ranges = (relevantRanges?.GetValueOrDefault(
                paragraphIndex + 1) ?? Array.Empty<BrailleContextRange>()).ToArray();
            // Collects every span that must leave the plain text path: context ranges plus native
            // formula runs. Offsets are character positions in paragraph.Text.
            var marked = new List<(int Start, int Length, string? LanguageProfileId,
                DocumentFormula? NativeFormula)>();
            marked.AddRange(ranges.Select(static range =>
                (range.CharacterOffset, range.Length, range.ProfileId, (DocumentFormula?)null)));
            // Formula offsets are found by summing run lengths. With runs "ab", a formula "x+1"
            // and "c", the formula is marked at offset 2 with length 3.
            var runOffset = 0;
            foreach (var run in paragraph.EffectiveRuns)
            {
                if (run.Formula is { } formula)
                    marked.Add((runOffset, run.Text.Length, null, formula));
                runOffset += run.Text.Length;
            }
            var emittedLinks = new HashSet<int>();
            var cursor = 0;
            // Markers are processed by start offset. The plain text between the cursor and each
            // marker is appended before the marker's own output.
            foreach (var marker in marked.OrderBy(static s => s.Start))
            {
                AppendSegment(cursor, marker.Start - cursor, ref text);
                // Ancient Greek is translated inline and stays in the current text item. Blank
                // Braille cells are turned into ordinary spaces, and the loop continues without
                // flushing.
                if (marker.LanguageProfileId == "it-ancient-greek-6")
                {
                    var greek = ItalianGreekBraille.Translate(
                        paragraph.Text.Substring(marker.Start, marker.Length));
                    _ = text.Append(greek.Replace('⠀', ' '));
                    cursor = marker.Start + marker.Length;
                    continue;
                }
                // Pending text is flushed as its own item before a formula or cell item, which
                // keeps reading order intact in the rendered list.
                if (text.Length > 0)
                {
                    AddRendered(paragraphIndex + 1, text.ToString());
                    _ = text.Clear();
                }
                if (marker.NativeFormula is { } nativeFormula)
                {
                    // Abbreviation review and native formulas cannot share a paragraph; any
                    // abbreviation point on this paragraph aborts.
                    if (editorialReview is not null && editorialReview.AbbreviationPoints.Any(p => p.Paragraph == paragraphIndex + 1))
                        throw new BraillePreparationException("La revisione delle abbreviazioni nei paragrafi con formule richiede un passaggio separato; nessuna formula è stata omessa.");
                    hasMath = true;
                    var analysis = DocumentMath.Analyze(nativeFormula);
                    // A formula without a result, or with a reason why Braille is unavailable,
                    // aborts the whole preparation and names the paragraph.
                    var result = analysis.Result ?? throw new BraillePreparationException(
                        $"Paragrafo {paragraphIndex + 1}, formula non trascritta: {analysis.Error} Nessun file Braille parziale è stato generato.");
                    if (result.BrailleUnavailableReason is { } unavailable)
                        throw new BraillePreparationException($"Paragrafo {paragraphIndex + 1}. {unavailable}");
                    AddRendered(paragraphIndex + 1, "", false, result.UnicodeCells);
                    preparationWarnings.AddRange(result.Warnings);
                }
                else if (marker.LanguageProfileId is "it-math-linear-6"
                    or "it-chem-monza-subset-0.1")
                {
                    // Linear math and chemistry contexts are translated to cells by
                    // BrailleContexts. Chemistry sets hasChemistry and linear math sets hasMath,
                    // and each choice later selects a report profile.
                    var contextResult = BrailleContexts.TranslateMathOrChemistry(
                        paragraph.Text.Substring(marker.Start, marker.Length),
                        marker.LanguageProfileId, paragraphIndex + 1);
                    if (marker.LanguageProfileId == "it-chem-monza-subset-0.1")
                        hasChemistry = true;
                    else hasMath = true;
                    AddRendered(paragraphIndex + 1, "", false, contextResult.UnicodeCells);
                    preparationWarnings.AddRange(contextResult.Warnings);
                }
                else
                    AddRendered(paragraphIndex + 1, "", false,
                        paragraph.Text.Substring(marker.Start, marker.Length), true);
                cursor = marker.Start + marker.Length;
            }
            // Appends whatever text follows the last marker.
            AppendSegment(cursor, paragraph.Text.Length - cursor, ref text);
            // A paragraph with no markers always yields one item, even when it is empty, so every
            // plain paragraph still produces a block.
            if (text.Length > 0 || marked.Count == 0)
                AddRendered(paragraphIndex + 1, text.ToString());

            // Copies the part of each run that overlaps [start, start + length). With start 2,
            // length 3 and a run "abcd" at offset 0, plainStart is 2 and plainEnd is 4, so "cd" is
            // copied. Note runs add a delimiter and record their note id under the paragraph
            // number, for later placement.
            void AppendSegment(int start, int length, ref StringBuilder target)
            {
                var inlineOffset = 0;
                var linkIndex = 0;
                foreach (var run in paragraph.EffectiveRuns)
                {
                    var plainStart = Math.Max(start, inlineOffset);
                    var plainEnd = Math.Min(start + length, inlineOffset + run.Text.Length);
                    if (plainEnd > plainStart)
                        _ = target.Append(paragraph.Text, plainStart, plainEnd - plainStart);
                    if (labels is not null && run.NoteId is { } noteId)
                    {
                        NoteBraille.AppendDelimiter(target, paragraph.Text, inlineOffset);
                        if (!noteIdsByParagraph.TryGetValue(paragraphIndex + 1, out var noteIds))
                            noteIdsByParagraph.Add(paragraphIndex + 1, noteIds = []);
                        noteIds.Add(noteId);
                    }
                    // A link target is added only when the run ends inside this segment, and at
                    // most once per run index across the paragraph's segments, because
                    // emittedLinks persists outside the helper.
                    if (inlineOffset + run.Text.Length >= start
                        && inlineOffset + run.Text.Length <= start + length
                        && !string.IsNullOrEmpty(run.Link)
                        && emittedLinks.Add(linkIndex))
                        _ = target.Append(" [Collegamento: ").Append(run.Link).Append(']');
                    inlineOffset += run.Text.Length;
                    linkIndex++;
                }
            }
        }
        // An empty document still yields one empty text item, so the translator and the block list
        // are never empty.
        if (rendered.Count == 0) rendered.Add((1, "", false, null, null, false));
        var translator = new BraillePreparationService();
        // Each note adds two lines after the body: its label in parentheses, then the label, ") ",
        // any original mark and the note's first paragraph text. The lines sit at the end so they
        // can be located from the end of the output.
        var noteLines = pageNotes.SelectMany(note => new[]
        {
            "(" + labels![note.Id] + ")",
            labels[note.Id] + ") " + (note.OriginalMark is not null ? note.OriginalMark + " " : "") +
                note.Paragraphs[0].Text
        }).ToArray();
        // The one-million limit covers the body and the note lines together, counting one newline
        // per note line.
        if (plainUnits + noteLines.Sum(static l => (long)l.Length + 1) > 1_000_000L)
            throw new BraillePreparationException("Il testo e le note superano il limite di composizione. Suddividi il manoscritto.");
        // Body items and note lines go through a single translator call joined by newlines, with
        // optional Italian hyphenation and personal exceptions.
        var prepared = translator.PrepareWithOptions(string.Join("\n",
            rendered.Select(static r => r.Text).Concat(noteLines)), configuration,
            structure.ItalianHyphenation == true, structure.ItalianHyphenationExceptions);
        preparationWarnings.AddRange(prepared.Report.Warnings);
        if (structure.ItalianHyphenation == true)
        {
            // Only the count of parsed personal exceptions is reported; the exceptions themselves
            // were already passed to the translator.
            var applyPersonal = ItalianHyphenationExceptions.Parse(structure.ItalianHyphenationExceptions).Count;
            if (applyPersonal > 0)
                preparationWarnings.Add($"Eccezioni personali di sillabazione: {applyPersonal}. Le divisioni esplicite sostituiscono quelle automatiche per la parola; una parola senza trattini vieta la divisione. Stessa regola per la maiuscola iniziale. I confini che non lasciano almeno due celle originali per lato non vengono usati. Revisione linguistica a cura dell’utente.");
        }
        var preparedLines = prepared.UnicodeText.Split('\n');
        var notePositions = new Dictionary<string, (string Label, IReadOnlyList<BrailleRow> Rows)>(StringComparer.Ordinal);
        for (var index = 0; index < pageNotes.Count; index++)
        {
            var id = pageNotes[index].Id;
            // Note lines are the last 2·n translated lines. With 10 lines and 2 notes, note 0's
            // label is at index 6 and its text at 7, and note 1 uses 8 and 9. This relies on one
            // output line per input line.
            var impressionIndex = preparedLines.Length - noteLines.Length + 2 * index;
            var noteLabel = preparedLines[impressionIndex];
            // The translated label must be non-empty and contain no blank cell (U+2800), so it
            // prints as one joined group.
            if (noteLabel.Length == 0 || noteLabel.Contains('⠀'))
                throw new BraillePreparationException(
                    "Il numero di richiamo Italbra non forma un gruppo Braille unito.");
            notePositions.Add(id, (noteLabel,
                NoteBraille.PaginateNote(
                    preparedLines[impressionIndex + 1], labels![id],
                    prepared.Report, layout)));
        }
        var blocks = new List<BrailleLayoutBlock>();
        var lineIndex = 0;
        // HashSet.Add returns true only for the first item of each paragraph, so page-break and
        // odd-page flags go on that paragraph's first block alone.
        var styleTransition = new HashSet<int>();
        for (var i = 0; i < rendered.Count; i++)
        {
            var item = rendered[i];
            // One rendered item may span several translated lines when its text holds newlines.
            // lineIndex walks preparedLines in step with rendered, so both must stay in the same
            // order as the joined input.
            var unitCount = item.Text.Count(static c => c == '\n') + 1;
            // Items whose paragraph number exceeds the source count fall back to an empty normal
            // paragraph.
            var paragraph = item.Paragraph <= paginatedSource.Paragraphs.Count
                ? paginatedSource.Paragraphs[item.Paragraph - 1] : new("", ParagraphStyle.Normal);
            var firstTransitionBlock = styleTransition.Add(item.Paragraph);
            // Math and pre-translated cells bypass Liblouis output, but their placeholder empty
            // text was still sent through the translator. That is why lineIndex still advances by
            // unitCount for them.
            var value = item.MathCells ?? string.Join("\n", preparedLines.Skip(lineIndex).Take(unitCount));
            List<NotePosition>? noteCells = null;
            if (labels is not null)
            {
                // Original page markers never carry note references; other items take the note ids
                // recorded for their paragraph.
                var paragraphNotes = item.PageMarker ? []
                    : noteIdsByParagraph.GetValueOrDefault(item.Paragraph) ?? [];
                noteCells = new List<NotePosition>();
                var unitLines = value.Split('\n');
                for (var offset = 0; offset < unitLines.Length; offset++)
                {
                    // Each translated line of the item has its note delimiters replaced with the
                    // translated labels. The running count is passed in so positions continue
                    // numbering across lines.
                    var placed = NoteBraille.ReplaceDelimiters(
                        unitLines[offset], offset + 1, paragraphNotes,
                        noteCells.Count, notePositions);
                    unitLines[offset] = placed.Item1;
                    noteCells.AddRange(placed.Item2);
                }
                // Every recorded note id must have been placed; a shortfall means the translation
                // lost a delimiter.
                if (noteCells.Count != paragraphNotes.Count)
                    throw new BraillePreparationException(
                        "Il motore Braille non ha restituito tutti i richiami Italbra. Controlla la tabella di traduzione.");
                value = string.Join("\n", unitLines);
            }
            // The arguments give the heading flag for non-normal styles and the page-break flag. A
            // paragraph's first block breaks only if it is the marker or no marker precedes it, so
            // the break sits above the marker. The list flag and level come from formatting.
            blocks.Add(new(item.Paragraph, value,
                !item.PageMarker && paragraph.Style is not ParagraphStyle.Normal,
                firstTransitionBlock && paragraph.PageBreakBefore &&
                (item.PageMarker || !originalPages.ContainsKey(item.Paragraph)),
                !item.PageMarker && paragraph.Formatting?.ListKind is
                ListKind.Numbered or ListKind.Bullet,
                paragraph.Formatting?.ListLevel ?? 0)
            {
                OddPageBefore = firstTransitionBlock && paragraph.BrailleOddPageBefore,
                NotePositions = noteCells,
                OriginalPage = item.OriginalPage,
                IsOriginalPageMarker = item.PageMarker,
                IsMath = item.MathCells is not null && !item.OriginalCells,
                IsOriginalCells = item.OriginalCells,
                HyphenationLines = item.MathCells is null
                    ? prepared.HyphenationLines?.Skip(lineIndex).Take(unitCount).ToArray()
                    : null,
                WebAddressLines = item.MathCells is null
                    ? prepared.WebAddressLines?.Skip(lineIndex).Take(unitCount).ToArray()
                    : null
            });
            // Advance by the item's line count even for cell items, whose empty placeholder text
            // still produced one translated line.
            lineIndex += unitCount;
        }
        if (structure.TableColumnWidths?.Count > 0)
            preparationWarnings.Add(structure.TableCellHyphenation == true
                ? "Larghezze personali delle tabelle rispettate esattamente; sillabazione soltanto sui confini nativi verificati, senza ripiego automatico."
                : "Larghezze personali in celle per le tabelle scelte: nessun ripiego automatico, parole native indivisibili e geometria verificate prima dell’output. Le altre tabelle mantengono il calcolo automatico.");
        if (structure.TableCellHyphenation == true)
            preparationWarnings.Add(
                "Sillabazione prudente nelle sole celle tabellari: confini verificati sulla traduzione nativa, trattini aggiunti distinti dalla sorgente. Didascalie escluse; le eccezioni personali valgono anche con la sillabazione del corpo spenta.");
        if (structure.VerticalTableMerges == true)
            preparationWarnings.Add(
                "Unioni verticali Braille: copertura rettangolare completa, altezze verificate " +
                "e gruppi di righe connessi mantenuti interi nella pagina. Origine delle celle " +
                "distinta dalla riga logica impaginata; ripetizione esclusa se l’intestazione " +
                "invade righe dati.");
        var tableEvidence = new List<BrailleColumnTableEvidence>();
        // Table blocks are placed before the first block of the paragraph at their zero-based
        // anchor index. Anchors equal to the paragraph count are placed after the last block.
        if (structure.ParallelTables == true && paginatedSource.Tables is { Count: > 0 } sourceTables)
        {
            var tableRowBudget = 0L;
            var anchors = sourceTables.ToLookup(static t => t.AnchorParagraphIndex);
            var inserted = new HashSet<int>();
            var composed = new List<BrailleLayoutBlock>();
            void InsertTables(int index)
            {
                // A paragraph can produce several blocks, so the set makes each anchor's tables
                // insert once.
                if (!inserted.Add(index)) return;
                foreach (var table in anchors[index])
                {
                    var prepared = BrailleColumnTables.BuildColumnTable(table, paginatedSource.Metadata,
                        configuration, layout, structure.RepeatTableHeaders == true,
                        structure.HorizontalTableMerges == true,
                        structure.TableColumnWidths?.GetValueOrDefault(table.Id), structure.TableCellHyphenation == true,
                        structure.ItalianHyphenationExceptions, structure.VerticalTableMerges == true,
                        structure.TableMathematics == true, structure.TableMixedMathematics == true);
                    // Fixed table rows are summed across all tables; passing 200,000 aborts with
                    // no partial document.
                    if ((tableRowBudget += prepared.Blocks.Sum(static b => (long)b.FixedTableRows.Count)) > 200000)
                        throw new BraillePreparationException("Le tabelle superano duecentomila righe complessive; nessun documento parziale.");
                    composed.AddRange(prepared.Blocks);
                    tableEvidence.Add(prepared.Evidence);
                }
            }
            foreach (var block in blocks)
            {
                InsertTables(block.SourceParagraph - 1);
                composed.Add(block);
            }
            InsertTables(paginatedSource.Paragraphs.Count);
            blocks = composed;
            preparationWarnings.Add(structure.RepeatTableHeaders == true
                ? "Tabelle rettangolari a colonne parallele: celle native conservate, due celle vuote fra colonne, righe logiche mantenute intere e didascalie conservate. Le larghezze automatiche rispettano le parole intere. Nessuna sillabazione, enfasi o convenzione matematica applicata alle celle; intestazioni mantenute con la prima riga dati. Solo le tabelle con prima riga dichiarata d’intestazione la ripetono integralmente sulle nuove pagine di continuazione; le copie sono marcate aggiunte per orientamento. Celle unite e oggetti interni richiedono la copia in ordine di lettura. La provenienza delle celle tabellari è separata dai paragrafi del corpo."
                : "Tabelle rettangolari a colonne parallele: celle native conservate, due celle vuote fra colonne, righe logiche mantenute intere e didascalie conservate. Le larghezze automatiche rispettano le parole intere. Nessuna sillabazione, enfasi o convenzione matematica applicata alle celle; intestazioni presenti una volta e mantenute con la prima riga dati, senza ripetizione sulle pagine successive. Celle unite e oggetti interni richiedono la copia in ordine di lettura. La provenienza delle celle tabellari è separata dai paragrafi del corpo.");
            // When horizontal merges are present, the last warning, the table summary just added,
            // is edited in place and an extra merge warning follows it.
            if (structure.HorizontalTableMerges == true && sourceTables.SelectMany(static t => t.Rows).SelectMany(static r => r.Cells).Any(static c => c.ColumnSpan > 1))
            {
                preparationWarnings[^1] = preparationWarnings[^1].Replace(
                    "Celle unite e oggetti interni richiedono la copia in ordine di lettura.",
                    "Unioni orizzontali dichiarate rappresentate; unioni verticali e oggetti interni richiedono la copia in ordine di lettura.",
                    StringComparison.Ordinal);
                preparationWarnings.Add(
                    "Celle unite orizzontalmente: una sola sequenza nativa per ogni vera cella, intervallo di colonne logiche esplicito e larghezza complessiva condivisa. Nessuna cella viene replicata nelle posizioni coperte. Larghezze minime calcolate con vincoli sugli intervalli, nessuna ottimizzazione completa dell’altezza delle righe.");
            }
        }
        // Table mathematics also counts as math, so it adds the math warning and the profile id to
        // the report.
        hasMath |= tableEvidence.Any(static e => e.Mathematics is { Count: > 0 });
        if (hasMath || hasChemistry)
        {
            if (hasChemistry) preparationWarnings.Add(
                "Le formule chimiche selezionate occupano righe proprie, con il profilo " +
                "it-chem-monza-subset-0.1.");
            if (hasMath) preparationWarnings.Add(
                "Le formule native Word e i contesti matematici espliciti sono trascritti con " +
                "it-math-monza-subset-0.2 e posti su righe proprie nella posizione " +
                "di lettura originale. Le celle matematiche non vengono tradotte una seconda volta " +
                "da Liblouis. Nessuna formula viene spezzata; il risultato richiede revisione Braille.");
            // The report records the active profile ids and a hex SHA-256 of the file holding
            // ItalianMathBraille's assembly.
            prepared = prepared with
            {
                Report = prepared.Report with
                {
                    MathProfileId = hasMath ? "it-math-monza-subset-0.2" : null,
                    ChemistryProfileId = hasChemistry ? "it-chem-monza-subset-0.1" : null,
                    MathEngineSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(
                        typeof(ItalianMathBraille).Assembly.Location)))
                }
            };
        }
        // With notes, the widest line is recomputed from the final blocks, including any table
        // blocks, and the translated note lines.
        if (labels is not null)
        {
            prepared = prepared with
            {
                Report = prepared.Report with
                {
                    MaximumCellsInLine = Math.Max(blocks.Max(static b =>
                        b.UnicodeText.Split('\n').Max(static line => line.Length)),
                        preparedLines.TakeLast(noteLines.Length).Max(static line => line.Length))
                }
            };
        }
        // Widest table math cell count, or 0 when no table has mathematics.
        var tableMathCells = tableEvidence
            .SelectMany(static e => e.Mathematics ?? Array.Empty<BrailleTableMathEvidence>())
            .Select(static e => e.CellCount)
            .DefaultIfEmpty(0)
            .Max();
        // Cell items bypassed the translator, so their widest line must widen the report's maximum
        // explicitly.
        if (rendered.Any(static r => r.MathCells is not null) || tableMathCells > 0)
        {
            prepared = prepared with
            {
                Report = prepared.Report with
                {
                    MaximumCellsInLine = Math.Max(
                        prepared.Report.MaximumCellsInLine,
                        Math.Max(rendered
                            .Max(static r => r.MathCells is null ? 0
                                : r.MathCells.Split('\n').Max(static l => l.Length)),
                            tableMathCells))
                }
            };
        }
        // The header is translated on its own without hyphenation; an empty header skips
        // translation and passes an empty string.
        var headerRows = layout.Header.Length == 0
            ? null
            : translator.PrepareWithOptions(layout.Header, configuration, false, null);
        if (headerRows is not null) preparationWarnings.AddRange(headerRows.Report.Warnings);
        var headerUnicode = headerRows?.UnicodeText ?? "";
        // The paginator builds the pages and calls RenderPageLabel for each page number.
        var paginated = BrailleStructuredPaginator.Paginate(blocks, prepared.Report, layout,
            structure, headerUnicode, RenderPageLabel);
        preparationWarnings.Add(
            "Titoli, elenchi e interruzioni sono impaginati con le opzioni esplicite in celle. " +
            "Font, enfasi, allineamenti e spaziature tipografiche del documento non diventano indicatori Braille; " +
            "i segnalibri restano nel documento originale.");
        // Numbered-list warnings differ by whether any paragraph sets an explicit start number or
        // sequence id.
        if (paginatedSource.Paragraphs.Any(static p => p.Formatting?.ListKind == ListKind.Numbered))
            preparationWarnings.Add(paginatedSource.Paragraphs.Any(static p =>
                p.Formatting?.ListStartNumber is not null || p.Formatting?.ListSequenceId is not null)
                ? "Gli elenchi numerati rispettano partenze, ripartenze e identità esplicite per livello. Le voci usano il marcatore testuale numero e parentesi, tradotto da Liblouis, da verificare editorialmente."
                : "Gli elenchi numerati ripartono da 1 dopo un paragrafo normale o un cambio di tipo allo stesso livello; i livelli annidati conservano il contatore del livello superiore. Le voci usano il marcatore testuale numero e parentesi, tradotto da Liblouis, da verificare editorialmente.");
        if (paginatedSource.Paragraphs.Any(static p => p.Formatting?.ListKind == ListKind.Bullet))
            preparationWarnings.Add("Le voci puntate usano un trattino testuale tradotto da Liblouis. Il rientro distingue i livelli; la convenzione richiede revisione editoriale.");
        if (paginatedSource.Paragraphs.Any(static p => p.EffectiveRuns.Any(static r => !string.IsNullOrEmpty(r.Link))))
            preparationWarnings.Add(
                "Le destinazioni dei collegamenti sono aggiunte dopo il testo visibile con " +
                "l'etichetta Collegamento; nessuna destinazione è stata scartata.");
        if (editorialReview is not null)
            preparationWarnings.Add(
                $"Revisione esplicita: {editorialReview.AbbreviationPoints.Count} punti indicati come abbreviazioni sono resi con il punto 3, senza modificare il documento originale. " +
                "I punti non marcati restano affidati alla tabella; nessun riconoscimento automatico o approvazione linguistica è implicito.");
        if (originalPages.Count > 0)
            preparationWarnings.Add(
                $"{originalPages.Count} riferimenti alle pagine originali inseriti prima dei paragrafi scelti. " +
                "Le righe Pagina originale sono etichette testuali aggiunte da Talbelix e consumano spazio; non rappresentano una convenzione editoriale certificata. " +
                "Le etichette non sono ripetute nei piè di pagina. I cambi all'interno dei paragrafi richiedono una suddivisione esplicita del testo.");
        if (contexts?.Ranges.Count > 0)
            preparationWarnings.Add(
                $"Contesti espliciti: {contexts.Ranges.Count} intervalli, conservati con l'impronta del " +
                "documento. Il testo restante usa il profilo italiano a sei punti. Matematica, " +
                "chimica e celle già tradotte occupano righe proprie; nessun " +
                "indicatore di cambio lingua o notazione viene inventato. Altre lingue, otto punti e tabelle personali non sono " +
                "disponibili. La lingua non marcata non viene riconosciuta automaticamente. " +
                "Verificare le transizioni editoriali.");
        // The continuation warning appears only if pagination actually split a table row across
        // pages.
        if (paginated.Pages.SelectMany(static p => p.Rows).Any(static r => r.TableContinuationPart > 0))
            preparationWarnings.Add(
                "Righe dati lunghe suddivise esplicitamente in porzioni su pagine successive, con righe fisiche e formule intere, intestazioni ripetute secondo le opzioni e provenienza originale conservata. Intestazioni, didascalie e gruppi con unioni verticali restano indivisibili.");
        // Continuation details are attached to the table evidence only when row continuation is
        // on.
        var columnTableEvidence = structure.TableRowContinuation != true ? tableEvidence.AsReadOnly()
            : ContinuationHelpers.AttachRowContinuations(paginated, tableEvidence);
        // Paginator warnings come first, then preparation warnings; Distinct drops repeats and
        // keeps the first occurrence.
        return paginated with
        {
            Warnings = paginated.Warnings.Concat(preparationWarnings).Distinct().ToArray(),
            EditorialReview = editorialReview,
            Contexts = contexts,
            ColumnTables = tableEvidence.Count == 0 ? null : columnTableEvidence
        };

        // Counts each item toward the one-million limit and normalizes CRLF and lone CR to LF in
        // both text and cells. This makes newline counts match the translator's line split when
        // blocks are built. It captures activeOriginal at the moment of the call.
        void AddRendered(int paragraph, string text, bool pageMarker = false,
            string? mathCells = null, bool originalCells = false)
        {
            if ((plainUnits += text.Length + (mathCells?.Length ?? 0) + 1) > 1_000_000L)
                throw new BraillePreparationException("Documento con marcatori e collegamenti oltre il limite di un milione di unità UTF-16. Suddividerlo senza omettere contenuti.");
            rendered.Add((paragraph, text.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n'), pageMarker, activeOriginal,
                mathCells?.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n'),
                originalCells));
        }

        // Page numbers are translated with the same configuration as the body, using invariant
        // digits.
        string RenderPageLabel(int number) =>
            translator.Prepare(number.ToString(CultureInfo.InvariantCulture), configuration).UnicodeText;
    }
}
