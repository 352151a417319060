/*
 * Immutable records for formatted story text: each paragraph holds its styled runs, an alignment
 * code and a right-to-left flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record MacStoryRun(string Text, bool Bold = false, bool Italic = false, bool Underline = false, string? FontName = null, double? FontSize = null, string? Color = null, string? Language = null, string? Link = null, int? Field = null);
internal sealed record MacStoryParagraph(MacStoryRun[] Runs, int Alignment, bool RightToLeft);
