using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Paragraph-level formatting: alignment, indents, spacing and list markers.
/// </summary>
/// <param name="Alignment">How lines align inside the measure.</param>
/// <param name="IndentLeft">Indent from the reading start edge, in points.</param>
/// <param name="IndentRight">Indent from the reading end edge, in points.</param>
/// <param name="FirstLineIndent">
/// Extra indent of the first line; negative values give a hanging indent.
/// </param>
/// <param name="SpaceBefore">Space above the paragraph, in points.</param>
/// <param name="SpaceAfter">Space below the paragraph, in points.</param>
/// <param name="LineHeight">
/// Line height as a factor of the paragraph's tallest font size; 1.0 is
/// single spacing.
/// </param>
/// <param name="RightToLeft">Whether this paragraph's lines read RTL.</param>
/// <param name="ListKind">List marker kind, if any.</param>
/// <param name="ListLevel">Zero-based nesting level of the list.</param>
/// <param name="TabStops">Absolute tab stop positions, in points.</param>
public sealed record ParagraphFormatting(
	ParagraphAlignment Alignment = ParagraphAlignment.Left,
	double IndentLeft = 0,
	double IndentRight = 0,
	double FirstLineIndent = 0,
	double SpaceBefore = 0,
	double SpaceAfter = 0,
	double LineHeight = 1,
	bool RightToLeft = false,
	ListKind ListKind = ListKind.None,
	int ListLevel = 0,
	IReadOnlyList<double>? TabStops = null)
{
	/// <summary>Detailed tab stops with position, kind and leader.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyList<ParagraphTabStop>? DetailedTabStops { get; init; }

	/// <summary>
	/// First value for a numbered list sequence.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? ListStartNumber { get; init; }

	/// <summary>
	/// Optional stable identity for a numbered list sequence.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? ListSequenceId { get; init; }
}
