/*
 * Rewrites an eBiblos source so that an edited document's body text and the formatting runs of its
 * notes and table cells end up in one byte result. The whole edit is first offered to the
 * inherited nested writer. If that writer rejects it with InvalidDataException, a first stage
 * writes the edited body while keeping the source's nested runs, and a second stage overlays the
 * edited nested runs on the first stage's canonical document and bytes. Between stages the code
 * checks that carrier records, versions, note and table identities and cell geometry are
 * unchanged, and that the hashes chain from one stage to the next. A two-stage result keeps the
 * source bytes and both stage inputs, so RequireCurrent can recompose from them and demand an
 * identical result.
 */
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Riunisce il nuovo corpo e le note/tabelle annidate in una sola riscrittura. Un modello che deleghi completamente
/// il corpo usa il vecchio scrittore annidato; altrimenti un primo stadio riscrive il corpo richiesto con i carrier
/// esistenti e un secondo stadio applica le note e le tabelle annidate. In presenza di un vero primo stadio gli
/// input interni vengono ricostruiti dai bytes della sorgente e confrontati prima della pubblicazione.
/// </summary>
public static class EbiblosComposedNestedRangeFormattingSourceWriter
{
    /// <summary>
    /// Uses System.Text.Json default options, so every JSON comparison below depends on how those
    /// defaults serialize the models' public properties.
    /// </summary>
    private static string ToJson(object value) => System.Text.Json.JsonSerializer.Serialize(value);
    /// <summary>
    /// Convert.ToHexString yields uppercase hex, so a SHA-256 becomes 64 characters, and stored
    /// hashes are compared against this exact form.
    /// </summary>
    private static string Sha256Hex(byte[] data)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));
    /// <summary>
    /// Hashes the UTF-8 bytes of the document's JSON; RequireCurrent compares this against the
    /// fingerprint stored at composition time to detect a draft that changed since preparation.
    /// </summary>
    private static string Fingerprint(DocumentContent document)
        => Sha256Hex(System.Text.Encoding.UTF8.GetBytes(ToJson(document)));
    /// <summary>
    /// Prova prima la delega completa allo scrittore annidato ereditato; se il corpo differisce, compone un primo
    /// stadio sul corpo e un secondo stadio sulle note e tabelle annidate, verificandone la riproducibilità.
    /// </summary>
    public static EbiblosComposedNestedRangeFormattingRewriteResult FromEditedDocumentWithConservativeFallback(
        byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        // For a two-stage result the composition is run a second time inside RequireCurrent, so a
        // two-stage result is only returned after it has been reproduced once; a delegated result
        // relies on the inherited writer's own checks instead.
        var result = Compose(originalBytes, edited);
        if (result.BodyRewrite is not null) RequireCurrent(edited, result);
        return result;
    }
    private static EbiblosComposedNestedRangeFormattingRewriteResult Compose(byte[] source, DocumentContent edited)
    {
        // The limit is 32 * 1024 * 1024 = 33,554,432 bytes; RequireCurrent applies the same limit
        // to the stored source bytes.
        if (source.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        DocumentModel.Validate(edited);
        // Enumerable.ToArray makes a new array, so the bytes stored in SourceBytes are not
        // affected by later changes to the caller's array.
        var original = source.ToArray();
        var editedSha = Fingerprint(edited);
        try
        {
            // Any InvalidDataException from this delegation is caught below, whatever its cause,
            // and sends control to the two-stage path; other exception types propagate.
            var nested = EbiblosInheritedNestedRangeFormattingSourceWriter
                .FromEditedDocumentWithConservativeFallback(original, edited);
            return new EbiblosComposedNestedRangeFormattingRewriteResult(
                BodyRewrite: null, nested, nested.CanonicalDocument,
                editedSha, nested.OriginalSha256);
        }
        catch (InvalidDataException) { /* Il corpo redatto differisce: ricostruisci e prova il primo stadio. */ }
        // Recovery runs on the copied bytes and keeps formatting, because its paragraph runs
        // become the run boundaries the first stage must reuse.
        var recovery = EbiblosTextRecovery.FromBytes(original, recoverFormatting: true);
        // The returned value is discarded; this call matters only because an exception it throws
        // stops the composition.
        EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(original, recovery.Document, true);
        if (recovery.Document.Paragraphs.Count != edited.Paragraphs.Count)
            throw new InvalidDataException("La composizione conserva i paragrafi del corpo.");
        for (var i = 0; i < edited.Paragraphs.Count; i++)
        {
            var old = recovery.Document.Paragraphs[i];
            var replacement = edited.Paragraphs[i];
            // A body paragraph passes only when both run lists exist, their counts match and the
            // edited runs concatenate to the edited text; anything else reaches the throw below.
            if (old.Runs is not null && replacement.Runs is not null && old.Runs.Count == replacement.Runs.Count)
            {
                if (string.Concat(replacement.Runs.Select(run => run.Text)) == replacement.Text)
                {
                    // Changed text is accepted with the same run count, e.g. old runs "ab","c" and
                    // new runs "ab","cd" with text "abcd".
                    if (old.Text != replacement.Text) continue;
                    // With equal text the run texts must match one by one: old "ab","c" against
                    // new "a","bc" (both "abc") is rejected as a moved boundary.
                    if (old.Runs.Select(run => run.Text).SequenceEqual(replacement.Runs.Select(run => run.Text))) continue;
                }
            }
            throw new InvalidDataException("Il nuovo profilo non divide o sposta i frammenti nativi del corpo.");
        }
        var firstInput = BuildStageInput(recovery.Document, edited, false);
        var first = EbiblosNestedRangeFormattingSourceWriter
            .FromEditedDocumentWithConservativeFallback(original, firstInput);
        // Compares the recovery taken before the first stage with the first stage's own recovery,
        // so the body rewrite cannot renumber records or change versions, identities or anchors.
        RequireSameCarriers(recovery, first.Recovery);
        // The first stage must be a pure body rewrite; any nested scope or added native, nested or
        // normalization record makes the composition fail.
        if (first.NestedScopes.Count != 0 || first.AddedNestedNativeTextRecords != 0
            || first.AddedNativeTextRecords != 0 || first.AddedNormalizationRecords != 0)
            throw new InvalidDataException("Il primo stadio non aggiunge record nativi o range annidati.");
        // With overlay the first stage's canonical document is the target, and its note and cell
        // paragraphs receive the edited runs; the body is taken from that canonical document, not
        // from the edit.
        var secondInput = BuildStageInput(first.CanonicalDocument, edited, true);
        var second = EbiblosInheritedNestedRangeFormattingSourceWriter
            .FromEditedDocumentWithConservativeFallback(first.Bytes, secondInput);
        // The equality of OriginalSha256 and the first stage's ResultSha256 proves the second
        // stage ran on the first stage's output; the zero counters forbid it from redoing text,
        // bibliographic or paragraph changes.
        if (second.OriginalSha256 != first.ResultSha256 || second.ChangedFragments != 0
            || second.ChangedBibliographicFields != 0 || second.ChangedParagraphs != 0
            || second.AddedParagraphStyles != 0)
            throw new InvalidDataException("Il secondo stadio non ripete modifiche a testo, bibliografia o paragrafi.");
        RequireSameCarriers(first.Recovery, second.Recovery);
        return new EbiblosComposedNestedRangeFormattingRewriteResult(
            first, second, second.CanonicalDocument, editedSha, recovery.SourceSha256)
        {
            SourceBytes = original, FirstStageInput = firstInput, SecondStageInput = secondInput
        };
    }
    // Con overlay la base conserva i propri paragrafi annidati e prende le runs richieste; senza overlay il
    // documento richiesto prende le runs della base. Note e tabelle conservano identità, testo e geometria.
    private static DocumentContent BuildStageInput(DocumentContent basis, DocumentContent requested, bool overlay)
    {
        // Lifted int? comparison treats a null list and an empty list as different counts, so null
        // and empty are not interchangeable here.
        if ((basis.Notes?.Count) != (requested.Notes?.Count) || (basis.Tables?.Count) != (requested.Tables?.Count))
            throw new InvalidDataException("Note o tabelle aggiunte o rimosse.");
        // Fields other than notes and tables come from the target unchanged, so the choice of
        // target decides which body the stage writes.
        var target = overlay ? basis : requested;
        var notes = target.Notes?.Select(note =>
        {
            // SingleOrDefault throws InvalidOperationException, not InvalidDataException, when an
            // Id occurs more than once; a missing Id raises the explicit error.
            var before = basis.Notes!.SingleOrDefault(candidate => candidate.Id == note.Id)
                ?? throw new InvalidDataException("Identità nota modificata.");
            var after = requested.Notes!.SingleOrDefault(candidate => candidate.Id == note.Id)
                ?? throw new InvalidDataException("Nota richiesta assente.");
            return note with { Paragraphs = MergeParagraphs(before.Paragraphs, after.Paragraphs, overlay) };
        }).ToArray();
        var tables = target.Tables?.Select(table =>
        {
            var before = basis.Tables!.SingleOrDefault(candidate => candidate.Id == table.Id)
                ?? throw new InvalidDataException("Identità tabella modificata.");
            var after = requested.Tables!.SingleOrDefault(candidate => candidate.Id == table.Id)
                ?? throw new InvalidDataException("Tabella richiesta assente.");
            // Anchors are paired by position, so the base, the requested table and the target
            // table must list their cells in the same order.
            var originalAnchors = DocumentTableLayout.Analyze(before).Anchors;
            var requestedAnchors = DocumentTableLayout.Analyze(after).Anchors;
            if (originalAnchors.Count != requestedAnchors.Count)
                throw new InvalidDataException("Anchor annidate modificate.");
            // Keys use reference identity so the later row rebuild swaps exactly the target's cell
            // instances; value-equal records from different cells would otherwise collide, and Add
            // throws if the same instance appears twice.
            var replacements = new Dictionary<DocumentTableCell, IReadOnlyList<Paragraph>>(
                ReferenceEqualityComparer.Instance);
            var currentAnchors = DocumentTableLayout.Analyze(table).Anchors;
            for (var i = 0; i < originalAnchors.Count; i++)
            {
                var original = originalAnchors[i];
                var replacement = requestedAnchors[i];
                var current = currentAnchors[i];
                // The requested cell must keep the base position and spans; the target cell is
                // checked for position only.
                if (original.RowIndex != replacement.RowIndex || original.ColumnIndex != replacement.ColumnIndex
                    || original.RowSpan != replacement.RowSpan || original.ColumnSpan != replacement.ColumnSpan
                    || original.RowIndex != current.RowIndex || original.ColumnIndex != current.ColumnIndex)
                    throw new InvalidDataException("Geometria delle celle modificata.");
                // Nested paragraphs are merged from the base and requested cells, then attached to
                // the cell instance found in the target table.
                replacements.Add(current.Cell, MergeParagraphs(original.Cell.Paragraphs, replacement.Cell.Paragraphs, overlay));
            }
            // Cells with no entry in the dictionary are copied as they stand.
            return table with
            {
                Rows = table.Rows.Select(row => row with
                {
                    Cells = row.Cells.Select(cell => replacements.TryGetValue(cell, out var paragraphs)
                        ? cell with { Paragraphs = paragraphs } : cell).ToArray()
                }).ToArray()
            };
        }).ToArray();
        // When the target has no notes or tables the corresponding null is carried through.
        return target with { Notes = notes, Tables = tables };
    }
    private static IReadOnlyList<Paragraph> MergeParagraphs(
        IReadOnlyList<Paragraph> before, IReadOnlyList<Paragraph> after, bool overlay)
    {
        // Paragraphs are matched by index, so any added or removed nested paragraph fails the
        // whole stage.
        if (before.Count != after.Count)
            throw new InvalidDataException("Paragrafi annidati aggiunti o rimossi.");
        return before.Select((paragraph, i) =>
        {
            var replacement = after[i];
            // Only the runs of the requested paragraph must concatenate to its text; the base runs
            // are taken as given.
            if (paragraph.Text != replacement.Text || paragraph.Runs is null || replacement.Runs is null
                || string.Concat(replacement.Runs.Select(run => run.Text)) != replacement.Text)
                throw new InvalidDataException("La composizione conserva il testo annidato.");
            // Overlay keeps the base paragraph with the requested runs; otherwise the requested
            // paragraph gets the base runs. Text is equal either way.
            return overlay ? paragraph with { Runs = replacement.Runs } : replacement with { Runs = paragraph.Runs };
        }).ToArray();
    }
    private static void RequireSameCarriers(EbiblosRecoveryResult before, EbiblosRecoveryResult after)
    {
        // Only ledger entries with a negative record type are compared, in order, as (number,
        // type, subtype); notes and tables are compared as ordered identity sequences, with null
        // lists read as empty.
        if (before.Records != after.Records || before.ContainerVersion != after.ContainerVersion
            || before.RvfVersion != after.RvfVersion
            || !before.Ledger.Entries.Where(entry => entry.RecordType < 0)
                .Select(entry => (entry.RecordNumber, entry.RecordType, entry.Subtype)).SequenceEqual(
                after.Ledger.Entries.Where(entry => entry.RecordType < 0)
                    .Select(entry => (entry.RecordNumber, entry.RecordType, entry.Subtype)))
            || !(before.Document.Notes ?? []).Select(note => (note.Id, note.Endnote)).SequenceEqual(
                (after.Document.Notes ?? []).Select(note => (note.Id, note.Endnote)))
            || !(before.Document.Tables ?? []).Select(table => table.Id).SequenceEqual(
                (after.Document.Tables ?? []).Select(table => table.Id)))
            throw new InvalidDataException("Record, versioni o identità dei carrier cambiati tra gli stadi.");
        // Because the table Id sequences are already equal, Single finds the matching table by Id;
        // it throws if an Id appears twice.
        foreach (var original in before.Document.Tables ?? [])
        {
            var current = after.Document.Tables!.Single(table => table.Id == original.Id);
            if (!DocumentTableLayout.Analyze(original).Anchors
                .Select(anchor => (anchor.RowIndex, anchor.ColumnIndex, anchor.RowSpan, anchor.ColumnSpan))
                .SequenceEqual(DocumentTableLayout.Analyze(current).Anchors
                    .Select(anchor => (anchor.RowIndex, anchor.ColumnIndex, anchor.RowSpan, anchor.ColumnSpan))))
                throw new InvalidDataException("Geometria delle anchor cambiata tra gli stadi.");
        }
    }
    /// <summary>Rigenera la sorgente e il canonico dal draft corrente prima della publish.</summary>
    public static void RequireCurrent(
        DocumentContent edited, EbiblosComposedNestedRangeFormattingRewriteResult prepared)
    {
        ArgumentNullException.ThrowIfNull(edited);
        ArgumentNullException.ThrowIfNull(prepared);
        DocumentModel.Validate(edited);
        // The first check detects an edited draft that changed since preparation; the second
        // detects changed result bytes.
        if (Fingerprint(edited) != prepared.InputFingerprint
            || Sha256Hex(prepared.Bytes) != prepared.ResultSha256)
            throw new InvalidDataException("La composizione preparata non è più corrente.");
        // A delegated result must carry no stage data, and its freshness is checked by the
        // inherited writer itself.
        if (prepared.BodyRewrite is null)
        {
            if (prepared.SourceBytes is not null || prepared.FirstStageInput is not null
                || prepared.SecondStageInput is not null
                || prepared.OriginalSha256 != prepared.NestedRewrite.OriginalSha256)
                throw new InvalidDataException("Delega senza primo stadio incoerente.");
            EbiblosInheritedNestedRangeFormattingSourceWriter
                .RequireCurrent(edited, prepared.NestedRewrite);
            // Serialized JSON is compared, so the stored canonical document must serialize exactly
            // like the delegated one.
            if (ToJson(prepared.CanonicalDocument) != ToJson(prepared.NestedRewrite.CanonicalDocument))
                throw new InvalidDataException("Canonico della delega modificato.");
            return;
        }
        // The hash chain links the stored source to the first stage's input and the first stage's
        // output to the second stage's input.
        if (prepared.SourceBytes is null || prepared.SourceBytes.Length > 32 * 1024 * 1024
            || prepared.FirstStageInput is null || prepared.SecondStageInput is null
            || Sha256Hex(prepared.SourceBytes) != prepared.OriginalSha256
            || prepared.BodyRewrite.OriginalSha256 != prepared.OriginalSha256
            || prepared.BodyRewrite.ResultSha256 != prepared.NestedRewrite.OriginalSha256)
            throw new InvalidDataException("Sorgente originale o catena SHA degli stadi non verificata.");
        // Recomposing from the stored source with the current draft must again take the two-stage
        // path; if delegation now succeeds, verification fails.
        var regenerated = Compose(prepared.SourceBytes, edited);
        // Every stage artefact is compared: inputs and recoveries as JSON, bytes by content,
        // counters by position, plus the canonical document and both base hashes.
        if (regenerated.BodyRewrite is null
            || ToJson(regenerated.FirstStageInput) != ToJson(prepared.FirstStageInput)
            || ToJson(regenerated.SecondStageInput) != ToJson(prepared.SecondStageInput)
            || !regenerated.BodyRewrite.Bytes.AsSpan().SequenceEqual(prepared.BodyRewrite.Bytes)
            || !regenerated.Bytes.AsSpan().SequenceEqual(prepared.Bytes)
            || !CountersOf(prepared).SequenceEqual(CountersOf(regenerated))
            || !CountersOf(prepared.BodyRewrite).SequenceEqual(CountersOf(regenerated.BodyRewrite))
            || ToJson(prepared.BodyRewrite.Recovery) != ToJson(regenerated.BodyRewrite.Recovery)
            || ToJson(prepared.NestedRewrite.Recovery) != ToJson(regenerated.NestedRewrite.Recovery)
            || ToJson(prepared.CanonicalDocument) != ToJson(regenerated.CanonicalDocument)
            || prepared.PreparedBaseSha256 != regenerated.PreparedBaseSha256
            || prepared.OriginalSha256 != regenerated.OriginalSha256)
            throw new InvalidDataException("La composizione non riproduce bytes, modelli, contatori e input degli stadi.");
        // Scope proofs are compared one by one after the bulk checks, so counts and order must
        // match.
        RequireSameScopes(prepared.NestedRewrite.ScopeProofs, regenerated.NestedRewrite.ScopeProofs);
        // Each stage is finally checked by its own writer against the input stored for it, not
        // against the whole edited draft.
        EbiblosNestedRangeFormattingSourceWriter.RequireCurrent(
            prepared.FirstStageInput, prepared.BodyRewrite);
        EbiblosInheritedNestedRangeFormattingSourceWriter.RequireCurrent(
            prepared.SecondStageInput, prepared.NestedRewrite);
    }
    /// <summary>
    /// The order is fixed because SequenceEqual compares positionally; the composed result exposes
    /// 21 counters, 5 more than a nested stage.
    /// </summary>
    private static int[] CountersOf(EbiblosComposedNestedRangeFormattingRewriteResult result)
        => [result.ChangedFragments, result.ChangedBibliographicFields, result.ChangedFormattingFragments,
            result.AddedFontStyles, result.ChangedParagraphs, result.AddedParagraphStyles, result.SplitSourceFragments,
            result.AddedNativeTextRecords, result.ChangedFormattingRanges, result.AddedRangeFontStyles,
            result.ExpandedSourceRecords, result.AddedNormalizationRecords, result.SplitNestedSourceFragments,
            result.AddedNestedNativeTextRecords, result.ChangedNestedFormattingRanges, result.AddedNestedFontStyles,
            result.SplitInheritedSourceFragments, result.AddedInheritedNativeTextRecords,
            result.ChangedInheritedFormattingRanges, result.AddedParentFontStyles, result.AddedInheritedLocalFontStyles];
    /// <summary>
    /// Lists the 16 counters of a nested range stage in the same order as the first 16 composed
    /// counters.
    /// </summary>
    private static int[] CountersOf(EbiblosNestedRangeFormattingRewriteResult result)
        => [result.ChangedFragments, result.ChangedBibliographicFields, result.ChangedFormattingFragments,
            result.AddedFontStyles, result.ChangedParagraphs, result.AddedParagraphStyles, result.SplitSourceFragments,
            result.AddedNativeTextRecords, result.ChangedFormattingRanges, result.AddedRangeFontStyles,
            result.ExpandedSourceRecords, result.AddedNormalizationRecords, result.SplitNestedSourceFragments,
            result.AddedNestedNativeTextRecords, result.ChangedNestedFormattingRanges, result.AddedNestedFontStyles];
    /// <summary>
    /// Proofs are paired by index, so the regenerated writer must emit them in the same order.
    /// </summary>
    private static void RequireSameScopes(
        IReadOnlyList<EbiblosInheritedCellRangeScopeProof> prepared,
        IReadOnlyList<EbiblosInheritedCellRangeScopeProof> regenerated)
    {
        if (prepared.Count != regenerated.Count)
            throw new InvalidDataException("Scope ereditati della composizione mancanti.");
        for (var i = 0; i < prepared.Count; i++)
        {
            var original = prepared[i];
            var current = regenerated[i];
            // Every field must match exactly; the source record map is compared element by
            // element, in order.
            if (original.OwnerId != current.OwnerId
                || original.SourceCarrierRecordNumber != current.SourceCarrierRecordNumber
                || original.Row != current.Row || original.Column != current.Column
                || original.FontOwner != current.FontOwner || original.ParagraphOwner != current.ParagraphOwner
                || original.ChildSourceSha256 != current.ChildSourceSha256
                || original.ChildResultSha256 != current.ChildResultSha256
                || original.SplitSourceFragments != current.SplitSourceFragments
                || original.AddedNativeTextRecords != current.AddedNativeTextRecords
                || original.ChangedFormattingRanges != current.ChangedFormattingRanges
                || original.AddedLocalFontStyles != current.AddedLocalFontStyles
                || original.AddedParentFontStyles != current.AddedParentFontStyles
                || !original.SourceRecordMap.SequenceEqual(current.SourceRecordMap))
                throw new InvalidDataException("Mappa, owner o contatori ereditati della composizione modificati.");
        }
    }
}
