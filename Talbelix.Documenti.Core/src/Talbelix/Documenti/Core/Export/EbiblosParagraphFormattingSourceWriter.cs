/*
 * Applies paragraph-level formatting changes from an edited document to the original eBiblos bytes
 * by patching them in place. The edited document is first rewritten for text and inline changes
 * with every paragraph's original formatting restored. Each paragraph whose formatting differs
 * then gets a cloned style, and its start record's style token is repointed to the clone. The same
 * is done inside note frames and table cells, with their length prefixes adjusted. The patched
 * copy is re-read and must reproduce the edited document and keep every native record; otherwise
 * an InvalidDataException is thrown.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using BrailleColumnTablePreparation;
using CompoundFile;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>Applica, quando il testo coincide durante una edit, variazioni scalari di paragrafo. Cambiamenti strutturali non coperti falliscono; font, provenienze e strutture inline sono verificati alla copia finale.</summary>
public static class EbiblosParagraphFormattingSourceWriter
{
    /// <summary>
    /// Serializing through object uses the runtime type, so the JSON strings serve as structural
    /// equality checks for formatting and whole documents.
    /// </summary>
    private static string ToJson(object value) => JsonSerializer.Serialize<object>(value);

    /// <summary>Restituisce una copia finale verificata o, se testo e limiti non sono compatibili, quella conservativa dei testi; mai parziale.</summary>
    public static EbiblosParagraphFormattingRewriteResult FromEditedDocumentWithConservativeFallback(byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        // 32 MiB is also the cap passed when the final patches are applied.
        if (originalBytes.Length > 32 * 1024 * 1024) throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        // Later steps read this copy, so they work on one snapshot of the input.
        var before = originalBytes.ToArray();
        var old = EbiblosTextRecovery.FromBytes(before, true);
        int changes = 0;
        // Notes and tables are later paired with the originals by index, so their counts must
        // match.
        if (old.Document.Notes?.Count != edited.Notes?.Count || old.Document.Tables?.Count != edited.Tables?.Count) throw new InvalidDataException("Conservare note e tabelle originali.");
        // The ToArray calls run the mapping at once, so changes counts every differing paragraph
        // before it is tested below.
        var scalarEdited = edited with { Paragraphs = MapParagraphFormatting(old.Document.Paragraphs, edited.Paragraphs), Notes = edited.Notes?.Select(RemapNote).ToArray(), Tables = edited.Tables?.Select(RemapTable).ToArray() };
        // With no paragraph formatting differences, the inline writer's result is returned
        // unchanged and both counts are zero.
        if (changes == 0) return new(EbiblosInlineFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(before, edited), 0, 0);
        EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(before, old.Document, true);
        // scalarEdited keeps the edited text but the original paragraph formatting, so rewritten
        // differs from the target only in that formatting.
        var inline = EbiblosInlineFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(before, scalarEdited);
        var rewritten = inline.TextRewrite;
        var current = rewritten.Recovery;
        Verify(rewritten.Bytes, current, true);
        // SingleOrDefault throws if the rewrite holds more than one -9/2 record, so there is at
        // most one top-level header that clones can go into.
        var parentEntry = current.Ledger.Entries.SingleOrDefault(static e => e.RecordType == -9 && e.Subtype == 2);
        SourceParagraphHeader? parent = parentEntry is null ? null : new(rewritten.Bytes, parentEntry);
        // owners collects every header that receives clones, so the total added count is summed at
        // the end.
        var owners = new List<SourceParagraphHeader>(); if (parent is not null) owners.Add(parent);
        // changed counts the paragraphs actually patched and is later required to equal changes;
        // childBytes is the total size of rewritten note and cell bodies.
        var edits = new List<BytePatch>(); int changed = 0; long childBytes = 0;
        edits.AddRange(CollectParagraphPatches(rewritten.Bytes, current, current.Document.Paragraphs, edited.Paragraphs, true));
        foreach (var note in current.Document.Notes ?? []) {
            var target = edited.Notes!.Single(n => n.Id == note.Id);
            // A note is tied to its frame only through the id built from that frame's record
            // number.
            var entry = current.Ledger.Entries.Single(e => note.Id == $"ebiblos-note-{e.RecordNumber}" && e.RecordType is -204 or -203);
            var frame = ByteSpliceWriter.Read(rewritten.Bytes, entry, current.RvfVersion);
            var embedded = frame.EmbeddedRvf.ToArray(); var inner0 = EbiblosTextRecovery.RecoverNested(embedded, null, 10_000, 100_000, 500_000, null);
            // A note paragraph whose formatting changes needs its own -9/2 header inside the
            // embedded bytes.
            if (ToJson(note.Paragraphs.Select(static p => p.Formatting)) != ToJson(target.Paragraphs.Select(static p => p.Formatting)) && !inner0.Ledger.Entries.Any(static e => e.RecordType == -9 && e.Subtype == 2)) throw new InvalidDataException("Lo stile del paragrafo di nota deve essere locale.");
            // Patches are applied here only to measure the new body and count it in the budget,
            // even when there are none. The 1 MiB limit applies per note.
            var noteEdits = CollectParagraphPatches(embedded, inner0, note.Paragraphs, target.Paragraphs, false); var encoded = ByteSpliceWriter.ApplyReplacements(embedded, noteEdits, 1024 * 1024); childBytes += encoded.Length;
            // When Query is 2, a 4-byte length word sits just before the embedded bytes and is set
            // to the new size. The note patches are then shifted by the embedded offset into the
            // outer list.
            if (noteEdits.Count > 0) { if (frame.Query == 2) edits.Add(new(frame.EmbeddedSourceByteOffset - 4, 4, ByteSpliceWriter.Uint32(encoded.Length))); ByteSpliceWriter.AddReplacements(edits, noteEdits, frame.EmbeddedSourceByteOffset, frame.Query == 0); }
        }
        foreach (var table in current.Document.Tables ?? []) {
            var target = edited.Tables!.Single(t => t.Id == table.Id);
            var entry = current.Ledger.Entries.Single(e => e.RecordType == -60 && table.Id == $"ebiblos-table-{e.RecordNumber}");
            var decoded = ByteSpliceWriter.ReadTable(rewritten.Bytes, entry, current.RvfVersion);
            var tableBytes = decoded.Frame.ComponentBytes.ToArray(); var tableEdits = new List<BytePatch>();
            var priorCellAnchors = DocumentTableLayout.Analyze(table).Anchors;
            var targetCellAnchors = DocumentTableLayout.Analyze(target).Anchors;
            // Layout anchors are paired with decoded cells by position, so all three counts must
            // agree.
            if (priorCellAnchors.Count != decoded.Cells.Count || targetCellAnchors.Count != priorCellAnchors.Count) throw new InvalidDataException("Anchor nativi della tabella ambigui.");
            for (int i = 0; i < priorCellAnchors.Count; i++) {
                var cell = decoded.Cells[i]; var embedded = cell.EmbeddedRvf.ToArray(); var inner = EbiblosTextRecovery.RecoverNested(embedded, null, 10_000, 100_000, 500_000, null);
                var cellEdits = CollectParagraphPatches(embedded, inner, priorCellAnchors[i].Cell.Paragraphs, targetCellAnchors[i].Cell.Paragraphs, false); var cellBytes = ByteSpliceWriter.ApplyReplacements(embedded, cellEdits, 1024 * 1024); childBytes += cellBytes.Length;
                if (cellEdits.Count == 0) continue;
                if (!cell.Component.TryGetProperty("c.Data", out var payload)) throw new InvalidDataException("c.Data nativo assente.");
                // The payload must be a 4-byte little-endian length followed by exactly the
                // embedded bytes, with the value header 5 bytes before it. Otherwise both lengths
                // cannot be rewritten reliably.
                var value = payload.Value; if (value.Kind != DelphiDataKind.Binary || value.PayloadByteOffset != value.SourceByteOffset + 5 || value.PayloadByteLength != embedded.Length + 4 || BinaryPrimitives.ReadUInt32LittleEndian(tableBytes.AsSpan(value.PayloadByteOffset, 4)) != embedded.Length) throw new InvalidDataException("Lunghezze del contenuto cella non verificate.");
                // Example: a 100-byte cell body patched to 112 bytes sets the outer word to 116
                // and the inner word to 112. The cell patches are shifted past the inner word.
                tableEdits.Add(new(value.PayloadByteOffset - 4, 4, ByteSpliceWriter.Uint32(cellBytes.Length + 4))); tableEdits.Add(new(value.PayloadByteOffset, 4, ByteSpliceWriter.Uint32(cellBytes.Length))); ByteSpliceWriter.AddReplacements(tableEdits, cellEdits, value.PayloadByteOffset + 4, false);
            }
            // Cell patches are applied to the component bytes only to learn its new length for the
            // Query 2 prefix. They are then shifted by the component offset into the outer list.
            if (tableEdits.Count > 0) { var replaced = ByteSpliceWriter.ApplyReplacements(tableBytes, tableEdits, 2 * 1024 * 1024); if (decoded.Frame.Query == 2) edits.Add(new(decoded.Frame.ComponentSourceByteOffset - 4, 4, ByteSpliceWriter.Uint32(replaced.Length))); ByteSpliceWriter.AddReplacements(edits, tableEdits, decoded.Frame.ComponentSourceByteOffset, decoded.Frame.Query == 0); }
        }
        // The 4 MiB limit covers the summed sizes of every rewritten note and cell body, changed
        // or not.
        if (childBytes > 4 * 1024 * 1024) throw new InvalidDataException("Budget globale dei figli oltre4MiB.");
        // The top-level header's own patches are added last, after nested bodies that have no
        // local header may also have cloned styles into it.
        if (parent is not null) edits.AddRange(parent.Finish());
        var bytes = ByteSpliceWriter.ApplyReplacements(rewritten.Bytes, edits, 32 * 1024 * 1024);
        // The copy is re-read from scratch and checked again, including every generated note and
        // table body.
        var finalRead = EbiblosTextRecovery.FromBytes(bytes, true); EbiblosRecoveryLedgerService.Validate(finalRead.Document, finalRead.Ledger); Verify(bytes, finalRead);
        // Apart from metadata, the re-read document must equal the edited one in JSON. All
        // recovery counts must match the pre-patch rewrite, and inherited style work must stay
        // within 500,000.
        if (changed != changes || ToJson(edited with { Metadata = finalRead.Document.Metadata }) != ToJson(finalRead.Document) || finalRead.Issues.Count != 0 || finalRead.OmittedRecordTypes.Count != 0 || finalRead.UnresolvedTags != 0 || current.Records != finalRead.Records || current.TextFragments != finalRead.TextFragments || current.RecoveredNotes != finalRead.RecoveredNotes || current.RecoveredTables != finalRead.RecoveredTables || current.RecoveredTableCells != finalRead.RecoveredTableCells || current.RecoveredLinks != finalRead.RecoveredLinks || current.RecoveredBookmarks != finalRead.RecoveredBookmarks || finalRead.NestedBudget.InheritedStyleWork > 500_000) throw new InvalidDataException("La copia non restituisce esattamente tutti i paragrafi e le strutture native autorizzati.");
        var originalEntries = current.Ledger.Entries; var finalEntries = finalRead.Ledger.Entries; if (originalEntries.Count != finalEntries.Count) throw new InvalidDataException("Numero di record nativi alterato.");
        // Records must keep their number, type and subtype in the same order, so patching may only
        // change record contents.
        for (int i = 0; i < originalEntries.Count; i++) if (originalEntries[i].RecordNumber != finalEntries[i].RecordNumber || originalEntries[i].RecordType != finalEntries[i].RecordType || originalEntries[i].Subtype != finalEntries[i].Subtype) throw new InvalidDataException("Identità dei record nativi alterata.");
        var inlineResult = inline with { TextRewrite = rewritten with { Bytes = bytes, ResultSha256 = finalRead.SourceSha256, Recovery = finalRead, Warnings = Array.AsReadOnly(rewritten.Warnings.Append("Paragrafi nativi verificati: cloni aggiunti alle sole collezioni di paragrafo proprietarie e terzo token dei soli record iniziali autorizzati aggiornato. Continuazioni, font, destinazioni, strutture e provenienza controllati sulla copia completa.").ToArray()) } };
        return new(inlineResult, changed, owners.Sum(static owner => owner.Added));

        // Returns the target paragraphs with the prior formatting put back. Each index whose
        // formatting differs adds one to changes.
        Paragraph[] MapParagraphFormatting(IReadOnlyList<Paragraph> priorParagraphs, IReadOnlyList<Paragraph> targetParagraphs)
        {
            if (priorParagraphs.Count != targetParagraphs.Count) throw new InvalidDataException("Conservare tutti i paragrafi nativi.");
            return targetParagraphs.Select((paragraph, index) => {
                if (ToJson(paragraph.Formatting) != ToJson(priorParagraphs[index].Formatting)) changes++;
                return paragraph with { Formatting = priorParagraphs[index].Formatting };
            }).ToArray();
        }

        // The note at the same index in the original document supplies the prior formatting.
        DocumentNote RemapNote(DocumentNote note, int index) => note with { Paragraphs = MapParagraphFormatting(old.Document.Notes![index].Paragraphs, note.Paragraphs) };

        // Row and cell counts must match the original table at the same index before paragraphs
        // are remapped cell by cell.
        DocumentTable RemapTable(DocumentTable table, int index)
        {
            var prior = old.Document.Tables![index];
            if (table.Rows.Count != prior.Rows.Count) throw new InvalidDataException("Righe native alterate.");
            return table with { Rows = table.Rows.Select((row, rowIndex) => {
                if (row.Cells.Count != prior.Rows[rowIndex].Cells.Count) throw new InvalidDataException("Celle native alterate.");
                return row with { Cells = row.Cells.Select((cell, cellIndex) => cell with { Paragraphs = MapParagraphFormatting(prior.Rows[rowIndex].Cells[cellIndex].Paragraphs, cell.Paragraphs) }).ToArray() };
            }).ToArray() };
        }

        // For each paragraph whose formatting differs, clones its style into the owning header and
        // patches the start record's third header token with the clone's number.
        List<BytePatch> CollectParagraphPatches(byte[] source, EbiblosRecoveryResult recovery, IReadOnlyList<Paragraph> priorParagraphs, IReadOnlyList<Paragraph> targetParagraphs, bool topLevel)
        {
            Verify(source, recovery, topLevel);
            var styleEntry = recovery.Ledger.Entries.SingleOrDefault(static e => e.RecordType == -9 && e.Subtype == 2);
            // Top-level paragraphs use the parent header. A nested body uses its own -9/2 header
            // if present, and otherwise falls back to the parent.
            SourceParagraphHeader? owner = topLevel ? parent : styleEntry is null ? parent : new(source, styleEntry);
            // A local header is finished inside this body, so its patches are applied together
            // with the paragraph patches.
            if (!topLevel && styleEntry is not null) owners.Add(owner!);
            var patches = new List<BytePatch>(); var started = new HashSet<int>();
            for (int index = 0; index < priorParagraphs.Count; index++) {
                if (ToJson(priorParagraphs[index].Formatting) == ToJson(targetParagraphs[index].Formatting)) continue;
                var prior = priorParagraphs[index].Formatting; var target = targetParagraphs[index].Formatting;
                if (prior is null || target is null || owner is null) throw new InvalidDataException("Il paragrafo richiede uno stile nativo esistente e rappresentabile.");
                var entries = recovery.Ledger.Entries.Where(e => e.Segments.Any(s => s.ParagraphIndex == index)).ToArray();
                // A start record must be non-negative, carry this paragraph's text at offset 0,
                // and have six header tokens. Its fourth token must be 8 and its third an unsigned
                // integer.
                var starts = entries.Where(e => e.RecordType >= 0 && e.Segments.Any(s => s.ParagraphIndex == index && s.CharacterOffset == 0 && s.Role == "testo") && ReadParagraphHeaderTokens(source, e) is { Length: 6 } tokens && tokens[3] == "8" && int.TryParse(tokens[2], NumberStyles.None, CultureInfo.InvariantCulture, out _)).ToArray();
                // started ensures that no record is repointed twice when two paragraphs resolve to
                // the same start.
                if (starts.Length != 1 || !started.Add(starts[0].RecordNumber)) throw new InvalidDataException("Inizio univoco del paragrafo nativo non verificato.");
                var start = starts[0];
                foreach (var record in entries) {
                    // Only text, tabs and paragraph-start bookmarks of this paragraph may be
                    // carried by its records.
                    if (record.Segments.Any(s => s.ParagraphIndex == index && s.Role is not ("testo" or "tabulazione" or "segnalibro di inizio paragrafo"))) throw new InvalidDataException("Un elemento generato impedisce il ritargeting sicuro del paragrafo.");
                    if (record.RecordType >= 0) {
                        var header = ReadParagraphHeaderTokens(source, record);
                        if (header.Length != 6 || header[1] != "1" || header[4] is not ("0" or "3") || record.Segments.Count(static s => s.Role == "testo") != 1) throw new InvalidDataException("Il profilo paragrafo richiede record Unicode con un solo payload.");
                        // Continuation records must keep -1 and 9 in tokens 2 and 3, so only the
                        // start record's token needs the new style number.
                        if (record.RecordNumber != start.RecordNumber && (header[2] != "-1" || header[3] != "9")) throw new InvalidDataException("Continuazione di paragrafo ambigua: conservare -1 e flag9.");
                    }
                    else if (record.RecordType is not (-12 or -2)) throw new InvalidDataException("Record generato non ammesso nel paragrafo selezionato.");
                }
                if (!int.TryParse(ReadParagraphHeaderTokens(source, start)[2], NumberStyles.None, CultureInfo.InvariantCulture, out var style)) throw new InvalidDataException("Stile paragrafo non valido.");
                var cloned = owner.CloneStyle(style, prior, target);
                var span = source.AsSpan(start.SourceByteOffset, start.SourceByteLength);
                // If a space is missing, IndexOf returns -1 and the derived position collapses
                // onto the previous one, which the check below rejects. Example: header "5 1 12 8
                // …" gives spaces at 1, 3 and 6, so bytes 4–5 ("12") are replaced by the clone's
                // number.
                int first = span.IndexOf((byte)' ');
                int second = first + 1 + span[(first + 1)..].IndexOf((byte)' ');
                int third = second + 1 + span[(second + 1)..].IndexOf((byte)' ');
                if (first < 1 || second <= first + 1 || third <= second + 1) throw new InvalidDataException("Token dello stile paragrafo non delimitato.");
                patches.Add(new(start.SourceByteOffset + second + 1, third - second - 1, Encoding.ASCII.GetBytes(cloned.ToString(CultureInfo.InvariantCulture))));
                changed++;
            }
            if (!topLevel && styleEntry is not null) patches.AddRange(owner!.Finish());
            return patches;
        }
    }

    /// <summary>
    /// Reads the header as the UTF-8 text before the record's first CRLF, which must occur within
    /// 65,536 bytes. It is split on spaces into at most six tokens, and the last token keeps the
    /// rest of the line.
    /// </summary>
    internal static string[] ReadParagraphHeaderTokens(byte[] bytes, EbiblosRecoveryEntry entry) { var span = bytes.AsSpan(entry.SourceByteOffset, entry.SourceByteLength); int split = span.IndexOf("\r\n"u8); if (split < 0 || split > 65_536) throw new InvalidDataException("Header nativo paragrafo non verificato."); return Encoding.UTF8.GetString(span[..split]).Split(' ', 6); }

    /// <summary>
    /// Verifies the top-level body, then each generated record's embedded bodies. Notes (-204/-203)
    /// have one body; any other generated record is read as a table, one body per cell.
    /// </summary>
    private static void Verify(byte[] bytes, EbiblosRecoveryResult result) { Verify(bytes, result, true); foreach (var entry in result.Ledger.Entries.Where(ByteSpliceWriter.Generated)) if (entry.RecordType is -204 or -203) { var embedded = ByteSpliceWriter.Read(bytes, entry, result.RvfVersion).EmbeddedRvf.ToArray(); Verify(embedded, EbiblosTextRecovery.RecoverNested(embedded, null, 10_000, 100_000, 500_000, null), false); } else foreach (var cell in ByteSpliceWriter.ReadTable(bytes, entry, result.RvfVersion).Cells) { var embedded = cell.EmbeddedRvf.ToArray(); Verify(embedded, EbiblosTextRecovery.RecoverNested(embedded, null, 10_000, 100_000, 500_000, null), false); } }
    /// <summary>
    /// Rejects an incomplete ledger, omitted formatting properties or any -9/9 record, then builds
    /// the preserved styles from the bytes with topLevel passed through.
    /// </summary>
    private static void Verify(byte[] bytes, EbiblosRecoveryResult result, bool topLevel) { if (result.Ledger is null || !result.Ledger.Complete || result.Formatting?.OmittedProperties.Count > 0 || result.Ledger.Entries.Any(static e => e.RecordType == -9 && e.Subtype == 9)) throw new InvalidDataException("Formattazione omessa, unità esplicite o provenienza incompleta non ammesse."); PreservedStyleImporter.BuildPreservedStyles(bytes, result.Ledger, true, true, true, false, false, true, topLevel); }
}
