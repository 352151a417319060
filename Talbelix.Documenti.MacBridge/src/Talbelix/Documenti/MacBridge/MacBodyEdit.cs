namespace Talbelix.Documenti.MacBridge;

/// <summary>
/// Edit-time-only protocol payload for a not-yet-committed
/// primary-body selection. <c>focus-change</c> and
/// <c>primary-body</c> stay shape-compatible; this detail adds a
/// bridge-owned semantic operation without changing either event or
/// adding persistence fields to hosts.
/// </summary>
internal sealed record MacBodyEdit(
    string Command,
    int Start,
    int Length,
    string Text = "",
    string? Trait = null,
    int Style = 0,
    Dictionary<string, string>? TypingPatch = null,
    MacSimpleFragment? Fragment = null,
    string? Destination = null);
