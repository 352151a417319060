/*
 * Reads, creates, changes and recomputes text fields held as runs in document paragraphs: metadata
 * fields (title, author, subject), bookmark references (REF text, PAGEREF page) and page fields
 * (PAGE, NUMPAGES). Occurrences walks body, note and table-cell paragraphs in a fixed order, and
 * Enumerate turns that walk into occurrences stamped with the content fingerprint. Each edit
 * checks the caller's selection against a fresh Enumerate, then rebuilds the content through
 * ReplaceEachOccurrence, which validates the result. Bookmark targets come from ReferenceTargets,
 * which admits only uniquely named, field-free body paragraphs. Page fields are refreshed only
 * from a pagination captured for the same fingerprint, and StabilizePageFields repeats
 * paginate-then-refresh until the content stops changing.
 */
namespace Talbelix.Documenti.Core;

public static class DocumentTextFields
{
    public const int MaximumFields = 1000;
    /// <summary>
    /// Upper bound on a field result's length: Value rejects longer results, and CanRefresh rejects
    /// reference target paragraphs whose text is longer.
    /// </summary>
    public const int MaximumValueCharacters = 4096;

    /// <summary>
    /// These three kinds depend on the page layout, so Value and Refresh refuse them and only
    /// RefreshPaginated can compute their text.
    /// </summary>
    public static bool IsPageField(DocumentTextField field) =>
        field is DocumentTextField.PageNumber or DocumentTextField.PageCount or DocumentTextField.BookmarkPage;

    /// <summary>
    /// Looks only at explicit Runs, so a paragraph whose Runs is null never counts as having page
    /// fields.
    /// </summary>
    public static bool HasPageFields(DocumentContent source) =>
        Occurrences(source).Any(static x => x.Paragraph.Runs?.Any(static r => r.TextField is { } field && IsPageField(field)) == true);

