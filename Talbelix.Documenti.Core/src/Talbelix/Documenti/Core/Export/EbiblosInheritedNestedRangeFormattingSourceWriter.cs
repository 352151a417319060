/*
 * Applies edited formatting to table cells whose embedded child documents take font or paragraph
 * styles from their container, and returns the rewritten eBiblos bytes together with proofs for
 * each changed cell. The exact nested-range writer is tried first, and its result is returned
 * unchanged unless it rejects the edit. Otherwise a prestage is built in which each changed
 * inheriting cell keeps its source runs. That prestage goes through the exact writer, and each
 * targeted child is then recomposed and spliced back through offset-adjusted byte patches.
 * RequireCurrent later reruns the whole pipeline from the stored source bytes and demands
 * identical output.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrailleColumnTablePreparation;
using CompoundFile;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

public static class EbiblosInheritedNestedRangeFormattingSourceWriter
{
    /// <summary>
    /// Serializing as object uses the runtime type, so all of a value's properties are written;
    /// string equality of this output serves as structural comparison throughout.
    /// </summary>
    private static string Json(object value) => JsonSerializer.Serialize<object>(value);

    /// <summary>
    /// Produces 64 uppercase hex characters, so hashes stored in results can be compared as
    /// strings.
    /// </summary>
    private static string Sha256(byte[] value) => Convert.ToHexString(SHA256.HashData(value));

    /// <summary>
    /// Hashes the JSON of the entire edited document, so any change to any paragraph, table or
    /// metadata value alters the fingerprint checked by RequireCurrent.
    /// </summary>
    private static string Fingerprint(DocumentContent value) =>
        Sha256(Encoding.UTF8.GetBytes(Json(value)));

    /// <summary>
    /// Builds the result and, when inherited scopes were produced, immediately runs RequireCurrent,
    /// which recomputes everything from the source bytes; a result delegated to the exact writer
    /// carries no scope proofs and skips that second run.
    /// </summary>
    public static EbiblosInheritedNestedRangeFormattingRewriteResult FromEditedDocumentWithConservativeFallback(
        byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        EbiblosInheritedNestedRangeFormattingRewriteResult result = FromEditedDocument(originalBytes, edited);
        if (result.ScopeProofs.Count > 0) RequireCurrent(edited, result);
        return result;
    }

    private static EbiblosInheritedNestedRangeFormattingRewriteResult FromEditedDocument(
        byte[] originalBytes, DocumentContent edited)
    {
        // Caps the source at 32 × 1024 × 1024 = 33,554,432 bytes before any parsing.
        if (originalBytes.Length > 32 * 1024 * 1024) throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        DocumentModel.Validate(edited);
        // Taken before any work so that the fingerprint describes the document exactly as the
        // caller passed it.
        string inputFingerprint = Fingerprint(edited);
        // The collection spread allocates a new array, so the caller's buffer is never patched and
        // SourceBytes holds a private copy.
        byte[] original = [.. originalBytes];

        try
        {
            // Only InvalidDataException moves control to the inherited path; any other exception
            // from the exact writer propagates to the caller.
            EbiblosNestedRangeFormattingRewriteResult exact =
                EbiblosNestedRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(
                    original, edited);
            // A delegated result reports zero for all four inherited counters.
            return new EbiblosInheritedNestedRangeFormattingRewriteResult(
                exact, exact.CanonicalDocument, inputFingerprint, 0, 0, 0, 0);
        }
        catch (InvalidDataException)
        {
            // The inherited prestage below runs only when the exact carrier writer rejects the edit.
        }

        // Recovers the unedited source; its document, ledger and cell frames are the baseline for
        // every check in the first loop.
        EbiblosRecoveryResult sourceRecovery = EbiblosTextRecovery.FromBytes(original, true);
        // The returned value is discarded; the call only has to succeed on the unmodified
        // recovered document, and any exception it throws aborts the inherited path.
        EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(original, sourceRecovery.Document, true);
        // The source must be fully represented: no issues, no omitted record types, no unresolved
        // tags, and a formatting report with zero omitted properties, where a null report also
        // fails the pattern.
        if (sourceRecovery.Issues.Count != 0 || sourceRecovery.OmittedRecordTypes.Count != 0 ||
            sourceRecovery.UnresolvedTags != 0 || sourceRecovery.Formatting is not { OmittedProperties.Count: 0 })
            throw new InvalidDataException("La sorgente ereditata richiede recupero integrale.");
        // Body paragraphs must match exactly and the table count must be unchanged, so the only
        // differences allowed here are inside table cells.
        if (Json(sourceRecovery.Document.Paragraphs) != Json(edited.Paragraphs) ||
            sourceRecovery.Document.Tables?.Count != edited.Tables?.Count)
            throw new InvalidDataException("Il nuovo range ereditato conserva corpo e tabelle originali.");

        List<CellTarget> targets = [];
        // Keyed by table id and cell row and column; holds the edited paragraphs carrying the
        // source runs for each changed inheriting cell.
        Dictionary<(string TableId, int Row, int Column), IReadOnlyList<Paragraph>> restored = [];
        // Each ledger entry of type -60 maps to the table whose id is "ebiblos-table-" plus its
        // record number; Single throws if that table is missing or duplicated in either document.
        foreach (EbiblosRecoveryEntry carrier in sourceRecovery.Ledger.Entries.Where(entry =>
                     entry.RecordType == -60))
        {
            string id = "ebiblos-table-" + carrier.RecordNumber;
            DocumentTable sourceTable = sourceRecovery.Document.Tables.Single(table => table.Id == id);
            DocumentTable oldTable = edited.Tables.Single(table => table.Id == id);
            RvfTableDecoded sourceComponent = ByteSpliceWriter.ReadRvfFrame(
                original, carrier, sourceRecovery.RvfVersion);
            IReadOnlyList<DocumentTableAnchor> sourceAnchors = DocumentTableLayout.Analyze(sourceTable).Anchors;
            IReadOnlyList<DocumentTableAnchor> editedAnchors = DocumentTableLayout.Analyze(oldTable).Anchors;
            // Anchors are paired with decoded cell frames by index, so all three lists must have
            // the same length.
            if (sourceAnchors.Count != sourceComponent.Cells.Count || editedAnchors.Count != sourceAnchors.Count)
                throw new InvalidDataException("Anchor ereditate modificate.");
            for (int index = 0; index < sourceAnchors.Count; index++)
            {
                RvfTableCellFrame childFrame = sourceComponent.Cells[index];
                DocumentTableAnchor anchor = sourceAnchors[index];
                DocumentTableAnchor expectedAnchor = editedAnchors[index];
                // Source anchor, decoded frame and edited anchor must agree on row, column and
                // both spans, and the frame must carry embedded data, before the cell's content is
                // trusted.
                if (childFrame.Row != anchor.RowIndex || childFrame.Column != anchor.ColumnIndex ||
                    childFrame.RowSpan != anchor.RowSpan || childFrame.ColumnSpan != anchor.ColumnSpan ||
                    anchor.RowIndex != expectedAnchor.RowIndex || anchor.ColumnIndex != expectedAnchor.ColumnIndex ||
                    anchor.RowSpan != expectedAnchor.RowSpan || anchor.ColumnSpan != expectedAnchor.ColumnSpan ||
                    !childFrame.HasEmbeddedData)
                    throw new InvalidDataException("Geometria o dati della cella ereditata non verificati.");
                // Cells whose paragraphs serialize identically need no prestage change.
                if (Json(anchor.Cell.Paragraphs) == Json(expectedAnchor.Cell.Paragraphs)) continue;
                // The child is recovered only to inspect its ledger for its own style entries.
                EbiblosRecoveryResult oldChild = EbiblosTextRecovery.RecoverNested(
                    childFrame.EmbeddedRvf.ToArray(), null, 10000, 100000, 500000, null);
                // A child that owns both its font and its paragraph styles is not an inherited range.
                bool childLocalFont = oldChild.Ledger.Entries.Any(entry => entry.RecordType is -9 && entry.Subtype == 1);
                bool childLocalParagraph = oldChild.Ledger.Entries.Any(entry => entry.RecordType is -9 && entry.Subtype == 2);
                if (childLocalFont && childLocalParagraph) continue;
                // Paragraphs are paired by position below, so adding or removing one in a changed
                // cell is rejected.
                if (anchor.Cell.Paragraphs.Count != expectedAnchor.Cell.Paragraphs.Count)
                    throw new InvalidDataException("Paragrafi ereditati aggiunti o rimossi.");
                // Each edited paragraph keeps its own properties but takes the source cell's runs.
                // Text must be unchanged, both sides must have runs, and the edited runs must
                // concatenate to the paragraph text. For example, source "Ciao" with one run,
                // edited as "Ci" + bold "ao", yields an edited paragraph carrying the single
                // source run.
                Paragraph[] stabilisedParagraphs = [.. expectedAnchor.Cell.Paragraphs.Select((paragraph, paragraphIndex) =>
                {
                    Paragraph restoredParagraph = anchor.Cell.Paragraphs[paragraphIndex];
                    if (paragraph.Text != restoredParagraph.Text || paragraph.Runs == null ||
                        restoredParagraph.Runs == null ||
                        string.Concat(paragraph.Runs.Select(inline => inline.Text)) != paragraph.Text)
                        throw new InvalidDataException("Il range ereditato conserva il testo.");
                    return paragraph with { Runs = restoredParagraph.Runs };
                })];
                // Add on the dictionary throws if the same table, row and column occurs twice.
                targets.Add(new CellTarget(id, carrier.RecordNumber, childFrame.Row, childFrame.Column));
                restored.Add((id, childFrame.Row, childFrame.Column), stabilisedParagraphs);
            }
        }
        // With no target, the exact writer's rejection was not caused by an inherited range, so
        // the edit fails; more than 4096 targets is also refused.
        if (targets.Count == 0 || targets.Count > 4096)
            throw new InvalidDataException("Nessuno scope ereditato ammesso o troppi scope.");

        // Rebuilds the table, row and cell lists while reusing the same cell objects;
        // WithParagraphs then matches those cells by reference.
        DocumentContent prestageBase = edited with
        {
            Tables = [.. edited.Tables.Select(table => table with
            {
                Rows = [.. table.Rows.Select(row => row with
                {
                    Cells = [.. row.Cells.Select(cell => cell)]
                })]
            })],
        };
        // Only target cells change: their paragraphs become the stabilised ones, so the exact
        // writer sees the non-run edits without the inherited run changes.
        prestageBase = prestageBase with
        {
            Tables = [.. prestageBase.Tables.Select(table => WithParagraphs(table, restored))],
        };

        // Write and independently recover the exact new carrier before touching the children.
        EbiblosNestedRangeFormattingRewriteResult carrierResult =
            EbiblosNestedRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(
                original, prestageBase);
        // The prestage recovery supplies the ledger, document and RVF version that the second loop
        // and the final comparison are measured against.
        EbiblosRecoveryResult exactPrestage = carrierResult.Recovery;
        ContainerStyleCounts parentStyles = PreservedStyleImporter.BuildPreservedStyles(
            carrierResult.Bytes, exactPrestage.Ledger, true, true, true, false, false, true, true);
        // Every font and paragraph style the recovery decoded must also have been rebuilt as a
        // preserved style, otherwise children could not be composed against the parent's styles.
        if (parentStyles.Fonts != exactPrestage.Formatting!.TextStylesDecoded ||
            parentStyles.Paragraphs != exactPrestage.Formatting.ParagraphStylesDecoded)
            throw new InvalidDataException("Stili del contenitore non interamente verificati.");
        // Single requires exactly one entry of type -9 with subtype 1; the rewriter built on it
        // collects font styles added for all children and emits its patches only at the end.
        EbiblosRecoveryEntry fontEntry = exactPrestage.Ledger.Entries.Single(entry =>
            entry.RecordType is -9 && entry.Subtype == 1);
        FontCollectionRewriter fontRewriter = new(carrierResult.Bytes, fontEntry);

        // operations are offsets into carrierResult.Bytes, while targetPatches in the loop are
        // offsets into one table component's bytes.
        List<BytePatch> operations = [];
        List<EbiblosInheritedCellRangeScopeProof> scopeProofs = [];
        Dictionary<(string TableId, int Row, int Column), IReadOnlyList<Paragraph>> expectedBySource = [];
        // Running byte total of embedded child documents, checked against the budget after the
        // loops.
        long rvfBytes = 0;
        int attemptedScopes = 0;
        foreach (EbiblosRecoveryEntry carrier in exactPrestage.Ledger.Entries.Where(entry =>
                     entry.RecordType == -60))
        {
            string id = "ebiblos-table-" + carrier.RecordNumber;
            DocumentTable oldTable = edited.Tables.Single(table => table.Id == id);
            DocumentTable preTable = exactPrestage.Document.Tables.Single(table => table.Id == id);
            IReadOnlyList<DocumentTableAnchor> preAnchors = DocumentTableLayout.Analyze(preTable).Anchors;
            IReadOnlyList<DocumentTableAnchor> editedAnchors = DocumentTableLayout.Analyze(oldTable).Anchors;
            RvfTableDecoded component = ByteSpliceWriter.ReadRvfFrame(
                carrierResult.Bytes, carrier, exactPrestage.RvfVersion);
            byte[] componentBytes = component.Frame.ComponentBytes.ToArray();
            List<BytePatch> targetPatches = [];
            // Anchors, decoded frames and edited anchors are again paired by index against the
            // prestage output.
            if (preAnchors.Count != component.Cells.Count || editedAnchors.Count != preAnchors.Count)
                throw new InvalidDataException("Anchor del prestage diverse.");
            for (int index = 0; index < preAnchors.Count; index++)
            {
                RvfTableCellFrame childFrame = component.Cells[index];
                byte[] childBytes = childFrame.EmbeddedRvf.ToArray();
                // Every child is counted, whether or not it is a target.
                rvfBytes += childBytes.Length;
                attemptedScopes++;
                // Only cells recorded in the first loop are recomposed; all other children keep
                // their prestage bytes.
                if (!restored.ContainsKey((id, childFrame.Row, childFrame.Column))) continue;
                if (childFrame.Row != preAnchors[index].RowIndex || childFrame.Column != preAnchors[index].ColumnIndex ||
                    childFrame.Row != editedAnchors[index].RowIndex || childFrame.Column != editedAnchors[index].ColumnIndex ||
                    !childFrame.HasEmbeddedData)
                    throw new InvalidDataException("Coordinate del prestage diverse.");
                // Recomposes the child from the prestage paragraphs, which carry source runs,
                // toward the edited paragraphs, which carry the new runs, resolving styles against
                // the parent ledger and registering parent fonts with the shared rewriter.
                CellRangeResult child = ChildComposer.RecoverInheritedChild(
                    childBytes, carrierResult.Bytes, exactPrestage.Ledger, fontRewriter,
                    preAnchors[index].Cell.Paragraphs, editedAnchors[index].Cell.Paragraphs);
                // Replaces the old child length with the new one, so the budget reflects the
                // rewritten size.
                rvfBytes += child.Bytes.Length - childBytes.Length;
                scopeProofs.Add(new EbiblosInheritedCellRangeScopeProof(
                    id, carrier.RecordNumber, childFrame.Row, childFrame.Column,
                    child.LocalFont ? "local" : "parent", child.LocalParagraph ? "local" : "parent",
                    Sha256(childBytes), Sha256(child.Bytes), child.Map, child.Split, child.Added,
                    child.Changed, child.AddedLocal, child.AddedParent));
                // The composer's paragraphs become the expected content of this cell in the final
                // model comparison.
                expectedBySource.Add((id, childFrame.Row, childFrame.Column), child.Paragraphs);
                if (!childFrame.Component.TryGetProperty("c.Data", out DelphiDataProperty dataProperty))
                    throw new InvalidDataException("c.Data assente.");
                DelphiDataValue data = dataProperty.Value;
                // The c.Data value must be binary with this layout: one byte at SourceByteOffset,
                // a little-endian outer length equal to child length + 4, then the payload at
                // SourceByteOffset + 5 that opens with an inner length equal to the child length.
                // For a 1000-byte child the outer length and payload length are 1004 and the inner
                // length is 1000.
                if (data.Kind != DelphiDataKind.Binary ||
                    data.PayloadByteOffset != data.SourceByteOffset + 5 ||
                    data.PayloadByteLength != checked(childBytes.Length + 4) ||
                    System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(
                        componentBytes.AsSpan(data.SourceByteOffset + 1, 4)) != childBytes.Length + 4 ||
                    System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(
                        componentBytes.AsSpan(data.PayloadByteOffset, 4)) != childBytes.Length)
                    throw new InvalidDataException("Lunghezze c.Data non verificate.");
                // Sizes that stay equal need no prefix patches; the child's own patches are still
                // applied below.
                if (child.Bytes.Length != childBytes.Length)
                {
                    // Both 32-bit length prefixes of c.Data are rewritten when the child size changes.
                    targetPatches.Add(new BytePatch(
                        data.PayloadByteOffset - 4, 4,
                        ByteSpliceWriter.LengthPrefix(checked(child.Bytes.Length + 4))));
                    targetPatches.Add(new BytePatch(
                        data.PayloadByteOffset, 4, ByteSpliceWriter.LengthPrefix(child.Bytes.Length)));
                }
                // The child's patches are relative to the child bytes, which start 4 bytes after
                // the payload offset, so they are shifted into component coordinates.
                ByteSpliceWriter.AdvanceChildLocalPatches(
                    targetPatches, child.Patches, data.PayloadByteOffset + 4, false);
            }
            if (targetPatches.Count > 0)
            {
                // The patched component is limited to 2 × 1024 × 1024 bytes.
                byte[] updatedComponent = ByteSpliceWriter.ApplyPatches(componentBytes, targetPatches, 2 * 1024 * 1024);
                // Only a frame whose Query equals 2 has its 4-byte length prefix, just before the
                // component, rewritten when the component size changes.
                if (component.Frame.Query == 2 && updatedComponent.Length != componentBytes.Length)
                {
                    operations.Add(new BytePatch(
                        component.Frame.ComponentSourceByteOffset - 4, 4,
                        ByteSpliceWriter.LengthPrefix(updatedComponent.Length)));
                }
                // Shifts the component patches by the component's offset in the container so that
                // all operations address carrierResult.Bytes.
                ByteSpliceWriter.AdvanceChildLocalPatches(
                    operations, targetPatches, component.Frame.ComponentSourceByteOffset,
                    component.Frame.Query == 0);
            }
        }
        // Embedded frames of entry types -204 and -203 also count toward the child byte budget.
        foreach (EbiblosRecoveryEntry embedded in exactPrestage.Ledger.Entries.Where(entry =>
                     entry.RecordType is -204 or -203))
            rvfBytes += ByteSpliceWriter.ReadEmbeddedRvfFrame(
                carrierResult.Bytes, embedded, exactPrestage.RvfVersion).EmbeddedRvf.Length;

        // Every embedded child counts towards the budget, not only the changed targets.
        if (rvfBytes > 4 * 1024 * 1024 ||
            (long)attemptedScopes * (parentStyles.Fonts.Value + fontRewriter.Added + parentStyles.Paragraphs.Value) > 500_000)
            throw new InvalidDataException("Budget complessivo dei figli o delle fotografie di stile superato.");
        // Font collection patches are appended after all child patches, so they reflect every font
        // added by all children.
        operations.AddRange(fontRewriter.GetPatches());

        // All operations apply to the prestage bytes, not the original, with the same 32 MiB
        // ceiling as the input.
        byte[] actualBytes = ByteSpliceWriter.ApplyPatches(carrierResult.Bytes, operations, 32 * 1024 * 1024);
        EbiblosRecoveryResult actual = EbiblosTextRecovery.FromBytes(actualBytes, true);
        EbiblosRecoveryLedgerService.Validate(actual.Document, actual.Ledger);
        // The rewritten file must be completely recoverable and keep exactly as many records as
        // the prestage, so the changes stay inside existing children and the font collection.
        if (actual.Records != exactPrestage.Records || actual.Issues.Count != 0 ||
            actual.OmittedRecordTypes.Count != 0 || actual.UnresolvedTags != 0 ||
            actual.Formatting?.OmittedProperties.Count > 0)
            throw new InvalidDataException("La copia ereditata non conserva il contenitore completamente rappresentato.");
        // Run only for its checks; the rebuilt styles are discarded.
        _ = PreservedStyleImporter.BuildPreservedStyles(
            actualBytes, actual.Ledger, true, true, true, false, false, true, true);

        // The expected model is the prestage document with the actual provenance metadata and the
        // composed paragraphs in target cells; it must match the reread document exactly, every
        // added parent font must be claimed by a scope, and each target must have produced one
        // proof.
        if (Json(exactPrestage.Document with
            {
                Metadata = ReplaceProvenance(exactPrestage.Document.Metadata, actual.Document.Metadata),
                Tables = [.. exactPrestage.Document.Tables.Select(table => WithParagraphs(table, expectedBySource))],
            }) != Json(actual.Document) ||
            fontRewriter.Added != scopeProofs.Sum(scope => scope.AddedParentFontStyles) ||
            scopeProofs.Count != targets.Count)
            throw new InvalidDataException("Modello, ownership o contatori ereditati non esattamente verificati.");
        // Totals are summed over all scope proofs; the source copy and prestage input are stored
        // so RequireCurrent can rerun the pipeline.
        return new EbiblosInheritedNestedRangeFormattingRewriteResult(
            carrierResult, actual.Document, inputFingerprint,
            scopeProofs.Sum(scope => scope.SplitSourceFragments),
            scopeProofs.Sum(scope => scope.AddedNativeTextRecords),
            scopeProofs.Sum(scope => scope.ChangedFormattingRanges),
            fontRewriter.Added) { ActualBytes = actualBytes, ActualRecovery = actual,
                ScopeProofs = Array.AsReadOnly([.. scopeProofs]), SourceBytes = original, BaseInput = prestageBase };
    }

    /// <summary>
    /// Replaces paragraphs only in cells that are layout anchors with an entry keyed by this
    /// table's id and the anchor's row and column. Cells are matched by reference, because the
    /// anchors point at the same cell objects as the table rows; every other cell is reused
    /// unchanged.
    /// </summary>
    private static DocumentTable WithParagraphs(
        DocumentTable table, Dictionary<(string TableId, int Row, int Column), IReadOnlyList<Paragraph>> paragraphsByAnchor)
    {
        Dictionary<DocumentTableCell, IReadOnlyList<Paragraph>> replacements = DocumentTableLayout.Analyze(table).Anchors
            .Where(anchor => paragraphsByAnchor.ContainsKey((table.Id, anchor.RowIndex, anchor.ColumnIndex)))
            .ToDictionary<DocumentTableAnchor, DocumentTableCell, IReadOnlyList<Paragraph>>(
                anchor => anchor.Cell,
                anchor => paragraphsByAnchor[(table.Id, anchor.RowIndex, anchor.ColumnIndex)],
                ReferenceEqualityComparer.Instance);
        return table with
        {
            Rows = [.. table.Rows.Select(row => row with
            {
                Cells = [.. row.Cells.Select(cell =>
                    replacements.TryGetValue(cell, out IReadOnlyList<Paragraph>? paragraphs)
                        ? cell with { Paragraphs = paragraphs } : cell)]
            })]
        };
    }

    /// <summary>
    /// Confirms that a prepared result still belongs to this edited document and would be produced
    /// again byte for byte; any mismatch throws InvalidDataException.
    /// </summary>
    public static void RequireCurrent(DocumentContent edited, EbiblosInheritedNestedRangeFormattingRewriteResult prepared)
    {
        ArgumentNullException.ThrowIfNull(edited);
        ArgumentNullException.ThrowIfNull(prepared);
        DocumentModel.Validate(edited);
        // Detects both an edited document that changed since preparation and result bytes that no
        // longer match their stored hash.
        if (Fingerprint(edited) != prepared.InputFingerprint ||
            Sha256(prepared.Bytes) != prepared.ResultSha256)
            throw new InvalidDataException("La preparazione ereditata non è più corrente.");
        // A delegated result must carry zero inherited counters and no stored inherited state, and
        // is then checked by the exact writer's own RequireCurrent.
        if (prepared.ScopeProofs.Count == 0)
        {
            if (prepared.SplitInheritedSourceFragments != 0 || prepared.AddedInheritedNativeTextRecords != 0 ||
                prepared.ChangedInheritedFormattingRanges != 0 || prepared.AddedParentFontStyles != 0 ||
                prepared.ActualBytes != null || prepared.ActualRecovery != null ||
                prepared.SourceBytes != null || prepared.BaseInput != null)
                throw new InvalidDataException("Delega ereditata senza mappe incoerente.");
            EbiblosNestedRangeFormattingSourceWriter.RequireCurrent(edited, prepared.BaseRewrite);
            if (Json(prepared.CanonicalDocument) != Json(prepared.BaseRewrite.CanonicalDocument))
                throw new InvalidDataException("Canonico della delega modificato.");
            return;
        }
        // An inherited result needs its source copy, prestage input and actual recovery, and the
        // stored source must still hash to OriginalSha256.
        if (prepared.SourceBytes == null || prepared.BaseInput == null ||
            prepared.ActualBytes == null || prepared.ActualRecovery == null ||
            Sha256(prepared.SourceBytes) != prepared.OriginalSha256 || prepared.ScopeProofs.Count > 4096)
            throw new InvalidDataException("Sorgente o prove ereditate mancanti.");
        // Reruns the full inherited pipeline from the stored source; the process must reproduce
        // identical bytes, counters, model, recovery and prestage.
        EbiblosInheritedNestedRangeFormattingRewriteResult fresh = FromEditedDocument(prepared.SourceBytes, edited);
        if (fresh.ScopeProofs.Count != prepared.ScopeProofs.Count ||
            fresh.InputFingerprint != prepared.InputFingerprint || fresh.OriginalSha256 != prepared.OriginalSha256 ||
            fresh.SplitInheritedSourceFragments != prepared.SplitInheritedSourceFragments ||
            fresh.AddedInheritedNativeTextRecords != prepared.AddedInheritedNativeTextRecords ||
            fresh.ChangedInheritedFormattingRanges != prepared.ChangedInheritedFormattingRanges ||
            fresh.AddedParentFontStyles != prepared.AddedParentFontStyles ||
            !prepared.Bytes.AsSpan().SequenceEqual(fresh.Bytes) ||
            Json(fresh.CanonicalDocument) != Json(prepared.CanonicalDocument) ||
            Json(prepared.ActualRecovery) != Json(fresh.ActualRecovery) ||
            Json(prepared.BaseInput) != Json(fresh.BaseInput) ||
            !prepared.BaseRewrite.Bytes.AsSpan().SequenceEqual(fresh.BaseRewrite.Bytes) ||
            !Counts(prepared.BaseRewrite).AsSpan().SequenceEqual(Counts(fresh.BaseRewrite)))
            throw new InvalidDataException("La preparazione non riproduce bytes, modello, contatori o prestage della sorgente esatta.");
        // Proofs are compared pairwise in production order, including owners, child hashes, counts
        // and the source record map.
        for (int index = 0; index < prepared.ScopeProofs.Count; index++)
        {
            EbiblosInheritedCellRangeScopeProof old = prepared.ScopeProofs[index];
            EbiblosInheritedCellRangeScopeProof current = fresh.ScopeProofs[index];
            if (old.OwnerId != current.OwnerId || old.SourceCarrierRecordNumber != current.SourceCarrierRecordNumber ||
                old.Row != current.Row || old.Column != current.Column ||
                old.FontOwner != current.FontOwner || old.ParagraphOwner != current.ParagraphOwner ||
                old.ChildSourceSha256 != current.ChildSourceSha256 || old.ChildResultSha256 != current.ChildResultSha256 ||
                old.SplitSourceFragments != current.SplitSourceFragments ||
                old.AddedNativeTextRecords != current.AddedNativeTextRecords ||
                old.ChangedFormattingRanges != current.ChangedFormattingRanges ||
                old.AddedLocalFontStyles != current.AddedLocalFontStyles ||
                old.AddedParentFontStyles != current.AddedParentFontStyles ||
                !old.SourceRecordMap.SequenceEqual(current.SourceRecordMap))
                throw new InvalidDataException("Mappa nativa, ownership o conteggi di uno scope ereditato modificati.");
        }
        // The prestage rewrite must still be current for the prestage input it was produced from.
        EbiblosNestedRangeFormattingSourceWriter.RequireCurrent(prepared.BaseInput, prepared.BaseRewrite);
        // Rereads the final bytes independently and requires that the canonical document matches
        // that reading.
        EbiblosRecoveryResult actual = EbiblosTextRecovery.FromBytes(prepared.Bytes, true);
        EbiblosRecoveryLedgerService.Validate(actual.Document, actual.Ledger);
        if (Json(actual.Document) != Json(prepared.CanonicalDocument))
            throw new InvalidDataException("La copia ereditata non coincide con la rilettura corrente.");
    }

    /// <summary>
    /// Sixteen counters in fixed order, so two base rewrites can be compared with one span
    /// comparison.
    /// </summary>
    private static int[] Counts(EbiblosNestedRangeFormattingRewriteResult value) =>
    [
        value.ChangedFragments, value.ChangedBibliographicFields, value.ChangedFormattingFragments,
        value.AddedFontStyles, value.ChangedParagraphs, value.AddedParagraphStyles,
        value.SplitSourceFragments, value.AddedNativeTextRecords, value.ChangedFormattingRanges,
        value.AddedRangeFontStyles, value.ExpandedSourceRecords, value.AddedNormalizationRecords,
        value.SplitNestedSourceFragments, value.AddedNestedNativeTextRecords,
        value.ChangedNestedFormattingRanges, value.AddedNestedFontStyles
    ];

    /// <summary>
    /// Only the number of targets is consulted, to enforce the 4096 limit and to match the scope
    /// proof count.
    /// </summary>
    private sealed record CellTarget(string Id, int Carrier, int Row, int Column);

    /// <summary>
    /// Metadata keys that describe the container bytes; they must come from the reread result,
    /// because the rewritten bytes differ from the prestage.
    /// </summary>
    private static readonly string[] Provenance =
    [
        "talbelix.source.sha256", "talbelix.source.ebiblos.metadata-utf8-base64",
        "talbelix.source.ebiblos.rvf-properties-json",
        "talbelix.source.ebiblos.ledger-json", "talbelix.source.ebiblos.ledger-sha256"
    ];

    /// <summary>
    /// Copies the old custom metadata into an ordinal-sorted dictionary, removes each provenance
    /// key, and re-adds it only where the new metadata has it. A key present in the old metadata
    /// but absent in the new one is dropped. Null metadata on either side throws.
    /// </summary>
    private static DocumentMetadata ReplaceProvenance(DocumentMetadata oldMetadata, DocumentMetadata newMetadata)
    {
        if (oldMetadata == null || newMetadata == null) throw new InvalidDataException("Provenienza del contenitore assente.");
        SortedDictionary<string, string> custom = new((oldMetadata.Custom ?? new Dictionary<string, string>()).ToDictionary(
            pair => pair.Key, pair => pair.Value), StringComparer.Ordinal);
        foreach (string key in Provenance)
        {
            custom.Remove(key);
            if (newMetadata.Custom?.TryGetValue(key, out string? value) == true) custom[key] = value;
        }
        return oldMetadata with { Custom = custom };
    }
}
