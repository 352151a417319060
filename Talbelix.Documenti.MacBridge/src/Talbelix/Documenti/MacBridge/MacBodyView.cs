using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.MacBridge;

/// <summary>
/// Edit-time view model for native primary-body paragraphs/runs.
/// This is deliberately separate from <see cref="MacEditor"/> state:
/// the bridge still owns validation, commit, and save decisions.
/// <c>Start</c>/<c>Length</c> remain UTF-16 offsets from the source
/// document's active primary body (<c>Document.Text</c>), not AppKit
/// grapheme/display offsets. AppKit seams must not mutate this model.
/// </summary>
internal sealed record MacBodyView(
    string Text,
    IReadOnlyList<MacBodyParagraphView> Paragraphs);

/// <summary>
/// Each paragraph keeps its source index. Editable separates paragraphs AppKit may change from
/// those the bridge keeps read-only.
/// </summary>
internal sealed record MacBodyParagraphView(
    int Index,
    int Style,
    int Alignment,
    bool RightToLeft,
    bool Editable,
    IReadOnlyList<MacBodyRunView> Runs);

/// <summary>
/// SourceLength can differ from Text.Length, so it gives the run's UTF-16 extent in the source
/// body.
/// </summary>
internal sealed record MacBodyRunView(
    string Text,
    InlineFormatting Format,
    bool Protected,
    string? Link,
    int SourceLength);
