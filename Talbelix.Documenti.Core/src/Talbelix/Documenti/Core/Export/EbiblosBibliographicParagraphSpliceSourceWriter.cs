/*
 * Rewrites an eBiblos source so that it reflects an edited document. It first tries a single
 * paragraph-block writer on the whole edit. If that writer rejects the edit, it chains two stages:
 * one that may change only the seven bibliographic fields, then one that may change only one
 * paragraph block, working on the bytes the first stage produced. Counters and SHA-256 values
 * check that each stage changed only its part. RequireCurrent later replays the composition from
 * the stored source copy and compares every output.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>Composizione byte-safe del solo perimetro bibliografico ammesso e di un blocco di paragrafi verificato.</summary>
public static class EbiblosBibliographicParagraphSpliceSourceWriter
{
    /// <summary>
    /// Serializes any value to JSON; the resulting strings serve as structural equality keys for
    /// documents, stage inputs and recovery results.
    /// </summary>
    private static string A(object value) =>
        JsonSerializer.Serialize(value);
    /// <summary>
    /// Uppercase hexadecimal SHA-256 of the raw bytes.
    /// </summary>
    private static string A(byte[] b) => Convert.ToHexString(SHA256.HashData(b));
    /// <summary>
    /// Document fingerprint: SHA-256 of the UTF-8 JSON text. The cast to object selects the
    /// serializing overload instead of recursing into this one.
    /// </summary>
    private static string A(DocumentContent b) => A(System.Text.Encoding.UTF8.GetBytes(A((object)b)));
    public static EbiblosBibliographicParagraphSpliceRewriteResult FromEditedDocumentWithConservativeFallback(
        byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);

        // The same private composition is replayed by RequireCurrent from the stored source bytes.
        return A(originalBytes, edited);
    }

    private static EbiblosBibliographicParagraphSpliceRewriteResult A(
        byte[] b, DocumentContent c)
    {
        // 33_554_432 is 32 × 1024 × 1024 bytes, or 32 MiB; RequireCurrent rechecks the same limit
        // on the stored source.
        if (b.Length > 33_554_432) throw new InvalidDataException(
            "Sorgente eBiblos oltre32MiB.");

        DocumentModel.Validate(c);
        var inputFingerprint = A(c);
        // A private copy that is stored as SourceBytes, so later changes to the caller's array do
        // not alter the recorded source.
        var bytes = b.ToArray();

        // Single-stage attempt: on success only the first slot is filled and the composition
        // fields stay null. Only InvalidDataException falls through to the two-stage path; other
        // exceptions propagate.
        try
        {
            var r = EbiblosMiddleParagraphSourceWriter
            .FromEditedDocumentWithConservativeFallback(bytes, c);
            return new(
                r,
                null,
                null,
                r.CanonicalDocument,
                inputFingerprint,
                r.OriginalSha256);
        }
        catch (InvalidDataException) { }

        var prepared = EbiblosTextRecovery.FromBytes(bytes, true);
        // Run against the unchanged recovered document; any exception it throws stops the
        // composition before either stage runs.
        EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(bytes, prepared.Document, true);

        // Stage one sees the edit with the original paragraphs, so paragraph changes cannot enter
        // it.
        var bibliographyInput = c with { Paragraphs = prepared.Document.Paragraphs };
        // Copying the seven fields back from the recovered document must yield exactly the
        // recovered document. Example: an edit to Title and Publisher passes, but any other
        // non-paragraph difference makes the JSON differ and throws.
        if (A((object)A(bibliographyInput, prepared.Document)) !=
            A((object)prepared.Document)) throw new InvalidDataException(
            "Sono ammessi soltanto i sette campi bibliografici e un blocco " +
            "di paragrafi verificato.");
        var bibliography = EbiblosComposedNestedRangeFormattingSourceWriter
            .FromEditedDocumentWithConservativeFallback(bytes, bibliographyInput);
        // Stage one must change at least one bibliographic field, leave all 21 other counters at
        // zero, and keep the paragraphs' JSON unchanged. An edit that touches only paragraphs
        // therefore throws here.
        if (bibliography.ChangedBibliographicFields == 0 || A(bibliography).Any(v => v != 0) ||
            A(bibliography.CanonicalDocument.Paragraphs) != A(prepared.Document.Paragraphs))
            throw new InvalidDataException(
                "Il primo stadio deve cambiare soltanto la bibliografia.");

        // Stage two keeps the bibliography exactly as stage one wrote it and brings in the edited
        // paragraphs.
        var spliceInput = bibliography.CanonicalDocument with
        {
            Paragraphs = c.Paragraphs
        };
        var middle = EbiblosMiddleParagraphSourceWriter
            .FromEditedDocumentWithConservativeFallback(bibliography.Bytes, spliceInput);
        // Exactly one of the four block kinds may be non-zero. For example, a middle insertion
        // plus a tail append counts 2 and throws, and no change counts 0 and also throws. The SHA
        // test requires stage two to start from stage one's output.
        if (new[]
            {
                middle.MiddleInsertedParagraphs > 0,
                middle.MiddleRemovedParagraphs > 0,
                middle.AppendedParagraphs > 0,
                middle.RemovedTailParagraphs > 0
            }.Count(v => v) != 1 ||
            middle.ChangedBibliographicFields != 0 ||
            A(middle).Any(v => v != 0) ||
            middle.OriginalSha256 != bibliography.ResultSha256)
            throw new InvalidDataException(
                "Il secondo stadio deve cambiare soltanto un blocco di paragrafi " +
                "completo già ammesso.");

        // OriginalSha256 is the recovery's source hash; RequireCurrent checks it against a hash of
        // SourceBytes.
        return new(null, bibliography, middle, middle.CanonicalDocument, inputFingerprint, prepared.SourceSha256)
        {
            SourceBytes = bytes,
            FirstStageInput = bibliographyInput,
            SecondStageInput = spliceInput
        };
    }

    /// <summary>
    /// Returns b with Title, Author and five metadata fields taken from c. If b has no metadata the
    /// result keeps null; if c has none, the five fields become null.
    /// </summary>
    private static DocumentContent A(DocumentContent b, DocumentContent c)
    {
        var d = b.Metadata;
        var e = c.Metadata;
        var r = b with { Title = c.Title, Author = c.Author };
        r = r with { Metadata = d is null ? null : d with
        {
            Language = e?.Language,
            Subject = e?.Subject,
            Description = e?.Description,
            Publisher = e?.Publisher,
            Copyright = e?.Copyright
        } };
        return r;
    }

    /// <summary>
    /// Every stage-one counter except ChangedBibliographicFields, 21 in a fixed order, so two
    /// results can be compared element by element.
    /// </summary>
    private static int[] A(
        EbiblosComposedNestedRangeFormattingRewriteResult b) =>
    [
        b.ChangedFragments,
        b.ChangedFormattingFragments,
        b.AddedFontStyles,
        b.ChangedParagraphs,
        b.AddedParagraphStyles,
        b.SplitSourceFragments,
        b.AddedNativeTextRecords,
        b.ChangedFormattingRanges,
        b.AddedRangeFontStyles,
        b.ExpandedSourceRecords,
        b.AddedNormalizationRecords,
        b.TotalAddedNativeTextRecords,
        b.SplitNestedSourceFragments,
        b.AddedNestedNativeTextRecords,
        b.ChangedNestedFormattingRanges,
        b.AddedNestedFontStyles,
        b.SplitInheritedSourceFragments,
        b.AddedInheritedNativeTextRecords,
        b.ChangedInheritedFormattingRanges,
        b.AddedParentFontStyles,
        b.AddedInheritedLocalFontStyles
    ];

    /// <summary>
    /// The same 21 counters plus five paragraph-topology counters, 26 in all; any non-zero value
    /// rejects stage two.
    /// </summary>
    private static int[] A(EbiblosMiddleParagraphRewriteResult b) =>
    [
        b.ChangedFragments,
        b.ChangedFormattingFragments,
        b.AddedFontStyles,
        b.ChangedParagraphs,
        b.AddedParagraphStyles,
        b.SplitSourceFragments,
        b.AddedNativeTextRecords,
        b.ChangedFormattingRanges,
        b.AddedRangeFontStyles,
        b.ExpandedSourceRecords,
        b.AddedNormalizationRecords,
        b.TotalAddedNativeTextRecords,
        b.SplitNestedSourceFragments,
        b.AddedNestedNativeTextRecords,
        b.ChangedNestedFormattingRanges,
        b.AddedNestedFontStyles,
        b.SplitInheritedSourceFragments,
        b.AddedInheritedNativeTextRecords,
        b.ChangedInheritedFormattingRanges,
        b.AddedParentFontStyles,
        b.AddedInheritedLocalFontStyles,
        b.InsertedParagraphs,
        b.RemovedParagraphs,
        b.ChangedParagraphBreaks,
        b.AddedNativeTextRecordsTopology,
        b.RewrittenParagraphHeaders
    ];

    /// <summary>
    /// Throws InvalidDataException unless the prepared result still matches the edited document and
    /// reproduces itself.
    /// </summary>
    public static void RequireCurrent(
        DocumentContent edited,
        EbiblosBibliographicParagraphSpliceRewriteResult prepared)
    {
        ArgumentNullException.ThrowIfNull(edited);
        ArgumentNullException.ThrowIfNull(prepared);

        DocumentModel.Validate(edited);
        if (A(edited) != prepared.InputFingerprint)
            throw new InvalidDataException(
                "Il documento richiesto è cambiato dopo la preparazione.");

        // Single-stage result: every composition field must be null, and the hash and canonical
        // document must match the delegate before it rechecks itself.
        if (prepared.BaseRewrite is { } legacy)
        {
            if (prepared.SourceBytes is not null ||
                prepared.FirstStageInput is not null ||
                prepared.SecondStageInput is not null ||
                prepared.BibliographyRewrite is not null ||
                prepared.SpliceRewrite is not null ||
                prepared.OriginalSha256 != legacy.OriginalSha256 ||
                A((object)prepared.CanonicalDocument) != A((object)legacy.CanonicalDocument))
                throw new InvalidDataException(
                    "Delega storica della composizione alterata.");

            EbiblosMiddleParagraphSourceWriter.RequireCurrent(edited, legacy);
            return;
        }

        // Two-stage result: every part must be present, and the hash chain must hold: the hash of
        // the source equals OriginalSha256 and stage one's original hash, and stage two starts
        // from stage one's result hash.
        if (prepared.SourceBytes is null ||
            prepared.SourceBytes.Length > 33_554_432 ||
            prepared.FirstStageInput is null ||
            prepared.SecondStageInput is null ||
            prepared.BibliographyRewrite is null ||
            prepared.SpliceRewrite is null ||
            A(prepared.SourceBytes) != prepared.OriginalSha256 ||
            prepared.BibliographyRewrite.OriginalSha256 != prepared.OriginalSha256 ||
            prepared.SpliceRewrite.OriginalSha256 !=
                prepared.BibliographyRewrite.ResultSha256)
            throw new InvalidDataException(
                "Sorgente originale o catena SHA intermedia alterata.");

        // The replay must take the two-stage path again; if the single-stage writer now accepts
        // the edit, expected.BaseRewrite is set and the check throws.
        var expected = A(prepared.SourceBytes, edited);
        if (expected.BaseRewrite is not null ||
            expected.BibliographyRewrite is null ||
            expected.SpliceRewrite is null ||
            A((object)prepared.FirstStageInput) != A((object)expected.FirstStageInput) ||
            A((object)prepared.SecondStageInput) != A((object)expected.SecondStageInput) ||
            !prepared.BibliographyRewrite.Bytes.AsSpan().SequenceEqual(
                expected.BibliographyRewrite.Bytes) ||
            !prepared.Bytes.AsSpan().SequenceEqual(expected.Bytes) ||
            A(prepared.BibliographyRewrite.Recovery) !=
                A(expected.BibliographyRewrite.Recovery) ||
            A(prepared.Recovery) != A(expected.Recovery) ||
            A((object)prepared.CanonicalDocument) != A((object)expected.CanonicalDocument) ||
            prepared.BibliographyRewrite.ChangedBibliographicFields !=
                expected.BibliographyRewrite.ChangedBibliographicFields ||
            !A(prepared.BibliographyRewrite)
                .AsSpan().SequenceEqual(A(expected.BibliographyRewrite)))
            throw new InvalidDataException(
                "La composizione non riproduce input, byte, modelli e contatori " +
                "degli stadi verificati.");

        // Each stage's own writer then rechecks its result against its stored input, stage one
        // first.
        EbiblosComposedNestedRangeFormattingSourceWriter
            .RequireCurrent(
                prepared.FirstStageInput, prepared.BibliographyRewrite);
        EbiblosMiddleParagraphSourceWriter.RequireCurrent(
            prepared.SecondStageInput, prepared.SpliceRewrite);
    }
}
