using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core;

/// <summary>
/// One inline segment: a run of text with character formatting, optionally a
/// reference to a footnote/endnote, optionally a reference to an inline image,
/// and optionally a hyperlink.
/// </summary>
/// <param name="Text">Text content; may be empty for a pure reference span.</param>
/// <param name="Formatting">Character formatting; null means the defaults apply.</param>
/// <param name="NoteId">
/// If set, this span is a reference to the note with this id (and its
/// `Text` is the rendered note-mark). If null, this is ordinary text.
/// </param>
/// <param name="ImageId">If set, this span is only this image reference.</param>
/// <param name="Link">Optional hyperlink URL.</param>
public sealed record InlineSpan(string Text, InlineFormatting? Formatting = null, string? NoteId = null, string? ImageId = null, string? Link = null)
{
	/// <summary>
	/// Original structural Word math source, if this inline is an equation.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public DocumentFormula? Formula { get; init; }

	/// <summary>
	/// Preserved Word text field kind, if this inline started a known field.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public DocumentTextField? TextField { get; init; }

	/// <summary>
	/// Bookmark name that uniquely identifies an opaque cross-reference field.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? FieldBookmark { get; init; }

	/// <summary>
	/// Original RTF text of an inline kept verbatim because it has no plain-text form.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? RawRtfText { get; init; }
}
