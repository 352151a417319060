using System.Collections.Frozen;
using System.Security.Cryptography;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Source-preserving text patch input.
/// </summary>
public sealed record EbiblosTextPatch(
    int RecordNumber,
    int FragmentIndex,
    string ExpectedOriginalText,
    string Replacement,
    string ExpectedSourceSha256);

/// <summary>
/// Result of rewriting a .fat BWord payload by XML-text slice.
/// </summary>
public sealed record EbiblosSourceRewriteResult(
    byte[] Bytes,
    string OriginalSha256,
    string ResultSha256,
    int RequestedPatches,
    int ChangedFragments,
    EbiblosRecoveryResult Recovery,
    IReadOnlyList<string> Warnings);
