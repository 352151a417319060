using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Character formatting for an inline segment.
/// </summary>
/// <remarks>Immutable; use `with` to derive a new instance.</remarks>
/// <param name="Bold">Whether the text is bold.</param>
/// <param name="Italic">Whether the text is italic.</param>
/// <param name="Underline">Whether the text is underlined.</param>
/// <param name="FontName">Optional font family name.</param>
/// <param name="FontSize">Optional font size in points.</param>
/// <param name="Color">
/// Optional foreground color as a `#RRGGBB` hex string. Null means use the
/// renderer's default foreground.
/// </param>
/// <param name="Language">
/// Generic BCP-47 language tag (e.g. `en-US`, `fr-FR`, `ar-EG`) applied to
/// this run, mapped onto the native language slot appropriate to the
/// script of the run's text. Null means inherit from the paragraph and
/// ultimately the document defaults.
/// </param>
public sealed record InlineFormatting(bool Bold = false, bool Italic = false, bool Underline = false, string? FontName = null, double? FontSize = null, string? Color = null, string? Language = null)
{
	/// <summary>
	/// Optional East Asian language tag for this run only (e.g.
	///`ja-JP`, `zh-CN`, `ko-KR`). Null means inherit from the document defaults;
	///there is deliberately no paragraph-level CJK language since the same
	///paragraph can contain runs of different CJK scripts. Only used by the
	///DOCX writer; JSON round-trips it.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? EastAsianLanguage { get; init; }

	/// <summary>
	/// Optional complex-script language tag for this run only (e.g.
	///`ar-EG`, `he-IL`, `hi-IN`, `th-TH`). Null means inherit; see
	///`<see cref="EastAsianLanguage" />` for why CJK/CS are never meant to be
	///set per-paragraph. Only used by the DOCX writer; JSON round-trips it.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? ComplexScriptLanguage { get; init; }
}
