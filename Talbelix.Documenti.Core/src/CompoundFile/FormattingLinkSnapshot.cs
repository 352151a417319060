/*
 * Captures a style collection and a link recovery object along with their revision counters, and
 * keeps a clone of each. A caller later passes in its current pair to MatchesCurrent to see if the
 * snapshot still applies, and reads the clones through the two getters.
 */
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

internal sealed class FormattingLinkSnapshot
{
    private FormattingLinkSnapshot(
        StyleCollection parentFormatting,
        RvfLinkRecovery parentLinks)
    {
        _parentFormatting = parentFormatting;
        _parentLinks = parentLinks;
        // These revisions, read at construction, are what MatchesCurrent compares against later.
        ParentFormattingRevision = parentFormatting.StyleRevision;
        ParentLinkRevision = parentLinks.StyleRevision;
        _formattingSnapshot = parentFormatting.Clone();
        _linksSnapshot = parentLinks.Clone();
    }

    private readonly StyleCollection _parentFormatting;
    private readonly RvfLinkRecovery _parentLinks;
    private readonly StyleCollection _formattingSnapshot;
    private readonly RvfLinkRecovery _linksSnapshot;

    internal long ParentFormattingRevision { get; }
    internal long ParentLinkRevision { get; }

    internal static FormattingLinkSnapshot Create(
        StyleCollection formatting, RvfLinkRecovery links)
    {
        ArgumentNullException.ThrowIfNull(formatting);
        ArgumentNullException.ThrowIfNull(links);
        return new FormattingLinkSnapshot(formatting, links);
    }

    /// <summary>
    /// Both tests must pass for each object: it must be the same instance, not just an equal one,
    /// and its revision must be unchanged.
    /// </summary>
    internal bool MatchesCurrent(
        StyleCollection formatting,
        RvfLinkRecovery links)
        => ReferenceEquals(_parentFormatting, formatting) &&
           ReferenceEquals(_parentLinks, links) &&
           ParentFormattingRevision == formatting.StyleRevision &&
           ParentLinkRevision == links.StyleRevision;

    /// <summary>
    /// Each call returns a new Clone of the stored copy, never the stored copy itself.
    /// </summary>
    internal StyleCollection GetFormattingSnapshot()
        => _formattingSnapshot.Clone();

    internal RvfLinkRecovery GetLinksSnapshot()
        => _linksSnapshot.Clone();
}
