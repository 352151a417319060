/*
 * Routes one bridge request, chosen by its Operation string, to the matching document, Braille,
 * audio, print, OCR, index, table or text handler, and returns that handler's result as an object.
 * Most branches that act on an open document first rebuild a DocumentContent from the request's
 * snapshot and compare its ModelHash with ExpectedModelSha256, so work only runs on the revision
 * the caller last saw. Changed documents mostly return through Describe with warning lines, or as
 * a new snapshot with its hash. Failures are thrown as InvalidDataException or
 * NotSupportedException rather than returned.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using Talbelix.Documenti.Core.Import;
using Talbelix.Documenti.Core.Tactile;

internal static partial class Program
{
    /// <summary>
    /// Checks Operation against a chain of tests from top to bottom, and the first match returns.
    /// The order matters only inside groups that share one branch. In those groups the last
    /// sub-case is a fallback: "index-copy", plain "braille-prepare" and "cell-edit" are reached
    /// because nothing before them in their group returned. An Operation that matches no branch
    /// reaches the final throw.
    /// </summary>
    private static object HandleOperation(Request r)
    {
        // Saving the composition model needs no snapshot and no hash check. The same
        // MacBrailleOptions default literal is repeated in the load branch and in every Braille
        // preparation call below, so changing a default means editing each copy. The volume page
        // limit falls back to 100.
        if (r.Operation == "braille-model-save")
            return MacBraille.SaveCompositionModel(r.BrailleOptions ?? new MacBrailleOptions(40, 25, 1, 1, 0, 0, 1, 2, 2, true, false, false, true, false, false, "", "", "", "", "", 0, false, 1, true, null, null), r.VolumePageLimit ?? 100, r.VolumeFrontMatter);
        // Loading and the WinTalbra import share one path. They differ only in the boolean passed
        // to LoadCompositionModel, which is true just for "braille-model-import-wintalbra".
        if (r.Operation is "braille-model-load" or "braille-model-import-wintalbra")
        {
            // The caller's snapshot is parsed again and hashed here. A mismatch with the expected
            // hash throws before anything is loaded, so a model is never applied to a document
            // that changed after the caller read it.
            var model = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (ModelHash(model) != r.ExpectedModelSha256) throw new InvalidDataException("Il documento è cambiato.");
            return MacBraille.LoadCompositionModel(r.Data ?? throw new InvalidDataException("Modello assente."), model, r.BrailleOptions ?? new MacBrailleOptions(40, 25, 1, 1, 0, 0, 1, 2, 2, true, false, false, true, false, false, "", "", "", "", "", 0, false, 1, true, null, null), r.Operation == "braille-model-import-wintalbra", r.VolumePageLimit ?? 100, r.VolumeFrontMatter);
        }
        // These handlers receive the whole request and read their own fields from it. They are
        // tested before the generic document branches, so their Operation names must stay distinct
        // from those in the groups below.
        if (r.Operation == "braille-advanced") return BrailleAdvanced(r);
        if (r.Operation == "braille-simple-preview") return SimpleBraillePreview(r);
        if (r.Operation == "braille-configuration") return BrailleConfiguration(r);
        if (r.Operation == "text-transformation") return TextTransformation(r);
        if (r.Operation == "txt-batch") return BatchCleanup(r);
        if (r.Operation == "chord-oracle") return ChordOracle(r);
        if (r.Operation == "reading-view") return ReadingView(r);
        if (r.Operation == "accessibility-review") return AccessibilityReview(r);
        if (r.Operation is "ebiblos-subdocuments" or "ebiblos-subdocument-copy" or "ebiblos-reconstruction") return EbiblosReconstruction(r);
        if (r.Operation == "audio-wave-check")
        {
            // Text carries a WAV file path here, not document text. The reply copies the PCM
            // header fields and gives the duration as fractional seconds, taken from
            // TimeSpan.TotalSeconds.
            var wave = Talbelix.Documenti.Core.Audio.Daisy202Builder.ReadPcmWave(r.Text ?? throw new InvalidDataException("Percorso WAV assente."));
            return new { ok = true, wave = new { channels = wave.Channels, sampleRate = wave.SamplesPerSecond, bits = wave.BitsPerSample, bytes = wave.DataBytes, durationSeconds = wave.Duration.TotalSeconds } };
        }
        if (r.Operation == "audio-pronunciations")
            return new { ok = true, @string = MacAudio.ValidatePronunciations(r.Text ?? "").ToString() };
        if (r.Operation is "audio-plan" or "audio-daisy-build")
        {
            // Both audio operations need the same unchanged snapshot. The plan falls back to a
            // default MacAudioSpec, but the build has no default and throws when DaisySpec is
            // missing. The checked hash is passed on to either call.
            var audioModel = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento audio assente."));
            if (r.ExpectedModelSha256 != ModelHash(audioModel)) throw new InvalidDataException("Documento audio cambiato: prepara di nuovo il piano.");
            return r.Operation == "audio-plan" ? MacAudio.Plan(audioModel, r.ExpectedModelSha256, r.AudioSpec ?? new MacAudioSpec(false, 0, 0, false, false, false, "")) : MacAudio.Build(audioModel, r.ExpectedModelSha256, r.DaisySpec ?? throw new InvalidDataException("Cartella dei segmenti assente."));
        }
        // Both the PEF data and the chosen volume or section are required; neither has a default.
        if (r.Operation == "extract-pef-part") return MacReadyBraille.ExtractPef(r.Data ?? throw new InvalidDataException("File PEF assente."), r.PefPart ?? throw new InvalidDataException("Scegli il volume o la sezione PEF."));
        if (r.Operation == "musicxml-parts") return MacReadyBraille.ListMusicParts(r.Data ?? throw new InvalidDataException("Spartito assente."));
        if (r.Operation == "printer-catalog") return MacPrinters.Catalog();
        // The source format defaults to "tbraille", and the music part id may be null.
        if (r.Operation == "printer-project") return MacPrinters.Source(r.Data ?? throw new InvalidDataException("Sorgente Braille assente."), r.Format ?? "tbraille", r.MusicPartId);
        // When no printer spec is sent, a spec named "job" with all optional parts null is
        // prepared.
        if (r.Operation == "printer-prepare") return MacPrinters.Prepare(r.PrinterSpec ?? new MacPrinterSpec("job", null, null, null, null, null, false, null));
        if (r.Operation == "printer-cover-protection")
        {
            // Cover protection needs a device profile. The format falls back to an empty string,
            // which still forms the file name from the fixed Title, a dot and the format: "pdf"
            // gives "{Title}.pdf", and an empty format leaves the name ending in a dot. The single
            // export message becomes the only warning.
            var device = r.PrinterSpec?.Device ?? throw new InvalidDataException("Profilo dispositivo assente.");
            var format = r.Format ?? "";
            var (overlayBytes, overlayMessage) = Talbelix.Documenti.Core.Braille.BrailleCoverProtection.Export(device, r.CoverSheetCount, format, MacBraille.Configuration());
            return new { ok = true, base64 = Convert.ToBase64String(overlayBytes), fileName = $"{Talbelix.Documenti.Core.Braille.BrailleCoverProtection.Title}.{format}", warnings = new[] { overlayMessage } };
        }
        if (r.Operation == "link-resolve")
        {
            var model = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 != ModelHash(model)) throw new InvalidDataException("Il documento è cambiato: ripeti la navigazione.");
            // ValidateDestination returns a destination whose first character is dropped before
            // the Targets lookup. For example, "#cap1" is looked up as "cap1". The reply points at
            // the whole target paragraph, with offset and length both 0 and that paragraph's text.
            var destination = DocumentInternalLinks.ValidateDestination(model, r.Destination ?? "");
            var index = DocumentInternalLinks.Targets(model)[destination[1..]];
            return new { ok = true, target = new { paragraphIndex = index, offset = 0, length = 0, text = model.Paragraphs[index].Text } };
        }
        if (r.Operation == "tactile-raster")
            return MacTactileRaster.Handle(r.RasterSpec ?? new MacRasterSpec("convert", null, null, null, "Immagine a punti", "Disegno da verificare per l’uso tattile."));
        if (r.Operation == "tactile-scene") return MacTactile.Handle(r.TactileEdit ?? new MacTactileEdit("new", null, null, null, null, null));
        if (r.Operation == "math-worksheet")
        {
            // Word export is handled before the switch because it returns base64 bytes instead of
            // a "string" result.
            if (r.Command == "export-word") return new { ok = true, base64 = Convert.ToBase64String(MathWorksheet.ExportDocx(r.Text ?? "")) };
            // "open" is the only command that reads Data, which is decoded from base64. The others
            // work on Text, or on an empty string when Text is null. An unknown command throws,
            // and nothing is returned for it.
            var summary = r.Command switch
            {
                "describe" => MathWorksheet.Describe(r.Text ?? ""),
                "calculate" => MathWorksheet.Calculate(r.Text ?? ""),
                "validate" => MathWorksheet.Normalize(r.Text ?? ""),
                "open" => MathWorksheet.Read(Convert.FromBase64String(r.Data ?? throw new InvalidDataException("File di svolgimento assente."))),
                _ => throw new InvalidDataException("Comando del foglio di svolgimento non riconosciuto.")
            };
            return new { ok = true, @string = summary };
        }
        if (r.Operation == "math-translate") return MacMath.Translate(r.MathOptions ?? throw new InvalidDataException("Formula assente."));
        if (r.Operation == "study-chart")
            return r.TableId is null
                ? MacStudyChart.Read(r.Text ?? "")
                : MacStudyChart.Read(ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente.")) is var chartModel && ModelHash(chartModel) == r.ExpectedModelSha256 ? chartModel : throw new InvalidDataException("Il documento è cambiato."), r.TableId);
        if (r.Operation == "formula-review")
        {
            var model = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            // The hash is computed once here, used for the check, and then passed to Inspect. This
            // is the only place in these branches where the computed hash, rather than the
            // caller's string, is forwarded.
            var hash = ModelHash(model);
            if (r.ExpectedModelSha256 != hash) throw new InvalidDataException("Il documento è cambiato: riapri le formule.");
            return MacMath.Inspect(model, hash);
        }
        if (r.Operation == "body-selection-info")
        {
            var model = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 != ModelHash(model)) throw new InvalidDataException("Il documento è cambiato: seleziona di nuovo il testo.");
            // BodyEdit carries the selection, and SelectionInfo only reports on it; the document
            // itself is not changed.
            return new { ok = true, selection = MacBodyEditing.SelectionInfo(model, r.BodyEdit ?? throw new InvalidDataException("Selezione assente.")) };
        }
        if (r.Operation == "body-copy")
        {
            var model = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 != ModelHash(model)) throw new InvalidDataException("La selezione è cambiata: ripeti Copia.");
            var edit = r.BodyEdit ?? throw new InvalidDataException("Selezione assente.");
            // Only Start and Length are read from the edit here, so any other BodyEdit members
            // have no effect on a copy.
            return new { ok = true, copy = MacBodyEditing.Copy(model, edit.Start, edit.Length) };
        }
        if (r.Operation == "body-edit")
        {
            var original = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            // This check, and the ones like it below, reject a null expected hash explicitly
            // before comparing. Some earlier branches leave that out and rely on the comparison
            // alone.
            if (r.ExpectedModelSha256 is null || r.ExpectedModelSha256 != ModelHash(original)) throw new InvalidDataException("Il testo è cambiato: ripeti l’operazione sulla copia corrente.");
            var edit = r.BodyEdit ?? throw new InvalidDataException("Modifica del testo assente.");
            // Change returns a new model that goes through Describe. The warning reminds the user
            // that fields, indexes and pagination are not refreshed by this edit.
            var changed = MacBodyEditing.Change(original, edit);
            return Describe(changed, ["Testo principale aggiornato; strutture e oggetti preservati. Aggiorna esplicitamente campi, indici e impaginazione dopo modifiche."]);
        }
        if (r.Operation == "index-embedded-navigate")
        {
            var model = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 != ModelHash(model)) throw new InvalidDataException("Il documento è cambiato: ripeti la navigazione.");
            // Without an IndexSpec, the report paragraph index passed to Navigate is -1.
            var paragraph = r.IndexSpec?.ReportParagraphIndex ?? -1;
            return new { ok = true, targets = MacEmbeddedIndexes.Navigate(model, paragraph) };
        }
        if (r.Operation is "index-plan" or "index-copy" or "index-navigate")
        {
            var model = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 is null || r.ExpectedModelSha256 != ModelHash(model)) throw new InvalidDataException("Il documento è cambiato: ripeti l’anteprima dell’indice.");
            var spec = r.IndexSpec ?? throw new InvalidDataException("Impostazioni dell’indice assenti.");
            // Plan and navigate return early. Any other operation that reaches this group is
            // "index-copy" and continues below.
            if (r.Operation == "index-plan") return new { ok = true, plan = MacIndexes.Plan(model, r.ExpectedModelSha256, spec) };
            // Navigation reads a second snapshot from Data as the index source. That snapshot is
            // not hash-checked.
            if (r.Operation == "index-navigate") return new { ok = true, targets = DocumentIndexNavigation.Resolve(model, spec.ReportParagraphIndex, ReadSnapshot(r.Data ?? throw new InvalidDataException("Sorgente dell’indice assente."))) };
            // Copy takes the optional page map and occurrence pages. The reply echoes the input
            // hash next to the new snapshot and its own hash, so the caller can pair the copy with
            // the revision it came from.
            var (copyDocument, copyReport) = MacIndexes.Copy(model, r.ExpectedModelSha256, spec, r.PageMap, r.OccurrencePages);
            return new { ok = true, document = new { expectedModelSha256 = r.ExpectedModelSha256, snapshot = Snapshot(copyDocument), modelSha256 = ModelHash(copyDocument), report = copyReport } };
        }
        if (r.Operation is "print-describe" or "apply-page-fields")
        {
            var original = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 is null || r.ExpectedModelSha256 != ModelHash(original)) throw new InvalidDataException("Il documento è cambiato: ricalcola le pagine.");
            if (r.Operation == "print-describe") return new { ok = true, print = MacPrint.Describe(original, r.ExpectedModelSha256) };
            // Refreshing page fields needs the physical page map, while describing does not. The
            // warnings come from DocumentTextFields for the refreshed model.
            var refreshed = MacPrint.Refresh(original, r.ExpectedModelSha256, r.PageMap ?? throw new InvalidDataException("Mappa fisica delle pagine assente."));
            return Describe(refreshed, DocumentTextFields.Warnings(refreshed));
        }
        if (r.Operation == "document-field")
        {
            var model = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 is null || r.ExpectedModelSha256 != ModelHash(model)) throw new InvalidDataException("Il documento è cambiato: riapri il gestore campi.");
            // MacFields.Change applies the field operation, and the field warnings are recomputed
            // on the changed model.
            var changed = MacFields.Change(model, r.FieldEdit ?? throw new InvalidDataException("Operazione campo assente."));
            return Describe(changed, DocumentTextFields.Warnings(changed));
        }
        if (r.Operation == "ocr-image-validate")
        {
            // This only validates the decoded PNG. It returns ok and builds no document.
            MacRasterValidation.RequireOcrPng(Convert.FromBase64String(r.Data ?? throw new InvalidDataException("Dati PNG assenti.")));
            return new { ok = true };
        }
        if (r.Operation == "ocr-document")
        {
            var text = r.Text ?? throw new InvalidDataException("Testo OCR assente.");
            // The limit counts UTF-16 code units, because string.Length counts them. A character
            // outside the Basic Multilingual Plane therefore uses two of the 1,000,000.
            if (text.Length > 1_000_000) throw new InvalidDataException("Testo OCR oltre un milione di unità UTF-16.");
            var report = r.OcrReport ?? "";
            // The report may have up to 32,768 units and the title up to 1,024. A null title
            // counts as length 0.
            if (report.Length > 32768 || (r.Title?.Length ?? 0) > 1024) throw new InvalidDataException("Rapporto o titolo OCR oltre il limite.");
            // VerifyXmlChars throws XmlException when a character is not allowed in XML, so text
            // or a report containing such control characters is rejected before any model is
            // built.
            System.Xml.XmlConvert.VerifyXmlChars(text);
            System.Xml.XmlConvert.VerifyXmlChars(report);
            // The model is built from plain text, and its metadata is then replaced as a whole.
            // Language is set to "it", the OCR report goes in the third slot, and every other
            // metadata member is null.
            var model = DocumentContent.FromText(text, r.Title ?? "Documento OCR", "") with
            {
                Metadata = new DocumentMetadata("it", null, report, null, null, null, null)
            };
            DocumentModel.Validate(model);
            return Describe(model, ["Copia da riconoscimento OCR: verificare testo e ordine di lettura rispetto alla sorgente. Gli originali restano separati."]);
        }
        if (r.Operation == "text-properties")
        {
            var original = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 is null || r.ExpectedModelSha256 != ModelHash(original)) throw new InvalidDataException("Il documento è cambiato: riapri la formattazione.");
            // TextProperties is required. The change is applied to a copy, and the original
            // snapshot stays as it was.
            var changed = MacTextProperties.Change(original, r.TextProperties ?? throw new InvalidDataException("Proprietà assenti."));
            return Describe(changed, ["Formattazione aggiornata nella revisione; testo, oggetti e riferimenti conservati."]);
        }
        if (r.Operation == "export-preview")
        {
            var original = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 is null || r.ExpectedModelSha256 != ModelHash(original)) throw new InvalidDataException("Il documento è cambiato: ripeti la preparazione dell’esportazione.");
            // Format falls back to an empty string. Data and WebelSource are passed on even when
            // they are null.
            return MacExport.Prepare(original, r.ExpectedModelSha256, r.Format ?? "", r.Data, r.WebelSource);
        }
        if (r.Operation == "section-edit")
        {
            var original = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 is null || r.ExpectedModelSha256 != ModelHash(original)) throw new InvalidDataException("Il documento è cambiato: riapri le sezioni.");
            // SectionEdit is required. The warning notes that pages and indexes need to be
            // recalculated afterwards.
            var changed = MacSections.Change(original, r.SectionEdit ?? throw new InvalidDataException("Modifica sezione assente."));
            return Describe(changed, ["Revisione delle sezioni e testate; contenuti del corpo conservati. Pagine e indici richiedono ricalcolo."]);
        }
        if (r.Operation == "text-review")
        {
            DocumentContent original = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 is null || r.ExpectedModelSha256 != ModelHash(original)) throw new InvalidDataException("Il documento è cambiato: ripetere l’anteprima.");
            MacTextReviewSpec spec = r.TextReview ?? throw new InvalidDataException("Impostazioni assenti.");
            // result starts as the original, so "find" hands back an unchanged snapshot. Only
            // "replace" and "cleanup" reassign it.
            var result = original;
            string report;
            int changed = 0, total = 0;
            if (spec.Mode is "find" or "replace")
            {
                var rules = spec.Rules ?? throw new InvalidDataException("Regole assenti.");
                // Both modes need at least one rule, and "find" needs exactly one. "replace"
                // accepts a series of rules applied through BatchReplacePreview.
                if (rules.Length == 0) throw new InvalidDataException("Inserisci almeno una regola.");
                if (spec.Mode == "find" && rules.Length != 1) throw new InvalidDataException("La ricerca richiede una sola regola.");
                // The scope flags choose which parts are searched: body, notes and tables. The
                // report states that headers and footers are never included.
                DocumentSearchOptions options = new(spec.Body, spec.Notes, spec.Tables, spec.WholeWords);
                DocumentSearchPreview preview = spec.Mode == "find"
                    ? DocumentSearch.Find(original, rules[0].Pattern, rules[0].RegularExpression, rules[0].IgnoreCase, options)
                    : DocumentSearch.BatchReplacePreview(original, rules, options);
                // Apply uses the preview computed above, so the changes applied are exactly the
                // occurrences that were reported.
                if (spec.Mode == "replace") result = DocumentSearch.Apply(original, preview);
                total = preview.Occurrences.Count;
                changed = preview.ChangedOccurrences;
                // Reported positions are 1-based: an occurrence with Utf16Index 0 and Length 3
                // appears as "posizione UTF-16 1, lunghezza 3". Value and Replacement are
                // JSON-serialized, so quotes, escapes and whitespace show plainly. An occurrence
                // that cannot be replaced gets its protection reason appended.
                report = $"Corrispondenze: {total}; modifiche proposte: {changed}; protette: {preview.ProtectedOccurrences}; corrispondenze Unicode escluse: {preview.SkippedUnicodeMatches}.\nLe posizioni delle regole in serie si riferiscono alla copia prodotta dalla regola precedente. Testate e piè di pagina sono esclusi dagli ambiti di questa ricerca.\n\n" + string.Join("\n", preview.Occurrences.Select(o => $"{o.Address.Description}; regola {o.RuleNumber}; posizione UTF-16 {o.Utf16Index + 1}, lunghezza {o.Length}: {JsonSerializer.Serialize(o.Value)} → {JsonSerializer.Serialize(o.Replacement)}" + (o.CanReplace ? "" : $"; protetta: {o.ProtectionReason}")));
            }
            else if (spec.Mode == "cleanup")
            {
                // CleanupOptions is built from the three flags in the spec, and the preview's
                // Result becomes the proposed document.
                var preview = TextCleanup.Preview(original, new CleanupOptions(spec.JoinLines, spec.Dehyphenate, spec.NormalizeSpaces));
                result = preview.Result;
                // When the cleaned model hashes the same as the original, changed is 0 even if the
                // preview listed change lines.
                changed = ModelHash(result) == ModelHash(original) ? 0 : preview.Changes.Count;
                // The report is the list of change lines followed by the whole proposed body as
                // plain text.
                report = string.Join("\n", preview.Changes) + "\n\nTESTO PRINCIPALE PROPOSTO\n" + result.ToPlainText();
            }
            else throw new InvalidDataException("Comando di revisione sconosciuto.");
            // Both modes validate the result before replying. The reply carries the input hash,
            // the counts, and the new snapshot with its own hash.
            DocumentModel.Validate(result);
            return new { ok = true, review = new { expectedModelSha256 = r.ExpectedModelSha256, report, changed, total, snapshot = Snapshot(result), modelSha256 = ModelHash(result) } };
        }
        if (r.Operation == "text-utility")
        {
            // Every tool treats a missing Text as an empty string.
            var text = r.Text ?? "";
            var value = r.Command switch
            {
                "statistics" => Statistics(),
                "unicode" => string.Join("\n", TextUtilities.InspectUnicode(text, 10_000).Select(c => $"{c.Utf16Index + 1}: {c.Code}, {c.Character}, {c.Category}")) + (text.EnumerateRunes().Count() > 10_000 ? "\nAnalisi limitata esplicitamente ai primi diecimila caratteri Unicode." : ""),
                "calculator" => ArithmeticCalculator.Evaluate(text).ToString("G17", CultureInfo.InvariantCulture),
                "compare" => string.Join("\n", TextUtilities.Compare(text, r.OtherText ?? "", 250_000).Select(d => $"{d.Kind}, prima {d.BeforeLine}, dopo {d.AfterLine}: {d.Text}")),
                _ => throw new InvalidDataException("Strumento sconosciuto.")
            };
            return new { ok = true, @string = value };

            // This local function reads the captured text. C# lets it be declared after the return
            // and still be called from the switch above.
            string Statistics()
            {
                var s = TextUtilities.Statistics(text);
                return $"Parole: {s.Words}. Righe: {s.Lines}. Righe non vuote: {s.NonemptyLines}. Caratteri Unicode: {s.UnicodeScalars}. Grafemi: {s.Graphemes}. Unità UTF-16: {s.Utf16Units}.";
            }
        }
        if (r.Operation == "ready-braille")
            return MacReadyBraille.Read(r.Data ?? throw new InvalidDataException("File Braille assente."), r.Format ?? "", r.ReadyOptions, r.CodTableData, r.ReadyProofInput, r.MusicPartId);
        if (r.Operation == "prepare-booklet")
            return MacReadyBraille.Booklet(r.Data ?? throw new InvalidDataException("File Braille assente."), r.Format ?? "", r.CodTableData, r.BookletOptions ?? throw new InvalidDataException("Scegli le impostazioni del fascicolo."), r.ReadyProofInput);
        if (r.Operation == "encode-cod-braille")
            return MacReadyBraille.Reencode(r.Data ?? throw new InvalidDataException("File Braille assente."), r.CodTableData);
        if (r.Operation == "compare-wintalbra-proof")
            return MacReadyBraille.Compare(r.Data ?? throw new InvalidDataException("Bozza assente."), r.OtherText ?? throw new InvalidDataException("File di stampa assente."), r.CodTableData, r.ReadyProofInput);
        if (r.Operation == "braille-project-open")
        {
            var text = r.Data ?? throw new InvalidDataException("Progetto Braille assente.");
            // The project is read against the current Braille configuration. Options receives the
            // same raw project text that was read.
            var config = MacBraille.Configuration();
            var project = MacBraille.ReadProject(text, config);
            return new { ok = true, project = new { snapshot = Snapshot(project.Data.Source), modelSha256 = ModelHash(project.Data.Source), options = MacBraille.Options(project, text), report = "Progetto verificato: sorgente, profilo di traduzione, impaginazione, contesti, revisione editoriale e piano di pagine. Si apre una nuova copia; nessun file originale viene modificato." } };
        }
        if (r.Operation is "italbra-migration" or "italbra-text-import")
        {
            Talbelix.Documenti.Core.Braille.ItalbraManuscriptMigration result;
            if (r.Operation == "italbra-text-import")
            {
                var encoded = r.Data ?? throw new InvalidDataException("Manoscritto Italbra assente.");
                // 1,398,104 is the base64 length of exactly one mebibyte: 1,048,576 bytes make
                // ceil(1,048,576 / 3) = 349,526 groups of 4 characters. The size is checked before
                // decoding.
                if (encoded.Length > 1_398_104) throw new InvalidDataException("Il manoscritto TXT supera un megabyte.");
                // The stream is not writable, so the reader cannot change the decoded bytes.
                using var raw = new MemoryStream(Convert.FromBase64String(encoded), false);
                result = Talbelix.Documenti.Core.Braille.ItalbraManuscripts.ReadText(raw, r.Format ?? "", r.Title ?? "");
            }
            else
            {
                var source = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Manoscritto Italbra assente."));
                if (r.ExpectedModelSha256 != ModelHash(source)) throw new InvalidDataException("Il manoscritto è cambiato. Ripeti la migrazione.");
                // Migration works on a hash-checked snapshot, while the text import works on raw
                // bytes. Both produce the same result type for the steps below.
                result = Talbelix.Documenti.Core.Braille.ItalbraManuscripts.Migrate(source);
            }
            var config = MacBraille.Configuration();
            // Both paths build a print project with the same configuration. The project is
            // serialized to base64, and that form is given to Options, just as
            // "braille-project-open" passes the project data it received.
            var project = Talbelix.Documenti.Core.Braille.ItalbraManuscripts.CreatePrintProject(result, config, true);
            var base64 = Convert.ToBase64String(Talbelix.Documenti.Core.Braille.BrailleWorkProjects.Serialize(project));
            return new { ok = true, project = new { snapshot = Snapshot(project.Data.Source), modelSha256 = ModelHash(project.Data.Source), options = MacBraille.Options(project, base64), report = result.Report } };
        }
        if (r.Operation is "braille-prepare" or "braille-volumes" or "braille-proof" or "braille-production-archive" or "reading-copy" or "accessible-copy")
        {
            var source = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            if (r.ExpectedModelSha256 is null || r.ExpectedModelSha256 != ModelHash(source)) throw new InvalidDataException("Il documento è cambiato: ripetere la preparazione Braille.");
            // The accessible copy and the reading copy return through Describe instead of a
            // Braille result.
            if (r.Operation == "accessible-copy") { var accessible = AccessibleTextProjection.Project(source); return Describe(accessible.Document, accessible.Warnings); }
            // Tables default to Coordinates and notes to DocumentEnd. The copy's own Describe()
            // summary is added after its warnings.
            if (r.Operation == "reading-copy") { var reading = BrailleReadingCopies.Prepare(source, new BrailleReadingCopyOptions(r.ReadingCopySpec?.Tables ?? BrailleTableReadingMode.Coordinates, r.ReadingCopySpec?.Notes ?? BrailleNotePlacement.DocumentEnd)); return Describe(reading.Document, [.. reading.Warnings, reading.Describe()]); }
            // Only the volume split needs a page limit, and it throws when none is chosen. The
            // other Braille calls pass null for it.
            if (r.Operation == "braille-volumes")
                return MacBraille.Prepare(source, r.ExpectedModelSha256, r.BrailleOptions ?? new MacBrailleOptions(40, 25, 1, 1, 0, 0, 1, 2, 2, true, false, false, true, false, false, "", "", "", "", "", 0, false, 1, true, null, null), r.VolumePageLimit ?? throw new InvalidDataException("Scegli il limite di pagine per volume."), r.VolumeIncludePef, r.VolumeFrontMatter, false, false);
            // The production archive sets the last boolean and the proof sets the one before it.
            // Plain "braille-prepare", the fallback here, passes both as false.
            if (r.Operation == "braille-production-archive")
                return MacBraille.Prepare(source, r.ExpectedModelSha256, r.BrailleOptions ?? new MacBrailleOptions(40, 25, 1, 1, 0, 0, 1, 2, 2, true, false, false, true, false, false, "", "", "", "", "", 0, false, 1, true, null, null), null, false, false, false, true);
            if (r.Operation == "braille-proof")
                return MacBraille.Prepare(source, r.ExpectedModelSha256, r.BrailleOptions ?? new MacBrailleOptions(40, 25, 1, 1, 0, 0, 1, 2, 2, true, false, false, true, false, false, "", "", "", "", "", 0, false, 1, true, null, null), null, false, false, true, false);
            return MacBraille.Prepare(source, r.ExpectedModelSha256, r.BrailleOptions ?? new MacBrailleOptions(40, 25, 1, 1, 0, 0, 1, 2, 2, true, false, false, true, false, false, "", "", "", "", "", 0, false, 1, true, null, null), null, false, false, false, false);
        }
        if (r.Operation == "image-inspect")
        {
            var image = Convert.FromBase64String(r.Data ?? throw new InvalidDataException("Immagine assente."));
            var header = RasterImageHeader.Inspect(image);
            // The header is read first, and then Require checks the bytes against it. The reply
            // only reports format, size and orientation.
            MacRasterValidation.Require(image, header);
            return new { ok = true, image = new { format = header.Format, width = header.Width, height = header.Height, orientation = header.Orientation } };
        }
        if (r.Operation == "recover-ebiblos")
        {
            var bytes = Convert.FromBase64String(r.Data ?? throw new InvalidDataException("Dati eBiblos assenti."));
            // The limit is applied after decoding: 32 × 1024 × 1024 = 33,554,432 bytes.
            if (bytes.Length > 32 * 1024 * 1024) throw new InvalidDataException("File eBiblos oltre 32 MiB.");
            var recovered = EbiblosTextRecovery.FromBytes(bytes, true);
            // The recovery ledger must be valid before the recovered document is described.
            EbiblosRecoveryReview.RequireValidLedger(recovered);
            return Describe(recovered.Document, [.. recovered.Warnings, "Importazione eBiblos sperimentale: EBIBLOS3 non cifrato. Il recupero può essere parziale; consulta il rapporto. L’originale resta separato. Salva questa nuova copia in TADOC."]);
        }
        if (r.Operation == "ebiblos-report")
        {
            var model = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento assente."));
            // The report needs the ledger stored under this custom metadata key. A document
            // without it throws, and no report is built.
            if (model.Metadata?.Custom?.ContainsKey("talbelix.source.ebiblos.ledger-json") != true)
                throw new InvalidDataException("Questo documento non contiene un registro eBiblos.");
            // When the ledger no longer matches the current copy, the InvalidDataException is
            // caught and turned into an ok reply with state "unavailable" and the error text
            // appended. Other exception types still propagate.
            try { return new { ok = true, report = EbiblosRecoveryReview.ToTextLedger(model), state = "valid" }; }
            catch (InvalidDataException e) { return new { ok = true, report = $"Registro non applicabile alla copia corrente. Il documento può essere stato modificato o il registro non è integro. Le posizioni del recupero originale sono disattivate. Per consultarle, importa nuovamente l’originale in una nuova copia.\n\n{e.Message}", state = "unavailable" }; }
        }
        if (r.Operation == "recover-tadoc")
        {
            using var stream = new MemoryStream(Convert.FromBase64String(r.Data ?? throw new InvalidDataException("Copia di recupero assente.")), false);
            // The expected hash is required here and given to the importer, which checks the
            // recovered copy against it. No snapshot comparison happens in this branch.
            var loaded = RichDocumentFormats.ImportRecoveryTadoc(stream, r.ExpectedModelSha256 ?? throw new InvalidDataException("Impronta del modello di recupero assente."));
            return Describe(loaded.Document, loaded.Warnings);
        }
        if (r.Operation == "decode")
        {
            var bytes = Convert.FromBase64String(r.Data ?? throw new InvalidDataException("Dati assenti."));
            // The 33,554,432-byte limit applies to the decoded bytes.
            if (bytes.Length > 32 * 1024 * 1024) throw new InvalidDataException("Documento oltre 32 MiB.");
            using var stream = new MemoryStream(bytes, false);
            // The format name is lowercased first, so "DOCX" and "docx" match. Three spellings
            // share the HTML importer. An unlisted format throws NotSupportedException, not
            // InvalidDataException.
            var loaded = (r.Format ?? "").ToLowerInvariant() switch { "tadoc" => RichDocumentFormats.ImportTadoc(stream), "docx" => DocumentFormats.ImportDocx(stream), "docx-nested-recovery" => RichDocumentFormats.RecoverNestedWordTables(stream), "epub" => DocumentFormats.ImportEpub(stream), "html" or "htm" or "xhtml" => RichDocumentFormats.ImportHtml(stream), "rtf" => RichDocumentFormats.ImportRtf(stream), "txt" => DocumentFormats.ImportTxt(stream), "tex" => DocumentFormats.ImportTex(stream), "doc" => LegacyWordText.Import(stream), _ => throw new NotSupportedException("Formato non disponibile nel prototipo Mac.") };
            return Describe(loaded.Document, loaded.Warnings);
        }
        if (r.Operation == "encode")
        {
            // The snapshot is optional. Without one, a new document is built only from the sent
            // paragraphs.
            var original = r.Snapshot is null ? null : ReadSnapshot(r.Snapshot);
            DocumentContent model;
            // With PreserveOriginal the snapshot is saved as it is, and the sent paragraphs are
            // ignored.
            if (r.PreserveOriginal) model = original ?? throw new InvalidDataException("Documento originale assente.");
            else
            {
                // Rebuilding from paragraph views is refused for a document that Editable rejects,
                // so its structures are not flattened.
                if (original is not null && !Editable(original)) throw new InvalidDataException("Documento complesso: modifica sospesa per preservare le strutture originali.");
                var paragraphs = (r.Paragraphs ?? throw new InvalidDataException("Paragrafi assenti.")).Select(p =>
                {
                    // The numbers are range-checked before being cast to enums: style must be 0 to
                    // 9 and alignment 0 to 3.
                    if (p.Style is < 0 or > 9 || p.Alignment is < 0 or > 3) throw new InvalidDataException("Stile non valido.");
                    var runs = p.Runs.Select(s => new InlineSpan(s.Text, new InlineFormatting(s.Bold, s.Italic, s.Underline, s.FontName, s.FontSize, s.Color, s.Language))).ToArray();
                    // The run texts must join to exactly the paragraph text. Runs "Ciao " and
                    // "mondo" pass for "Ciao mondo", but a missing space fails.
                    if (string.Concat(runs.Select(s => s.Text)) != p.Text) throw new InvalidDataException("Il testo degli intervalli non coincide con il paragrafo.");
                    // Each rebuilt paragraph keeps only its alignment. All other paragraph
                    // formatting is reset to fixed values.
                    return new Paragraph(p.Text, (ParagraphStyle)p.Style) { Runs = runs, Formatting = new ParagraphFormatting((ParagraphAlignment)p.Alignment, 0, 0, 0, 0, 0, 1.0, false, ListKind.None, 0, null) };
                }).ToArray();
                // An existing document keeps every other part through the with expression. Title
                // and author change only when they are sent.
                model = original is not null
                    ? original with { Title = r.Title ?? original.Title, Author = r.Author ?? original.Author, Paragraphs = paragraphs }
                    : new DocumentContent(r.Title ?? "", r.Author ?? "", paragraphs);
            }
            DocumentModel.Validate(model);
            var requested = (r.Format ?? "tadoc").ToLowerInvariant();
            // TXT is refused when the model has page layout or metadata, because a text file would
            // drop them.
            if (requested == "txt" && (model.PageLayout is not null || model.Metadata is not null))
                throw new InvalidDataException("Il formato TXT perderebbe impostazioni pagina o metadati: salva in TADOC o DOCX.");
            // A document that Editable rejects can still be saved, but only as TADOC.
            if (!Editable(model) && requested != "tadoc") throw new InvalidDataException("Per preservare questo documento complesso salva una copia TADOC.");
            using var stream = new MemoryStream();
            switch (requested) { case "tadoc": RichDocumentFormats.ExportTadoc(model, stream); break; case "docx": DocumentFormats.ExportDocx(model, stream); break; case "txt": DocumentFormats.ExportTxt(model, stream); break; default: throw new NotSupportedException("Salva in TADOC, DOCX o TXT."); }
            // The limit is checked on the encoded output: 8,388,608 bytes for TXT and 33,554,432
            // for the other formats.
            var maxBytes = requested == "txt" ? 8 * 1024 * 1024 : 32 * 1024 * 1024;
            if (stream.Length > maxBytes) throw new InvalidDataException("File oltre il limite di riapertura.");
            // The returned snapshot is of the model that was encoded, so the caller's revision
            // matches the saved file.
            return new { ok = true, base64 = Convert.ToBase64String(stream.ToArray()), warnings = DocumentFormats.GetExportWarnings(model, "copia." + requested), snapshot = Snapshot(model) };
        }
        if (r.Operation is "page-settings" or "document-properties" or "paragraph-edit" or "table-structure" or "table-create" or "cell-edit" or "note-edit" or "note-create" or "image-edit" or "image-create" or "link-update" or "link-remove" or "link-create" or "bookmark-add" or "describe-snapshot")
        {
            var original = ReadSnapshot(r.Snapshot ?? throw new InvalidDataException("Documento originale assente."));
            // "describe-snapshot" only reports, so it returns before the hash check that every
            // other operation in this group needs.
            if (r.Operation == "describe-snapshot") return Describe(original, []);
            // This group compares hashes with an ordinal, case-sensitive comparison.
            if (r.ExpectedModelSha256 is null || !string.Equals(r.ExpectedModelSha256, ModelHash(original), StringComparison.Ordinal))
                throw new InvalidDataException("Il documento è cambiato: riaprire la revisione.");
            // ChangePageSettings requires PageSettings, and the warning notes that later headers,
            // contents and sections are kept.
            if (r.Operation == "page-settings") return Describe(ChangePageSettings(original, r.PageSettings ?? throw new InvalidDataException("Impostazioni pagina assenti.")), ["Formato iniziale aggiornato; testate,contenuti e sezioni successive conservati. Ricalcolare pagine e indici quando il flusso sarà disponibile."]);
            if (r.Operation == "document-properties") return Describe(ChangeProperties(original, r.Properties ?? throw new InvalidDataException("Proprietà assenti.")), ["Proprietà aggiornate nella revisione; contenuto e metadati privati conservati."]);
            if (r.Operation is "image-edit" or "image-create")
            {
                var alt = r.AltText ?? throw new InvalidDataException("Descrizione alternativa assente.");
                // Alternative text is limited to 16,000 UTF-16 units and must contain only
                // characters allowed in XML.
                if (alt.Length > 16000) throw new InvalidDataException("Descrizione alternativa oltre16000caratteri.");
                System.Xml.XmlConvert.VerifyXmlChars(alt);
                DocumentContent updated;
                if (r.Operation == "image-edit")
                {
                    // SingleOrDefault throws if more than one image has the same Id. Width and
                    // height keep their current values when they are not sent.
                    var image = original.Images?.SingleOrDefault(i => i.Id == r.ImageId) ?? throw new InvalidDataException("Immagine non trovata.");
                    var updatedImage = image with { AltText = alt, Width = r.Width ?? image.Width, Height = r.Height ?? image.Height };
                    updated = original with { Images = original.Images!.Select(i => i.Id == image.Id ? updatedImage : i).ToArray() };
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(alt)) throw new InvalidDataException("Descrivi la nuova immagine prima di inserirla.");
                    // New images may only be anchored on paragraphs that NoteAnchors marks true;
                    // managed blocks and separators are excluded.
                    if (r.ParagraphIndex < 0 || r.ParagraphIndex >= original.Paragraphs.Count || !NoteAnchors(original)[r.ParagraphIndex]) throw new InvalidDataException("Scegli un paragrafo fuori dai blocchi gestiti e dai separatori.");
                    var bytes = Convert.FromBase64String(r.Data ?? throw new InvalidDataException("Immagine assente."));
                    var header = RasterImageHeader.Inspect(bytes);
                    MacRasterValidation.Require(bytes, header);
                    // Without a given id, a GUID in "N" format (32 hex digits, no hyphens) follows
                    // the prefix. A given id that already exists is rejected.
                    var id = r.ImageId ?? "mac-image-" + Guid.NewGuid().ToString("N");
                    if (original.Images?.Any(i => i.Id == id) == true) throw new InvalidDataException("Identificatore immagine già presente.");
                    // An orientation of 5 or more swaps the stored sides. For example, a stored
                    // 1200×800 image with orientation 6 displays as 800×1200; the width becomes
                    // min(800, 640) = 640 and the height 640 × 1200 / 800 = 960, using integer
                    // division.
                    var displayedWidth = header.Orientation >= 5 ? header.Height : header.Width;
                    var displayedHeight = header.Orientation >= 5 ? header.Width : header.Height;
                    var width = r.Width ?? Math.Min(displayedWidth, 640);
                    var height = r.Height ?? width * displayedHeight / displayedWidth;
                    // Any header format other than "PNG" is stored with the JPEG media type.
                    var image = new DocumentImage(id, header.Format == "PNG" ? "image/png" : "image/jpeg", bytes, alt, width, height, r.ParagraphIndex);
                    updated = original with { Images = (original.Images ?? []).Append(image).ToArray() };
                }
                DocumentModel.Validate(updated);
                return Describe(updated, ["Immagine aggiornata nella revisione; byte dei file sorgenti non modificati. La rappresentazione visiva nel corpo resta da completare."]);
            }
            if (r.Operation is "link-update" or "link-remove")
            {
                var links = DocumentLinkEditing.Enumerate(original);
                if (r.OccurrenceIndex < 0 || r.OccurrenceIndex >= links.Count) throw new InvalidDataException("Collegamento non trovato nella revisione attuale.");
                var selected = links[r.OccurrenceIndex];
                var allowed = NoteAnchors(original);
                // Every occurrence the edit would touch is checked: all links to the same
                // destination when AllIdentical is set, otherwise just the selected one. Only
                // body-scope links are checked against NoteAnchors.
                if (links.Where(l => r.AllIdentical ? l.Destination == selected.Destination : l == selected).Any(l => l.Address.Scope == DocumentLinkScope.Body && !allowed[l.Address.ParagraphIndex])) throw new InvalidDataException("Il collegamento appartiene a un blocco gestito o separatore: nessuna modifica applicata.");
                // Remove and Update both honour AllIdentical. A missing destination is passed to
                // Update as an empty string.
                var edited = r.Operation == "link-remove" ? DocumentLinkEditing.Remove(original, selected, r.AllIdentical) : DocumentLinkEditing.Update(original, selected, r.Destination ?? "", r.AllIdentical);
                return Describe(edited.Document, [$"Collegamenti modificati nella revisione: {edited.ChangedOccurrences}. Nessun indirizzo è stato aperto."]);
            }
            if (r.Operation is "link-create" or "bookmark-add")
            {
                // The same anchor rule as for new images applies to both bookmarks and links.
                if (r.ParagraphIndex < 0 || r.ParagraphIndex >= original.Paragraphs.Count || !NoteAnchors(original)[r.ParagraphIndex]) throw new InvalidDataException("Scegli un paragrafo fuori dai blocchi gestiti e dai separatori.");
                var paragraphs = original.Paragraphs.ToArray();
                var source = paragraphs[r.ParagraphIndex];
                if (r.Operation == "bookmark-add")
                {
                    var bookmark = r.Bookmark ?? "";
                    // The reserved-prefix test is ordinal and so case-sensitive; only a lowercase
                    // "ta_" start is refused here.
                    if (!DocumentInternalLinks.IsPortableBookmark(bookmark) || bookmark.StartsWith("ta_", StringComparison.Ordinal))
                        throw new InvalidDataException("Nome segnalibro non portabile o riservato: usa una lettera o sottolineatura iniziale, poi lettere ASCII, cifre e sottolineature, massimo40caratteri.");
                    // Bookmark names must be unique across body, note and table-cell paragraphs,
                    // using an ordinal comparison.
                    if (original.Paragraphs.Concat(original.Notes?.SelectMany(n => n.Paragraphs) ?? []).Concat(original.Tables?.SelectMany(t => t.Rows).SelectMany(row => row.Cells).SelectMany(c => c.Paragraphs) ?? []).SelectMany(p => p.Bookmarks ?? []).Contains(bookmark, StringComparer.Ordinal))
                        throw new InvalidDataException("Segnalibro già presente nel documento.");
                    paragraphs[r.ParagraphIndex] = source with { Bookmarks = (source.Bookmarks ?? []).Append(bookmark).ToArray() };
                }
                else
                {
                    var destination = r.Destination ?? "";
                    // A destination that starts with '#' is validated as an internal target in
                    // this document. Any other destination goes through the external link
                    // validator.
                    destination = destination.StartsWith('#') ? DocumentInternalLinks.ValidateDestination(original, destination) : DocumentLinkEditing.ValidateDestination(destination);
                    var text = r.Text ?? "";
                    // Link text must be non-blank, at most 1,024 units long, and free of CR, LF
                    // and the Unicode line and paragraph separators.
                    if (string.IsNullOrWhiteSpace(text) || text.Length > 1024 || text.IndexOfAny(['\r', '\n', '\u2028', '\u2029']) >= 0) throw new InvalidDataException("Indica un testo di collegamento non vuoto, su una riga ed entro1024caratteri.");
                    // A space is inserted only when the paragraph ends in a non-whitespace
                    // character. "Vedi" plus "qui" becomes "Vedi qui", while an empty paragraph or
                    // one ending in a space gets no separator.
                    var separator = source.Text.Length > 0 && !char.IsWhiteSpace(source.Text[^1]) ? " " : "";
                    var runs = new List<InlineSpan>();
                    if (separator.Length > 0) runs.Add(new InlineSpan(separator, null));
                    runs.Add(new InlineSpan(text, null, null, null, destination));
                    // The new runs are added to the paragraph's effective runs, and the same
                    // characters are added to its Text, so the runs still join to the text.
                    paragraphs[r.ParagraphIndex] = source with { Text = source.Text + separator + text, Runs = source.EffectiveRuns.Concat(runs).ToArray() };
                }
                var updated = original with { Paragraphs = paragraphs };
                DocumentModel.Validate(updated);
                return Describe(updated, ["Elemento aggiunto nella revisione. Nessun indirizzo è stato aperto."]);
            }
            if (r.Operation == "note-edit")
            {
                var current = original.Notes?.SingleOrDefault(n => n.Id == r.NoteId) ?? throw new InvalidDataException("Nota non trovata.");
                // Notes that NoteEditable rejects stay read-only, and Select finds the note again
                // by id before Replace runs.
                if (!NoteEditable(current)) throw new InvalidDataException("Nota in sola lettura: contiene strutture non rappresentabili nel pannello.");
                var selection = DocumentNoteEditing.Select(original, current.Id);
                var paragraphs = ParseParagraphs(r.Paragraphs ?? throw new InvalidDataException("Contenuto della nota assente."));
                return Describe(DocumentNoteEditing.Replace(original, selection, paragraphs, r.Endnote), ["Nota aggiornata nella revisione. Applica al documento per confermare."]);
            }
            if (r.Operation == "note-create")
            {
                if (r.ParagraphIndex < 0 || r.ParagraphIndex >= original.Paragraphs.Count || !NoteAnchors(original)[r.ParagraphIndex]) throw new InvalidDataException("Scegli un paragrafo del corpo fuori dai blocchi gestiti e dai separatori.");
                var id = r.NoteId ?? "mac-note-" + Guid.NewGuid().ToString("N");
                if (original.Notes?.Any(n => n.Id == id) == true) throw new InvalidDataException("Identificatore nota già presente.");
                // Without paragraphs, the new note holds one empty paragraph, style 0 and
                // alignment 0.
                var paragraphs = ParseParagraphs(r.Paragraphs ?? [new ParagraphView("", 0, 0, [])]);
                var note = new DocumentNote(id, paragraphs, r.Endnote);
                var body = original.Paragraphs.ToArray();
                var paragraph = body[r.ParagraphIndex];
                // The marker number is the current note count plus one, so a document with two
                // notes gets "[nota 3]". The marker run carries the note id as its reference.
                var marker = $"[nota {(original.Notes?.Count ?? 0) + 1}]";
                body[r.ParagraphIndex] = paragraph with { Text = paragraph.Text + marker, Runs = paragraph.EffectiveRuns.Append(new InlineSpan(marker, null, id, null, null)).ToArray() };
                var updated = original with { Paragraphs = body, Notes = (original.Notes ?? []).Append(note).ToArray() };
                DocumentModel.Validate(updated);
                return Describe(updated, ["Nota aggiunta con rimando in fondo al paragrafo scelto. Il marcatore testuale resta fisso nella copia Mac."]);
            }
            if (r.Operation == "paragraph-edit")
            {
                if (r.ParagraphIndex < 0 || r.ParagraphIndex >= original.Paragraphs.Count) throw new InvalidDataException("Paragrafo inesistente.");
                // BodyEditability is a stricter test than NoteAnchors: paragraphs holding
                // references, fields or managed blocks stay read-only here.
                if (!BodyEditability(original)[r.ParagraphIndex]) throw new InvalidDataException("Paragrafo in sola lettura: conserva rimandi, campi e blocchi gestiti.");
                var edited = r.Paragraphs ?? throw new InvalidDataException("Paragrafo assente.");
                // Exactly one paragraph must be sent, with no line or paragraph breaks, so the
                // body keeps its paragraph count.
                if (edited.Length != 1 || edited[0].Text.IndexOfAny(['\r', '\n', '\u2028', '\u2029']) >= 0) throw new InvalidDataException("Modifica un solo paragrafo senza aggiungere o rimuovere righe.");
                var parsed = ParseParagraphs(edited)[0];
                var paragraphs = original.Paragraphs.ToArray();
                var existing = paragraphs[r.ParagraphIndex];
                var alignment = parsed.Formatting.Alignment;
                // Only alignment is taken from the edit. Existing formatting keeps its other
                // values, and a paragraph without formatting stays null when the alignment is
                // Left.
                var formatting = existing.Formatting is not null ? existing.Formatting with { Alignment = alignment } : alignment == ParagraphAlignment.Left ? null : new ParagraphFormatting(alignment, 0, 0, 0, 0, 0, 1.0, false, ListKind.None, 0, null);
                paragraphs[r.ParagraphIndex] = existing with { Text = parsed.Text, Runs = parsed.Runs, Style = parsed.Style, Formatting = formatting };
                var updated = original with { Paragraphs = paragraphs };
                DocumentModel.Validate(updated);
                return Describe(updated, [$"Paragrafo {r.ParagraphIndex + 1} aggiornato; strutture conservate."]);
            }
            if (r.Operation == "table-structure")
            {
                var current = original.Tables?.SingleOrDefault(t => t.Id == r.TableId) ?? throw new InvalidDataException("Tabella non trovata.");
                DocumentTable updated;
                if (r.Command == "merge")
                    updated = DocumentTableCellMerge.Merge(current, r.Row, r.Column, r.Rows, r.Columns).Table;
                else if (r.Command == "split")
                    updated = DocumentTableCellMerge.Split(current, r.Row, r.Column).Table;
                else if (r.Command == "properties")
                {
                    var caption = r.Caption ?? "";
                    if (caption.Length > 300) throw new InvalidDataException("Didascalia oltre 300 caratteri.");
                    // Turning the header row off also clears AdditionalHeaderRows; turning it on
                    // keeps the current value.
                    updated = current with { Caption = caption, FirstRowHeader = r.FirstRowHeader, AdditionalHeaderRows = r.FirstRowHeader ? current.AdditionalHeaderRows : null };
                }
                else
                {
                    var operation = r.Command switch
                    {
                        "append-row" => DocumentTableGridOperation.AppendRow,
                        "append-column" => DocumentTableGridOperation.AppendColumn,
                        "insert-row" => DocumentTableGridOperation.InsertRow,
                        "insert-column" => DocumentTableGridOperation.InsertColumn,
                        "remove-row" => DocumentTableGridOperation.RemoveRow,
                        "remove-column" => DocumentTableGridOperation.RemoveColumn,
                        _ => throw new InvalidDataException("Operazione sulla struttura non riconosciuta.")
                    };
                    // Row insertion and removal anchor on r.Row, and every other grid operation
                    // receives r.Column.
                    int anchor = operation is DocumentTableGridOperation.RemoveRow or DocumentTableGridOperation.InsertRow ? r.Row : r.Column;
                    var edit = DocumentTableGrid.Edit(current, operation, anchor);
                    // Removed cells must be wholly empty: no text, rule, page break, section
                    // layout or bookmark, and no run with a note, image, formula, field, link or
                    // field bookmark.
                    if (edit.RemovedCells.Any(a => a.Cell.Paragraphs.Any(p => p.Text.Length > 0 || p.HorizontalRule || p.PageBreakBefore || p.SectionPageLayout is not null || p.Bookmarks?.Count > 0 || p.EffectiveRuns.Any(v => v.NoteId is not null || v.ImageId is not null || v.Formula is not null || v.TextField is not null || v.Link is not null || v.FieldBookmark is not null))))
                        throw new InvalidDataException("La rimozione eliminerebbe contenuti o riferimenti. Per ora si rimuovono solo righe o colonne vuote; nessun contenuto è stato cancellato.");
                    updated = edit.Table;
                }
                // The limits are checked after every structure command, merge, split and
                // properties included. The product is computed as a long, and 100 × 50 = 5,000 is
                // still allowed.
                var layout = DocumentTableLayout.Analyze(updated);
                if (layout.RowCount > 100 || layout.ColumnCount > 50 || (long)layout.RowCount * layout.ColumnCount > 5_000)
                    throw new InvalidDataException("La griglia supera il limite Mac di100righe,50colonne o5000posizioni.");
                // Only the table with the matching id is replaced, and the rest keep their order.
                var changed = original with { Tables = original.Tables!.Select(t => t.Id == current.Id ? updated : t).ToArray() };
                DocumentModel.Validate(changed);
                return Describe(changed, ["Struttura della tabella aggiornata nella revisione; confermare con Applica al documento."]);
            }
            if (r.Operation == "table-create")
            {
                if (!CanAppendTable(original)) throw new InvalidDataException("Il documento termina con un blocco gestito di sommario o indice: aggiunta tabella sospesa per preservarlo.");
                // These are the same limits as for edited grids, checked on the request before any
                // table is built.
                if (r.Rows is < 1 or > 100 || r.Columns is < 1 or > 50 || (long)r.Rows * r.Columns > 5_000) throw new InvalidDataException("Scegliere da1a100righe e da1a50colonne, entro5000celle.");
                if ((r.Caption?.Length ?? 0) > 300) throw new InvalidDataException("Didascalia oltre 300 caratteri.");
                var id = r.TableId ?? "mac-" + Guid.NewGuid().ToString("N");
                if (original.Tables?.Any(t => t.Id == id) == true) throw new InvalidDataException("Identificatore tabella già presente.");
                // An empty document gets one empty body paragraph. A table stands before its anchor
                // paragraph, so the anchor index Count puts it after the last paragraph.
                var paragraphs = original.Paragraphs.Count > 0 ? original.Paragraphs : new[] { new Paragraph("", ParagraphStyle.Body) };
                // Each cell starts with one empty Body paragraph, and the caption falls back to a
                // fixed title.
                var table = new DocumentTable(id, paragraphs.Count, Enumerable.Range(0, r.Rows).Select(_ => new DocumentTableRow(Enumerable.Range(0, r.Columns).Select(_ => new DocumentTableCell([new Paragraph("", ParagraphStyle.Body)], 1)).ToArray())).ToArray(), r.Caption ?? "Tabella Mac", r.FirstRowHeader);
                var updated = original with { Paragraphs = paragraphs, Tables = (original.Tables ?? []).Append(table).ToArray() };
                DocumentModel.Validate(updated);
                return Describe(updated, ["Tabella aggiunta in fondo al documento. Apri Modifica celle dal menu Tabella."]);
            }
            // Any operation left in this group is "cell-edit". Single throws unless exactly one
            // cell matches the selected row and column.
            var tableCell = DocumentTableCellEditing.Select(original, r.TableId ?? "", r.Row, r.Column);
            if (!CellEditable(DocumentTableCellEditing.Cells(original, tableCell.TableId).Single(a => a.RowIndex == tableCell.RowIndex && a.ColumnIndex == tableCell.ColumnIndex).Cell)) throw new InvalidDataException("Questa cella contiene strutture complesse: resta in sola lettura.");
            // The cell's contents are replaced as a whole by the parsed paragraphs.
            var cellParagraphs = ParseParagraphs(r.Paragraphs ?? throw new InvalidDataException("Paragrafi della cella assenti."));
            return Describe(DocumentTableCellEditing.Replace(original, tableCell, cellParagraphs), [$"Cella aggiornata: riga {tableCell.RowIndex + 1}, colonna {tableCell.ColumnIndex + 1}."]);
        }
        // Reached only when no branch above matched the Operation string.
        throw new NotSupportedException("Operazione sconosciuta.");
    }
}
