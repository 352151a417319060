/*
 * Serves requests from a Mac front end, one handler per operation: accessibility review, reading
 * view, Braille preview and composition, Liblouis configuration checks, eBiblos recovery,
 * plain-text transformations and OCR batch cleanup. Most handlers rebuild the document from its
 * snapshot and recompute its model hash before doing any work; a hash that differs from the
 * caller's expected value aborts the request. Failures are raised as InvalidDataException with a
 * user-facing Italian message, and successes return anonymous objects with ok = true. Batch
 * cleanup runs in steps: "prepare" writes a gzip plan to a private temporary folder and returns
 * its path and hash, and "detail" and "save" re-read that plan only after checking both.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using Talbelix.Documenti.Core.Import;
internal static partial class Program
{
    /// <summary>
    /// 64 MiB (67,108,864 bytes), the largest compressed plan file ReadBatch accepts; the expanded
    /// size has its own cap there.
    /// </summary>
    private const int Limit = 64 * 1024 * 1024;
    /// <summary>
    /// Refuses to review a snapshot whose recomputed hash differs from the one the caller last saw,
    /// so the report always describes the document the user has open.
    /// </summary>
    private static object AccessibilityReview(Request request)
    {
        var content = ReadSnapshot(request.Snapshot ?? throw new InvalidDataException("Documento assente."));
        if (request.ExpectedModelSha256 != ModelHash(content)) throw new InvalidDataException("Il documento è cambiato. Ripeti il controllo.");
        return new { ok = true, review = DocumentAccessibility.Review(content) };
    }
    /// <summary>
    /// When the request names an existing project, that project is read with the current Liblouis
    /// configuration, and its source document must hash the same as the open document. Otherwise
    /// the project's structure would be mixed with different text. Without a project, the structure
    /// is built from the options alone.
    /// </summary>
    private static object BrailleAdvanced(Request r)
    {
        var content = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
        if (ModelHash(content) != r.ExpectedModelSha256) throw new InvalidDataException("Documento cambiato: riapri la composizione Braille.");
        var options = r.BrailleOptions ?? new MacBrailleOptions(40, 25, 1, 1, 0, 0, 1, 2, 2, true, false, false, true, false, false, "", "", "", "", "", 0, false, 1, true, null, null);
        var project = options.ExistingProject == null ? null : MacBraille.ReadProject(options.ExistingProject, MacBraille.Configuration());
        if (project is not null && ModelHash(project.Data.Source) != ModelHash(content)) throw new InvalidDataException("Sorgente del progetto cambiata.");
        return new { ok = true, advanced = MacBrailleAdvanced.From(MacBraille.Structure(options, project?.Data.Structure)) };
    }
    /// <summary>
    /// The order matters: staleness check, then rejection of formulas, then either a checked
    /// selection or the whole document, and only then Liblouis. The returned hash is the one
    /// recomputed here, so the caller can tie the preview to this exact document state.
    /// </summary>
    private static object SimpleBraillePreview(Request r)
    {
        var content = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
        var recomputed = ModelHash(content);
        if (recomputed != r.ExpectedModelSha256) throw new InvalidDataException("Documento cambiato: ripeti l’anteprima.");
        if (DocumentMath.HasFormulas(content)) throw new InvalidDataException("Usa la preparazione Braille strutturata per le formule del documento.");
        // The default spec has Selection false, so a request without a spec transcribes the whole
        // document.
        var spec = r.TransformSpec ?? new("sort", false, 0, 0, false, false, 0);
        BrailleScientificDocumentGuard.RequireVerifiedFormulas(content);
        string source;
        if (spec.Selection)
        {
            var body = MacBodyEditing.View(content).Text; var boundaries = StringInfo.ParseCombiningCharacters(body).Append(body.Length).ToHashSet();
            // Comparing Length with body.Length - Start avoids computing Start + Length before the
            // range is known to fit. For example, with length 10, start 8 and length 3, 3 > 2
            // rejects it. Zero-length selections are refused as well.
            if (spec.Length <= 0 || spec.Start < 0 || spec.Start > body.Length || spec.Length > body.Length - spec.Start || !boundaries.Contains(spec.Start) || !boundaries.Contains(spec.Start + spec.Length)) throw new InvalidDataException("Selezione Unicode non valida.");
            source = body[spec.Start..(spec.Start + spec.Length)];
        }
        else
        {
            // A whole-document preview uses only ToPlainText. Any tables, notes, images or
            // non-empty page stories (headers and the like) would be left out silently, so they
            // force the user to select text or prepare a full text copy first.
            if (content.Tables?.Count > 0 || content.Notes?.Count > 0 || content.Images?.Count > 0 || content.PageLayout is not null && DocumentPages.Stories(content.PageLayout).Any(story => story is not null && !string.IsNullOrEmpty(DocumentPages.PlainText(story))))
                throw new InvalidDataException("Prepara una copia testuale completa per note,tabelle,immagini e testate oppure seleziona esplicitamente un tratto di testo.");
            EbiblosNestedRecovery.RequireAutomaticPreparationAllowed(content);
            EbiblosRecoveryLedgerService.RequireNoUnresolvedContexts(content);
            source = content.ToPlainText();
        }
        // Catches both an empty selection body and a document with only whitespace, before
        // Liblouis is loaded.
        if (string.IsNullOrWhiteSpace(source)) throw new InvalidDataException("Nessun testo da trascrivere.");
        var result = new BraillePreparationService().Prepare(source, MacBraille.Configuration());
        return new { ok = true, preview = new { modelSha256 = recomputed, plainText = source, braille = result.UnicodeText, libraryVersion = result.Report.LibraryVersion, cellSize = result.Report.NativeCharacterSize, warnings = result.Report.Warnings } };
    }
    /// <summary>
    /// Checks a Liblouis configuration without loading the library. Both paths must be absolute,
    /// the library must carry a .dylib extension, and the manifest must hold 1 to 1024 entries,
    /// including the main table with the declared digest (case-insensitive). Each listed file is
    /// then hashed against its manifest entry.
    /// </summary>
    internal static void ValidateBrailleConfiguration(LibLouisConfiguration c)
    {
        if (string.IsNullOrWhiteSpace(c.LibraryPath) || string.IsNullOrWhiteSpace(c.TablesDirectory) || !Path.IsPathFullyQualified(c.LibraryPath) || !Path.IsPathFullyQualified(c.TablesDirectory) || !string.Equals(Path.GetExtension(c.LibraryPath), ".dylib", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("La configurazione Mac richiede percorsi assoluti e una libreria .dylib arm64 attendibile.");
        if (c.TableSha256 is null || c.TableSha256.Count is < 1 or > 1024 || !c.TableSha256.TryGetValue(c.MainTableFileName, out var main) || !string.Equals(main, c.MainTableSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Manifest delle tabelle o digest della tabella principale non valido.");
        var directory = new DirectoryInfo(c.TablesDirectory);
        if (!directory.Exists || directory.LinkTarget is not null) throw new InvalidDataException("Cartella delle tabelle non valida.");
        // Running size of every verified file, shared by the local Verify calls; the library and
        // all tables together may not exceed 192 MiB.
        long total = 0;
        void Verify(string path, string expected, long maximum)
        {
            // A file is accepted only if it exists, is not a link, fits its own cap, has an
            // expected digest of exactly 64 hex characters and matches its SHA-256. Its size is
            // added to the total only after it passes.
            var info = new FileInfo(path); if (!info.Exists || info.LinkTarget is not null || info.Length > maximum || expected is null || expected.Length != 64 || expected.Any(ch => !Uri.IsHexDigit(ch)) || !string.Equals(FileHash(path), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Dipendenza Liblouis assente, oltre limite o modificata: {Path.GetFileName(path)}"); total += info.Length; if (total > 192L * 1024 * 1024) throw new InvalidDataException("Configurazione Liblouis oltre il limite complessivo.");
        }
        // The library is checked first with a 128 MiB cap; each table then gets 8 MiB.
        Verify(c.LibraryPath, c.LibrarySha256, 128L * 1024 * 1024);
        foreach (var item in c.TableSha256)
        {
            // Table names may only use ASCII letters, digits, '.', '-' and '_', and may not be "."
            // or "..". With no separator allowed, Path.Combine keeps every table directly inside
            // TablesDirectory.
            if (item.Key is "." or ".." || string.IsNullOrWhiteSpace(item.Key) || item.Key.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch is not '.' and not '-' and not '_')) throw new InvalidDataException("Nome tabella non valido.");
            Verify(Path.Combine(c.TablesDirectory, item.Key), item.Value, 8L * 1024 * 1024);
        }
    }
    /// <summary>
    /// Format picks the source: "inspect" decodes a base64 JSON configuration sent by the caller,
    /// "bundled" uses the bundled one, and any other value uses the current one. Only "probe"
    /// actually loads the native library, by transcribing "a"; every other format stops after the
    /// file and digest checks.
    /// </summary>
    private static object BrailleConfiguration(Request r)
    {
        LibLouisConfiguration c;
        if (r.Format == "inspect")
        {
            var bytes = Convert.FromBase64String(r.Data ?? throw new InvalidDataException("Configurazione assente."));
            // The limit applies to the decoded bytes, after Convert.FromBase64String has already
            // run.
            if (bytes.Length > 1024 * 1024) throw new InvalidDataException("Configurazione oltre un MiB.");
            c = JsonSerializer.Deserialize<LibLouisConfiguration>(bytes, Json) ?? throw new InvalidDataException("Configurazione non leggibile.");
        }
        else c = r.Format == "bundled" ? MacBraille.BundledConfiguration() : MacBraille.Configuration();
        ValidateBrailleConfiguration(c);
        string proof = $"Libreria: {c.LibraryPath}\nSHA256: {c.LibrarySha256}\nTabelle: {c.TablesDirectory}\nTabella principale: {c.MainTableFileName}\nDipendenze con impronta: {c.TableSha256.Count}.\n";
        if (r.Format == "probe") { var probe = new BraillePreparationService().Prepare("a", c); proof += $"\nVerifica effettiva: Liblouis {probe.Report.LibraryVersion}; carattere nativo {probe.Report.NativeCharacterSize} byte.\n"; }
        else proof += "\nFile e impronte verificati senza caricare una nuova libreria nativa.\n";
        proof += "La configurazione è locale e vale per la sessione. Il Core supporta il profilo letterario italiano a sei punti previsto; le tabelle devono dichiararlo. I digest verificano i file e non attestano l’affidabilità del loro autore. Nessuna stampante è stata inviata o collaudata da questa verifica.";
        return new { ok = true, configuration = c, proof };
    }
    /// <summary>
    /// Handles three operations: "ebiblos-subdocuments" (catalog), "ebiblos-subdocument-copy"
    /// (standalone copy of one item) and "ebiblos-reconstruction". The open copy is optional, but
    /// when given it must match the expected hash. Geometry reconstruction needs only that copy;
    /// every other path needs the original source bytes with a matching SHA-256.
    /// </summary>
    private static object EbiblosReconstruction(Request request)
    {
        var spec = request.EbiblosSpec ?? new MacEbiblosSpec("manual", null, null, true, null, 0, true);
        Talbelix.Documenti.Core.DocumentContent? parent = null;
        if (request.Snapshot is not null)
        {
            parent = ReadSnapshot(request.Snapshot);
            if (request.ExpectedModelSha256 != ModelHash(parent)) throw new InvalidDataException("La copia aperta è cambiata: ripeti il recupero.");
        }
        if (request.Operation == "ebiblos-reconstruction" && spec.Mode == "geometry")
        {
            if (parent is null) throw new InvalidDataException("Apri prima il documento principale recuperato.");
            var before = EbiblosPageGeometryRecovery.Preview(parent);
            // C# evaluates arguments left to right, so From receives the old document first and
            // the applied one second. The assignment also leaves the new document in parent, which
            // the local Reconstruction function reads for the returned model and hash.
            return Reconstruction(EbiblosReconstructionReport.From(parent, parent = EbiblosPageGeometryRecovery.Apply(parent, before), "geometry"), before.Description);
        }
        // 45,000,000 base64 characters decode to at most 33,750,000 bytes, so the tighter 32 MiB
        // (33,554,432 bytes) byte check that follows still matters.
        if (spec.SourceData is null || spec.SourceData.Length > 45_000_000) throw new InvalidDataException("Sorgente eBiblos assente o oltre il limite.");
        var bytes = Convert.FromBase64String(spec.SourceData);
        if (bytes.Length > 33_554_432) throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        // Convert.ToHexString yields uppercase hex. The comparison with SourceSha256 ignores case,
        // but the linked-identity check below uses plain string equality.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        if (!string.Equals(hash, spec.SourceSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("La sorgente selezionata è cambiata.");
        // A linked request must come from the same original as the open copy, whose recorded
        // source identity has to equal this hash.
        if (spec.Linked)
        {
            if (parent is null || EbiblosPageStoryReconstruction.ParentSourceIdentity(parent) != hash) throw new InvalidDataException("L’originale selezionato non corrisponde alla copia principale aperta.");
        }
        var catalog = EbiblosSubdocumentRecovery.FromBytes(bytes, hash);
        if (request.Operation == "ebiblos-subdocuments")
            return new
            {
                ok = true,
                catalog = new
                {
                    sourceSha256 = hash,
                    isolatedSubdocuments = spec.Linked,
                    skippedItems = catalog.SkippedItems,
                    text = catalog.ToText(),
                    items = catalog.Items.Select(i => new { i.Id, i.Name, state = (int)i.State, i.Reason, i.HasCopy, i.RecordNumber, i.SourceByteOffset, i.SourceByteLength, i.SourceSha256 }).ToArray()
                }
            };
        if (request.Operation == "ebiblos-subdocument-copy")
        {
            // The catalog is rebuilt from the verified bytes on every request, so the occurrence
            // id is looked up fresh. SingleOrDefault also throws if the id matches more than one
            // item.
            var item = catalog.Items.SingleOrDefault(i => i.Id == spec.OccurrenceId) ?? throw new InvalidDataException("Sottodocumento non presente nel catalogo.");
            var copy = item.CreateCopy();
            return Describe(copy, ["Copia indipendente del sottodocumento; provenienza e registro originali conservati. Nessuna assegnazione alla pagina del documento principale.", item.Reason]);
        }
        // Past this point the only operation left is a linked reconstruction on an open copy;
        // unknown operations end here too.
        if (request.Operation != "ebiblos-reconstruction" || parent is null || !spec.Linked) throw new InvalidDataException("La ricostruzione richiede la copia principale e la sua sorgente verificata.");
        // "manual" needs a Destination that is a defined ReconstructedPageStory value, and a null
        // OccurrenceId becomes "". "recognized" picks the rich or plain preview from Rich, and any
        // other mode or destination is rejected.
        var preview = spec.Mode switch
        {
            "manual" when Enum.IsDefined(typeof(ReconstructedPageStory), spec.Destination) => spec.Rich
                ? EbiblosPageStoryReconstruction.PreviewRich(parent, catalog, spec.OccurrenceId ?? "", (ReconstructedPageStory)spec.Destination)
                : EbiblosPageStoryReconstruction.Preview(parent, catalog, spec.OccurrenceId ?? "", (ReconstructedPageStory)spec.Destination),
            "recognized" when !spec.Rich => EbiblosPageStoryReconstruction.PreviewRecognizedStories(parent, catalog),
            "recognized" => EbiblosPageStoryReconstruction.PreviewRecognizedRichStories(parent, catalog),
            _ => throw new InvalidDataException("Modalità o destinazione di ricostruzione non valida.")
        };
        return Reconstruction(EbiblosReconstructionReport.From(parent, parent = EbiblosPageStoryReconstruction.Apply(parent, preview), spec.Mode), preview.Description);
        // A local function that captures parent, so it must be called only after parent has been
        // reassigned to the applied document. The report's own description is appended to the
        // preview's description when present.
        object Reconstruction(
            EbiblosReconstructionReport report,
            string sourceDescription) => new
            {
                ok = true,
                reconstruction = new
                {
                    provider = report.Provider,
                    strategy = report.Strategy,
                    status = report.Status,
                    confidence = report.Confidence,
                    pageIndex = report.PageIndex,
                    bodyBlockIndex = report.BodyBlockIndex,
                    usedEvidenceLengthUnits = report.UsedEvidenceLengthUnits,
                    appliedLengthUnits = report.AppliedLengthUnits,
                    story = report.Story,
                    estimate = report.Estimate,
                    rebaselineRuns = report.RebaselineRuns,
                    archivedRuns = report.ArchivedOriginalRuns,
                    message = report.Message,
                    description = string.IsNullOrWhiteSpace(report.Description) ? sourceDescription : $"{sourceDescription} {report.Description}",
                    model = Snapshot(parent!),
                    modelSha256 = ModelHash(parent!)
                }
            };
    }
    /// <summary>
    /// Paragraph texts from the accessible projection are joined with a blank line between them;
    /// projection warnings are passed through unchanged.
    /// </summary>
    private static object ReadingView(Request r)
    {
        var content = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
        if (r.ExpectedModelSha256 != ModelHash(content)) throw new InvalidDataException("Documento cambiato: ripeti la lettura.");
        var result = AccessibleTextProjection.Project(content);
        return new { ok = true, text = string.Join("\n\n", result.Document.Paragraphs.Select(p => p.Text)), warnings = result.Warnings };
    }
    /// <summary>
    /// Returns a new document rather than editing the snapshot. The response carries both the
    /// original hash and the output's hash and snapshot, so the caller can check which state the
    /// result came from.
    /// </summary>
    private static object TextTransformation(Request r)
    {
        var content = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
        var recomputed = ModelHash(content);
        if (recomputed != r.ExpectedModelSha256) throw new InvalidDataException("Il documento è cambiato.");
        var spec = r.TransformSpec ?? new("sort", false, 0, 0, false, false, 0);
        DocumentContent output; string original, processed; List<string> warnings = [];
        if (spec.Mode == "tabs")
        {
            // Tab preparation rewrites the whole document, so a selection is refused, as is a
            // Separator value outside TabFieldSeparator.
            if (spec.Selection || !Enum.IsDefined(typeof(TabFieldSeparator), spec.Separator)) throw new InvalidDataException("Le tabulazioni richiedono il documento completo e un separatore valido.");
            var tabs = TabularTextPreparation.Prepare(content, (TabFieldSeparator)spec.Separator);
            output = tabs.Document; warnings.AddRange(tabs.Warnings); warnings.Add($"TAB sostituiti: {tabs.ReplacedTabs}. Paragrafi interessati: {tabs.AffectedParagraphs}."); original = content.ToPlainText(); processed = output.ToPlainText();
        }
        else
        {
            original = content.ToPlainText();
            // Without a selection, original stays the full plain text. With one, it becomes the
            // checked slice of the body text, using the same grapheme-boundary rule as the Braille
            // preview.
            if (spec.Selection)
            {
                var body = MacBodyEditing.View(content).Text; var boundaries = StringInfo.ParseCombiningCharacters(body).Append(body.Length).ToHashSet();
                if (spec.Length <= 0 || spec.Start < 0 || spec.Start > body.Length || spec.Length > body.Length - spec.Start || !boundaries.Contains(spec.Start) || !boundaries.Contains(spec.Start + spec.Length)) throw new InvalidDataException("Selezione Unicode non valida.");
                original = body[spec.Start..(spec.Start + spec.Length)];
            }
            // Case changes use it-IT rules, and sorting passes its options straight through; any
            // other mode name is rejected before output is built.
            processed = spec.Mode switch
            {
                "sort" => TextUtilities.SortLinesPreview(original, spec.Descending, spec.RemoveDuplicates, true).Result,
                "upper" => TextUtilities.ConvertCase(original, CaseConversion.Upper, "it-IT"),
                "lower" => TextUtilities.ConvertCase(original, CaseConversion.Lower, "it-IT"),
                "title" => TextUtilities.ConvertCase(original, CaseConversion.Title, "it-IT"),
                _ => throw new InvalidDataException("Trasformazione non riconosciuta.")
            };
            // Only the transformed text, title and author carry over into the new copy.
            output = DocumentContent.FromText(processed, content.Title, content.Author);
            warnings.Add("Nuova copia in testo semplice: formattazione, immagini, note e tabelle restano nel documento originale. Verifica il testo proposto prima di aprire la copia.");
        }
        return new { ok = true, transformation = new { originalModelSha256 = recomputed, modelSha256 = ModelHash(output), snapshot = Snapshot(output), original, processed, warnings = string.Join("\n", warnings), mode = spec.Mode } };
    }
    /// <summary>
    /// Accepts only an existing, non-link directory strictly inside the system temp folder. Adding
    /// the separator to the prefix stops a sibling such as "/tmpx/a" from passing when the temp
    /// path is "/tmp"; the comparison is ordinal, so case counts.
    /// </summary>
    private static string PrivateBatchRoot(string root)
    {
        var full = Path.GetFullPath(root ?? throw new InvalidDataException("Cartella privata assente."));
        var temp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));
        var directory = new DirectoryInfo(full);
        if (!full.StartsWith(temp + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !directory.Exists || directory.LinkTarget is not null) throw new InvalidDataException("Cartella privata del lotto non valida.");
        return full;
    }
    /// <summary>
    /// Streams the file into SHA-256 and returns uppercase hex, the form ReadBatch compares against
    /// exactly.
    /// </summary>
    private static string FileHash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
    private static OcrBatchPreview ReadBatch(MacBatchSpec s)
    {
        var root = PrivateBatchRoot(s.RootDirectory); var plan = Path.GetFullPath(s.PlanPath ?? throw new InvalidDataException("Piano assente."));
        // The plan must sit directly in the batch root, not in a subfolder, and be no larger than
        // Limit. Its hash must equal the one returned by "prepare", with case counting.
        var info = new FileInfo(plan); if (Path.GetDirectoryName(plan) != root || !info.Exists || info.LinkTarget is not null || info.Length > Limit || FileHash(plan) != s.PlanSha256) throw new InvalidDataException("Il piano privato è cambiato o non è valido.");
        using var file = File.OpenRead(plan); using var gzip = new GZipStream(file, CompressionMode.Decompress); using var bytes = new MemoryStream();
        // Decompresses in 64 KiB chunks and stops once the expanded size would pass 256 MiB, so a
        // small gzip plan cannot grow without bound in memory.
        var buffer = new byte[64 * 1024]; int read; while ((read = gzip.Read(buffer)) > 0) { if (bytes.Length + read > 256L * 1024 * 1024) throw new InvalidDataException("Piano espanso oltre il limite."); bytes.Write(buffer, 0, read); }
        return JsonSerializer.Deserialize<OcrBatchPreview>(bytes.ToArray(), BatchJson) ?? throw new InvalidDataException("Piano non leggibile.");
    }
    /// <summary>
    /// Dispatches on BatchSpec.Mode: "prepare" builds and stores a plan, "detail" shows one file,
    /// and "save" writes the accepted copies. Every mode except "prepare" first goes through
    /// ReadBatch, so a changed or moved plan fails before any use.
    /// </summary>
    private static object BatchCleanup(Request r)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Il lotto nativo richiede macOS.");
        var spec = r.BatchSpec ?? new("prepare", null, null, null, null, null, 0, null, null);
        if (spec.Mode == "prepare")
        {
            var root = PrivateBatchRoot(spec.RootDirectory); var plan = OcrBatchCleanup.PreviewFiles(spec.Paths ?? [], spec.Options ?? new(true, 40, false, false));
            // A fresh GUID name with FileMode.CreateNew means an existing file is never
            // overwritten; creation fails instead.
            var planPath = Path.Combine(root, "piano-" + Guid.NewGuid().ToString("N") + ".json.gz");
            // The using block closes the gzip and file streams before hashing and setting
            // permissions, so the returned hash covers the fully flushed plan.
            using (var file = new FileStream(planPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { using var gzip = new GZipStream(file, CompressionLevel.Fastest); JsonSerializer.Serialize(gzip, plan, BatchJson); }
            // Owner read and write only (0600).
            File.SetUnixFileMode(planPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return new
            {
                ok = true,
                plan = new
                {
                    path = planPath,
                    sha256 = FileHash(planPath),
                    rootDirectory = root,
                    files = plan.Files.Select(f => new { index = f.Index, name = Path.GetFileName(f.SourcePath), sha256 = f.SourceSha256, canAccept = f.CanAccept, error = f.Error, changes = f.Preview?.Changes.Count ?? 0 }).ToArray()
                }
            };
        }
        var batch = ReadBatch(spec);
        if (spec.Mode == "detail")
        {
            var f = batch.Files.SingleOrDefault(f => f.Index == spec.SelectedIndex) ?? throw new InvalidDataException("File non presente nel lotto.");
            // ?? binds looser than +, so a file with an Error shows only that error. Otherwise the
            // report joins the warnings and at most 2000 change lines, then adds a note when more
            // changes exist.
            const int maxRows = 2000; string report = f.Error ?? string.Join("\n", f.Preview.Warnings) + "\n" + string.Join("\n", f.Preview.Changes.Take(maxRows).Select(c => $"Riga {c.SourceLine}: {c.Operation}")) + (f.Preview.Changes.Count > maxRows ? $"\nRapporto visualizzato limitato ai primi {maxRows} cambiamenti; il salvataggio contiene il rapporto completo." : "");
            return new { ok = true, detail = new { index = f.Index, before = PreviewText(f.Preview?.OriginalText ?? ""), after = PreviewText(f.Preview?.ResultText ?? ""), report } };
        }
        if (spec.Mode == "save")
        {
            // A missing list of accepted indices is passed as empty, and a missing destination as
            // "".
            var result = OcrBatchCleanup.SaveReviewedCopies(batch, spec.AcceptedIndices ?? [], spec.Destination ?? "");
            return new { ok = true, saved = new { directory = result.Directory, reportPath = result.ReportPath, files = result.Files.Select(f => new { f.Index, f.OutputPath, f.OutputSha256, f.Error }).ToArray() } };
        }
        // Reached only after ReadBatch has already validated the plan.
        throw new InvalidDataException("Operazione lotto non riconosciuta.");
    }
}
