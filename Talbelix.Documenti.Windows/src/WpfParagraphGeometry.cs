/*
 * Converts stored paragraph formatting in points into WPF geometry and maps edited geometry back.
 * Render yields Rendered values. A Snapshot pairs the stored formatting with its first render, so
 * Restore can tell which fields the user actually changed. ApplyGeometry copies the six geometry
 * fields onto existing formatting, and ApplyToSelected applies them to chosen paragraphs in the
 * body and in table cells, validating the document before and after.
 */
using System.IO;
using Core = Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

internal static class WpfParagraphGeometry {
    /// <summary>
    /// Indents and spacing are in device-independent units; LineHeight is the clamped multiplier
    /// times fontSize times 1.3.
    /// </summary>
    internal readonly record struct Rendered(
        double Left, double Right, double First,
        double Before, double After, double LineHeight);

    internal sealed record Snapshot(
        Core.ParagraphFormatting Source, Rendered Initial);

    /// <summary>
    /// A null source renders default formatting. For example, LineHeight 1 at fontSize 12 gives
    /// 15.6, while a stored 8 is clamped to 5 and gives 78.
    /// </summary>
    internal static Rendered Render(Core.ParagraphFormatting? source, double fontSize)
    {
        var paragraph = source ?? new Core.ParagraphFormatting();
        // Points to device-independent units at 96/72; 36 pt becomes 48. Negative indents and
        // spacing render as 0, but first-line indent may stay negative.
        return new(Math.Max(0, paragraph.IndentLeft) * 96 / 72,
            Math.Max(0, paragraph.IndentRight) * 96 / 72,
            paragraph.FirstLineIndent * 96 / 72,
            Math.Max(0, paragraph.SpaceBefore) * 96 / 72,
            Math.Max(0, paragraph.SpaceAfter) * 96 / 72,
            Math.Clamp(paragraph.LineHeight, .5, 5) * fontSize * 1.3);
    }

    /// <summary>
    /// Each field whose current rendered value still exactly equals the initial render takes the
    /// stored value; only changed fields take the observed value. So a stored IndentLeft of -10,
    /// shown as 0 and left alone, comes back as -10 instead of 0.
    /// </summary>
    internal static Core.ParagraphFormatting Restore(Core.ParagraphFormatting observed,
        Rendered current, Snapshot? snapshot)
    {
        ArgumentNullException.ThrowIfNull(observed);
        // With no snapshot there is no baseline, so the observed values are used unchanged.
        if (snapshot is null) return observed;
        // A snapshot without a source falls back to default formatting, matching how Render
        // treated a null source.
        var source = snapshot.Source ?? new Core.ParagraphFormatting();
        var initial = snapshot.Initial;
        return observed with {
            IndentLeft = current.Left == initial.Left ? source.IndentLeft
                : observed.IndentLeft,
            IndentRight = current.Right == initial.Right ? source.IndentRight
                : observed.IndentRight,
            FirstLineIndent = current.First == initial.First ? source.FirstLineIndent
                : observed.FirstLineIndent,
            SpaceBefore = current.Before == initial.Before ? source.SpaceBefore
                : observed.SpaceBefore,
            SpaceAfter = current.After == initial.After ? source.SpaceAfter
                : observed.SpaceAfter,
            LineHeight = current.LineHeight == initial.LineHeight
                ? source.LineHeight : observed.LineHeight
        };
    }

    /// <summary>
    /// True when Render would clamp a stored value, so on-screen geometry differs from the stored
    /// one.
    /// </summary>
    internal static bool HasPresentationLoss(Core.ParagraphFormatting? source)
    { var p = source ?? new Core.ParagraphFormatting(); return p.IndentLeft < 0 || p.IndentRight < 0 || p.SpaceBefore < 0 || p.SpaceAfter < 0 || p.LineHeight is < .5 or > 5; }

    /// <summary>
    /// A null source starts from default formatting, so the result always carries the requested
    /// geometry.
    /// </summary>
    internal static Core.ParagraphFormatting ApplyGeometry(Core.ParagraphFormatting? source,
        Core.ParagraphFormatting requested)
    {
        ArgumentNullException.ThrowIfNull(requested);
        // Only the six geometry fields are replaced; other formatting of the source is kept.
        return (source ?? new Core.ParagraphFormatting()) with {
            IndentLeft = requested.IndentLeft, IndentRight = requested.IndentRight,
            FirstLineIndent = requested.FirstLineIndent, SpaceBefore = requested.SpaceBefore,
            SpaceAfter = requested.SpaceAfter, LineHeight = requested.LineHeight };
    }

    internal static Core.DocumentContent ApplyToSelected(Core.DocumentContent document,
        IReadOnlySet<Core.Paragraph> selected, Core.ParagraphFormatting requested)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(requested);
        // An empty selection is rejected before any work is done.
        if (selected.Count == 0) throw new InvalidDataException(
            "Selezionare almeno un paragrafo.");
        Core.DocumentModel.Validate(document);
        // Reference equality keeps two record paragraphs with equal values distinct, so only the
        // exact selected instances are changed.
        var targets = new HashSet<Core.Paragraph>(
            selected, ReferenceEqualityComparer.Instance);
        // Records each selected instance actually found, to detect selections taken from another
        // document.
        var matched = new HashSet<Core.Paragraph>(ReferenceEqualityComparer.Instance);
        // One local function serves both body paragraphs and table-cell paragraphs, so both update
        // matched.
        Core.Paragraph Format(Core.Paragraph p) {
            if (!targets.Contains(p)) return p;
            matched.Add(p);
            return p with { Formatting = ApplyGeometry(p.Formatting, requested) };
        }
        // When Tables is null, the null-conditional keeps it null; otherwise every table is
        // rebuilt as an array with its formatted cells.
        var result = document with {
            Paragraphs = [.. document.Paragraphs.Select(Format)],
            Tables = document.Tables?.Select(t => t with { Rows = [.. t.Rows.Select(
                row => row with { Cells = [.. row.Cells.Select(
                    cell => cell with { Paragraphs = [.. cell.Paragraphs.Select(Format)]})]})]}).ToArray() };
        // If any selected instance was not found anywhere in the document, nothing is returned and
        // the caller gets an error.
        if (matched.Count != targets.Count) throw new InvalidDataException(
            "La selezione non appartiene più al documento corrente.");
        // The rebuilt document is validated again, because requested geometry may break the
        // model's rules.
        Core.DocumentModel.Validate(result); return result;
    }
}
