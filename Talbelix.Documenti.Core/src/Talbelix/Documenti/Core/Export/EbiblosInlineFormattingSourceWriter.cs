/*
 * Applies per-run formatting edits to an eBiblos source without changing its text or structure.
 * Formatting is first held back: every run keeps its original formatting, and the text-level
 * writer produces bytes plus a recovered ledger. For each run whose formatting changed, it then
 * locates the single native text record in the root body, note bodies and table cells. It adds a
 * cloned style to the owning font collection and patches the record's style identifier, rebasing
 * nested patches into their frames. The whole copy is read back and must match the edited model,
 * with every native count unchanged.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BrailleColumnTablePreparation;
using CompoundFile;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>Clones ledger-authorised native styles and redirects whole native text fragments to the edited run formatting.</summary>
public static class EbiblosInlineFormattingSourceWriter
{
    /// <summary>
    /// Serialises with default options; used only to compare the edited model with the re-read one
    /// structurally.
    /// </summary>
    private static string ToJson(object value) => JsonSerializer.Serialize(value, (JsonSerializerOptions)null);
    /// <summary>
    /// Returns the rewritten bytes with the number of patched runs and the number of style clones
    /// added across every collection touched.
    /// </summary>
    public static EbiblosInlineFormattingRewriteResult FromEditedDocumentWithConservativeFallback(byte[] originalBytes, DocumentContent edited)
    {
        var state = new RewriteState();
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        // Rejects anything above 32 MiB before copying or parsing.
        if (originalBytes.Length > 33554432) throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        // Works on a private copy so the caller's array is never handed to the writers.
        byte[] source = originalBytes.ToArray();
        EbiblosRecoveryResult oldRecovery = EbiblosTextRecovery.FromBytes(source, recoverFormatting: true);
        state.Changes = 0;
        // Notes and tables are paired by index below, so their counts must match the original
        // exactly.
        if (oldRecovery.Document.Notes?.Count != edited.Notes?.Count || oldRecovery.Document.Tables?.Count != edited.Tables?.Count) throw new InvalidDataException("Conservare i figli originali.");
        // guarded is the edited model with each run's formatting reset to the original, so the
        // text writer sees only text changes; RemapParagraphs counts the runs that differ into
        // state.Changes.
        DocumentContent guarded = edited with
        {
            Paragraphs = state.RemapParagraphs(oldRecovery.Document.Paragraphs, edited.Paragraphs),
            Notes = edited.Notes?.Select((n, i) => n with { Paragraphs = state.RemapParagraphs(oldRecovery.Document.Notes[i].Paragraphs, n.Paragraphs) }).ToArray(),
            Tables = edited.Tables?.Select((t, i) =>
            {
                DocumentTable old = oldRecovery.Document.Tables[i];
                if (t.Rows.Count != old.Rows.Count) throw new InvalidDataException("Righe originali alterate.");
                return t with { Rows = t.Rows.Select((row, r) =>
                {
                    DocumentTableRow oldRow = old.Rows[r];
                    if (row.Cells.Count != oldRow.Cells.Count) throw new InvalidDataException("Celle originali alterate.");
                    return row with { Cells = row.Cells.Select((cell, col) => cell with { Paragraphs = state.RemapParagraphs(oldRow.Cells[col].Paragraphs, cell.Paragraphs) }).ToArray() };
                }).ToArray() };
            }).ToArray()
        };
        // With no formatting differences the plain text writer handles the edited model directly,
        // and both counts are zero.
        if (state.Changes == 0)
            return new EbiblosInlineFormattingRewriteResult(EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(source, edited), 0, 0);
        // Writing guarded first puts text edits into the bytes while styles stay original, so the
        // recovered ledger below describes exactly the bytes being patched.
        var written = EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(source, guarded, true);
        EbiblosRecoveryResult recovery = written.Recovery;
        RequireCloneableFormatting(written.Bytes, recovery, true);
        // SingleOrDefault also throws if more than one such entry exists; a missing one is
        // reported as an InvalidDataException.
        EbiblosRecoveryEntry root = recovery.Ledger.Entries.SingleOrDefault(e => e.RecordType == -9 && e.Subtype == 1) ?? throw new InvalidDataException("Collezione font iniziale assente.");
        var edits = new List<BytePatch>();
        // Parent is shared with nested fragments that have no collection of their own; Owners
        // gathers every collection whose Added count goes into the result.
        state.Parent = new FontCollectionRewriter(written.Bytes, root);
        state.Owners = new List<FontCollectionRewriter> { state.Parent };
        state.Changed = 0; long totalOutput = 0;
        // The recovered paragraphs still carry the original formatting, so comparing them with
        // edited yields exactly the runs to restyle.
        edits.AddRange(state.BuildRunFormattingPatches(written.Bytes, recovery, recovery.Document.Paragraphs, edited.Paragraphs, state.Parent, true));
        foreach (var note in recovery.Document.Notes ?? Array.Empty<DocumentNote>())
        {
            var replacement = edited.Notes!.Single(n => n.Id == note.Id);
            var fragmentEntry = recovery.Ledger.Entries.Single(e => note.Id == "ebiblos-note-" + e.RecordNumber.ToString() && (e.RecordType == -204 || e.RecordType == -203));
            // Each note's embedded data is recovered on its own, and its patches are built against
            // those embedded bytes before being rebased by EmbeddedSourceByteOffset.
            RvfNoteFrame frame = ByteSpliceWriter.A(written.Bytes, fragmentEntry, recovery.RvfVersion);
            byte[] embedded = frame.EmbeddedRvf.ToArray();
            EbiblosRecoveryResult innerRecovery = EbiblosTextRecovery.RecoverNested(embedded, null, 10000, 100000, 500000, null);
            var inner = state.BuildRunFormattingPatches(embedded, innerRecovery, note.Paragraphs, replacement.Paragraphs, state.Parent, false);
            byte[] innerOutput = ByteSpliceWriter.A(embedded, inner, 1048576);
            totalOutput += innerOutput.Length;
            if (inner.Count > 0)
            {
                // When the frame's Query is 2, the four bytes before the embedded data are
                // rewritten with the new embedded length.
                if (frame.Query == 2) edits.Add(new BytePatch(frame.EmbeddedSourceByteOffset - 4, 4, ByteSpliceWriter.A(innerOutput.Length)));
                ByteSpliceWriter.A(edits, inner, frame.EmbeddedSourceByteOffset, frame.Query == 0);
            }
        }
        foreach (var table in recovery.Document.Tables ?? Array.Empty<DocumentTable>())
        {
            var replacement = edited.Tables!.Single(t => t.Id == table.Id);
            var fragmentEntry = recovery.Ledger.Entries.Single(e => table.Id == "ebiblos-table-" + e.RecordNumber.ToString() && e.RecordType == -60);
            RvfTableDecoded decoded = ByteSpliceWriter.a(written.Bytes, fragmentEntry, recovery.RvfVersion);
            byte[] component = decoded.Frame.ComponentBytes.ToArray();
            var componentEdits = new List<BytePatch>();
            var oldLayout = DocumentTableLayout.Analyze(table);
            var newLayout = DocumentTableLayout.Analyze(replacement);
            // Cells are matched positionally, so the layout anchors of both versions must equal
            // the decoded cell frames in count.
            if (oldLayout.Anchors.Count != decoded.Cells.Count || newLayout.Anchors.Count != oldLayout.Anchors.Count) throw new InvalidDataException("Anchor native ambigue.");
            for (int anchor = 0; anchor < oldLayout.Anchors.Count; anchor++)
            {
                RvfTableCellFrame cellFrame = decoded.Cells[anchor];
                byte[] cellBytes = cellFrame.EmbeddedRvf.ToArray();
                var cellRecovery = EbiblosTextRecovery.RecoverNested(cellBytes, null, 10000, 100000, 500000, null);
                var cellEdits = state.BuildRunFormattingPatches(cellBytes, cellRecovery, oldLayout.Anchors[anchor].Cell.Paragraphs, newLayout.Anchors[anchor].Cell.Paragraphs, state.Parent, false);
                byte[] cellOutput = ByteSpliceWriter.A(cellBytes, cellEdits, 1048576);
                totalOutput += cellOutput.Length;
                if (cellEdits.Count == 0) continue;
                // The cell's bytes are bound through the component's c.Data property, which
                // carries two length fields around the payload.
                if (!cellFrame.Component.TryGetProperty("c.Data", out var length)) throw new InvalidDataException("c.Data assente.");
                DelphiDataValue value = length.Value;
                // The binary value must start five bytes after its property, be four bytes longer
                // than the cell, and begin with the cell length stored little-endian; any other
                // shape stops the rewrite.
                if (value.Kind != DelphiDataKind.Binary || value.PayloadByteOffset != value.SourceByteOffset + 5 || value.PayloadByteLength != cellBytes.Length + 4 || BinaryPrimitives.ReadUInt32LittleEndian(component.AsSpan(value.PayloadByteOffset, 4)) != cellBytes.Length) throw new InvalidDataException("Binding lunghezze cella non verificato.");
                // Both lengths follow the new cell size: a 100-byte cell growing to 103 gets 107
                // in the outer field and 103 in the inner one.
                componentEdits.Add(new BytePatch(value.PayloadByteOffset - 4, 4, ByteSpliceWriter.A(cellOutput.Length + 4)));
                componentEdits.Add(new BytePatch(value.PayloadByteOffset, 4, ByteSpliceWriter.A(cellOutput.Length)));
                ByteSpliceWriter.A(componentEdits, cellEdits, value.PayloadByteOffset + 4, false);
            }
            if (componentEdits.Count > 0)
            {
                byte[] componentOutput = ByteSpliceWriter.A(component, componentEdits, 2097152);
                if (decoded.Frame.Query == 2) edits.Add(new BytePatch(decoded.Frame.ComponentSourceByteOffset - 4, 4, ByteSpliceWriter.A(componentOutput.Length)));
                ByteSpliceWriter.A(edits, componentEdits, decoded.Frame.ComponentSourceByteOffset, decoded.Frame.Query == 0);
            }
        }
        // totalOutput counts every nested output, changed or not, against a combined 4 MiB budget.
        if (totalOutput > 4194304) throw new InvalidDataException("Budget complessivo figli oltre4MiB.");
        // Parent's patches go in last, after all nested fragments that lacked a local collection
        // have added their clones to it.
        edits.AddRange(state.Parent.GetPatches());
        byte[] final = ByteSpliceWriter.A(written.Bytes, edits, 33554432);
        EbiblosRecoveryResult result = EbiblosTextRecovery.FromBytes(final, recoverFormatting: true);
        EbiblosRecoveryLedgerService.Validate(result.Document, result.Ledger);
        // Changed equal to Changes proves that every differing run got exactly one patch; the
        // re-read model must equal the edited one apart from metadata, with no issues and
        // identical native counts.
        if (state.Changed != state.Changes || ToJson(edited with { Metadata = result.Document.Metadata }) != ToJson(result.Document) || result.Issues.Count != 0 || result.OmittedRecordTypes.Count != 0 || result.UnresolvedTags != 0 || recovery.Records != result.Records || recovery.TextFragments != result.TextFragments || recovery.RecoveredNotes != result.RecoveredNotes || recovery.RecoveredTables != result.RecoveredTables || recovery.RecoveredTableCells != result.RecoveredTableCells || recovery.RecoveredLinks != result.RecoveredLinks || recovery.RecoveredBookmarks != result.RecoveredBookmarks || result.NestedBudget.InheritedStyleWork > 500000)
            throw new InvalidDataException("La copia formattata non restituisce esattamente il modello autorizzato e tutte le strutture native.");
        return new EbiblosInlineFormattingRewriteResult(written with { Bytes = final, ResultSha256 = result.SourceSha256, Recovery = result, Warnings = Array.AsReadOnly(written.Warnings.Append("Formattazione verificata per interi frammenti nativi: stili originali conservati, cloni aggiunti alle collezioni e soli riferimenti autorizzati aggiornati. Testo, metadati e provenienza verificati rileggendo la copia completa.").ToArray()) }, state.Changed, state.Owners.Sum(o => o.Added));
    }
    private static void RequireCloneableFormatting(byte[] source, EbiblosRecoveryResult recovery, bool allowReferenceDifferences)
    {
        // Rejects an incomplete ledger, omitted formatting properties, or any ledger entry with
        // record type -9 and subtype 9.
        if (recovery.Ledger == null || !recovery.Ledger.Complete || recovery.Formatting?.OmittedProperties.Count > 0 || recovery.Ledger.Entries.Any(e => e.RecordType == -9 && e.Subtype == 9))
            throw new InvalidDataException("Stili omessi, unità esplicite o provenienza incompleta non ammessi per la clonazione.");
        // The result is discarded; the call runs only to make sure the preserved styles can be
        // rebuilt from these bytes.
        PreservedStyleImporter.BuildPreservedStyles(source, recovery.Ledger, true, true, true, false, false, true, allowReferenceDifferences);
    }
    /// <summary>
    /// Counters and font collections shared between the remapping pass and every fragment's patch
    /// building.
    /// </summary>
    private sealed class RewriteState
    {
        public int Changes;
        public FontCollectionRewriter Parent;
        public List<FontCollectionRewriter> Owners;
        public int Changed;

        /// <summary>
        /// Keeps paragraph count, run count and text, and returns runs carrying the old formatting.
        /// </summary>
        public Paragraph[] RemapParagraphs(IReadOnlyList<Paragraph> before, IReadOnlyList<Paragraph> after)
        {
            if (before.Count != after.Count) throw new InvalidDataException("Conservare i paragrafi e la segmentazione originali.");
            return after.Select((paragraph, index) =>
            {
                Paragraph old = before[index];
                // Runs must exist on both sides, match in count and concatenate to the paragraph
                // text, so that run positions line up with the native segmentation.
                if (old.Runs == null || paragraph.Runs == null || old.Runs.Count != paragraph.Runs.Count || string.Concat(paragraph.Runs.Select(run => run.Text)) != paragraph.Text)
                    throw new InvalidDataException("Conservare i run originali.");
                return paragraph with { Runs = paragraph.Runs.Select((run, r) =>
                {
                    if (run.Formatting != old.Runs[r].Formatting) Changes++;
                    return run with { Formatting = old.Runs[r].Formatting };
                }).ToArray() };
            }).ToArray();
        }

        public List<BytePatch> BuildRunFormattingPatches(byte[] source, EbiblosRecoveryResult recovery, IReadOnlyList<Paragraph> before, IReadOnlyList<Paragraph> after, FontCollectionRewriter inherited, bool isRoot)
        {
            RequireCloneableFormatting(source, recovery, isRoot);
            EbiblosRecoveryEntry localCollection = recovery.Ledger.Entries.SingleOrDefault(e => e.RecordType == -9 && e.Subtype == 1);
            // The root uses Parent; a nested fragment uses its own collection if the ledger has
            // one, otherwise the inherited collection.
            FontCollectionRewriter collection = isRoot ? Parent : localCollection == null ? inherited : new FontCollectionRewriter(source, localCollection);
            if (!isRoot && localCollection != null) Owners.Add(collection);
            var edits = new List<BytePatch>(); var fontDone = new HashSet<int>();
            for (int p = 0; p < before.Count; p++)
            {
                // Character offset of the current run in its paragraph: with runs "ab" and "cde",
                // the second run is looked up at offset 2 with length 3.
                int offset = 0;
                for (int r = 0; r < before[p].Runs.Count; r++)
                {
                    var old = before[p].Runs[r]; var run = after[p].Runs[r];
                    if (old.Formatting != run.Formatting)
                    {
                        // Only plain text runs with formatting on both sides can be restyled;
                        // notes, images, formulas, text fields and bookmark fields are rejected.
                        if (old.Formatting == null || run.Formatting == null || old.NoteId != null || old.ImageId != null || old.Formula != null || old.TextField != null || old.FieldBookmark != null)
                            throw new InvalidDataException("Il frammento generato o privo di stile nativo non è formattabile.");
                        var matches = recovery.Ledger.Entries.Where(e => e.RecordType >= 0 && e.Segments.Any(s => s.Role == "testo" && s.SourceByteLength > 0 && s.ParagraphIndex == p && s.CharacterOffset == offset && s.CharacterLength == old.Text.Length)).ToArray();
                        // Exactly one text segment must cover the run, and fontDone stops one
                        // native record from being patched twice.
                        if (matches.Length != 1 || !fontDone.Add(matches[0].RecordNumber)) throw new InvalidDataException("Associazione univoca del frammento nativo non verificata.");
                        var entry = matches[0]; var ownerBytes = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
                        int headerEnd = ownerBytes.IndexOf("\r\n"u8); if (headerEnd < 0) throw new InvalidDataException("Header testo troncato.");
                        // The header ends at the first CRLF and is split into at most six
                        // space-separated fields.
                        string[] header = Encoding.UTF8.GetString(ownerBytes[..headerEnd]).Split(' ', 6);
                        if (header.Length != 6 || header[1] != "1" || !(header[3] == "8" || header[3] == "9") || !(header[4] == "0" || header[4] == "3")) throw new InvalidDataException("La formattazione richiede un singolo payload Unicode nativo.");
                        // The clone's index in the owning collection becomes the record's new
                        // style identifier.
                        int font = collection.AddFormattingVariant(entry.RecordType!.Value, old.Formatting, run.Formatting);
                        int stringLength = ownerBytes.IndexOf((byte)' '); if (stringLength <= 0) throw new InvalidDataException("Identificatore dello stile non delimitato.");
                        // Only the bytes before the first space are replaced, so an identifier
                        // with more or fewer digits changes the record length.
                        edits.Add(new BytePatch(entry.SourceByteOffset, stringLength, Encoding.ASCII.GetBytes(font.ToString(CultureInfo.InvariantCulture))));
                        Changed++;
                    }
                    offset = checked(offset + old.Text.Length);
                }
            }
            // A nested local collection's patches travel with the fragment's patches and are
            // rebased with them.
            if (!isRoot && localCollection != null) edits.AddRange(collection.GetPatches());
            return edits;
        }
    }
}
