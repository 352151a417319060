namespace CompoundFile;

/// <summary>Parametri completi di un campo nativo; il bookmark evita confusione tra occorrenze uguali.</summary>
internal readonly record struct TextFieldInfo(Talbelix.Documenti.Core.DocumentTextField Kind, string? Bookmark = null);
