/*
 * Tab stop position with alignment and leader, defaulting to left and none.
 */
namespace Talbelix.Documenti.Core;

public sealed record ParagraphTabStop(
    double Position,
    TabStopAlignment Alignment = TabStopAlignment.Left,
    TabStopLeader Leader = TabStopLeader.None);
