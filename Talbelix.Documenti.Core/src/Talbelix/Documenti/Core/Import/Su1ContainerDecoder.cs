/*
 * Ebiblos subdocument states and recovery outcomes; both default to their first member.
 */
namespace Talbelix.Documenti.Core.Import;

public enum EbiblosSubdocumentState { Complete, Partial, Inert }

public enum EbiblosRecoveryDisposition
{
    Applied, PartiallyApplied, PreservedInert, Omitted, Unresolved
}
