/*
 * Carries a formatted export: output bytes, input fingerprint, result hash, element counts and
 * recovery details.
 */
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

public sealed record EbiblosFormattedDocumentResult(
    byte[] Bytes,
    string InputFingerprint,
    string ResultSha256,
    int ParagraphCount,
    int TextUnits,
    int BibliographicFields,
    int FontStyles,
    EbiblosRecoveryResult Recovery);
