/*
 * Immutable records for a saved editor session, a summary of one stored recovery session, a
 * catalog of those summaries with warnings, and a recovered session with its warnings.
 */
namespace Talbelix.Documenti.Core;

public sealed record EditorSession(
    Guid Id,
    long Generation,
    DateTimeOffset SavedUtc,
    int ActiveDocumentIndex,
    IReadOnlyList<SessionDocument> Documents);

public sealed record RecoverySessionInfo(
    Guid Id,
    long Generation,
    DateTimeOffset SavedUtc,
    int DocumentCount,
    string Path);

public sealed record RecoverySessionCatalog(
    IReadOnlyList<RecoverySessionInfo> Sessions,
    IReadOnlyList<string> Warnings);

public sealed record RecoveredEditorSession(
    EditorSession Session,
    IReadOnlyList<string> Warnings);
