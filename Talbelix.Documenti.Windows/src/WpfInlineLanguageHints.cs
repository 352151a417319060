/*
 * Reconciles formatting observed in the editor with the source value it came from. Each helper
 * keeps the source's spelling of a language tag or its null-versus-default shape whenever the
 * observed value carries no real difference.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

/// <summary>Pure Syvolor-native language bookkeeping kept outside WPF so tests can cover defaults without UI dependencies.</summary>
internal static class WpfInlineLanguageHints
{
    /// <summary>
    /// If the observed language equals the source language ignoring case (for example en-us against
    /// en-US), the source spelling is restored. Otherwise the observed value is returned unchanged.
    /// </summary>
    internal static InlineFormatting RestoreOriginalSpelling(InlineFormatting observed, InlineFormatting? source)
    {
        ArgumentNullException.ThrowIfNull(observed);
        var preserved = source?.Language;
        if (preserved is not null && observed.Language is { } checker
            && string.Equals(preserved, checker, StringComparison.OrdinalIgnoreCase))
        {
            return observed with { Language = preserved };
        }
        return observed;
    }

    internal static IReadOnlyList<T>? PreserveCollectionShape<T>(IReadOnlyList<T>? observed, IReadOnlyList<T>? source)
    {
        ArgumentNullException.ThrowIfNull(observed);
        // An empty observed list becomes null only when the source was null. Otherwise the
        // observed list is kept, even when it is empty.
        return observed.Count == 0 && source is null ? null : observed;
    }

    /// <summary>
    /// Default-valued observed formatting maps back to null only when a source was present and was
    /// itself null. Equality is checked against a freshly constructed default instance.
    /// </summary>
    internal static InlineFormatting? PreserveInlineShape(InlineFormatting observed, InlineFormatting? source, bool hasSource)
        => hasSource && source is null
            && observed == new InlineFormatting() ? null : observed;

    internal static ParagraphFormatting? PreserveParagraphShape(
        ParagraphFormatting observed, ParagraphFormatting? source, bool hasSource)
    {
        ArgumentNullException.ThrowIfNull(observed);
        return hasSource && source is null
            && observed == new ParagraphFormatting() ? null : observed;
    }
}
