/*
 * Rewrites eBiblos source bytes so they match an edited document. It first tries the single-stage
 * paragraph topology writer. Only if that writer throws InvalidDataException does it compose two
 * checked stages over text recovered from the source. Stage one changes only the bibliography.
 * Stage two, run on stage one's output bytes, changes only paragraph breaks. RequireCurrent takes
 * a prepared result, checks it against the edited document and its stored SHA chain, then rebuilds
 * it with Compose and requires every stored input, byte array and counter to match.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

public static class EbiblosBibliographicParagraphTopologySourceWriter
{
    /// <summary>
    /// The 32 MiB cap is applied to the caller's bytes in Compose and again to the stored
    /// SourceBytes in RequireCurrent.
    /// </summary>
    private const int MaxSourceBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Structural equality for this file: two values count as equal when their System.Text.Json
    /// serializations are the same string, so every comparison depends on which properties get
    /// serialized.
    /// </summary>
    private static string Fingerprint(object value)
    {
        return JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// Convert.ToHexString returns uppercase hex. Every hash compared in this file is produced by
    /// this helper or stored on results.
    /// </summary>
    private static string Sha256(byte[] b) =>
        Convert.ToHexString(SHA256.HashData(b));

    /// <summary>
    /// The edited document's JSON is hashed as UTF-8. The result is stored as InputFingerprint and
    /// recomputed in RequireCurrent.
    /// </summary>
    private static string ModelFingerprint(DocumentContent b) =>
        Sha256(Encoding.UTF8.GetBytes(Fingerprint(b)));

    public static EbiblosBibliographicParagraphTopologyRewriteResult FromEditedDocumentWithConservativeFallback(
        byte[] originalBytes,
        DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        return Compose(originalBytes, edited);
    }

    private static EbiblosBibliographicParagraphTopologyRewriteResult Compose(
        byte[] originalBytes,
        DocumentContent edited)
    {
        if (originalBytes.Length > MaxSourceBytes)
        {
            throw new InvalidDataException(
                "Sorgente eBiblos oltre32MiB.");
        }

        DocumentModel.Validate(edited);
        string inputFingerprint = ModelFingerprint(edited);
        // The collection expression creates a new array, so the caller can change originalBytes
        // later without affecting the stored SourceBytes.
        byte[] source = [.. originalBytes];
        try
        {
            // On success this single-stage rewrite becomes BaseRewrite. The stage fields stay
            // null, and RequireCurrent later relies on that to pick the delegated path.
            EbiblosParagraphTopologyRewriteResult rewrite =
                EbiblosParagraphTopologySourceWriter.FromEditedDocumentWithConservativeFallback(
                    source,
                    edited);
            return new EbiblosBibliographicParagraphTopologyRewriteResult(
                rewrite,
                null,
                null,
                rewrite.CanonicalDocument,
                inputFingerprint,
                rewrite.OriginalSha256);
        }
        catch (InvalidDataException)
        {
        }

        // Only InvalidDataException reaches this fallback; other exceptions from the single-stage
        // writer propagate. The nested writer's return value is discarded, so it affects this
        // method only by throwing.
        EbiblosRecoveryResult recovery = EbiblosTextRecovery.FromBytes(source, true);
        EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(source, recovery.Document, true);

        // Stage one sees the edited bibliography with the recovered body paragraphs, so the only
        // difference it can find is in the bibliography.
        DocumentContent firstInput = edited with
        {
            Paragraphs = recovery.Document.Paragraphs
        };
        // Copying the recovered bibliography back into firstInput must reproduce the recovered
        // document exactly. Any other edited field that differs from the recovered one makes the
        // fingerprints differ. Because WithCanonicalBibliography keeps a null metadata block, an
        // edited document without metadata passes only when the recovered one also has none.
        if (Fingerprint(WithCanonicalBibliography(firstInput, recovery.Document)) != Fingerprint(recovery.Document))
        {
            throw new InvalidDataException(
                "La composizione cambia soltanto i sette campi bibliografici " +
                "e i paragrafi del corpo ammessi.");
        }

        EbiblosComposedNestedRangeFormattingRewriteResult bibliographyRewrite =
            EbiblosComposedNestedRangeFormattingSourceWriter
                .FromEditedDocumentWithConservativeFallback(source, firstInput);
        // Stage one must change at least one bibliographic field. All 21 formatting and record
        // counters must be zero, and its canonical paragraphs must still equal the recovered ones.
        if (bibliographyRewrite.ChangedBibliographicFields == 0 ||
            Counters(bibliographyRewrite).Any(b => b != 0) ||
            Fingerprint(bibliographyRewrite.CanonicalDocument.Paragraphs) !=
                Fingerprint(recovery.Document.Paragraphs))
        {
            throw new InvalidDataException(
                "Il primo stadio deve modificare soltanto la bibliografia.");
        }

        // Stage two starts from stage one's canonical document, bibliography already applied, and
        // restores the caller's paragraphs.
        DocumentContent secondInput = bibliographyRewrite.CanonicalDocument with
        {
            Paragraphs = edited.Paragraphs
        };
        EbiblosParagraphTopologyRewriteResult topologyRewrite =
            EbiblosParagraphTopologySourceWriter
                .FromEditedDocumentWithConservativeFallback(
                    bibliographyRewrite.Bytes,
                    secondInput);

        // The last condition chains the stages: stage two's source hash must equal stage one's
        // result hash. Stage two must also run directly rather than through its own base rewrite,
        // change at least one paragraph break and leave the bibliography alone.
        if (topologyRewrite.BaseRewrite is not null ||
            topologyRewrite.ChangedParagraphBreaks == 0 ||
            topologyRewrite.ChangedBibliographicFields != 0 ||
            topologyRewrite.OriginalSha256 != bibliographyRewrite.ResultSha256)
        {
            throw new InvalidDataException(
                "Il secondo stadio deve cambiare soltanto confini verificati dei paragrafi.");
        }

        // The source copy and both stage inputs are stored here so RequireCurrent can rerun
        // Compose and compare stage by stage.
        return new EbiblosBibliographicParagraphTopologyRewriteResult(
            null,
            bibliographyRewrite,
            topologyRewrite,
            topologyRewrite.CanonicalDocument,
            inputFingerprint,
            recovery.SourceSha256)
        {
            SourceBytes = source,
            FirstStageInput = firstInput,
            SecondStageInput = secondInput
        };
    }

    /// <summary>
    /// Takes title, author and the five optional metadata strings from canonicalDocument. When
    /// canonicalDocument has no metadata, those five become null. When edited has no metadata, the
    /// result has none either.
    /// </summary>
    private static DocumentContent WithCanonicalBibliography(DocumentContent edited, DocumentContent canonicalDocument)
    {
        DocumentMetadata? source = edited.Metadata;
        DocumentMetadata? canonical = canonicalDocument.Metadata;
        DocumentContent result = edited with
        {
            Title = canonicalDocument.Title,
            Author = canonicalDocument.Author
        };
        result = result with { Metadata = source is null ? null : source with
        {
            Language = canonical?.Language,
            Subject = canonical?.Subject,
            Description = canonical?.Description,
            Publisher = canonical?.Publisher,
            Copyright = canonical?.Copyright
        } };
        return result;
    }

    /// <summary>
    /// ChangedBibliographicFields is not in this list and is checked on its own. RequireCurrent
    /// compares the lists with SequenceEqual, so both sides must keep this order.
    /// </summary>
    private static int[] Counters(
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

    public static void RequireCurrent(
        DocumentContent edited,
        EbiblosBibliographicParagraphTopologyRewriteResult prepared)
    {
        ArgumentNullException.ThrowIfNull(edited);
        ArgumentNullException.ThrowIfNull(prepared);
        DocumentModel.Validate(edited);
        // Compared before anything else, so any edit made after preparation fails here without
        // rerunning either stage.
        if (ModelFingerprint(edited) != prepared.InputFingerprint)
        {
            throw new InvalidDataException("Il documento richiesto è cambiato dopo la preparazione.");
        }

        EbiblosParagraphTopologyRewriteResult? historical = prepared.BaseRewrite;
        // A single-stage result must carry no composition data, and its hash and canonical
        // document must equal the wrapped rewrite's. Checking is then handed entirely to that
        // writer.
        if (historical is not null)
        {
            if (prepared.SourceBytes is not null ||
                prepared.FirstStageInput is not null ||
                prepared.SecondStageInput is not null ||
                prepared.BibliographyRewrite is not null ||
                prepared.TopologyRewrite is not null ||
                prepared.OriginalSha256 != historical.OriginalSha256 ||
                Fingerprint(prepared.CanonicalDocument) != Fingerprint(historical.CanonicalDocument))
            {
                throw new InvalidDataException(
                    "Delega storica della composizione alterata.");
            }

            EbiblosParagraphTopologySourceWriter.RequireCurrent(edited, historical);
            return;
        }

        // Checks the composed chain without rewriting anything: the stored source must hash to
        // OriginalSha256, stage one must start from that hash, and stage two must start from stage
        // one's result hash.
        if (prepared.SourceBytes is null ||
            prepared.SourceBytes.Length > MaxSourceBytes ||
            prepared.FirstStageInput is null ||
            prepared.SecondStageInput is null ||
            prepared.BibliographyRewrite is null ||
            prepared.TopologyRewrite is null ||
            Sha256(prepared.SourceBytes) != prepared.OriginalSha256 ||
            prepared.BibliographyRewrite.OriginalSha256 != prepared.OriginalSha256 ||
            prepared.TopologyRewrite.OriginalSha256 !=
                prepared.BibliographyRewrite.ResultSha256)
        {
            throw new InvalidDataException("Sorgente e catena SHA della composizione alterate.");
        }

        // The rerun starts from the stored source copy, not the caller's bytes. This is also where
        // the size cap and the fallback path are applied again.
        EbiblosBibliographicParagraphTopologyRewriteResult current =
            Compose(prepared.SourceBytes, edited);
        if (current.BaseRewrite is not null ||
            current.BibliographyRewrite is null ||
            current.TopologyRewrite is null ||
            Fingerprint(prepared.FirstStageInput) !=
                Fingerprint(current.FirstStageInput!) ||
            Fingerprint(prepared.SecondStageInput) !=
                Fingerprint(current.SecondStageInput!) ||
            !prepared.BibliographyRewrite.Bytes
                .AsSpan()
                .SequenceEqual(current.BibliographyRewrite.Bytes) ||
            !prepared.Bytes.AsSpan().SequenceEqual(current.Bytes) ||
            Fingerprint(prepared.BibliographyRewrite.Recovery) !=
                Fingerprint(current.BibliographyRewrite.Recovery) ||
            Fingerprint(prepared.Recovery) != Fingerprint(current.Recovery) ||
            Fingerprint(prepared.CanonicalDocument) != Fingerprint(current.CanonicalDocument) ||
            prepared.BibliographyRewrite.ChangedBibliographicFields !=
                current.BibliographyRewrite.ChangedBibliographicFields ||
            !Counters(prepared.BibliographyRewrite)
                .SequenceEqual(Counters(current.BibliographyRewrite)))
        {
            throw new InvalidDataException(
                "La composizione non riproduce gli input, i byte, i contatori " +
                "e i modelli verificati.");
        }

        // After the full rerun matches, each stage's own writer checks its stored input against
        // its stored result.
        EbiblosComposedNestedRangeFormattingSourceWriter.RequireCurrent(
            prepared.FirstStageInput,
            prepared.BibliographyRewrite);
        EbiblosParagraphTopologySourceWriter.RequireCurrent(
            prepared.SecondStageInput,
            prepared.TopologyRewrite);
    }
}
