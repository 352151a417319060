/*
 * Records that locate a paragraph by address and pair it with a description.
 */
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Record equality compares all five fields by value.
/// </summary>
internal sealed record StructureParagraphAddress(string Kind, string OwnerId, int Row, int Cell, int Index);

internal sealed record StructureParagraph(StructureParagraphAddress Address, Paragraph Paragraph, string Description);
