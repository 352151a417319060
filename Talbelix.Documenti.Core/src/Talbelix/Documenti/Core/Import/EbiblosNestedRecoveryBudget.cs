/*
 * Immutable record of five nested-recovery limits: decoded bytes, paragraphs, runs, characters and
 * inherited-style work.
 */
namespace Talbelix.Documenti.Core.Import;

public sealed record EbiblosNestedRecoveryBudget(
    int DecodedBytes,
    int Paragraphs,
    int Runs,
    int Characters,
    long InheritedStyleWork);
