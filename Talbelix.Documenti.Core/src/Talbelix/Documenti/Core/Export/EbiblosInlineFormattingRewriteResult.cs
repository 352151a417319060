/*
 * Pairs a text rewrite result with two formatting counts: how many formatting fragments changed
 * and how many font styles were added. Bytes, hashes, fragment counts, recovery data and warnings
 * are all read through from TextRewrite.
 */
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>Risultato della scrittura di testo e formattazioni inline Ebiblos.</summary>
public sealed record EbiblosInlineFormattingRewriteResult(
    EbiblosBibliographicRewriteResult TextRewrite,
    int ChangedFormattingFragments,
    int AddedFontStyles)
{
    public byte[] Bytes => TextRewrite.Bytes;

    public string OriginalSha256 => TextRewrite.OriginalSha256;

    public string ResultSha256 => TextRewrite.ResultSha256;

    public int ChangedFragments => TextRewrite.ChangedFragments;

    public int ChangedBibliographicFields => TextRewrite.ChangedBibliographicFields;

    public EbiblosRecoveryResult Recovery => TextRewrite.Recovery;

    public IReadOnlyList<string> Warnings => TextRewrite.Warnings;

    /// <summary>
    /// Returns the three positional values in declaration order, so a result can be split into its
    /// text rewrite and both counts.
    /// </summary>
    public void Deconstruct(
        out EbiblosBibliographicRewriteResult TextRewrite,
        out int ChangedFormattingFragments,
        out int AddedFontStyles)
    {
        TextRewrite = this.TextRewrite;
        ChangedFormattingFragments = this.ChangedFormattingFragments;
        AddedFontStyles = this.AddedFontStyles;
    }
}
