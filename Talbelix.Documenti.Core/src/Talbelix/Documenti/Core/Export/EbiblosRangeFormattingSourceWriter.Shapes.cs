/*
 * Private records for the range writer: merged formatting intervals, empty-run positions, and a
 * framed text record with its header fields, header byte count and font.
 */
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

public static partial class EbiblosRangeFormattingSourceWriter
{
    private sealed record FormattingInterval(int Start, int Length, InlineFormatting? Format, string? Link);
    private sealed record EmptyFragment(int Offset, InlineFormatting? Format, string? Link);
    private sealed record RecordFrame(EbiblosRecoveryEntry Entry, EbiblosRecoverySegment Segment, string[] Fields, int HeaderBytes, int Font);
}
