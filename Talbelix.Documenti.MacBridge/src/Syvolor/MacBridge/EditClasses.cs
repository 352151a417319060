using System.Collections.Generic;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.MacBridge;

/// <summary>
/// A staged keychord: a command name with an optional dot number.
/// </summary>
internal sealed record MacChordEvent(string Command, int Dot = 0);

/// <summary>
/// A cell-derived text edit to apply against a specific item range.
/// </summary>
internal sealed record MacTextPropertyEdit(
    int TargetIndex,
    int RunIndex = -1,
    Dictionary<string, string>? ParagraphPatch = null,
    Dictionary<string, string>? RunPatch = null);
