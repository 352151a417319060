/*
 * Turns editor input into Italian Braille output on the Mac side: it loads and checks the bundled
 * liblouis profile, reads saved work projects, and rebuilds options from them. It parses the
 * semicolon-separated editorial rows and returns anonymous result objects shaped as { ok, result }
 * or { ok, data }. Configuration() is resolved before any project is read, because ReadProject
 * checks the project against that profile. Structure() merges the option toggles over a saved
 * structure. Prepare and LoadCompositionModel both depend on it, so composition models and
 * projects carry the same table and hyphenation settings.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

using DocumentContent = Talbelix.Documenti.Core.DocumentContent;

static class MacBraille {
    /// <summary>
    /// Per-thread override of the Braille profile: each thread starts with null and falls back to
    /// the bundled profile until it assigns its own value here.
    /// </summary>
    [ThreadStatic] internal static LibLouisConfiguration? Runtime;
    internal static LibLouisConfiguration Configuration() {
        // An override is validated again on every call rather than once at assignment.
        if (Runtime is { } runtime) {
            Program.ValidateBrailleConfiguration(runtime);
            return runtime;
        }
        return BundledConfiguration();
    }
    /// <summary>
    /// Reads manifest.json from the Braille folder beside the application and accepts only the
    /// expected library, the expected main table and exactly eight tables. Every table file and the
    /// library must hash to the SHA-256 recorded in the manifest.
    /// </summary>
    internal static LibLouisConfiguration BundledConfiguration() {
        var dir = Path.Combine(AppContext.BaseDirectory, "Braille");
        var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(Path.Combine(dir, "manifest.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Profilo Braille assente.");
        // Keys must be bare file names, so each table path built below stays inside the tables
        // folder.
        if (manifest.Library != "liblouis.20.dylib" || manifest.MainTable != "talbelix-it6.utb" || manifest.Tables.Count != 8 || manifest.Tables.Keys.Any(k => Path.GetFileName(k) != k))
            throw new InvalidDataException("Profilo Braille non valido.");
        foreach (var item in manifest.Tables)
            if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, "tables", item.Key)))).Equals(item.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Tabella Braille modificata: " + item.Key);
        if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, manifest.Library)))).Equals(manifest.LibrarySha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Libreria Braille modificata.");
        // The fourth argument is the main table's own digest, looked up by its name among the
        // eight tables.
        return new LibLouisConfiguration(Path.Combine(dir, manifest.Library), manifest.LibrarySha256, Path.Combine(dir, "tables"), manifest.Tables[manifest.MainTable], manifest.Tables, manifest.MainTable);
    }
    internal static BrailleWorkProject ReadProject(string data, LibLouisConfiguration configuration) {
        var bytes = Convert.FromBase64String(data);
        // The limit applies to the decoded bytes, not to the Base64 text.
        if (bytes.Length > BrailleWorkProjects.MaximumBytes) throw new InvalidDataException("Progetto Braille oltre16MiB.");
        using var stream = new MemoryStream(bytes, false);
        var project = BrailleWorkProjects.Read(stream);
        // A project written under a different Braille profile is rejected here rather than
        // translated with the current tables.
        BrailleWorkProjects.RequireMatchingProfile(project, configuration);
        return project;
    }
    /// <summary>
    /// Splits text into non-blank lines and each line into exactly columns fields. The last field
    /// keeps any further semicolons, so with columns 2 "4;Pag. 12; a" gives ["4", "Pag. 12; a"].
    /// Fewer fields throw, for example "3;12" when four are needed. Lines are yielded lazily, so
    /// these errors surface when the caller enumerates, such as at ToArray.
    /// </summary>
    static IEnumerable<string[]> Rows(string text, int columns, int limit) {
        if (text.Length > 1_000_000) throw new InvalidDataException("Specifiche editoriali oltre un milione di caratteri.");
        var count = 0;
        // CRLF is folded first so a lone CR does not leave empty lines between CR and LF; blank
        // lines neither count toward limit nor fail the column check.
        foreach (var line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(l => !string.IsNullOrWhiteSpace(l))) {
            if (++count > limit) throw new InvalidDataException("Troppe selezioni editoriali.");
            var value = line.Split(';', columns);
            if (value.Length != columns) throw new InvalidDataException("Numero di colonne editoriali non valido.");
            yield return value;
        }
    }
    /// <summary>
    /// NumberStyles.None accepts digits only: "-1", "+3" and "1,000" throw, while "007" gives 7.
    /// Values above int.MaxValue fail TryParse and throw the same error.
    /// </summary>
    static int Number(string s) => int.TryParse(s.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
        ? n : throw new InvalidDataException("Le posizioni editoriali richiedono numeri interi non negativi.");
    /// <summary>
    /// Maps the three Italian shortcuts to profile ids; any other value passes through trimmed, so
    /// ids written back by Options round-trip unchanged.
    /// </summary>
    static string Profile(string value) => value.Trim() switch {
        "italiano" => "it-literary-6", "matematica" => "it-math-linear-6", "celle" => "unicode-cells-6", var other => other };
    /// <summary>
    /// Rebuilds editor options from a saved project. Contexts, abbreviation points and original
    /// pages are turned back into the row text that Rows parses, with four, two and two fields per
    /// line. A missing Contexts or Review section becomes empty text.
    /// </summary>
    internal static MacBrailleOptions Options(BrailleWorkProject project, string payload) {
        var saved = project.Data;
        var layout = saved.Layout; var structure = saved.Structure; var selection = saved.Selection;
        return new MacBrailleOptions(
            layout.CellsPerLine, layout.LinesPerPage, layout.LeftMargin, layout.RightMargin,
            layout.TopMargin, layout.BottomMargin, layout.FirstPageNumber,
            structure.FirstLineIndent, structure.ListIndentPerLevel, layout.PageNumbers,
            layout.Duplex, false, true, structure.ParallelTables == true,
            structure.ItalianHyphenation == true, layout.Header,
            string.Join("\n", saved.Contexts?.Ranges.Select(r => $"{r.Paragraph};{r.CharacterOffset};{r.Length};{r.ProfileId}") ?? []),
            string.Join("\n", saved.Review?.AbbreviationPoints.Select(r => $"{r.Paragraph};{r.CharacterOffset}") ?? []),
            string.Join("\n", saved.Review?.OriginalPages?.Select(r => $"{r.Paragraph};{r.Label}") ?? []),
            selection.PageRange, (int)selection.Parity, selection.ReverseOrder, selection.Copies, selection.Collate,
            payload,
            null);
    }
    /// <summary>
    /// Builds a composition model from the current layout and a fresh structure with no saved
    /// basis, then returns its serialized bytes as Base64.
    /// </summary>
    internal static object SaveCompositionModel(MacBrailleOptions options, int limit, bool frontMatter) {
        var model = BrailleCompositionModels.Create(new BrailleLayoutOptions(options.CellsPerLine, options.LinesPerPage,
            options.LeftMargin, options.RightMargin, options.TopMargin, options.BottomMargin, options.Header,
            options.PageNumbers, options.Duplex, options.FirstPageNumber), Structure(options, null), limit, frontMatter);
        return new { ok = true, data = Convert.ToBase64String(BrailleCompositionModels.Serialize(model)) };
    }
    internal static object LoadCompositionModel(string data, DocumentContent source, MacBrailleOptions current,
        bool fromWinTalBra, int pagesPerVolume, bool volumeFrontMatter) {
        // 174,764 is the Base64 length of exactly 128 KiB: ceil(131072 / 3) × 4 = 43691 × 4.
        if (data.Length > 174_764) throw new InvalidDataException("Il modello supera 128 KiB.");
        using var stream = new MemoryStream(Convert.FromBase64String(data), false);
        WinTalBraCompositionImport? imported = null;
        // For the fromWinTalBra format, the reader needs a context model built from the current
        // options and volume settings; otherwise the native reader consumes the same stream.
        if (fromWinTalBra) {
            var context = BrailleCompositionModels.Create(new BrailleLayoutOptions(current.CellsPerLine, current.LinesPerPage,
                current.LeftMargin, current.RightMargin, current.TopMargin, current.BottomMargin, current.Header,
                current.PageNumbers, current.Duplex, current.FirstPageNumber), Structure(current, null),
                pagesPerVolume, volumeFrontMatter);
            imported = WinTalBraCompositionModels.Read(stream, context);
        }
        var model = imported?.Model ?? BrailleCompositionModels.Read(stream);
        var layout = model.Layout;
        // Table column widths are not taken from the model: the current ones are kept and checked
        // against the loaded layout's text width. For example, 40 cells minus margins of 2 and 1
        // leaves 37.
        var tableWidths = current.Advanced?.TableColumnWidths;
        BrailleTableWidths.ValidateForSource(source, tableWidths, layout.CellsPerLine - layout.LeftMargin - layout.RightMargin);
        var structure = model.Structure with { TableColumnWidths = tableWidths };
        return new {
            ok = true, result = new {
                options = current with {
                    CellsPerLine = layout.CellsPerLine, LinesPerPage = layout.LinesPerPage,
                    LeftMargin = layout.LeftMargin, RightMargin = layout.RightMargin,
                    TopMargin = layout.TopMargin, BottomMargin = layout.BottomMargin,
                    FirstPageNumber = layout.FirstPageNumber, PageNumbers = layout.PageNumbers,
                    Duplex = layout.Duplex, Header = layout.Header, FirstLineIndent = structure.FirstLineIndent,
                    ListIndent = structure.ListIndentPerLevel, ItalianHyphenation = structure.ItalianHyphenation == true,
                    ParallelTables = structure.ParallelTables == true,
                    Advanced = MacBrailleAdvanced.From(structure)
                }, pagesPerVolume = model.PagesPerVolume, volumeFrontMatter = model.VolumeFrontMatter,
                bookSummary = imported?.Summary, bookSha256 = imported?.SourceSha256
            }
        };
    }
    public static object Prepare(DocumentContent original, string sourceHash, MacBrailleOptions o,
        int? volumePageLimit = null, bool includeVolumePef = false, bool frontMatter = false,
        bool reviewProof = false, bool productionArchive = false) {
        // Only the structured flow is accepted; otherwise the call throws before any profile or
        // project is read.
        if (!o.Structured) throw new InvalidDataException("La preparazione Mac richiede il flusso strutturato per conservare i contenuti.");
        var configuration = Configuration();
        var existing = o.ExistingProject is null ? null : ReadProject(o.ExistingProject, configuration);
        // Saved context and mark positions are paragraph and character offsets into the saved
        // source, so a source with a different model hash is refused rather than remapped.
        if (existing is not null && Program.ModelHash(existing.Data.Source) != Program.ModelHash(original))
            throw new InvalidDataException("Il documento è cambiato rispetto al progetto: rivedi contesti e marcature sulla nuova sorgente, senza riusare posizioni obsolete.");
        var content = original;
        var warnings = new List<string>();
        if (o.ReadingCopy) {
            // A reading copy replaces the document, so offsets typed against the original would
            // point into different text; such rows and existing projects are refused here.
            if (existing is not null || !string.IsNullOrWhiteSpace(o.ContextRanges) || !string.IsNullOrWhiteSpace(o.AbbreviationPoints) || !string.IsNullOrWhiteSpace(o.OriginalPages)) throw new InvalidDataException("Crea prima la copia di lettura dal menu Documento; poi scegli contesti e marcature su quella copia.");
            var copy = BrailleReadingCopies.Prepare(original); content = copy.Document; warnings.Add(copy.Describe()); warnings.AddRange(copy.Warnings);
        }
        var layout = new BrailleLayoutOptions(o.CellsPerLine, o.LinesPerPage, o.LeftMargin, o.RightMargin,
            o.TopMargin, o.BottomMargin, o.Header, o.PageNumbers, o.Duplex, o.FirstPageNumber);
        // The saved project's structure, when present, is the basis the option toggles are merged
        // over.
        var structure = Structure(o, existing?.Data.Structure);
        var marks = Rows(o.AbbreviationPoints, 2, BrailleEditorialReviewService.MaximumPoints).Select(r => new BrailleAbbreviationPoint(Number(r[0]), Number(r[1]))).ToArray();
        var pages = Rows(o.OriginalPages, 2, BrailleEditorialReviewService.MaximumPoints).Select(r => new BrailleOriginalPageStart(Number(r[0]), r[1])).ToArray();
        var ranges = Rows(o.ContextRanges, 4, BrailleContexts.MaximumRanges).Select(r => new BrailleContextRange(Number(r[0]), Number(r[1]), Number(r[2]), Profile(r[3]))).ToArray();
        // A review or context set is built whenever rows were given or the saved project already
        // had one. This way a project that had a review still gets a review object after all of
        // its points are removed.
        var review = marks.Length == 0 && pages.Length == 0 && existing?.Data.Review is null ? null
            : BrailleEditorialReviewService.Create(content, marks, pages);
        var contexts = ranges.Length == 0 && existing?.Data.Contexts is null ? null
            : BrailleContexts.Create(content, ranges);
        var selection = new BraillePrintSelection(o.PageRange, (BraillePageParity)o.Parity, o.ReverseOrder,
            o.Copies, o.Collate);
        var prepared = new BrailleStructuredDocumentService().PreparePaginated(content, configuration, layout,
            structure, review, contexts);
        // Three exclusive outputs follow, each returning early: a proof or archive (the archive
        // wins if both flags are set), then a volume plan, and otherwise the full BRF, PEF and
        // project output. Only the last one serializes a work project.
        if (reviewProof || productionArchive) {
            var bytes = productionArchive
                ? BrailleProductionArchive.Create(prepared, content, o.PageRange)
                : Encoding.UTF8.GetBytes(BrailleProofHtml.Create(prepared, content, o.PageRange));
            // outputHash is the uppercase SHA-256 hex of exactly the bytes returned in proof.
            return new { ok = true, result = new { sourceHash, outputHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), proof = Convert.ToBase64String(bytes) } };
        }
        if (volumePageLimit is { } limit) {
            var volumePlan = frontMatter ? BrailleVolumes.PlanWithFrontMatter(prepared, content, limit, configuration)
                : BrailleVolumes.Plan(prepared, content, limit);
            var title = string.IsNullOrWhiteSpace(original.Title) ? "Documento Braille in volumi" : original.Title;
            return new { ok = true, result = new { sourceHash, volumeCount = volumePlan.Volumes.Count, report = volumePlan.Describe(),
                preview = includeVolumePef ? Convert.ToBase64String(Encoding.UTF8.GetBytes(new BrailleExportService().ToPefVolumes(volumePlan, title))) : null } };
        }
        // Page range, parity, order, copies and collation are applied here, so BRF, PEF and the
        // page counts below describe the print plan, not the unselected pagination.
        var printPlan = BraillePrintPlanBuilder.Build(prepared, selection);
        var exports = new BrailleExportService();
        var document = printPlan.Document;
        var brf = exports.ToBrf(document, configuration, BraillePrinterProfile.GenericBrf(document.Options));
        var pef = exports.ToPef(document, string.IsNullOrWhiteSpace(original.Title) ? "Documento Braille" : original.Title, "urn:syvolor:" + sourceHash, "it");
        // The project stores content, the reading copy when one was made, together with the
        // profile and any device profile from the saved project.
        var project = BrailleWorkProjects.Create(content, layout, structure, selection, review, configuration,
            existing?.Data.DeviceProfile, contexts);
        var projectBytes = BrailleWorkProjects.Serialize(project);
        warnings.Add(
            $"Pagine originali: {prepared.Pages.Count}. Pagine nel piano: {printPlan.Document.Pages.Count}. Celle per riga: {o.CellsPerLine}. Righe per pagina: {o.LinesPerPage}. Liblouis {prepared.TranslationReport.LibraryVersion}; carattere nativo {prepared.TranslationReport.NativeCharacterSize} byte.");
        warnings.Add($"Contesti selezionati: {ranges.Length}. Punti di abbreviazione: {marks.Length}. Pagine del libro originale: {pages.Length}.");
        warnings.AddRange(printPlan.Warnings);
        warnings.AddRange(prepared.TranslationReport.Warnings);
        warnings.AddRange(prepared.Warnings);
        warnings.Add("Rivedi testo, impaginazione e rapporto prima della consegna. Il progetto conserva sorgente, impostazioni e revisioni, senza stampanti di sistema o risultati memorizzati. BRF generico: nessun invio hardware eseguito.");
        return new {
            ok = true,
            result = new {
                sourceHash,
                noticeMarkdown = string.Join("\n\u000C\n", printPlan.Document.Pages.Select(p =>
                    string.Join("\n", p.Rows.Select(r => r.Cells)))),
                preview = printPlan.Document.CoordinatePreview(),
                diagnostics = string.Join("\n", warnings.Distinct()),
                brf = Convert.ToBase64String(brf.Bytes),
                pef = Convert.ToBase64String(Encoding.UTF8.GetBytes(pef)),
                project = Convert.ToBase64String(projectBytes),
                projectHash = project.DataSha256,
                pages = printPlan.Document.Pages.Count,
                liblouis = prepared.TranslationReport.LibraryVersion,
                cellBytes = prepared.TranslationReport.NativeCharacterSize,
                originalText = string.Join("\n", content.Paragraphs.Select(p => p.Text))
            }
        };
    }
    /// <summary>
    /// Merges the option toggles over basis, or over a default structure when there is none.
    /// Indents are always taken from the options. Each grouped toggle rewrites its dependent flags
    /// only when there is no basis or when it differs from the basis, where null counts as false.
    /// For example, with basis hyphenation true and table-cell hyphenation false, keeping
    /// hyphenation on leaves the table cells off, while turning it off sets both to false.
    /// </summary>
    internal static BrailleStructureOptions Structure(MacBrailleOptions o, BrailleStructureOptions? basis) {
        var data = basis ?? new BrailleStructureOptions(2, 2, true, true, true);
        data = data with { FirstLineIndent = o.FirstLineIndent, ListIndentPerLevel = o.ListIndent };
        if (basis is null || o.ItalianHyphenation != data.ItalianHyphenation.GetValueOrDefault())
            data = data with {
                ItalianHyphenation = o.ItalianHyphenation,
                TableCellHyphenation = o.ItalianHyphenation
            };
        // One parallel-tables toggle drives seven table flags together, with the same rule of
        // changing them only when the toggle differs from the basis.
        if (basis is null || o.ParallelTables != data.ParallelTables.GetValueOrDefault())
            data = data with {
                ParallelTables = o.ParallelTables,
                RepeatTableHeaders = o.ParallelTables,
                HorizontalTableMerges = o.ParallelTables,
                VerticalTableMerges = o.ParallelTables,
                TableMathematics = o.ParallelTables,
                TableMixedMathematics = o.ParallelTables,
                TableRowContinuation = o.ParallelTables
            };
        // Advanced settings, when present, are applied last and may override anything set above.
        return o.Advanced?.Apply(data) ?? data;
    }
    /// <summary>
    /// Manifest shape read from manifest.json with case-insensitive property names; Tables maps
    /// each table file name to its SHA-256 hex digest.
    /// </summary>
    private sealed record Manifest(string Library, string LibrarySha256, string MainTable, Dictionary<string, string> Tables);
}
