/*
 * Turns an Italbra manuscript into editable document content and, on request, a Braille print
 * project. ReadText caps, decodes and checks raw TXT bytes, then passes the text through
 * DocumentContent.FromText to Migrate. Migrate walks the paragraphs once. It reads leading
 * commands (volume start, page break, printed-page label, title) and inline commands (manual
 * cells, short notes, bold/italic toggles), and carries pending volumes, breaks and labels forward
 * until a paragraph with text takes them. It returns the rewritten document, a review when
 * printed-page labels exist, and an Italian report. CreatePrintProject takes that result and
 * builds the project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BrailleColumnTablePreparation;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>Opening of original Italbra manuscript text and conversion to editable editorial content.</summary>
public static class ItalbraManuscripts
{
    /// <summary>
    /// ReadText reads at most one byte beyond this limit, so a file of exactly this size passes and
    /// a larger one is rejected without being read whole.
    /// </summary>
    public const int MaximumTextFileBytes = 1024 * 1024; // "A TXT manuscript is capped at one megabyte.".

    /// <summary>
    /// The encoding key must be exactly utf8, cp850 or cp1252; any other value, including another
    /// casing, is rejected only after the bytes have been read.
    /// </summary>
    public static ItalbraManuscriptMigration ReadText(Stream input, string encoding, string title = "")
    {
        using MemoryStream buffer = new();
        byte[] chunk = new byte[8192];
        while (buffer.Length <= MaximumTextFileBytes)
        {
            // Each request is capped at the bytes still allowed plus one: with 1,048,570 bytes
            // buffered it asks for min(8192, 7) = 7, the buffer reaches 1,048,577 and the check
            // below throws.
            int read = input.Read(chunk, 0, (int)Math.Min(chunk.Length, MaximumTextFileBytes + 1 - buffer.Length));
            if (read == 0) break;
            buffer.Write(chunk, 0, read);
        }
        if (buffer.Length > MaximumTextFileBytes) throw new BraillePreparationException("Il manoscritto TXT supera un megabyte.");
        byte[] bytes = buffer.ToArray();
        // Every choice throws on undecodable bytes instead of substituting, and the catch below
        // turns that into a user message.
        Encoding encoder = encoding switch
        {
            "utf8" => new UTF8Encoding(false, true),
            "cp850" => CodePage(850),
            "cp1252" => CodePage(1252),
            _ => throw new BraillePreparationException("Scegli UTF-8, DOS occidentale (CP850) o Windows occidentale (CP1252).")
        };
        // A UTF-8 byte order mark is accepted only with utf8, and its three bytes are skipped so
        // it never reaches the text.
        bool hasBom = bytes.AsSpan().StartsWith("\uFEFF"u8);
        if (hasBom && encoding != "utf8") throw new BraillePreparationException("Il file dichiara la codifica UTF-8. Riaprilo scegliendo UTF-8.");
        string value;
        try { value = encoder.GetString(bytes.AsSpan(hasBom ? 3 : 0)); }
        catch (DecoderFallbackException) { throw new BraillePreparationException("I byte non corrispondono alla codifica scelta. Riprova con la codifica del manoscritto originale."); }
        // Tab, LF and CR are the only control characters allowed; the reported position is 1-based
        // and counts chars of the decoded text, not bytes.
        for (int i = 0; i < value.Length; i++)
            if (char.IsControl(value[i]) && value[i] is not ('\t' or '\n' or '\r')) throw new BraillePreparationException($"Il manoscritto contiene un carattere di controllo non gestito alla posizione {i + 1}.");
        var migration = Migrate(DocumentContent.FromText(value, title));
        return migration with { Report = "Codifica del file: " + encoding.ToUpperInvariant() + ". " + migration.Report };
    }
    /// <summary>
    /// Takes the code page straight from the provider instance, with exception fallbacks in both
    /// directions so invalid bytes fail.
    /// </summary>
    static Encoding CodePage(int codePage) => CodePagesEncodingProvider.Instance.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    public static ItalbraManuscriptMigration Migrate(DocumentContent source)
    {
        // Only a document that validates cleanly and has no notes, tables or images is migrated,
        // so every note in the result comes from an Italbra command.
        if (DocumentModel.Validate(source).Count != 0 || source.Notes?.Count > 0 || source.Tables?.Count > 0 || source.Images?.Count > 0)
            throw new BraillePreparationException("Per la migrazione Italbra usa un RTF o TXT senza tabelle, immagini, note o formattazione da riparare.");
        var buildItems = new List<(Paragraph Paragraph, TitleLevel Role)>();
        // Each entry pairs the 1-based position of an output paragraph with the printed-page label
        // that starts there.
        var originalPages = new List<BrailleOriginalPageStart>();
        var footnotes = new List<DocumentNote>();
        (string Label, int Paragraph, int Start)? pendingOriginalPage = null;
        (int Paragraph, int Start, bool Odd)? pendingBreak = null;
        // Bold and italic can span paragraphs, so each holds the 1-based paragraph where it was
        // opened, or null when closed; a leftover value becomes the unclosed-emphasis error.
        int? boldStart = null, italicStart = null;
        int importedBreaks = 0, importedVolumes = 0, importedOddVolumes = 0;
        (int Paragraph, int Start)? pendingVolume = null;
        int importedManualCells = 0, importedEmphasis = 0;
        bool partHierarchy = false;
        // text, sourceRuns, runStart, runIndex and segmentStart are shared with the local
        // functions SourceRun, Format and Emit, and are reset per paragraph before the body scan.
        string text = "";
        IReadOnlyList<InlineSpan> sourceRuns = Array.Empty<InlineSpan>();
        int runStart = 0, runIndex = 0, segmentStart = 0;
        for (int paragraphIndex = 0; paragraphIndex < source.Paragraphs.Count; paragraphIndex++)
        {
            // 1-based paragraph number used in error messages and emphasis tracking.
            int index = paragraphIndex + 1;
            var original = source.Paragraphs[paragraphIndex];
            text = original.Text;
            // Any object, link, bookmark, section layout or rule in the source rejects the
            // migration, since only plain text with Italbra commands is rewritten.
            if (original.SectionPageLayout is not null || original.Bookmarks?.Count > 0 || original.HorizontalRule
                || original.EffectiveRuns.Any(r => r is not null && (r.NoteId is not null || r.ImageId is not null || r.TextField is not null || r.Formula is not null || r.Link is not null)))
                throw Exception(index, 0, "contiene oggetti, collegamenti, segnalibri o sezioni. Prepara una copia di solo testo con i comandi Italbra.");
            int start = After(text, 0); TitleLevel role = TitleLevel.None; bool controlSeen = false;
            // Leading commands may come in any order, each followed by skipped spaces and tabs.
            // For example, '½P12 ½T*Capitolo' records label '12', then a secondary title whose
            // text starts at position 8.
            while (start + 1 < text.Length && text[start] == '½')
            {
                if (text[start + 1] == '°')
                {
                    if (pendingVolume is not null) throw Exception(index, start, "due inizi di volume senza testo tra loro.");
                    pendingVolume = (index, start); controlSeen = true; start = After(text, start + 2); continue;
                }
                // Breaks are tested before the command letter so that '½½^', the odd-page form, is
                // taken as a break.
                int breakLength = BreakLength(text, start); if (breakLength > 0)
                {
                    // A leading break cannot join another pending break or a break the source
                    // paragraph already has.
                    if (pendingBreak is not null || original.PageBreakBefore) throw Exception(index, start, "salti pagina consecutivi o sovrapposti. Indica separatamente l’eventuale pagina bianca.");
                    pendingBreak = (index, start, breakLength == 3); controlSeen = true; start = After(text, start + breakLength); continue;
                }
                // Any other character after ½ ends the leading section; the body scan handles it
                // or rejects it.
                char command = char.ToUpperInvariant(text[start + 1]); if (command is not ('P' or 'T')) break;
                controlSeen = true; int commandStart = start; start += 2;
                if (command == 'P')
                {
                    if (pendingOriginalPage is not null) throw Exception(index, commandStart, "due riferimenti alla pagina a stampa senza testo tra loro.");
                    // The label runs up to the next whitespace; leaving start on that whitespace
                    // lets After skip it.
                    int end = start;
                    while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
                    string label = text[start..end];
                    if (!BrailleOriginalPages.IsValidLabel(label)) throw Exception(index, commandStart, "pagina a stampa non riconosciuta. Usa un numero arabo o romano, seguito da uno spazio o dal fine paragrafo.");
                    pendingOriginalPage = (label, index, commandStart); start = end;
                }
                else if (command == 'T')
                {
                    // '*' gives a secondary title and '+' a part; any other character gives a main
                    // title and stays part of the title text.
                    role = start < text.Length ? text[start] switch { '*' => TitleLevel.Secondary, '+' => TitleLevel.Part, _ => TitleLevel.Main } : TitleLevel.Main;
                    if (role != TitleLevel.Main) start++;
                    if (start == text.Length || text[start] is '?' or '@') throw Exception(index, commandStart, "titolo vuoto, opzione di controllo o titolo speciale da rivedere.");
                    // One part title anywhere moves all main and secondary titles one heading
                    // level down.
                    partHierarchy |= role == TitleLevel.Part;
                }
                // A title ends the leading loop, so everything after it is the heading text.
                start = After(text, start); if (role != TitleLevel.None) break;
            }
            // Without a leading command the paragraph keeps its leading whitespace, because the
            // skip done by After is undone.
            if (!controlSeen) start = 0;
            var runs = new List<InlineSpan>();
            sourceRuns = original.EffectiveRuns; runIndex = 0; runStart = 0; segmentStart = start;
            (int Paragraph, int Start, bool Odd)? pendingFinalBreak = null;
            for (int i = start; i < text.Length; i++)
            {
                char current = text[i];
                // Titles must be a single plain line without the subtitle, author or layout
                // markers.
                if (role != TitleLevel.None && current is '\n' or '\r' or '@' or '_' or '|') throw Exception(index, i, "titolo con sottotitolo, autore o impaginazione speciale da rivedere.");
                if (current is '¤' or '¼' or '¾') throw Exception(index, i, "separatore speciale Italbra da rivedere.");
                if (current == '½')
                {
                    int page = BreakLength(text, i);
                    if (page > 0)
                    {
                        // A break in the body must have only whitespace after it; moving
                        // segmentStart to the end drops the marker and that whitespace from the
                        // text.
                        if (!text.AsSpan(i + page).IsWhiteSpace()) throw Exception(index, i, "il salto pagina deve stare a fine paragrafo oppure all’inizio del paragrafo da impaginare.");
                        Emit(i, runs);
                        // This trailing break is handed to pendingBreak below, so it applies to
                        // the next paragraph with text.
                        pendingFinalBreak = (index, i, page == 3); segmentStart = text.Length;
                        break;
                    }
                    char childCommand = i + 1 < text.Length ? char.ToUpperInvariant(text[i + 1]) : '\0';
                    if (childCommand == '#')
                    {
                        int end = text.IndexOf('¼', i + 2);
                        // The dot digits between ½# and the next ¼ become one character that
                        // replaces the whole command and takes the formatting of the source run
                        // where the command starts.
                        if (end < 0 || !DotDigitParser.TryEncodeDots(text.AsSpan(i + 2, end - i - 2), out char cell)) throw Exception(index, i, "cella Braille manuale non valida: usa i punti da 1 a 6 senza ripetizioni oppure 0 per una cella vuota, poi chiudi con ¼.");
                        Emit(i, runs); runs.Add(new InlineSpan(cell.ToString(), Format(SourceRun(i)), null, null, null)); importedManualCells++; segmentStart = end + 1; i = end;
                    }
                    else if (childCommand == 'N' && i + 2 < text.Length && text[i + 2] is '!' or '?')
                    {
                        if (role != TitleLevel.None) throw Exception(index, i, "sposta la nota dal titolo a un paragrafo di testo.");
                        // Note returns the marker and the bounds of the note body, whose closing ¼
                        // is at End.
                        bool numbered = text[i + 2] == '!'; (string Marker, int Start, int End) note = Note(text, i, index, numbered);
                        if (footnotes.Count == 10_000) throw Exception(index, i, "il documento supera diecimila note.");
                        // Moving segmentStart into the note body lets Emit build the note's own
                        // spans with the open emphasis; SourceRun still only moves forward,
                        // because the body lies after i.
                        Emit(i, runs); var noteRuns = new List<InlineSpan>(); segmentStart = note.Start; Emit(note.End, noteRuns);
                        // Ids count from 1 in document order, so the third note becomes
                        // italbra-note-3.
                        string id = "italbra-note-" + (footnotes.Count + 1).ToString(CultureInfo.InvariantCulture);
                        // A numbered note keeps its number as OriginalNumber; a marked note keeps
                        // its marker as OriginalMark.
                        footnotes.Add(new DocumentNote(id, [new Paragraph(text[note.Start..note.End], ParagraphStyle.Normal) { Runs = noteRuns.ToArray() }], false) { OriginalNumber = numbered ? note.Marker : null, OriginalMark = numbered ? null : note.Marker });
                        // The empty span with a note id marks where the reference sits; i jumps to
                        // the closing ¼ and the loop increment moves past it.
                        runs.Add(new InlineSpan("", null, id, null, null)); segmentStart = note.End + 1; i = note.End;
                        continue;
                    }
                    else if (childCommand is 'G' or 'V')
                    {
                        // The toggle closes the text so far so it keeps the old emphasis; i++ plus
                        // the loop increment skips both command characters.
                        Emit(i, runs); if (childCommand == 'G') boldStart = boldStart is null ? index : null; else italicStart = italicStart is null ? index : null; importedEmphasis++; segmentStart = i + 2; i++;
                    }
                    else throw Exception(index, i, "comando Italbra non gestito qui. I titoli, le pagine a stampa e i salti semplici devono iniziare il paragrafo.");
                }
            }
            // Copies the text left after the last command, or nothing if a trailing break has
            // already moved segmentStart to the end.
            Emit(text.Length, runs);
            string newText = string.Concat(runs.Select(r => r.Text));
            // A paragraph that held only commands is dropped, and its pending volume, break or
            // label passes to the next paragraph with text; one carrying a document page break is
            // kept.
            if (string.IsNullOrWhiteSpace(newText))
            {
                if (role != TitleLevel.None) throw Exception(index, 0, "titolo senza testo.");
                if (runs.Any(r => r.NoteId is not null)) throw Exception(index, 0, "aggiungi il testo a cui è collegata la nota nello stesso paragrafo.");
                if (controlSeen && !original.PageBreakBefore) continue;
            }
            bool hadText = !string.IsNullOrWhiteSpace(newText);
            // buildItems.Count + 1 is this paragraph's 1-based position in the output, which the
            // review uses later.
            if (hadText && pendingOriginalPage is not null) { originalPages.Add(new(buildItems.Count + 1, pendingOriginalPage.Value.Label)); pendingOriginalPage = null; }
            bool breakBefore = original.PageBreakBefore, oddPageBefore = original.BrailleOddPageBefore;
            // A pending break is taken by the first paragraph with text, which may be this one
            // when the break led it.
            if (hadText && pendingBreak is not null)
            {
                if (breakBefore) throw Exception(index, 0, "salto Italbra sovrapposto a un salto del documento.");
                breakBefore = true; oddPageBefore = pendingBreak.Value.Odd; if (oddPageBefore) importedOddVolumes++;
                importedBreaks++; pendingBreak = null;
            }
            // This runs after the leading break has been applied, so one paragraph can both start
            // and end with a break; the trailing one then waits for later text.
            if (pendingFinalBreak is not null)
            {
                if (!hadText || pendingBreak is not null) throw Exception(index, pendingFinalBreak.Value.Start, "salto finale senza testo o sovrapposto a un salto precedente.");
                pendingBreak = pendingFinalBreak;
            }
            // A volume start also forces a page break on the paragraph that receives it.
            bool continuesVolume = hadText && pendingVolume is not null;
            if (continuesVolume) { importedVolumes++; pendingVolume = null; }
            // Spans are kept only when some span has formatting or a note reference; otherwise the
            // paragraph stays plain text.
            buildItems.Add((original with { Text = newText, Runs = runs.Any(r => r.Formatting is not null || r.NoteId is not null) ? runs.ToArray() : null, PageBreakBefore = breakBefore || continuesVolume, BrailleVolumeBreakBefore = original.BrailleVolumeBreakBefore || continuesVolume, BrailleOddPageBefore = oddPageBefore }, role));
        }
        // A volume, page label, break or emphasis still open after the last paragraph has nothing
        // to attach to, so the migration fails.
        if (pendingVolume is not null) throw Exception(pendingVolume.Value.Paragraph, pendingVolume.Value.Start, "inizio di volume senza un paragrafo di testo successivo.");
        if (pendingOriginalPage is not null) throw Exception(pendingOriginalPage.Value.Paragraph, pendingOriginalPage.Value.Start, "riferimento senza un paragrafo di testo successivo.");
        if (pendingBreak is not null) throw Exception(pendingBreak.Value.Paragraph, pendingBreak.Value.Start, "salto senza un paragrafo di testo successivo.");
        if (boldStart is not null) throw Exception(boldStart.Value, 0, "grassetto Italbra aperto e mai chiuso.");
        if (italicStart is not null) throw Exception(italicStart.Value, 0, "corsivo Italbra aperto e mai chiuso.");
        int titles = buildItems.Count(item => item.Role != TitleLevel.None);
        // If no supported command was found, the file is not treated as an Italbra manuscript.
        if (titles + originalPages.Count + importedBreaks + importedVolumes + importedEmphasis + footnotes.Count + importedManualCells == 0) throw new BraillePreparationException("Nel documento non ho trovato comandi Italbra supportati. Continua a usare il testo aperto oppure verifica di aver scelto il manoscritto con i codici.");
        // Title metadata is set only when at least one title was imported; the source's notes are
        // kept when no note was created.
        var document = source with { Paragraphs = buildItems.Select(Heading).ToArray(), Notes = footnotes.Count > 0 ? footnotes.ToArray() : source.Notes, Metadata = titles <= 0 ? source.Metadata : (source.Metadata ?? new DocumentMetadata()) with { ItalbraChaptersWithinParts = partHierarchy, HasItalbraTitleHierarchy = true } };
        DocumentModel.Validate(document);
        // An editorial review exists only when printed-page labels were found.
        var review = originalPages.Count == 0 ? null : BrailleEditorialReviewService.Create(document, Array.Empty<BrailleAbbreviationPoint>(), originalPages);
        string report = $"Titoli importati: {titles}. Pagine a stampa: {originalPages.Count}. Salti pagina importati: {importedBreaks}. " +
                        "Controlla l’impaginazione Braille e salva il progetto Braille per conservare i riferimenti alle pagine a stampa.";
        if (importedVolumes > 0) report += $" Inizi di volume indicati nel manoscritto: {importedVolumes}. La composizione in volumi segue queste posizioni.";
        if (importedManualCells > 0) report += $" Celle Braille manuali recuperate: {importedManualCells}. Le celle restano nel testo editabile.";
        if (importedEmphasis > 0) report += " Corsivo e grassetto sono nella copia editabile. Verifica a parte i segni di enfasi nella trascrizione Braille.";
        if (importedOddVolumes > 0) report += $" Inizi su facciata Braille dispari: {importedOddVolumes}. Il progetto apre in fronte-retro per rispettarli.";
        if (footnotes.Count > 0) report += $" Note brevi recuperate: {footnotes.Count}. Il documento editabile conserva i richiami e il numero originale. " +
                "Il progetto di stampa usa le note brevi a inizio facciata. Controlla la posizione prima di sostituire una tiratura Italbra.";
        if (footnotes.Any(n => n.OriginalMark is not null)) report += " Le note con richiamo originale esplicito ricevono un progressivo Braille. La sigla o il simbolo resta accanto al testo della nota.";
        return new(document, review, report);

        // Walks forward through the current paragraph's source runs to the one holding position;
        // runIndex and runStart only grow, so calls within a paragraph must use positions that
        // never decrease.
        InlineSpan SourceRun(int position)
        {
            while (position >= runStart + sourceRuns[runIndex].Text.Length) runStart += sourceRuns[runIndex++].Text.Length;
            return sourceRuns[runIndex];
        }

        // With no emphasis open the run formatting is kept as it is; otherwise bold or italic is
        // added on top of it.
        InlineFormatting? Format(InlineSpan span) => boldStart is null && italicStart is null ? span.Formatting : (span.Formatting ?? new(false, false, false)) with { Bold = (span.Formatting?.Bold ?? false) || boldStart is not null, Italic = (span.Formatting?.Italic ?? false) || italicStart is not null };

        // Copies text from segmentStart to end, split at source-run edges so each piece keeps its
        // run's attributes. With runs 'ab' and 'cde' and the range 1 to 4, it yields 'b' and 'cd'.
        void Emit(int end, List<InlineSpan> target)
        {
            while (segmentStart < end)
            {
                var run = SourceRun(segmentStart);
                int stop = Math.Min(end, runStart + run.Text.Length);
                target.Add(run with { Text = text[segmentStart..stop], Formatting = Format(run) });
                segmentStart = stop;
            }
        }

        // A part becomes Heading1. Main and secondary titles become Heading1 and Heading2, or
        // Heading2 and Heading3 when the document has parts.
        Paragraph Heading((Paragraph Paragraph, TitleLevel Role) item)
            => item.Role == TitleLevel.None ? item.Paragraph : item.Paragraph with { Style = item.Role switch { TitleLevel.Part => ParagraphStyle.Heading1, TitleLevel.Main => partHierarchy ? ParagraphStyle.Heading2 : ParagraphStyle.Heading1, _ => partHierarchy ? ParagraphStyle.Heading3 : ParagraphStyle.Heading2 } };
    }

    /// <summary>
    /// When notesOnNextPage is false and notes exist, the notes are moved after their source block
    /// and the printed-page references are remapped to the new paragraph positions.
    /// </summary>
    public static BrailleWorkProject CreatePrintProject(ItalbraManuscriptMigration migration, LibLouisConfiguration configuration, bool notesOnNextPage = true)
    {
        ArgumentNullException.ThrowIfNull(migration);
        DocumentContent source = migration.Document; BrailleEditorialReview review = migration.Review;
        bool hasNotes = source.Notes?.Count > 0;
        if (hasNotes && !notesOnNextPage)
        {
            var copy = BrailleReadingCopies.Prepare(source, new BrailleReadingCopyOptions(BrailleTableReadingMode.Coordinates, BrailleNotePlacement.AfterSourceBlock));
            source = copy.Document;
            var pages = review?.OriginalPages;
            if (pages is not null && pages.Count > 0)
            {
                // The review is checked against the migrated document before its paragraph numbers
                // are remapped.
                BrailleEditorialReviewService.Validate(migration.Document, review);
                // Maps each body paragraph of the migrated document to its paragraph in the
                // reading copy; a page label on an unmapped paragraph makes the lookup below
                // throw.
                var positions = copy.Origins.Where(origin => origin.BodyParagraph is not null).ToDictionary(origin => origin.BodyParagraph!.Value, origin => origin.ResultParagraph);
                review = BrailleEditorialReviewService.Create(source, Array.Empty<BrailleAbbreviationPoint>(), pages.Select(page => page with { Paragraph = positions[page.Paragraph] }).ToArray());
            }
        }
        // Duplex printing is turned on only when some paragraph must start on an odd Braille page.
        bool oddVolumes = source.Paragraphs.Any(paragraph => paragraph.BrailleOddPageBefore);
        // ItalbraNextPageNotes is true only when notes exist and stay on the next page; otherwise
        // it is left null.
        var options = new BrailleStructureOptions(2, 2, true, true, true) { ItalbraNextPageNotes = hasNotes && notesOnNextPage ? true : null };
        return BrailleWorkProjects.Create(source, new BrailleLayoutOptions(Duplex: oddVolumes), options, new BraillePrintSelection(), review, configuration);
    }

    /// <summary>
    /// Returns the marker length at i: 3 for '½½^' (odd-page break), 2 for '½^', and 0 when no
    /// break starts there.
    /// </summary>
    static int BreakLength(string text, int i)
        => text.AsSpan(i).StartsWith("½½^", StringComparison.Ordinal) ? 3
         : text.AsSpan(i).StartsWith("½^", StringComparison.Ordinal) ? 2 : 0;

    /// <summary>
    /// For '½n!3 testo¼' at i, the marker is '3' and must be followed by whitespace; the body
    /// starts after the spaces and ends at the first ¼.
    /// </summary>
    static (string Marker, int Start, int End) Note(string text, int i, int paragraph, bool numbered)
    {
        int markStart = i + 3, markEnd = markStart;
        while (markEnd < text.Length && !char.IsWhiteSpace(text[markEnd]) && text[markEnd] is not ('¼' or '½')) markEnd++;
        string marker = text[markStart..markEnd];
        if (!(numbered ? DocumentNote.IsNumericNoteId(marker) : DocumentNote.IsValidMarkText(marker)) || markEnd == text.Length || !char.IsWhiteSpace(text[markEnd]))
            throw Exception(paragraph, i, numbered ? "nota breve: dopo ½n! scrivi un numero positivo, uno spazio e il testo della nota." : "nota breve: dopo ½n? scrivi un richiamo compatto di massimo 16 caratteri, uno spazio e il testo della nota.");
        int start = After(text, markEnd), end = text.IndexOf('¼', start);
        if (end < 0) throw Exception(paragraph, i, "nota breve senza chiusura nello stesso paragrafo. Controlla il segno ¼.");
        ReadOnlySpan<char> description = text.AsSpan(start, end - start);
        // The body must contain something other than whitespace and no further Italbra markers,
        // because it is copied as plain note text.
        if (description.IsWhiteSpace() || description.ContainsAny('½', '¾', '¤')) throw Exception(paragraph, i, "nota breve vuota oppure con marcatori interni da rivedere.");
        return (marker, start, end);
    }

    /// <summary>
    /// Skips only spaces and tabs; line breaks inside a paragraph stay in place.
    /// </summary>
    static int After(string text, int index) { while (index < text.Length && (text[index] == '\t' || text[index] == ' ')) index++; return index; }
    /// <summary>
    /// Receives a 0-based position and reports it 1-based, next to the 1-based paragraph number.
    /// </summary>
    static BraillePreparationException Exception(int paragraph, int position, string message) => new($"Manoscritto Italbra, paragrafo {paragraph}, posizione {position + 1}: {message}");

    /// <summary>
    /// None marks body text; Part, Main and Secondary come from ½T+, ½T and ½T*.
    /// </summary>
    enum TitleLevel { None, Part, Main, Secondary }
}
