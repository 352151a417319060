/// <summary>
/// Record holding a field-edit command with optional indexes, kind, bookmark and format changes.
/// </summary>
sealed record MacFieldEdit(string Command, int OccurrenceIndex = -1, int TargetIndex = -1, int Kind = 0, string? Bookmark = null, Dictionary<string, string>? FormatPatch = null);
