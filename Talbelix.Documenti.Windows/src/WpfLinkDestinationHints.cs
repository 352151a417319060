#nullable enable
namespace Talbelix.Documenti.Windows;

/// <summary>Keeps a link destination exactly as written in the model while the editor shows it through a normalizing Uri.</summary>
internal static class WpfLinkDestinationHints
{
    /// <summary>What a rendered hyperlink held when it was built: the model destination, the Tag link and the Uri text.</summary>
    internal sealed record Snapshot(string Destination, string? TagLink, string? UriText);

    /// <summary>The destination that runs inside a hyperlink inherit; default means no hyperlink around them.</summary>
    internal readonly record struct Context(bool HasHyperlink, string? Destination);

    /// <summary>
    /// An unchanged hyperlink gives back the model destination as written; a Uri or Tag changed in the
    /// editor wins, and a cleared Uri removes the link.
    /// </summary>
    internal static string? RestoreHyperlink(Snapshot? snapshot, string? tagLink, string? uriText)
    {
        if (snapshot is null) return tagLink ?? uriText;
        if (!string.Equals(uriText, snapshot.UriText, StringComparison.Ordinal)) return uriText;
        if (!string.Equals(tagLink, snapshot.TagLink, StringComparison.Ordinal)) return tagLink ?? uriText;
        return snapshot.Destination;
    }

    /// <summary>
    /// A run inside a hyperlink takes its destination. A run rendered as link text and now outside any
    /// hyperlink has lost its link; any other run keeps the link of its model span.
    /// </summary>
    internal static string? RestoreRun(bool renderedAsLink, string? sourceLink, Context inherited)
        => inherited.HasHyperlink ? inherited.Destination : renderedAsLink ? null : sourceLink;
}