    /// <summary>
    /// Accepts the empty string, or 1 to 6 ASCII digits with a value from 1 to 100000 that
    /// round-trips without change. For example, "42" passes, "042" fails the round-trip comparison,
    /// "100001" fails the range and "1234567" fails the length.
    /// </summary>
    internal static bool IsCanonicalPageNumber(string value) =>
        value.Length == 0 || (value.Length <= 6 &&
        value.All(static c => c is >= '0' and <= '9') &&
        int.TryParse(value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var number) && number is >= 1 and <= 100_000 &&
        value == number.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Builds an empty-text page field span; the text stays empty until RefreshPaginated fills it
    /// in.
    /// </summary>
    public static InlineSpan CreatePageField(
        DocumentContent source, DocumentTextField field, string? bookmark = null,
        InlineFormatting? formatting = null)
    {
        DocumentModel.Validate(source);
        if (!IsPageField(field)) throw new ArgumentException("Scegliere PAGE, NUMPAGES o PAGEREF.", nameof(field));
        // For PAGEREF the bookmark must already resolve through ReferenceParagraph, which throws
        // otherwise; the other two page fields must not carry a bookmark at all.
        if (field == DocumentTextField.BookmarkPage)
            _ = ReferenceParagraph(source, bookmark);
        else if (bookmark is not null) throw new ArgumentException("Soltanto PAGEREF usa un segnalibro.", nameof(bookmark));
        return new InlineSpan(string.Empty, formatting) { TextField = field, FieldBookmark = bookmark };
    }

    public static DocumentContent ChangePageField(
        DocumentContent source, DocumentTextFieldOccurrence selected, DocumentTextField field, string? bookmark = null)
    {
        // A selection taken from another copy, or from this copy before an edit, is not found
        // among the fresh occurrences and is rejected.
        if (!Enumerate(source).Contains(selected)) throw new InvalidDataException("Campo appartenente a una copia diversa o modificata: riaprire il gestore.");
        if (selected.Address.Scope != DocumentLinkScope.Body) throw new InvalidDataException("I campi pagina nel testo sono supportati soltanto nel corpo.");
        // CreatePageField also validates the field kind and the bookmark, so the indexer on the
        // next line cannot miss when the field is PAGEREF.
        var replacement = CreatePageField(source, field, bookmark);
        // A PAGEREF placed in the very paragraph it targets is refused.
        if (field == DocumentTextField.BookmarkPage && ReferenceTargets(source)[bookmark!] == selected.Address.ParagraphIndex)
            throw new InvalidDataException("Il rimando non può occupare il proprio segnalibro di destinazione.");
        // Only the selected run is swapped, and it keeps its previous formatting; every other run
        // passes through unchanged.
        return ReplaceEachOccurrence(source, (address, run, old) => address == selected.Address && run == selected.RunIndex
            ? replacement with { Formatting = old.Formatting }
            : old);
    }

    /// <summary>
    /// Pairs the caller's measured PAGE positions with the document's PAGE fields, in enumeration
    /// order, and checks each against the paragraph pagination before bundling both into one
    /// pagination object.
    /// </summary>
    public static DocumentTextFieldPagination CapturePageFields(
        DocumentContent source, int pageCount, IReadOnlyList<DocumentParagraphPage> paragraphs,
        IReadOnlyList<DocumentTextFieldPage> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var pagination = DocumentContents.CapturePagination(source, pageCount, paragraphs);
        var occurrences = Enumerate(source).Where(static x => x.Field == DocumentTextField.PageNumber).ToArray();
        // Exactly one entry per PAGE field is required, with no extras and no gaps.
        if (fields.Count != occurrences.Length) throw new InvalidDataException("Mappa PAGE incompleta o con oggetti estranei.");
        var ordered = new DocumentTextFieldPage[fields.Count];
        var previous = 0;
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i]; var occurrence = occurrences[i]; var paragraph = occurrence.Address.ParagraphIndex;
            // Entry i must name the same paragraph and run as occurrence i, lie between 1 and
            // pageCount, and not fall before the page on which its paragraph starts. It must also
            // not be lower than the previous entry's page and not exceed the start page of the
            // next paragraph. Example: if paragraph 3 starts on page 2 and paragraph 4 on page 3,
            // a PAGE in paragraph 3 may report 2 or 3.
            if (field is null || field.ParagraphIndex != paragraph || field.RunIndex != occurrence.RunIndex ||
                field.PageNumber is < 1 || field.PageNumber > pageCount || field.PageNumber < pagination.ParagraphPages[paragraph].PageNumber ||
                field.PageNumber < (i == 0 ? 0 : previous) || (paragraph + 1 < pagination.ParagraphPages.Count && field.PageNumber > pagination.ParagraphPages[paragraph + 1].PageNumber))
                throw new InvalidDataException("Posizione fisica PAGE non valida, duplicata o fuori dal paragrafo.");
            // previous carries this page forward so the next entry can be checked for
            // non-decreasing order.
            ordered[i] = field; previous = field.PageNumber;
        }
        return new DocumentTextFieldPagination(pagination, ordered);
    }

    public static DocumentContent RefreshPaginated(DocumentContent source, DocumentTextFieldPagination pagination)
    {
        ArgumentNullException.ThrowIfNull(pagination);
        // The pagination must have been captured from content with the same fingerprint, so any
        // edit since then forces a new measurement.
        if (DocumentContents.Fingerprint(source) != pagination.Paragraphs.DocumentSha256)
            throw new InvalidDataException("Impaginazione dei campi assente o obsoleta: ricalcolare sulla copia corrente.");
        var targets = ReferenceTargets(source);
        // ToDictionary throws if two entries share a paragraph and run index. The key holds no
        // scope, so lookups match on paragraph and run index alone.
        var fields = pagination.FieldPages.ToDictionary(static x => (x.ParagraphIndex, x.RunIndex), static x => x.PageNumber);
        return ReplaceEachOccurrence(source, (address, run, old) =>
        {
            // Each run gets its text by field kind: PAGE reads its measured page, NUMPAGES reads
            // the total page count, PAGEREF reads the start page of its target paragraph, REF
            // copies the target paragraph's text and metadata fields go through Value. Plain runs
            // keep their text, and a PAGE or PAGEREF that cannot be resolved aborts the whole
            // refresh.
            var value = old.TextField switch
            {
                DocumentTextField.PageNumber when fields.TryGetValue((address.ParagraphIndex, run), out var page) => page.ToString(System.Globalization.CultureInfo.InvariantCulture),
                DocumentTextField.PageNumber => throw new InvalidDataException("Pagina dell’oggetto PAGE assente."),
                DocumentTextField.PageCount => pagination.Paragraphs.PageCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                DocumentTextField.BookmarkPage when old.FieldBookmark is not null && targets.TryGetValue(old.FieldBookmark, out var paragraph) =>
                    pagination.Paragraphs.ParagraphPages[paragraph].PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
                DocumentTextField.BookmarkPage => throw new InvalidDataException("Destinazione PAGEREF non risolta: conservato il risultato precedente."),
                DocumentTextField.BookmarkText => ReferenceParagraph(source, old.FieldBookmark, targets).Text,
                null => old.Text,
                _ => Value(source, old.TextField!.Value),
            };
            return old with { Text = value };
        });
    }

    /// <summary>
    /// Repeats paginate and refresh because refreshed page numbers can change text length and so
    /// move the layout. Each pass works on a private copy, and the source is never modified.
    /// </summary>
    public static DocumentContent StabilizePageFields(
        DocumentContent source, Func<DocumentContent, DocumentTextFieldPagination> paginate, int maximumPasses = 8)
    {
        ArgumentNullException.ThrowIfNull(paginate);
        // Between 1 and 16 passes are allowed; the default is 8.
        if (maximumPasses is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(maximumPasses));
        _ = DocumentContents.Fingerprint(source);
        // A JSON round-trip produces a separate object graph, so the source itself is never
        // modified.
        var current = System.Text.Json.JsonSerializer.Deserialize<DocumentContent>(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(source))!;
        var observed = new HashSet<string>(StringComparer.Ordinal);
        for (var pass = 0; pass < maximumPasses; pass++)
        {
            var fingerprint = DocumentContents.Fingerprint(current);
            // Seeing a fingerprint a second time means the refresh has returned to an earlier
            // state. Example: pass 0 sees A and refreshes to B, pass 1 sees B and refreshes to A,
            // and pass 2 finds A already recorded and throws.
            if (!observed.Add(fingerprint))
                throw new InvalidDataException("I campi pagina oscillano fra impaginazioni diverse: sorgente conservata, nessuna copia parziale applicata.");
            var pagination = paginate(current) ?? throw new InvalidDataException("Impaginazione dei campi non restituita.");
            // The paginator must only measure; if it alters the copy, the pagination would not
            // describe what gets refreshed.
            if (DocumentContents.Fingerprint(current) != fingerprint)
                throw new InvalidDataException("Il paginatore ha modificato la copia da misurare.");
            var refreshed = RefreshPaginated(current, pagination);
            // A refresh that leaves the fingerprint unchanged is a fixed point: for example, pass
            // 0 sees A and refreshes to B, and pass 1 sees B and refreshes to B, which is
            // returned.
            if (DocumentContents.Fingerprint(refreshed) == fingerprint) return refreshed;
            current = refreshed;
        }
        throw new InvalidDataException("I campi pagina non si stabilizzano entro il limite: sorgente conservata, nessuna copia parziale applicata.");
    }

    /// <summary>
    /// Reads the formatting of the selected run from EffectiveRuns, after checking that the
    /// selection belongs to this exact content.
    /// </summary>
    public static InlineFormatting GetFormatting(DocumentContent source, DocumentTextFieldOccurrence selected)
    {
        ValidateOccurrence(source, selected);
        return Occurrences(source).Single(x => x.Address == selected.Address).Paragraph.EffectiveRuns[selected.RunIndex].Formatting;
    }

    public static DocumentContent ChangeFormatting(
        DocumentContent source, DocumentTextFieldOccurrence selected, InlineFormatting? formatting)
    {
        ValidateOccurrence(source, selected);
        ValidateFormatting(formatting);
        // Replaces only the formatting of the selected run; passing null clears it.
        return ReplaceEachOccurrence(source, (address, run, old) => address == selected.Address && run == selected.RunIndex
            ? old with { Formatting = formatting }
            : old);
    }

    /// <summary>
    /// Shared selection check: a null selection, or one absent from a fresh Enumerate of this
    /// content, is rejected.
    /// </summary>
    private static void ValidateOccurrence(DocumentContent source, DocumentTextFieldOccurrence? selected)
    {
        if (selected is null || !Enumerate(source).Contains(selected))
            throw new InvalidDataException("Campo appartenente a una copia diversa o modificata: riaprire il gestore.");
    }

    /// <summary>
    /// A null formatting is accepted as is. Otherwise each property that is set must satisfy its
    /// own rule, and unset properties are left to inherit.
    /// </summary>
    public static void ValidateFormatting(InlineFormatting? formatting)
    {
        if (formatting is not { } value) return;
        // The size must be finite and from 6 to 200 points; NaN and infinities fail the IsFinite
        // test.
        if (value.FontSize is { } size && (!double.IsFinite(size) || size is < 6 or > 200))
            throw new InvalidDataException("Dimensione del campo: indicare da6a200punti, oppure lasciare vuoto per ereditare.");
        if (value.FontName is { } font && (string.IsNullOrWhiteSpace(font) || font.Length > 256 || font.Any(char.IsControl) || !IsXmlSafe(font)))
            throw new InvalidDataException("Nome del carattere vuoto, oltre256caratteri o con caratteri non validi.");
        // Exactly '#' followed by six hex digits; for example "#1A2b3C" passes, while "1A2B3C" and
        // "#FFF" fail.
        if (value.Color is { } color && (color.Length != 7 || color[0] != '#' || !color[1..].ToArray().All(char.IsAsciiHexDigit)))
            throw new InvalidDataException("Colore del campo: usare #RRGGBB, oppure lasciare vuoto per ereditare.");
        if (value.Language is { } language)
        {
            // Checks the tag as hyphen-separated parts, with the whole tag at most 128 characters
            // and each part 1 to 8 characters. The first part must be all ASCII letters and the
            // others ASCII letters or digits. For example, "zh-Hant" passes, while "it_IT" fails
            // on the underscore and "en-" fails on its empty second part.
            var parts = language.Split('-');
            if (language.Length > 128 || parts.Any(static x => x.Length is < 1 or > 8) ||
                !parts[0].All(char.IsAsciiLetter) || parts.Skip(1).Any(static x => !x.All(char.IsAsciiLetterOrDigit)))
                throw new InvalidDataException("Lingua del campo: usare un tag come it-IT, en-GB o zh-Hant, oppure lasciare vuoto per ereditare.");
        }
    }

    /// <summary>
    /// Display name for each field kind; any other value throws.
    /// </summary>
    public static string Name(DocumentTextField field) => field switch
    {
        DocumentTextField.Title => "titolo",
        DocumentTextField.Author => "autore",
        DocumentTextField.Subject => "oggetto",
        DocumentTextField.BookmarkText => "rimando al segnalibro",
        DocumentTextField.PageNumber => "numero di pagina",
        DocumentTextField.PageCount => "totale pagine",
        DocumentTextField.BookmarkPage => "pagina del segnalibro",
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };

    /// <summary>
    /// Builds the field code written out for a field. REF and PAGEREF require a bookmark accepted
    /// by IsPortableBookmark and append it after one space; a null or rejected bookmark throws.
    /// </summary>
    public static string Instruction(DocumentTextField field, string? bookmark = null) => field switch
    {
        DocumentTextField.Title => "TITLE",
        DocumentTextField.Author => "AUTHOR",
        DocumentTextField.Subject => "SUBJECT",
        DocumentTextField.BookmarkText when DocumentInternalLinks.IsPortableBookmark(bookmark) => "REF " + bookmark,
        DocumentTextField.PageNumber => "PAGE",
        DocumentTextField.PageCount => "NUMPAGES",
        DocumentTextField.BookmarkPage when DocumentInternalLinks.IsPortableBookmark(bookmark) => "PAGEREF " + bookmark,
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };

    /// <summary>
    /// Recognizes only TITLE, AUTHOR and SUBJECT, in any case, either alone or followed by \*
    /// MERGEFORMAT. For example, "title \* mergeformat" gives Title, while "PAGE" or "TITLE \*"
    /// return false.
    /// </summary>
    public static bool TryInstruction(string? code, out DocumentTextField field)
    {
        field = default;
        if (code is null || code.Length > 256) return false;
        // A null separator array splits on any whitespace, and empty entries are dropped, so runs
        // of spaces count as one.
        var words = code.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length is not 1 and not 3 || (words.Length == 3 &&
            (words[1] != @"\*" || !words[2].Equals("MERGEFORMAT", StringComparison.OrdinalIgnoreCase)))) return false;
        foreach (var candidate in new[] { DocumentTextField.Title, DocumentTextField.Author, DocumentTextField.Subject })
            if (words[0].Equals(Instruction(candidate), StringComparison.OrdinalIgnoreCase)) { field = candidate; return true; }
        return false;
    }

    /// <summary>
    /// Computes the current result of a metadata or REF field; page fields throw because they need
    /// pagination.
    /// </summary>
    public static string Value(DocumentContent source, DocumentTextField field, string? bookmark = null)
    {
        var value = field switch
        {
            DocumentTextField.Title => source.Title,
            DocumentTextField.Author => source.Author,
            DocumentTextField.Subject => source.Metadata?.Subject ?? "",
            DocumentTextField.BookmarkText => ReferenceParagraph(source, bookmark).Text,
            // Il totale e il rimando alla pagina appartengono alla paginazione: vedere RefreshPaginated.
            DocumentTextField.PageNumber or DocumentTextField.PageCount or DocumentTextField.BookmarkPage =>
                throw new InvalidDataException("Il campo richiede l’impaginazione corrente: usare l’aggiornamento paginato."),
            _ => throw new ArgumentOutOfRangeException(nameof(field)),
        };
        // Every computed result is capped at 4096 characters and must contain only characters
        // allowed in XML; both failures surface as InvalidDataException.
        if (value.Length > MaximumValueCharacters) throw new InvalidDataException("Valore del campo oltre4096caratteri.");
        try { System.Xml.XmlConvert.VerifyXmlChars(value); }
        catch (System.Xml.XmlException exception) { throw new InvalidDataException("Valore del campo con Unicode non valido.", exception); }
        return value;
    }

    /// <summary>
    /// Creates a span holding the current value; passing a page field throws through Value.
    /// </summary>
    public static InlineSpan Create(DocumentContent source, DocumentTextField field, InlineFormatting? formatting = null)
    {
        DocumentModel.Validate(source);
        return new InlineSpan(Value(source, field), formatting) { TextField = field };
    }

    /// <summary>
    /// Yields body paragraphs, then each note's paragraphs, then table cells row by row and cell by
    /// cell. Row and cell are -1 outside tables. Enumerate relies on this order, and so does the
    /// index pairing in CapturePageFields. ReplaceEachOccurrence builds its addresses the same way,
    /// so selected addresses match.
    /// </summary>
    private static IEnumerable<(DocumentLinkAddress Address, Paragraph Paragraph)> Occurrences(DocumentContent source)
    {
        for (var i = 0; i < source.Paragraphs.Count; i++)
            yield return (new(DocumentLinkScope.Body, "", i, -1, -1), source.Paragraphs[i]);
        foreach (var note in source.Notes ?? [])
            for (var i = 0; i < note.Paragraphs.Count; i++)
                yield return (new(DocumentLinkScope.Note, note.Id, i, -1, -1), note.Paragraphs[i]);
        foreach (var table in source.Tables ?? [])
            for (var row = 0; row < table.Rows.Count; row++)
                for (var cell = 0; cell < table.Rows[row].Cells.Count; cell++)
                    for (var paragraph = 0; paragraph < table.Rows[row].Cells[cell].Paragraphs.Count; paragraph++)
                        yield return (new(DocumentLinkScope.TableCell, table.Id, paragraph, row, cell),
                            table.Rows[row].Cells[cell].Paragraphs[paragraph]);
    }

    public static bool HasReferences(DocumentContent source) =>
        Occurrences(source).Any(static x => x.Paragraph.Runs?.Any(static r => r.TextField is DocumentTextField.BookmarkText or DocumentTextField.BookmarkPage) == true);

    public static bool HasFields(DocumentContent source) =>
        Occurrences(source).Any(static x => x.Paragraph.Runs?.Any(static r => r.TextField is not null) == true);

    /// <summary>
    /// Lists every field run, indexed by its position in EffectiveRuns. Each occurrence carries the
    /// content fingerprint, address, run index, field and cached text; the edit methods test a
    /// selection with Contains against a fresh list from this method.
    /// </summary>
    public static IReadOnlyList<DocumentTextFieldOccurrence> Enumerate(DocumentContent source)
    {
        DocumentModel.Validate(source);
        var fingerprint = DocumentContents.Fingerprint(source);
        var occurrences = new List<DocumentTextFieldOccurrence>();
        foreach (var (address, paragraph) in Occurrences(source))
        {
            var runs = paragraph.EffectiveRuns;
            for (var i = 0; i < runs.Count; i++)
                if (runs[i].TextField is { } field)
                    occurrences.Add(new DocumentTextFieldOccurrence(address, i, field, runs[i].Text, fingerprint)
                        { FieldBookmark = runs[i].FieldBookmark });
        }
        return occurrences.AsReadOnly();
    }

    /// <summary>
    /// A reference target must be short enough for a field value, contain only XML-valid
    /// characters, and have no runs carrying fields, formulas, notes, images or links. That keeps a
    /// REF from copying another field's text.
    /// </summary>
    private static bool CanRefresh(Paragraph paragraph) =>
        paragraph.Text.Length <= MaximumValueCharacters &&
            paragraph.EffectiveRuns.All(static x => x.TextField is null && x.Formula is null && x.NoteId is null && x.ImageId is null && x.Link is null) &&
            IsXmlSafe(paragraph.Text);

    private static bool IsXmlSafe(string value)
    {
        try { System.Xml.XmlConvert.VerifyXmlChars(value); return true; }
        catch (System.Xml.XmlException) { return false; }
    }

    private static Paragraph ReferenceParagraph(
        DocumentContent source, string? bookmark, IReadOnlyDictionary<string, int>? targets = null)
    {
        // A null bookmark, or one missing from the targets map, is rejected. The optional targets
        // map lets a single refresh reuse one ReferenceTargets result for all runs.
        if (bookmark is null || !(targets ?? ReferenceTargets(source)).TryGetValue(bookmark, out var paragraph))
            throw new InvalidDataException("Segnalibro REF assente, ambiguo o non rappresentabile: conservato il risultato precedente. Scegliere un paragrafo del corpo senza oggetti o altri campi.");
        return source.Paragraphs[paragraph];
    }

    /// <summary>
    /// Creates a REF span whose text is a copy of the target paragraph's current text.
    /// </summary>
    public static InlineSpan CreateReference(DocumentContent source, string bookmark, InlineFormatting? formatting = null)
    {
        DocumentModel.Validate(source);
        return new(ReferenceParagraph(source, bookmark).Text, formatting)
            { TextField = DocumentTextField.BookmarkText, FieldBookmark = bookmark };
    }

    public static DocumentContent ChangeReference(DocumentContent source, DocumentTextFieldOccurrence selected, string bookmark)
    {
        if (!Enumerate(source).Contains(selected))
            throw new InvalidDataException("Campo appartenente a una copia diversa o modificata: riaprire il gestore.");
        var value = ReferenceParagraph(source, bookmark).Text;
        // The self-reference check covers body scope only, since target indexes are body paragraph
        // indexes.
        if (selected.Address.Scope == DocumentLinkScope.Body && ReferenceTargets(source)[bookmark] == selected.Address.ParagraphIndex)
            throw new InvalidDataException("Un rimando non può essere contenuto nel proprio segnalibro di destinazione.");
        return ReplaceEachOccurrence(source, (address, run, old) => address == selected.Address && run == selected.RunIndex
            ? old with { TextField = DocumentTextField.BookmarkText, FieldBookmark = bookmark, Text = value }
            : old);
    }

    /// <summary>
    /// Rebuilds the whole content with non-destructive copies and hands transform each run together
    /// with its address and index, then validates the rebuilt content before returning it.
    /// </summary>
    private static DocumentContent ReplaceEachOccurrence(
        DocumentContent source,
        Func<DocumentLinkAddress, int, InlineSpan, InlineSpan> transform)
    {
        var next = source with
        {
            Paragraphs = source.Paragraphs.Select((p, i) => ReplaceParagraphRuns(p,
                new(DocumentLinkScope.Body, "", i, -1, -1), transform)).ToArray(),
            Notes = source.Notes?.Select(n => n with
                { Paragraphs = n.Paragraphs.Select((p, i) => ReplaceParagraphRuns(p,
                    new(DocumentLinkScope.Note, n.Id, i, -1, -1), transform)).ToArray() }).ToArray(),
            Tables = source.Tables?.Select(t => t with
            {
                Rows = t.Rows.Select((row, r) => row with
                {
                    Cells = row.Cells.Select((cell, c) => cell with
                    {
                        Paragraphs = cell.Paragraphs.Select((p, i) => ReplaceParagraphRuns(p,
                            new(DocumentLinkScope.TableCell, t.Id, i, r, c), transform)).ToArray(),
                    }).ToArray(),
                }).ToArray(),
            }).ToArray(),
        };
        DocumentModel.Validate(next);
        return next;
    }

    private static Paragraph ReplaceParagraphRuns(
        Paragraph paragraph, DocumentLinkAddress address,
        Func<DocumentLinkAddress, int, InlineSpan, InlineSpan> transform)
    {
        // Paragraphs without explicit Runs are returned as they are, so transform never sees them.
        if (paragraph.Runs is null) return paragraph;
        var runs = paragraph.Runs.Select((run, index) => transform(address, index, run)).ToArray();
        // The paragraph text is recomputed as the concatenation of its run texts, so it matches
        // the rewritten runs.
        return paragraph with { Text = string.Concat(runs.Select(static x => x.Text)), Runs = runs };
    }

    /// <summary>
    /// Refreshes metadata and REF fields without pagination; content that contains page fields is
    /// refused as a whole rather than partly updated.
    /// </summary>
    public static DocumentContent Refresh(DocumentContent source)
    {
        DocumentModel.Validate(source);
        if (HasPageFields(source)) throw new InvalidDataException(
            "Il documento contiene campi pagina: calcolare l’impaginazione corrente per aggiornare tutti i campi.");
        var targets = ReferenceTargets(source);
        return ReplaceEachOccurrence(source, (_, _, old) =>
        {
            var value = old.TextField switch
            {
                DocumentTextField.BookmarkText => ReferenceParagraph(source, old.FieldBookmark, targets).Text,
                { } field => Value(source, field),
                null => old.Text,
            };
            return old with { Text = value };
        });
    }

    /// <summary>
    /// Passing a field kind turns the selected run into that field with a freshly computed value;
    /// passing null turns it back into plain text that keeps its last text. In both cases the
    /// bookmark is dropped, and a page field passed here throws in Value.
    /// </summary>
    public static DocumentContent Change(
        DocumentContent source, DocumentTextFieldOccurrence selected,
        DocumentTextField? field)
    {
        if (!Enumerate(source).Contains(selected))
            throw new InvalidDataException("Campo appartenente a una copia diversa o modificata: riaprire il gestore.");
        return ReplaceEachOccurrence(source, (address, run, old) => address != selected.Address || run != selected.RunIndex
            ? old
            : field is { } value
                ? old with { TextField = value, FieldBookmark = null, Text = Value(source, value) }
                : old with { TextField = null, FieldBookmark = null });
    }

    /// <summary>
    /// Builds user-facing warnings without changing anything: one for page fields, one for stale
    /// cached values and one with a count of fields that cannot be refreshed.
    /// </summary>
    public static IReadOnlyList<string> Warnings(DocumentContent source)
    {
        var occurrences = Enumerate(source);
        if (occurrences.Count == 0) return [];
        var warnings = new List<string>();
        var targets = ReferenceTargets(source);
        var stale = false; var unrefreshable = 0;
        // Compares each non-page field's cached text with what a refresh would produce. Any
        // InvalidDataException counts the field as unrefreshable instead of failing.
        foreach (var occurrence in occurrences.Where(static x => !IsPageField(x.Field)))
            try { stale |= occurrence.CachedText != (occurrence.Field == DocumentTextField.BookmarkText
                ? ReferenceParagraph(source, occurrence.FieldBookmark, targets).Text : Value(source, occurrence.Field)); }
            catch (InvalidDataException) { unrefreshable++; }
        // PAGEREF fields are skipped by the loop above, so those whose bookmark does not resolve
        // are counted here. Example: two REF fields with a missing bookmark plus one such PAGEREF
        // give a count of 3.
        unrefreshable += occurrences.Count(x => x.Field == DocumentTextField.BookmarkPage &&
            (x.FieldBookmark is null || !targets.ContainsKey(x.FieldBookmark)));
        if (occurrences.Any(static x => IsPageField(x.Field)))
            warnings.Add("I campi pagina nel corpo conservano l’ultimo risultato memorizzato. Usare Aggiorna campi del documento dopo modifiche al testo o all’impaginazione; il salvataggio non ricalcola le pagine.");
        if (stale) warnings.Add(
            "Alcuni campi conservano valori precedenti: usare Aggiorna campi del documento. Il salvataggio non li riscrive implicitamente.");
        if (unrefreshable > 0) warnings.Add(unrefreshable + " campi non aggiornabili: metadato fuori limite o segnalibro assente, ambiguo, ricorsivo o con oggetti. Risultati precedenti conservati; correggere il campo nel gestore.");
        return warnings;
    }

    /// <summary>
    /// Parses a stored field code into a kind and an optional bookmark. Metadata codes are tried
    /// first, then PAGE and NUMPAGES, then REF or PAGEREF followed by a bookmark name.
    /// </summary>
    internal static bool TryParseInstruction(
        string? code, out CompoundFile.TextFieldInfo value)
    {
        value = default!;
        if (TryInstruction(code, out var field)) { value = new CompoundFile.TextFieldInfo(field, null); return true; }
        if (code is null || code.Length > 256) return false;
        var words = code.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // One- or three-word codes can only be PAGE or NUMPAGES, with the optional \* MERGEFORMAT.
        if (words.Length is 1 or 3)
        {
            if (words.Length == 3 && (words[1] != @"\*" || !words[2].Equals("MERGEFORMAT", StringComparison.OrdinalIgnoreCase))) return false;
            if (words[0].Equals("PAGE", StringComparison.OrdinalIgnoreCase)) { value = new CompoundFile.TextFieldInfo(DocumentTextField.PageNumber, null); return true; }
            if (words[0].Equals("NUMPAGES", StringComparison.OrdinalIgnoreCase)) { value = new CompoundFile.TextFieldInfo(DocumentTextField.PageCount, null); return true; }
            return false;
        }
        // Bookmark codes take two words, or four with \* MERGEFORMAT, and the name must pass
        // IsPortableBookmark. For example, "PAGEREF Sez1 \* MERGEFORMAT" yields BookmarkPage with
        // Sez1 if that name is accepted.
        if (words.Length is not 2 and not 4 ||
            (!words[0].Equals("REF", StringComparison.OrdinalIgnoreCase) && !words[0].Equals("PAGEREF", StringComparison.OrdinalIgnoreCase)) ||
            !DocumentInternalLinks.IsPortableBookmark(words[1]) ||
            (words.Length == 4 && (words[2] != @"\*" || !words[3].Equals("MERGEFORMAT", StringComparison.OrdinalIgnoreCase))))
            return false;
        value = new CompoundFile.TextFieldInfo(
            words[0].Equals("REF", StringComparison.OrdinalIgnoreCase) ? DocumentTextField.BookmarkText : DocumentTextField.BookmarkPage,
            words[1]);
        return true;
    }

    /// <summary>
    /// Maps each usable bookmark name to a body paragraph index.
    /// </summary>
    public static IReadOnlyDictionary<string, int> ReferenceTargets(DocumentContent source)
    {
        // Counts portable bookmark names across body, notes and table cells, ignoring case.
        var names = Occurrences(source)
            .SelectMany(static x => x.Paragraph.Bookmarks ?? [])
            .Where(DocumentInternalLinks.IsPortableBookmark)
            .GroupBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.Count(), StringComparer.OrdinalIgnoreCase);
        // Keeps a target only if its name occurs exactly once and its body paragraph passes
        // CanRefresh. For example, "Fine" in the body and "fine" in a note count as 2, so neither
        // resolves.
        return DocumentInternalLinks.Targets(source)
            .Where(pair => names[pair.Key] == 1 && CanRefresh(source.Paragraphs[pair.Value]))
            .ToDictionary(static pair => pair.Key, static pair => pair.Value, StringComparer.Ordinal);
    }
}
