/*
 * Builds a hierarchical index report (groups, subentries and textual "see" references) from
 * operator-defined entries, as a separate document and never as a change to the source. Settings
 * go through NormalizeSettings on every path: ValidateSettings, ExportSettings, ImportSettings,
 * LoadSettings and ReadSettings. The call order is Find, then Preview, then Apply. Find merges
 * equal search texts into one query list for DocumentAnalyticalIndex. Preview turns the results
 * into active entries, pages, references and a report that carries its settings JSON and source
 * hash in metadata. Apply returns the copy only if the source fingerprint still matches the one
 * taken at preview.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Rapporto di indice strutturato: voci definite dall'operatore, gruppi, sottovoci e rimandi
/// testuali. Ogni rapporto resta una copia verificabile con propria identità e propria
/// configurazione versionata; la sorgente non viene mai modificata.
/// </summary>
public static class DocumentStructuredIndex
{
    /// <summary>
    /// Accepts 1 to 64 characters, each an ASCII letter, digit, '_', '-' or '.'. The empty string
    /// therefore never passes, which keeps the "" root-group key used later from clashing with a
    /// real id.
    /// </summary>
    private static bool ValidId(string value)
        => value.Length is > 0 and <= 64
           && value.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
               or '_' or '-' or '.');

    /// <summary>
    /// Limits enforced by NormalizeSettings (entry count, hierarchy levels) and by serialization,
    /// import and stream loading (65536 bytes of JSON).
    /// </summary>
    public const int MaximumEntries = 100;
    public const int MaximumDepth = 9;
    public const int MaximumSettingsBytes = 64 * 1024;

    /// <summary>
    /// Metadata keys in the generated report: the settings JSON that ReadSettings reads back, and
    /// the source document hash.
    /// </summary>
    public const string SettingsKey = "talbelix.structured-index.settings-v1";
    public const string SourceKey = "talbelix.structured-index.source-sha256";

    /// <summary>Normalizza e verifica ogni campo di testo libero del piano.</summary>
    private static string CleanText(string value, string label)
    {
        // The length limit applies before trimming, and whitespace-only text is rejected, so the
        // trimmed result is never empty. VerifyXmlChars also rejects characters not allowed in
        // XML, such as unpaired surrogates.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(char.IsControl))
            throw new ArgumentException(label + ": usare testo non vuoto fino a256caratteri, senza controlli.");
        try { XmlConvert.VerifyXmlChars(value); }
        catch (XmlException ex) { throw new InvalidDataException(label + ": Unicode non valido.", ex); }
        return value.Trim();
    }

    /// <summary>Normalizza, verifica limiti, riferimenti, cicli e uniqueness nei rami.</summary>
    private static DocumentStructuredIndexSettings NormalizeSettings(DocumentStructuredIndexSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Entries must number from 1 to MaximumEntries; a missing Options or Entries is rejected
        // before any field is read.
        if (settings.Schema != 1 || settings.Options == null || settings.Entries == null
            || settings.Entries.Count is < 1 or > MaximumEntries)
            throw new InvalidDataException("Configurazione indice non supportata: schema1 e da1a100voci.");
        var options = settings.Options with { Title = CleanText(settings.Options.Title, "Titolo") };
        var entries = new DocumentIndexEntryDefinition[settings.Entries.Count];
        var byId = new Dictionary<string, DocumentIndexEntryDefinition>(StringComparer.Ordinal);
        for (var i = 0; i < entries.Length; i++)
        {
            var e = settings.Entries[i];
            // ParentId and ReferenceId are optional, but when present they must pass the same
            // format rule as Id.
            if (e == null || e.Id == null || !ValidId(e.Id) || e.ParentId is { } p && !ValidId(p)
                || e.ReferenceId is { } r && !ValidId(r))
                throw new InvalidDataException("Identificatore interno di voce, genitore o rimando non valido.");
            var normalized = e with
            {
                Label = CleanText(e.Label, "Etichetta"),
                SearchText = e.SearchText is null ? null : CleanText(e.SearchText, "Testo da cercare")
            };
            // Ids are compared ordinally, so "a" and "A" are two distinct entries; byId is
            // complete before the reference checks below need it.
            if (!byId.TryAdd(e.Id, normalized))
                throw new InvalidDataException("Identificatore di voce duplicato.");
            entries[i] = normalized;
        }
        foreach (var entry in entries)
        {
            // Runs only after every id is known, so a parent or target may appear later in the
            // list than the entry that points to it.
            if (entry.ParentId is { } parent && (!byId.ContainsKey(parent) || parent == entry.Id))
                throw new InvalidDataException("Genitore assente o coincidente con la voce.");
            if (entry.ReferenceId is { } reference && (!byId.ContainsKey(reference) || reference == entry.Id))
                throw new InvalidDataException("Destinazione del rimando assente o coincidente con la voce.");
        }
        var siblings = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry.ParentId is { } parent && (!byId.ContainsKey(parent) || parent == entry.Id))
                throw new InvalidDataException("Genitore assente o coincidente con la voce.");
            if (entry.ReferenceId is { } reference && (!byId.ContainsKey(reference) || reference == entry.Id))
                throw new InvalidDataException("Destinazione del rimando assente o coincidente con la voce.");
            // An entry with a reference but no search text is a pure "see" entry; it may not be a
            // parent. An entry with neither field is a plain group and may have children.
            if (entry.ParentId is { } directParent && byId[directParent] is { SearchText: null, ReferenceId: not null })
                throw new InvalidDataException("Una voce solo rimando non può contenere sottovoci.");
            // Top-level entries share the "" group, so sibling labels are unique per parent and at
            // the root.
            var group = entry.ParentId ?? "";
            if (!siblings.TryGetValue(group, out var labels))
            {
                labels = new HashSet<string>(options.IgnoreCase
                    ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
                siblings.Add(group, labels);
            }
            // FormC makes composed and decomposed spellings of the same label collide. With
            // IgnoreCase, "Roma" and "roma" under one parent are also rejected.
            if (!labels.Add(entry.Label.Normalize(NormalizationForm.FormC)))
                throw new InvalidDataException("Etichette duplicate fra voci dello stesso gruppo.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var current = entry; var depth = 0;
            while (current.ParentId is { } next)
            {
                // depth counts parent steps: an entry on level 9 has 8 steps and passes, while a
                // tenth level reaches 9 and throws. A cycle either repeats an id in seen or hits
                // the same depth bound.
                if (!seen.Add(current.Id) || ++depth >= MaximumDepth) throw new InvalidDataException("Gerarchia ciclica o oltre nove livelli.");
                current = byId[next];
            }
            seen.Clear(); current = entry;
            // Follows only pure "see" links, stopping at an entry with search text or at a group.
            // A loop such as A→B→A made only of "see" entries is rejected.
            while (current is { SearchText: null, ReferenceId: not null })
            {
                if (!seen.Add(current.Id)) throw new InvalidDataException("Catena di rimandi vedi ciclica.");
                current = byId[current.ReferenceId!];
            }
        }
        // Returns schema 1 with entries in input order and text fields trimmed, wrapped read-only.
        return new DocumentStructuredIndexSettings(1, options, Array.AsReadOnly(entries));
    }

    /// <summary>Verifica una configurazione senza creare il rapporto.</summary>
    public static DocumentStructuredIndexSettings ValidateSettings(DocumentStructuredIndexSettings settings)
    {
        var normalized = NormalizeSettings(settings);
        // The bytes are discarded; the call only enforces the serialized size limit, so a valid
        // but oversized configuration fails here.
        _ = SerializeSettings(normalized);
        return normalized;
    }

    /// <summary>
    /// Shared by serialization and import: unknown JSON members fail, nullable annotations and
    /// required constructor parameters are enforced, and depth matches the JsonDocument limit in
    /// ImportSettings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        MaxDepth = 16, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true
    };

    /// <summary>Rifiuta proprietà JSON duplicate a ogni livello.</summary>
    internal static void RejectDuplicateProperties(JsonElement element)
    {
        // Walks objects and arrays recursively. Names are compared ordinally, so names that differ
        // only in case are not counted as duplicates.
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("Proprietà JSON duplicata nella configurazione.");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectDuplicateProperties(item);
    }

    private static byte[] SerializeSettings(DocumentStructuredIndexSettings settings)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(settings, Json);
        // Exactly 65536 bytes is still accepted; one more byte throws.
        return bytes.Length <= MaximumSettingsBytes ? bytes
            : throw new InvalidDataException("Configurazione indice oltre64KiB: ridurre le voci o le etichette.");
    }

    /// <summary>Serializza una configurazione strutturata e la verifica prima del salvataggio.</summary>
    public static byte[] ExportSettings(DocumentStructuredIndexSettings settings)
        => SerializeSettings(NormalizeSettings(settings));

    /// <summary>Legge e valida una configurazione salvata separatamente.</summary>
    public static DocumentStructuredIndexSettings ImportSettings(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Checked before parsing so oversized input is never parsed.
        if (bytes.Length > MaximumSettingsBytes) throw new InvalidDataException("Configurazione indice oltre64KiB.");
        try
        {
            ReadOnlySpan<byte> span = bytes;
            // Skips a leading UTF-8 byte order mark so files saved with one still parse.
            if (span.StartsWith(new byte[] { 0xef, 0xbb, 0xbf })) span = span[3..];
            using var document = JsonDocument.Parse(span.ToArray(),
                new JsonDocumentOptions { MaxDepth = 16 });
            // Duplicate names are checked on the parsed tree before binding, so any repeated
            // property is rejected outright.
            RejectDuplicateProperties(document.RootElement);
            var value = JsonSerializer.Deserialize<DocumentStructuredIndexSettings>(document.RootElement, Json)
                ?? throw new InvalidDataException("Configurazione assente.");
            // Binding alone does not check references, cycles or labels, so the full normalization
            // and size check runs on every import.
            return ValidateSettings(value);
        }
        catch (JsonException ex) { throw new InvalidDataException("Configurazione indice JSON non valida.", ex); }
    }

    /// <summary>Legge una configurazione da stream, rispettando lo stesso limite di<see cref="ImportSettings" />.</summary>
    public static DocumentStructuredIndexSettings LoadSettings(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);
        using var memory = new MemoryStream();
        var buffer = new byte[4096]; int count;
        // Reads in 4096-byte chunks and stops as soon as the total would pass the limit, without
        // buffering the rest of the stream.
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (memory.Length > MaximumSettingsBytes - count) throw new InvalidDataException("Configurazione indice oltre64KiB.");
            memory.Write(buffer, 0, count);
        }
        return ImportSettings(memory.ToArray());
    }

    /// <summary>Legge la configurazione di un rapporto strutturato, se presente.</summary>
    public static DocumentStructuredIndexSettings? ReadSettings(DocumentContent report)
    {
        DocumentModel.Validate(report);
        // Returns null when metadata, its custom map or the key is missing. A key present with a
        // null value throws instead.
        if (report.Metadata?.Custom?.TryGetValue(SettingsKey, out var text) != true) return null;
        return text != null
            ? ImportSettings(Encoding.UTF8.GetBytes(text))
            : throw new InvalidDataException("Configurazione del rapporto assente.");
    }

    /// <summary>Calcola la ricerca combinata delle voci con testo da cercare.</summary>
    public static DocumentStructuredIndexPlan Find(
        DocumentContent source, DocumentStructuredIndexSettings settings)
    {
        var normalized = ValidateSettings(settings);
        var comparer = normalized.Options.IgnoreCase
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var queryEntries = new List<string>();
        // The configured comparer merges equal search texts: with IgnoreCase, entries "Roma" and
        // "roma" both map to query 0, and the analytical search runs once for them.
        var termIndex = new Dictionary<string, int>(comparer);
        var entryQuery = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entry in normalized.Entries)
            if (entry.SearchText is { } term)
            {
                if (!termIndex.TryGetValue(term, out var query))
                {
                    query = queryEntries.Count; termIndex.Add(term, query); queryEntries.Add(term);
                }
                // Maps each entry id with search text to its query position; groups and "see"
                // entries get no mapping.
                entryQuery.Add(entry.Id, query);
            }
        // Needs at least one searchable entry, because groups and references alone have nothing to
        // search.
        if (queryEntries.Count == 0)
            throw new InvalidDataException("Aggiungere almeno una voce con testo da cercare: "
                + "gruppi e rimandi da soli non producono pagine.");
        return new DocumentStructuredIndexPlan(normalized,
            DocumentAnalyticalIndex.Find(source, queryEntries, normalized.Options), entryQuery);
    }

    /// <summary>Calcola le voci attive, le pagine e i rimandi e costruisce il rapporto.</summary>
    public static DocumentStructuredIndexPreview Preview(
        DocumentContent source, DocumentStructuredIndexPlan plan, DocumentAnalyticalPagination pagination)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var baseIndex = DocumentAnalyticalIndex.Preview(source, plan.SearchPlan, pagination);
        var definitions = plan.Settings.Entries;
        var byId = definitions.ToDictionary(e => e.Id, StringComparer.Ordinal);
        var queryComparer = plan.Settings.Options.IgnoreCase
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // Results are keyed by term under the same comparer Find used, so a merged term is found
        // for every entry that shares it.
        var queryResults = baseIndex.Entries.ToDictionary(e => e.Term, queryComparer);
        var own = new Dictionary<string, DocumentAnalyticalIndexEntry>(StringComparer.Ordinal);
        foreach (var definition in definitions)
            if (plan.QueryIndex(definition.Id) is { } index
                && queryResults.TryGetValue(plan.SearchPlan.Terms[index], out var result))
                own.Add(definition.Id, result);
        var active = new HashSet<string>(StringComparer.Ordinal);
        // Marks the entry and walks up its parents, stopping at the first one already active; that
        // ancestor's chain is already active too.
        void Activate(string id)
        {
            while (active.Add(id) && byId[id].ParentId is { } parent) id = parent;
        }
        foreach (var definition in definitions)
            if (own.ContainsKey(definition.Id)) Activate(definition.Id);
        // A pure "see" entry becomes active when its target is active, and activating it can make
        // another "see" entry's target active. The passes repeat until nothing changes, at most
        // one per definition.
        for (var guard = 0; guard < definitions.Count; guard++)
        {
            var changed = false;
            foreach (var definition in definitions)
                if (!active.Contains(definition.Id) && definition is { SearchText: null, ReferenceId: not null }
                    && active.Contains(definition.ReferenceId))
                { Activate(definition.Id); changed = true; }
            if (!changed) break;
        }
        // Siblings sort by Italian culture order, then ordinal label, then id. Entries that
        // compare equal under the culture still get a fixed order.
        var collator = StringComparer.Create(CultureInfo.GetCultureInfo("it-IT"),
            plan.Settings.Options.IgnoreCase);
        // A missing key in a lookup yields an empty sequence, so leaf entries need no special
        // case.
        var children = definitions.ToLookup(e => e.ParentId ?? "", StringComparer.Ordinal);
        var entries = new List<DocumentStructuredIndexEntry>();
        var warnings = new List<string>();
        // Joins labels from the root down, e.g. "Italia" with child "Roma" gives "Italia, Roma".
        string Path(string id)
        {
            var items = new List<string>();
            while (true)
            {
                var item = byId[id]; items.Add(item.Label);
                if (item.ParentId is not { } up) break;
                id = up;
            }
            items.Reverse(); return string.Join(", ", items);
        }
        // Depth-first pre-order: each active entry is added before its active children, so entries
        // has the printed order and each entry's depth is its nesting.
        void Add(string? parentId, int depth)
        {
            foreach (var definition in children[parentId ?? ""]
                .Where(e => active.Contains(e.Id))
                .OrderBy(e => e.Label, collator).ThenBy(e => e.Label, StringComparer.Ordinal)
                .ThenBy(e => e.Id, StringComparer.Ordinal))
            {
                own.TryGetValue(definition.Id, out var result);
                var reference = (string?)null;
                if (definition.ReferenceId is { } target)
                {
                    // A reference to an inactive target produces a warning in place of a "see"
                    // text.
                    if (active.Contains(target)) reference = Path(target);
                    else warnings.Add("Rimando da «" + Path(definition.Id) + "» a «"
                        + Path(target) + "» non incluso: destinazione senza risultati.");
                }
                // Only active entries reach this point. An entry with search text but no results
                // is active only through a descendant, so it is shown without pages.
                if (definition.SearchText != null && result == null)
                    warnings.Add("«" + Path(definition.Id)
                        + "» compare come genitore delle sottovoci, senza occorrenze proprie.");
                var pages = Array.AsReadOnly(result?.Pages.ToArray() ?? Array.Empty<int>());
                // Only active children count, so a parent whose children all lack results is not
                // styled as a parent.
                var isParent = children[definition.Id].Any(e => active.Contains(e.Id));
                entries.Add(new DocumentStructuredIndexEntry(definition.Id, definition.Label,
                    depth, isParent, result?.Occurrences ?? 0, pages, reference,
                    definition.SearchText == null && definition.ReferenceId != null));
                Add(definition.Id, depth + 1);
            }
        }
        Add(null, 0);
        // Lists every inactive definition by its full path for the summary.
        var unresolved = definitions.Where(e => !active.Contains(e.Id)).Select(e => Path(e.Id)).ToArray();
        var document = new List<Paragraph> { new(plan.Settings.Options.Title, ParagraphStyle.Heading1) };
        foreach (var entry in entries)
        {
            var text = entry.Label;
            // E.g. pages [3, 7] give "Label — pagine 3, 7"; a single page uses "pagina".
            if (entry.Pages.Count > 0)
                text += " — " + (entry.Pages.Count == 1 ? "pagina " : "pagine ")
                    + string.Join(", ", entry.Pages.Select(p => p.ToString(CultureInfo.InvariantCulture)));
            if (entry.ReferenceLabel is { } reference)
                text += " — " + (entry.SeeOnly ? "vedi " : "vedi anche ") + reference;
            // Parents get a heading style from depth plus two, capped at nine (depth 0 gives 2).
            // Leaves use Normal; every level adds 12 to the indent.
            document.Add(new Paragraph(text, entry.IsParent ? (ParagraphStyle)Math.Min(9, entry.Depth + 2)
                : ParagraphStyle.Normal)
            { Formatting = new ParagraphFormatting(ParagraphAlignment.Left, entry.Depth * 12) });
        }
        // Normalizes again and serializes, so the JSON stored under SettingsKey is the same form
        // ReadSettings will import.
        var configurationBytes = ExportSettings(plan.Settings);
        var configuration = Encoding.UTF8.GetString(configurationBytes);
        // Ordinal sorted keys give the custom metadata a fixed order.
        var custom = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            [SourceKey] = plan.DocumentSha256,
            ["talbelix.structured-index.plan-sha256"] = plan.PlanSha256,
            [SettingsKey] = configuration,
            ["talbelix.structured-index.kind"] = "independent-hierarchical-report"
        };
        var report = new DocumentContent(plan.Settings.Options.Title, source.Author, document.ToArray())
        {
            Metadata = new DocumentMetadata(source.Metadata?.Language ?? "it",
                "Indice analitico strutturato",
                "Gruppi, sottovoci e rimandi testuali con pagine di inizio delle occorrenze"
                + " nella sorgente corrente. Rigenerare dopo le modifiche.", null, null, null, custom)
        };
        // Target i + 1 is the entry's paragraph position in document, after the title at 0. Source
        // is a local function declared below and is callable here.
        report = DocumentIndexNavigation.Attach(report, plan.DocumentSha256,
            entries.Select((entry, i) => new DocumentIndexTarget(i + 1, null,
                Source(entry.Id))).ToArray(), plan.SearchPlan.Terms,
            plan.Settings.Options.WholeWords, plan.Settings.Options.IgnoreCase);
        DocumentModel.Validate(report);
        // Collects the query indices reachable from an entry through active children and through a
        // pure "see" reference, so a group or reference points at its descendants' searches.
        // visited stops revisits; queries with no own result are skipped.
        IReadOnlyList<int> Source(string id)
        {
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var queries = new HashSet<int>();
            void Visit(string current)
            {
                if (!visited.Add(current) || !active.Contains(current)) return;
                if (plan.QueryIndex(current) is { } query && own.ContainsKey(current)) queries.Add(query);
                foreach (var child in children[current]) Visit(child.Id);
                if (byId[current] is { SearchText: null, ReferenceId: { } reference }) Visit(reference);
            }
            Visit(id);
            return queries.OrderBy(value => value).ToArray();
        }
        // Plain-text listing with 1-based levels, added to the summary after the fixed
        // explanation.
        var preview = string.Join("\n", entries.Select(e =>
        $"Livello {e.Depth + 1}. {e.Label}. " + (e.Pages.Count > 0
            ? "Pagine " + string.Join(", ", e.Pages) + ". " : "")
            + (e.ReferenceLabel is { } r ? (e.SeeOnly ? "Vedi " : "Vedi anche ") + r + "." : "")));
        var summary = $"Voci incluse: {entries.Count}. Voci definite: {definitions.Count}. "
            + $"Ricerche distinte: {plan.SearchPlan.Terms.Count}. "
            + $"Occorrenze per ricerca: {plan.SearchPlan.Occurrences.Count}.\n"
            + "Gruppi e genitori senza occorrenze proprie non ricevono pagine inventate. "
            + "Ogni sottovoce conserva le pagine delle sue occorrenze; i rimandi sono testuali. "
            + "Ordinamento italiano fra voci dello stesso gruppo.\n"
            + "La configurazione è conservata nella copia e si può salvare o ricaricare separatamente. "
            + "Il rapporto resta indipendente e richiede una rigenerazione dopo modifiche alla "
            + "sorgente o all'impaginazione.\n\n" + preview
            + (unresolved.Length > 0 ? "\n\nVoci senza risultati o destinazione attiva: "
                + string.Join("; ", unresolved) + "." : "")
            + (warnings.Count > 0 ? "\n\n" + string.Join("\n", warnings) : "");
        return new DocumentStructuredIndexPreview(plan.DocumentSha256, plan.PlanSha256,
            report, entries, unresolved, warnings, summary);
    }

    /// <summary>Rivaluta sorgente e configurazione prima di restituire una copia.</summary>
    public static DocumentContent Apply(DocumentContent current, DocumentStructuredIndexPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Compares the current source fingerprint with the one recorded at preview; any change
        // since then makes the pages stale, so it throws.
        if (DocumentContents.Fingerprint(current) != preview.DocumentSha256)
            throw new InvalidDataException(
                "La sorgente è cambiata dopo l'anteprima dell'indice strutturato: rigenerare ricerca e pagine.");
        var result = preview.CreateCopy(); DocumentModel.Validate(result); return result;
    }
}
