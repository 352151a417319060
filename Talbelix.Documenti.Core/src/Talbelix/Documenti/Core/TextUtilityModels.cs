/*
 * Immutable records that carry text-utility inputs and results: replacement rules, edit previews,
 * text counts, line-difference entries and per-scalar Unicode details. As records, they compare by
 * value rather than by reference.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Talbelix.Documenti.Core;

/// <summary>
/// RegularExpression and IgnoreCase both default to false when a caller omits them.
/// </summary>
public sealed record ReplacementRule(
    string Pattern,
    string Replacement,
    bool RegularExpression = false,
    bool IgnoreCase = false);

public sealed record TextPreview(
    string Original,
    string Result,
    IReadOnlyList<string> Changes);

public sealed record TextStatistics(
    int Utf16Units,
    int UnicodeScalars,
    int Graphemes,
    int Words,
    int Lines,
    int NonemptyLines);

/// <summary>
/// BeforeLine and AfterLine are nullable, so an entry may have a position on only one side.
/// </summary>
public sealed record LineDifference(
    DifferenceKind Kind,
    int? BeforeLine,
    int? AfterLine,
    string Text);

public sealed record UnicodeScalarInfo(
    int Utf16Index,
    int Value,
    string Code,
    string Character,
    string Category);
