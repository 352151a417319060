/*
 * Bundles the results of two rewrite stages: an optional body rewrite (`BodyRewrite`, may be null)
 * and a nested rewrite (`NestedRewrite`, dereferenced without a null check, so it must be set).
 * Output bytes, recovery and result hash come only from the nested stage. Most change counters add
 * both stages, treating a missing body stage as zero. Hashes and the text rewrite fall back to
 * other sources when the body stage is absent, and warnings from both stages are joined in stage
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

public sealed record EbiblosComposedNestedRangeFormattingRewriteResult(
    EbiblosNestedRangeFormattingRewriteResult BodyRewrite,
    EbiblosInheritedNestedRangeFormattingRewriteResult NestedRewrite,
    DocumentContent CanonicalDocument,
    string InputFingerprint,
    string OriginalSha256)
{
    /// <summary>
    /// Declaring a property with the same name as a positional parameter stops the record from
    /// generating one; the parameter value is only its initial value, and `with` expressions can
    /// still replace it.
    /// </summary>
    public EbiblosNestedRangeFormattingRewriteResult BodyRewrite { get; init; } = BodyRewrite;

    public EbiblosInheritedNestedRangeFormattingRewriteResult NestedRewrite { get; init; } = NestedRewrite;

    public DocumentContent CanonicalDocument { get; init; } = CanonicalDocument;

    public string InputFingerprint { get; init; } = InputFingerprint;

    public string OriginalSha256 { get; init; } = OriginalSha256;

    /// <summary>
    /// `SourceBytes` and the two stage inputs are not constructor parameters, so they stay null
    /// unless an object initializer sets them. No member of this record reads them.
    /// </summary>
    public byte[] SourceBytes
    {
        get;
        init;
    }

    public DocumentContent FirstStageInput
    {
        get;
        init;
    }

    public DocumentContent SecondStageInput
    {
        get;
        init;
    }

    /// <summary>
    /// The nested stage's output counts as the final output, even when a body stage also ran.
    /// </summary>
    public byte[] Bytes => this.NestedRewrite.Bytes;

    public EbiblosRecoveryResult Recovery => this.NestedRewrite.Recovery;

    public string ResultSha256
    {
        get
        {
            return this.NestedRewrite.ResultSha256;
        }
    }

    /// <summary>
    /// With no body stage, this falls back to the hash of the original input.
    /// </summary>
    public string PreparedBaseSha256
    {
        get
        {
            return this.BodyRewrite?.ResultSha256 ?? this.OriginalSha256;
        }
    }

    /// <summary>
    /// This takes the text rewrite from the body stage's base rewrite when present. Otherwise it
    /// goes two levels down the nested stage's base rewrites to reach the same kind of result.
    /// </summary>
    public EbiblosBibliographicRewriteResult TextRewrite
    {
        get
        {
            return this.BodyRewrite?.BaseRewrite.TextRewrite
                ?? this.NestedRewrite.BaseRewrite.BaseRewrite.TextRewrite;
        }
    }

    /// <summary>
    /// The sum is checked, so a total above `int.MaxValue` throws `OverflowException` instead of
    /// wrapping. Example: body 3 and nested 5 give 8; with no body stage the result is just 5. The
    /// counters below follow the same pattern.
    /// </summary>
    public int ChangedFragments
    {
        get
        {
            return checked((this.BodyRewrite?.ChangedFragments ?? 0)
                + this.NestedRewrite.ChangedFragments);
        }
    }

    public int ChangedBibliographicFields
    {
        get
        {
            return checked((this.BodyRewrite?.ChangedBibliographicFields ?? 0)
                + this.NestedRewrite.ChangedBibliographicFields);
        }
    }

    public int ChangedFormattingFragments
    {
        get
        {
            return checked((this.BodyRewrite?.ChangedFormattingFragments ?? 0)
                + this.NestedRewrite.ChangedFormattingFragments);
        }
    }

    public int AddedFontStyles
    {
        get
        {
            return checked((this.BodyRewrite?.AddedFontStyles ?? 0)
                + this.NestedRewrite.AddedFontStyles);
        }
    }

    public int ChangedParagraphs
    {
        get
        {
            return checked((this.BodyRewrite?.ChangedParagraphs ?? 0)
                + this.NestedRewrite.ChangedParagraphs);
        }
    }

    public int AddedParagraphStyles
    {
        get
        {
            return checked((this.BodyRewrite?.AddedParagraphStyles ?? 0)
                + this.NestedRewrite.AddedParagraphStyles);
        }
    }

    public int SplitSourceFragments
    {
        get
        {
            return checked((this.BodyRewrite?.SplitSourceFragments ?? 0)
                + this.NestedRewrite.SplitSourceFragments);
        }
    }

    public int AddedNativeTextRecords
    {
        get
        {
            return checked((this.BodyRewrite?.AddedNativeTextRecords ?? 0)
                + this.NestedRewrite.AddedNativeTextRecords);
        }
    }

    public int ChangedFormattingRanges
    {
        get
        {
            return checked((this.BodyRewrite?.ChangedFormattingRanges ?? 0)
                + this.NestedRewrite.ChangedFormattingRanges);
        }
    }

    public int AddedRangeFontStyles
    {
        get
        {
            return checked((this.BodyRewrite?.AddedRangeFontStyles ?? 0)
                + this.NestedRewrite.AddedRangeFontStyles);
        }
    }

    public int ExpandedSourceRecords
    {
        get
        {
            return checked((this.BodyRewrite?.ExpandedSourceRecords ?? 0)
                + this.NestedRewrite.ExpandedSourceRecords);
        }
    }

    public int AddedNormalizationRecords
    {
        get
        {
            return checked((this.BodyRewrite?.AddedNormalizationRecords ?? 0)
                + this.NestedRewrite.AddedNormalizationRecords);
        }
    }

    /// <summary>
    /// This adds the two stages' totals as they are reported. It does not add them to
    /// `AddedNativeTextRecords` or the nested counts.
    /// </summary>
    public int TotalAddedNativeTextRecords
    {
        get
        {
            return checked((this.BodyRewrite?.TotalAddedNativeTextRecords ?? 0)
                + this.NestedRewrite.TotalAddedNativeTextRecords);
        }
    }

    public int SplitNestedSourceFragments
    {
        get
        {
            return checked((this.BodyRewrite?.SplitNestedSourceFragments ?? 0)
                + this.NestedRewrite.SplitNestedSourceFragments);
        }
    }

    public int AddedNestedNativeTextRecords
    {
        get
        {
            return checked((this.BodyRewrite?.AddedNestedNativeTextRecords ?? 0)
                + this.NestedRewrite.AddedNestedNativeTextRecords);
        }
    }

    public int ChangedNestedFormattingRanges
    {
        get
        {
            return checked((this.BodyRewrite?.ChangedNestedFormattingRanges ?? 0)
                + this.NestedRewrite.ChangedNestedFormattingRanges);
        }
    }

    public int AddedNestedFontStyles
    {
        get
        {
            return checked((this.BodyRewrite?.AddedNestedFontStyles ?? 0)
                + this.NestedRewrite.AddedNestedFontStyles);
        }
    }

    /// <summary>
    /// The inherited-range counters and font-style counters exist only on the nested stage, so they
    /// are passed through with no body contribution.
    /// </summary>
    public int SplitInheritedSourceFragments => this.NestedRewrite.SplitInheritedSourceFragments;

    public int AddedInheritedNativeTextRecords => this.NestedRewrite.AddedInheritedNativeTextRecords;

    public int ChangedInheritedFormattingRanges => this.NestedRewrite.ChangedInheritedFormattingRanges;

    public int AddedParentFontStyles => this.NestedRewrite.AddedParentFontStyles;

    public int AddedInheritedLocalFontStyles => this.NestedRewrite.AddedInheritedLocalFontStyles;

    /// <summary>
    /// With no body stage, this returns the nested list itself. Otherwise each read builds a new
    /// read-only array with the body warnings first, then the nested warnings, and duplicates are
    /// kept.
    /// </summary>
    public IReadOnlyList<string> Warnings
    {
        get
        {
            return this.BodyRewrite is null
                ? this.NestedRewrite.Warnings
                : Array.AsReadOnly(this.BodyRewrite.Warnings
                    .Concat(this.NestedRewrite.Warnings)
                    .ToArray());
        }
    }
}
