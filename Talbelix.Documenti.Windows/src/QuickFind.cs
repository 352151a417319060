/*
 * Searches a FlowDocument from a given pointer. It flattens every text run into segments with
 * running character offsets that count only run characters, never element tags. It runs the
 * plain-text search over those segments, then maps the found offset range back to TextPointers.
 * Each segment carries a flag that is set when a structural element, line break, or embedded
 * element came before it. The flag is passed to the search as is.
 */
using System.Windows.Documents;

namespace Talbelix.Documenti.Windows;

/// <summary>Translates RichTextBox pointers to and from plain-text search offsets.</summary>
internal sealed record QuickFindMatch(TextPointer Start, TextPointer End);

internal static class QuickFind
{
    internal static QuickFindMatch? Find(FlowDocument document, TextPointer start, string query)
    {
        ArgumentNullException.ThrowIfNull(document); ArgumentNullException.ThrowIfNull(start); ArgumentNullException.ThrowIfNull(query);
        var segments = new List<QuickTextSegment>(); var map = new List<TextSegment>();
        // The flag starts true, so the first run counts as following a boundary.
        bool boundary = true; int offset = 0;
        for (var pointer = document.ContentStart; pointer is not null && pointer.CompareTo(document.ContentEnd) < 0;)
        {
            var context = pointer.GetPointerContext(LogicalDirection.Forward);
            if (context == TextPointerContext.Text)
            {
                var run = pointer.GetTextInRun(LogicalDirection.Forward);
                // Within one run every character is one symbol, so offsetting by the run length
                // lands exactly at the run's end.
                var runEnd = pointer.GetPositionAtOffset(run.Length, LogicalDirection.Forward)
                    ?? throw new InvalidOperationException("Contesto testuale non mappabile.");
                segments.Add(new(run, boundary)); map.Add(new(pointer, runEnd, offset, run));
                // The checked addition makes an offset overflow throw instead of wrapping into
                // negative positions.
                offset = checked(offset + run.Length); boundary = false; pointer = runEnd;
            }
            else
            {
                // Entering or leaving a listed element sets the flag. Inline formatting such as
                // Run, Span or Bold does not, so text split across formatting stays contiguous.
                if (context == TextPointerContext.EmbeddedElement) boundary = true;
                else if (context is TextPointerContext.ElementStart or TextPointerContext.ElementEnd
                    && pointer.GetAdjacentElement(LogicalDirection.Forward) is Block or TableCell or TableRow or TableRowGroup or ListItem or LineBreak or InlineUIContainer or AnchoredBlock)
                    boundary = true;
                pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
            }
        }
        // The offset defaults to the total length, so a start pointer past the last run searches
        // from the end. For example, with "Hello" at offset 0 and "World" at offset 5, a pointer
        // two characters into "World" maps to 7. A pointer between runs snaps to the next run's
        // offset.
        int startOffset = offset;
        foreach (var segment in map)
        {
            if (start.CompareTo(segment.Start) <= 0) { startOffset = segment.Offset; break; }
            if (start.CompareTo(segment.End) < 0) { startOffset = checked(segment.Offset + segment.Start.GetOffsetToPosition(start)); break; }
        }
        QuickTextMatch? match = QuickTextSearch.Find(segments, query, startOffset);
        if (!match.HasValue) return null;
        TextPointer? begin = null; TextPointer? end = null;
        // `stop` is the exclusive end offset of the match.
        int stop = checked(match.Value.Offset + match.Value.Length);
        foreach (var segment in map)
        {
            int segmentEnd = checked(segment.Offset + segment.Text.Length);
            // For "Hello"(0–5) and "World"(5–10), a match at offset 3 with length 4 begins at
            // Hello+3. Its stop of 7 ends at World+2. Backward direction keeps an end that falls
            // on a run's last position attached to that run.
            if (begin is null && match.Value.Offset >= segment.Offset && match.Value.Offset < segmentEnd)
                begin = segment.Start.GetPositionAtOffset(match.Value.Offset - segment.Offset, LogicalDirection.Forward);
            if (stop > segment.Offset && stop <= segmentEnd)
            { end = segment.Start.GetPositionAtOffset(stop - segment.Offset, LogicalDirection.Backward); break; }
        }
        // If either end could not be placed inside a segment, no match is returned.
        return begin is null || end is null ? null : new QuickFindMatch(begin, end);
    }

    /// <summary>
    /// Offset is the flattened position of the run's first character, and Text is the run's
    /// content.
    /// </summary>
    private sealed record TextSegment(TextPointer Start, TextPointer End, int Offset, string Text);
}
