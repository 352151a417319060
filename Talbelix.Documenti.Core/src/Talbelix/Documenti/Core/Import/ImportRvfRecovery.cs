/*
 * Enumerations for rebuilt header and footer stories and for an Rvf context boundary's status,
 * whose zero value is MappedInRecoveredCopy.
 */
namespace Talbelix.Documenti.Core.Import;

public enum ReconstructedPageStory { Header, Footer, FirstHeader, FirstFooter, EvenHeader, EvenFooter }

public enum RvfContextBoundaryStatus
{
    MappedInRecoveredCopy, MissingOriginalBytes, UnsupportedControlHeader, UnrecognizedContextPayload, MissingLeftText,
    MissingRightText, AmbiguousNeighbour, UnsupportedTextProjection, DiscontinuousText, IncompleteUnicodeCharacter
}
