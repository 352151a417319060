/*
 * Immutable positional record of numbering settings; by default levels run 1 to 9 from number 1,
 * and only the reset flag is set.
 */
using System.Text.Json;

namespace Talbelix.Documenti.Core;

public sealed record ChapterNumberingOptions(
    int MinimumLevel = 1,
    int MaximumLevel = 9,
    int StartNumber = 1,
    bool AllowSkippedLevels = false,
    bool ExistingNumbersAreText = false,
    bool TrailingDot = false,
    bool ResetAfterHigherHeading = true);
