/*
 * Keeps a table of contents as a block of body paragraphs, with its configuration stored as JSON
 * in the document's custom metadata: the options, one marker and target row per line, and a
 * SHA-256 of the block's texts. Read checks that the block and the metadata still agree and
 * returns the block's location; Prepare, Remove and ResolveHeading all start from it. Prepare
 * removes any existing block, gives each heading a unique ta_h_ bookmark and inserts a new block
 * without page numbers. The caller then paginates the plan's copy and passes it to Repaginate,
 * repeating until the plan is stable or the eighth pass is reached. Apply hands back the plan's
 * copy only when the source fingerprint still matches.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Contents managed inside the document: a block of consecutive paragraphs (a title and one line per
/// body heading) marked by "ta_toc_" bookmarks, with the configuration in the metadata.
/// Each line points to the portable bookmark of its own heading; page numbers are computed on
/// a copy with the block already inserted until they are stable.
/// </summary>
public static class DocumentEmbeddedContents
{
    /// <summary>
    /// Key of the custom metadata entry that holds the JSON state; when it is present, Read treats
    /// the document as having an embedded block.
    /// </summary>
    public const string MetadataKey = "talbelix.embedded-contents.v1";
    /// <summary>
    /// Prefix of the single bookmark each block paragraph carries; NewMarker appends 32 hex digits,
    /// so a marker is 39 characters, within the 40-character portable limit.
    /// </summary>
    public const string MarkerPrefix = "ta_toc_";
    /// <summary>
    /// Prefix of the heading bookmarks that rows point to; generated ones are 5 + 32 = 37
    /// characters long.
    /// </summary>
    public const string TargetPrefix = "ta_h_";
    /// <summary>
    /// Limit on the UTF-8 size of the JSON state, checked both when reading and when writing.
    /// </summary>
    public const int MaximumMetadataBytes = 1024 * 1024;
    /// <summary>
    /// Cap on Repaginate passes: a plan already at iteration 8 is refused, and a pass that reaches
    /// 8 while still unstable throws.
    /// </summary>
    public const int MaximumIterations = 8;
    /// <summary>
    /// Unknown JSON properties make deserialization fail, which Read reports as an invalid
    /// configuration; MaxDepth bounds the nesting.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { MaxDepth = 16, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// A GUID in the N format is 32 hexadecimal digits with no hyphens, so the name stays made of
    /// letters, digits and underscores.
    /// </summary>
    private static string NewMarker(string prefix) => prefix + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Hashes only the texts, serialized as a JSON string array, into 64 uppercase hex characters;
    /// run formatting has no effect on the result.
    /// </summary>
    private static string Sha(IEnumerable<Paragraph> rows) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows.Select(r => r.Text).ToArray())));

    /// <summary>
    /// Returns null when there is no state and no marker anywhere; otherwise it returns the
    /// location only if every check below passes, and throws InvalidDataException at the first
    /// mismatch.
    /// </summary>
    public static EmbeddedContentsLocation? Read(DocumentContent doc)
    {
        DocumentModel.Validate(doc);
        // Lists each body paragraph index carrying a marker bookmark, one entry per bookmark, so a
        // paragraph with two markers appears twice.
        var locations = doc.Paragraphs.SelectMany((p, i) => (p.Bookmarks ?? []).Where(b => b is not null && b.StartsWith(MarkerPrefix, StringComparison.Ordinal)).Select(b => (Bookmark: b, Index: i))).ToArray();
        // Markers in note or table-cell paragraphs are never allowed; they make the state invalid
        // further down.
        var elsewhere = (doc.Notes ?? []).SelectMany(n => n.Paragraphs).Concat((doc.Tables ?? []).SelectMany(t => t.Rows).SelectMany(r => r.Cells).SelectMany(c => c.Paragraphs))
            .Any(p => (p.Bookmarks ?? []).Any(b => b is not null && b.StartsWith(MarkerPrefix, StringComparison.Ordinal)));
        // Markers without a state are an error, while no markers and no state simply means there
        // is no block.
        if (doc.Metadata is not { Custom: { } custom } || !custom.TryGetValue(MetadataKey, out var json))
            return locations.Length > 0 || elsewhere ? throw new InvalidDataException("Segnalibri del sommario senza configurazione: usare l’originale TADOC.") : null;
        // A null value, or one over 1 MiB of UTF-8, is rejected before parsing.
        if (json is null || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumMetadataBytes) throw new InvalidDataException("Configurazione del sommario assente o oltre 1 MiB.");
        EmbeddedContentsState state;
        try { state = JsonSerializer.Deserialize<EmbeddedContentsState>(json, Json) ?? throw new InvalidDataException("Configurazione del sommario assente."); }
        catch (JsonException ex) { throw new InvalidDataException("Configurazione del sommario non valida.", ex); }
        // The state must hold the title row plus at least one line and at most MaximumEntries
        // lines; a SHA-256 hex digest is 64 characters.
        if (state.Schema != 1 || state.Options is null || state.Rows is null || state.Rows.Count < 2 || state.Rows.Count > DocumentContents.MaximumEntries + 1 || state.TextSha256?.Length != 64)
            throw new InvalidDataException("Schema, righe o impronta del sommario non validi.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < state.Rows.Count; i++)
        {
            var row = state.Rows[i];
            // Row 0 is the title and must have an empty target; every other row needs a non-empty
            // portable target, and markers must be unique across rows.
            if (row?.Marker is null || !row.Marker.StartsWith(MarkerPrefix, StringComparison.Ordinal) || !names.Add(row.Marker) || row.Target is null || (i == 0) != (row.Target.Length == 0) || (i > 0 && !DocumentInternalLinks.IsPortableBookmark(row.Target)))
                throw new InvalidDataException("Righe del sommario duplicate o non valide.");
        }
        // Together these checks make the set of body markers equal to the set of row markers, each
        // occurring exactly once, so the dictionary lookups below cannot miss.
        if (elsewhere || locations.Length != state.Rows.Count || locations.Any(x => !names.Contains(x.Bookmark)) || locations.GroupBy(x => x.Bookmark, StringComparer.Ordinal).Any(g => g.Count() != 1))
            throw new InvalidDataException("Segnalibri del sommario duplicati, estranei o fuori dal corpo.");
        var byName = locations.ToDictionary(x => x.Bookmark, x => x.Index, StringComparer.Ordinal);
        var start = byName[state.Rows[0].Marker];
        // Row i must sit at start + i: for a block at paragraph 5 with three rows, the markers
        // must be on paragraphs 5, 6 and 7 in row order.
        for (var i = 0; i < state.Rows.Count; i++) if (byName[state.Rows[i].Marker] != start + i) throw new InvalidDataException("Righe del sommario spostate, rimosse o separate da altro testo.");
        var block = doc.Paragraphs.Skip(start).Take(state.Rows.Count).ToArray();
        // Any hand edit to a line's text changes the hash, so updates stop instead of overwriting
        // the edit.
        if (Sha(block) != state.TextSha256) throw new InvalidDataException("Testo del sommario modificato manualmente: conservarlo prima di aggiornare.");
        // Each block paragraph must have exactly one bookmark (its marker) and no section layout,
        // image or note, since replacing the block would drop them.
        if (block.Any(p => p.SectionPageLayout != null || p.Bookmarks is not [_] || p.EffectiveRuns.Any(r => r.ImageId != null || r.NoteId != null)))
            throw new InvalidDataException("Oggetti, sezioni o segnalibri estranei nel sommario: operazione interrotta per preservarli.");
        // An anchor equal to start is allowed; only anchors strictly inside the block are refused,
        // the same rule Replace enforces.
        if ((doc.Tables ?? []).Any(t => t.AnchorParagraphIndex > start && t.AnchorParagraphIndex < start + block.Length) || (doc.Images ?? []).Any(i => i.AnchorParagraphIndex > start && i.AnchorParagraphIndex < start + block.Length))
            throw new InvalidDataException("Oggetto ancorato dentro il sommario: nessuna modifica automatica.");
        // Rows are copied into a new array wrapped as read-only before being handed out with the
        // location.
        return new EmbeddedContentsLocation(start, block.Length, state with { Rows = Array.AsReadOnly(state.Rows.ToArray()) });
    }

    /// <summary>
    /// A null state removes the entry; otherwise the serialized state replaces it. Missing metadata
    /// is created from DocumentMetadata("it").
    /// </summary>
    private static DocumentContent WithMetadata(DocumentContent doc, EmbeddedContentsState? state)
    {
        var metadata = doc.Metadata ?? new DocumentMetadata("it");
        // Copies the custom entries into a new ordinally sorted dictionary instead of modifying
        // the source document's map.
        var custom = new SortedDictionary<string, string>(metadata.Custom?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value) ?? [], StringComparer.Ordinal);
        if (state is null) custom.Remove(MetadataKey);
        else
        {
            var json = JsonSerializer.Serialize(state, Json);
            // The size check runs before writing, so an oversized state never reaches a document
            // that Read would then reject.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumMetadataBytes) throw new InvalidDataException("Configurazione del sommario oltre 1 MiB.");
            custom[MetadataKey] = json;
        }
        return doc with { Metadata = metadata with { Custom = custom } };
    }

    private static DocumentContent Replace(DocumentContent doc, int at, int count, IReadOnlyList<Paragraph> rows)
    {
        // Anchors strictly inside the replaced range throw, anchors at or after its end move by
        // the size change, and all others stay. Removing 4 paragraphs at 10 moves anchor 20 to 16.
        // With count 0, an anchor equal to at also moves: inserting 3 rows at 5 moves anchor 5 to
        // 8. Negative anchors are left alone, and the addition is checked for overflow.
        int Shift(int a) => a > at && a < at + count ? throw new InvalidDataException("Ancoraggio dentro il sommario.") : a >= at + count && a >= 0 ? checked(a + rows.Count - count) : a;
        return doc with
        {
            Paragraphs = doc.Paragraphs.Take(at).Concat(rows).Concat(doc.Paragraphs.Skip(at + count)).ToArray(),
            Tables = doc.Tables?.Select(t => t with { AnchorParagraphIndex = Shift(t.AnchorParagraphIndex) }).ToArray(),
            Images = doc.Images?.Select(i => i with { AnchorParagraphIndex = Shift(i.AnchorParagraphIndex) }).ToArray(),
        };
    }

    /// <summary>
    /// Example: heading "Intro" on page 3 gives "Intro — pagina 3", while a null page gives the
    /// heading alone; the number is formatted with the invariant culture.
    /// </summary>
    private static string RowText(string heading, int? page) => heading + (page is { } number ? " — pagina " + number.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// Each line is a left-aligned Normal paragraph carrying only its marker, with the indent
    /// computed by Prepare placed in its formatting.
    /// </summary>
    private static Paragraph Row(string text, string marker, int indent)
        => new(text, ParagraphStyle.Normal) { Bookmarks = [marker], Formatting = new(ParagraphAlignment.Left, indent, 0, 0, 0, 0, 1, false, ListKind.None, 0, null) };

    /// <summary>
    /// Builds the plan for inserting or rebuilding the block: insertionIndex is used only when
    /// there is no block yet, and options default to the stored ones, then to new defaults.
    /// </summary>
    public static EmbeddedContentsPlan Prepare(DocumentContent source, int? insertionIndex = null, DocumentContentsOptions? options = null)
    {
        // Fingerprint of the untouched source, which Apply later compares.
        var before = DocumentContents.Fingerprint(source);
        if (DocumentIndexRegeneration.IsGeneratedReport(source)) throw new InvalidDataException("Inserire il sommario nel documento completo.");
        var existing = Read(source);
        options ??= existing?.State.Options ?? new DocumentContentsOptions();
        // Example: levels 2 to 4 pass, while a minimum of 0, a maximum of 10, or a maximum below
        // the minimum throws.
        if (string.IsNullOrWhiteSpace(options.Title) || options.Title.Length > 256 || options.MinimumLevel is < 1 or > 9 || options.MaximumLevel < options.MinimumLevel || options.MaximumLevel > 9)
            throw new ArgumentException("Scegliere un titolo di massimo256caratteri e livelli da1a9 in ordine.");
        // An existing block keeps its place and a different insertionIndex is refused; at may
        // equal the paragraph count, which appends the block.
        var at = existing?.StartParagraphIndex ?? insertionIndex ?? 0;
        if (at < 0 || at > source.Paragraphs.Count || (existing != null && insertionIndex is not null && insertionIndex != at)) throw new InvalidDataException("Posizione del sommario non valida o diversa dal blocco esistente.");
        var index = DocumentEmbeddedIndex.Read(source);
        // The block cannot go strictly inside the embedded index; placing it at the index's first
        // paragraph or just after the index is allowed.
        if (index != null && at > index.StartParagraphIndex && at < index.StartParagraphIndex + index.ParagraphCount) throw new InvalidDataException("Inserire il sommario fuori dall’indice.");
        // The old block and its state are removed first, so its Heading1 title and lines are never
        // taken as headings, and at now points to where the block was.
        var current = existing == null ? source : WithMetadata(Replace(source, at, existing.ParagraphCount, []), null);
        // Read again because removing the old block may have shifted the index.
        index = DocumentEmbeddedIndex.Read(current);
        // Each heading keeps a portable bookmark of its own, unique in the document, as the row target.
        var used = current.Paragraphs.SelectMany(p => p.Bookmarks ?? []).ToHashSet(StringComparer.Ordinal);
        // Only unique portable bookmarks count, so a ta_h_ name used twice is not reused and that
        // heading gets a new one.
        var targets = DocumentInternalLinks.Targets(current);
        var headings = new List<(int Index, int Level, string Text, string Target)>();
        var paragraphs = current.Paragraphs.ToArray();
        for (var i = 0; i < paragraphs.Length; i++)
        {
            if (index != null && i >= index.StartParagraphIndex && i < index.StartParagraphIndex + index.ParagraphCount) continue;
            // The style's numeric value is taken as the level and compared with the chosen range;
            // paragraphs outside it, or with blank text, are skipped.
            var level = (int)paragraphs[i].Style;
            if (level < options.MinimumLevel || level > options.MaximumLevel || string.IsNullOrWhiteSpace(paragraphs[i].Text)) continue;
            // Checked before adding, so the limit allows exactly MaximumEntries headings.
            if (headings.Count == DocumentContents.MaximumEntries) throw new InvalidDataException("Sommario oltre i limiti di titoli; ridurre i livelli o suddividere il documento.");
            var target = (paragraphs[i].Bookmarks ?? []).FirstOrDefault(b => b.StartsWith(TargetPrefix, StringComparison.Ordinal) && targets.ContainsKey(b));
            // Draws GUIDs until one is not already in the body, records it, and appends it to the
            // heading's existing bookmarks.
            if (target is null) { do target = NewMarker(TargetPrefix); while (!used.Add(target)); paragraphs[i] = paragraphs[i] with { Bookmarks = [.. paragraphs[i].Bookmarks ?? [], target] }; }
            // Line breaks and tabs become spaces so each heading fits on one line; Repaginate
            // applies the same cleanup, so the texts match.
            var heading = paragraphs[i].Text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            headings.Add((i, level, heading, target));
        }
        if (headings.Count == 0) throw new InvalidDataException("Nessun titolo non vuoto nei livelli scelti. Applicare gli stili Titolo1–9 nel documento.");
        current = current with { Paragraphs = paragraphs };
        // Row 0 reuses the old title marker when there is one, keeping bookmark names stable
        // across updates.
        var rows = new List<EmbeddedContentsRow> { new(existing?.State.Rows[0].Marker ?? NewMarker(MarkerPrefix), "") };
        var block = new List<Paragraph> { new(options.Title, ParagraphStyle.Heading1) { Bookmarks = [rows[0].Marker] } };
        foreach (var heading in headings)
        {
            // A line for the same heading target keeps its old marker; new headings get a fresh
            // one.
            var marker = existing?.State.Rows.Skip(1).FirstOrDefault(r => r.Target == heading.Target)?.Marker ?? NewMarker(MarkerPrefix);
            rows.Add(new(marker, heading.Target));
            // Page numbers are written only by Repaginate, from a pagination of the document with the block in place.
            block.Add(Row(RowText(heading.Text, null), marker, (heading.Level - options.MinimumLevel) * 12));
        }
        // The hash stored here covers the block without page numbers; Repaginate recomputes it
        // after rewriting the lines.
        var content = WithMetadata(Replace(current, at, 0, block), new EmbeddedContentsState(1, options, rows.AsReadOnly(), Sha(block)));
        // Reading the result back checks the new block against every rule Read enforces before the
        // plan is returned.
        Read(content);
        // Heading indices refer to the result, so those at or after at move by the block size:
        // with 4 block paragraphs inserted at 2, a heading at 7 becomes 11.
        var entries = headings.Select(h => new DocumentContentsEntry(h.Index >= at ? h.Index + block.Count : h.Index, h.Level, h.Text, null)).ToList();
        // Starts at iteration 0; without page numbers the plan is already stable, otherwise
        // Repaginate must run at least once.
        return new EmbeddedContentsPlan(before, content, at, 0, !options.IncludePageNumbers, entries);
    }

    /// <summary>
    /// Rewrites the page numbers from a pagination of the plan's own candidate; the plan is ready
    /// when no row text changed, so the numbers are stable.
    /// </summary>
    public static EmbeddedContentsPlan Repaginate(EmbeddedContentsPlan plan, DocumentPaginationSnapshot pagination)
    {
        ArgumentNullException.ThrowIfNull(plan); ArgumentNullException.ThrowIfNull(pagination);
        // Passes are counted by Iteration, and a plan already at MaximumIterations is refused.
        if (plan.Removed || plan.Iteration >= MaximumIterations) throw new InvalidDataException("Sommario non misurabile o limite di otto passaggi.");
        // The copy contains the block, so Read cannot return null here.
        var source = plan.CreateCopy(); var location = Read(source)!;
        // The pagination must come from this exact copy: the same fingerprint and one page entry
        // per paragraph.
        if (pagination.DocumentSha256 != DocumentContents.Fingerprint(source) || pagination.ParagraphPages.Count != source.Paragraphs.Count) throw new InvalidDataException("Mappa pagine non relativa alla copia con il sommario.");
        var targets = DocumentInternalLinks.Targets(source);
        var paragraphs = source.Paragraphs.ToArray(); var stable = true; var entries = new List<DocumentContentsEntry>();
        for (var row = 1; row < location.ParagraphCount; row++)
        {
            // Targets are looked up in the copy, whose paragraph indices already include the
            // block.
            var heading = targets.TryGetValue(location.State.Rows[row].Target, out var target) ? target : throw new InvalidDataException("Titolo del sommario non trovato.");
            var page = pagination.ParagraphPages[heading].PageNumber;
            var text = RowText(paragraphs[heading].Text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim(), location.State.Options.IncludePageNumbers ? page : null);
            var at = location.StartParagraphIndex + row;
            // stable stays true only if no line text changes in this pass; a changed page number
            // can lengthen a line and move later pages, so another pass is needed.
            stable &= paragraphs[at].Text == text;
            // When the paragraph has explicit runs, they collapse into one span with the first
            // run's formatting, so the run text matches the new line.
            paragraphs[at] = paragraphs[at] with { Text = text, Runs = paragraphs[at].Runs is null ? null : [new InlineSpan(text, paragraphs[at].EffectiveRuns.FirstOrDefault()?.Formatting)] };
            entries.Add(new DocumentContentsEntry(heading, (int)paragraphs[heading].Style, paragraphs[heading].Text, location.State.Options.IncludePageNumbers ? page : null));
        }
        // The hash is recomputed over the rewritten block so that Read accepts the new texts.
        source = WithMetadata(source with { Paragraphs = paragraphs }, location.State with { TextSha256 = Sha(paragraphs.Skip(location.StartParagraphIndex).Take(location.ParagraphCount)) });
        Read(source);
        // Passes ending at iterations 1 to 7 may return unstable plans; the pass that reaches 8
        // must be stable or it throws.
        if (!stable && plan.Iteration + 1 == MaximumIterations) throw new InvalidDataException("Le pagine del sommario non si stabilizzano in otto passaggi: nessun risultato applicato.");
        // Keeps the original source fingerprint and start, so Apply still checks against the
        // document the plan was prepared from.
        return new EmbeddedContentsPlan(plan.SourceSha256, source, plan.StartParagraphIndex, plan.Iteration + 1, stable, entries);
    }

    /// <summary>
    /// Applies a plan prepared on this very source. A plan whose pages are not yet computed gives the
    /// block with its entries and no page numbers.
    /// </summary>
    public static DocumentContent Apply(DocumentContent source, EmbeddedContentsPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Any change to the source since the plan was made makes the plan unusable; otherwise the
        // plan's copy is returned whatever its stability.
        if (DocumentContents.Fingerprint(source) != plan.SourceSha256) throw new InvalidDataException("Sorgente cambiata dopo la preparazione del sommario: ripetere il calcolo.");
        return plan.CreateCopy();
    }

    public static EmbeddedContentsPlan Remove(DocumentContent source)
    {
        // Fingerprint taken before removal, for Apply's check.
        var before = DocumentContents.Fingerprint(source);
        var location = Read(source) ?? throw new InvalidDataException("Nessun sommario inserito.");
        // Drops the block and its metadata entry; tables or images anchored after the block move
        // back by its size.
        var content = WithMetadata(Replace(source, location.StartParagraphIndex, location.ParagraphCount, []), null);
        // If the paragraph that is now first carries a section layout, that layout becomes the
        // document's page layout and is cleared from the paragraph before validation.
        if (content.Paragraphs.Count > 0 && content.Paragraphs[0].SectionPageLayout is { } layout)
            content = content with { PageLayout = layout, Paragraphs = content.Paragraphs.Select((p, i) => i == 0 ? p with { SectionPageLayout = null } : p).ToArray() };
        DocumentModel.Validate(content);
        // The reported position is the old start clamped to the remaining paragraphs: a block at
        // 10 in a document left with 8 paragraphs gives 7, and an empty document gives 0.
        return new EmbeddedContentsPlan(before, content, Math.Min(location.StartParagraphIndex, Math.Max(0, content.Paragraphs.Count - 1)), 0, true, [], true);
    }

    /// <summary>Index of the body heading that the contents line at <paramref name="paragraphIndex"/> refers to.</summary>
    public static int ResolveHeading(DocumentContent source, int paragraphIndex)
    {
        var location = Read(source) ?? throw new InvalidDataException("Nessun sommario inserito.");
        // Row 0 is the title, so only offsets 1 to ParagraphCount - 1 are lines.
        var row = paragraphIndex - location.StartParagraphIndex;
        if (row <= 0 || row >= location.ParagraphCount) throw new InvalidDataException("Posizionarsi su una voce del sommario inserito.");
        // Throws when the target no longer names a unique bookmark, such as after the heading was
        // deleted or its bookmark duplicated.
        return DocumentInternalLinks.Targets(source).TryGetValue(location.State.Rows[row].Target, out var heading) ? heading
            : throw new InvalidDataException("Titolo della voce non trovato: aggiornare il sommario.");
    }
}
