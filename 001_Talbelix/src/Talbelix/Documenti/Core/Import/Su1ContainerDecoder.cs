namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// Describes how much of a subdocument was copied.
/// </summary>
public enum EbiblosSubdocumentState { CompleteCopy, PartialCopy, Inert }

public enum EbiblosRecoveryDisposition
{
    Applied, PartiallyApplied, PreservedInert, Omitted, Unresolved
}
