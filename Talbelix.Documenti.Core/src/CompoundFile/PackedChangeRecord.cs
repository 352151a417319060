namespace CompoundFile;

/// <summary>
/// Paragraph change found by a reflow rewrite: the resume item before and after, the first changed
/// paragraph, changed fragments, inserted and removed paragraphs and changed bibliographic fields.
/// </summary>
internal sealed record PackedChangeRecord(
    int OriginalItem,
    int OutputItem,
    int Start,
    int ChangedFragments,
    int Inserted,
    int Removed,
    int BibliographicFields);
