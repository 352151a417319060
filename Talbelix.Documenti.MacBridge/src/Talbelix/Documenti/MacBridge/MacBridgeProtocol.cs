/*
 * Immutable records hold body text, a simple flag with a reason, and an optional fragment of
 * paragraphs, each with inline runs and an alignment that defaults to Leading.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.MacBridge;

internal sealed record MacSimpleParagraph(
    string Text,
    IReadOnlyList<InlineSpan> Runs,
    ParagraphAlignment Alignment = ParagraphAlignment.Leading);

internal sealed record MacSimpleFragment(
    int Schema,
    IReadOnlyList<MacSimpleParagraph> Paragraphs);

/// <summary>
/// Fragment may be null, so a body can carry only its text, flag and reason.
/// </summary>
internal sealed record MacBodyCopy(
    string Text,
    bool Simple,
    string Reason,
    MacSimpleFragment? Fragment);
