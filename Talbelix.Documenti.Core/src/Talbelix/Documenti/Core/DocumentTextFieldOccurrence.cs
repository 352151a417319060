namespace Talbelix.Documenti.Core;

/// <summary>
/// Distingue occorrenze equivalenti conservando posizione e testo cache.
/// </summary>
public sealed record DocumentTextFieldOccurrence(DocumentLinkAddress Address, int RunIndex, DocumentTextField Field, string CachedText, string DocumentSha256)
{
  /// <summary>Segno presente nel DOCX. L'editor lo tratta come opaco.</summary>
  [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
  public string? FieldBookmark { get; init; }
}
