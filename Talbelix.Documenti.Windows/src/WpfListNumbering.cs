#nullable enable
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Paragraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

/// <summary>Carries list identity, level and explicit start between the model and the WPF List blocks that show them.</summary>
internal static class WpfListNumbering
{
    /// <summary>What the model said about a list when its WPF block was built.</summary>
    private sealed record Captured(string? SequenceId, int? StartNumber, int Level, int StartIndex);

    /// <summary>One List being read: its kind, level, identity and start, and whether its first item was read.</summary>
    internal sealed class ReadContext
    {
        internal required ListKind Kind { get; init; }
        internal required int Level { get; init; }
        internal required string? SequenceId { get; init; }
        internal required int? StartNumber { get; init; }
        internal bool FirstRead { get; set; }
    }

    private static readonly ConditionalWeakTable<List, Captured> Lists = new();

    /// <summary>Records the model values of the list's first paragraph on the List built for it.</summary>
    internal static void Capture(List list, Paragraph first, ParagraphFormatting? formatting)
    {
        Lists.AddOrUpdate(list, new(formatting?.ListSequenceId, formatting?.ListStartNumber, formatting?.ListLevel ?? 0, list.StartIndex));
    }

    /// <summary>
    /// A List built from the model keeps its identity; a changed StartIndex becomes an explicit
    /// start. A List made in the editor gets a new identity, kept for later reads, and its level
    /// from the Lists around it.
    /// </summary>
    internal static ReadContext BeginRead(List list)
    {
        var kind = list.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman
            or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin ? ListKind.Numbered : ListKind.Bullet;
        var captured = Lists.GetValue(list, static created => new(
            "elenco-" + Guid.NewGuid().ToString("N"), null, Depth(created), 1));
        int? start = captured.StartNumber is not null || list.StartIndex != captured.StartIndex ? list.StartIndex : null;
        return new ReadContext
        {
            Kind = kind, Level = captured.Level, SequenceId = captured.SequenceId,
            // A start belongs to numbered lists only.
            StartNumber = kind == ListKind.Numbered ? start : null
        };
    }

    /// <summary>
    /// Sets the list values of a paragraph from the List it is read in: the first item takes the
    /// start, later items continue. A paragraph outside any List loses its list values.
    /// </summary>
    internal static Core.Paragraph Read(Paragraph element, Core.Paragraph paragraph, ReadContext? context)
    {
        var formatting = paragraph.Formatting;
        if (context is null)
        {
            if (formatting is null || (formatting.ListKind == ListKind.None && formatting.ListStartNumber is null && formatting.ListSequenceId is null))
                return paragraph;
            return paragraph with { Formatting = formatting with { ListKind = ListKind.None, ListLevel = 0, ListStartNumber = null, ListSequenceId = null } };
        }
        var first = !context.FirstRead;
        context.FirstRead = true;
        return paragraph with
        {
            Formatting = (formatting ?? new ParagraphFormatting()) with
            {
                ListKind = context.Kind, ListLevel = context.Level,
                ListStartNumber = first ? context.StartNumber : null, ListSequenceId = context.SequenceId
            }
        };
    }

    // Lists nested in list items count one level each, up to the model's deepest level 8.
    private static int Depth(List list)
    {
        var depth = 0;
        for (var parent = list.Parent; parent is not null; parent = (parent as FrameworkContentElement)?.Parent)
            if (parent is List) depth++;
        return Math.Min(depth, 8);
    }
}
