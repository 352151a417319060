/*
 * Declares the input record for one segment of a Braille table: its index, offset, length, text
 * and optional formula.
 */
#pragma warning disable CA1822
#pragma warning disable CA1852
#pragma warning disable CS1587
#pragma warning disable CS1591
#pragma warning disable CS1998
using Talbelix.Documenti.Core;

namespace BrailleColumnTablePreparation;

internal sealed record BrailleTableSegmentInput(
	int Index,
	int Offset,
	int Length,
	string Text,
	DocumentFormula? Formula);
