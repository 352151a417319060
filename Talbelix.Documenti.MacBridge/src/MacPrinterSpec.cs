/*
 * Holds a print request's settings: by default Mode is "job" and every other option is unset or
 * false.
 */
using Talbelix.Documenti.Core.Braille;
internal sealed record MacPrinterSpec(
    string Mode = "job",
    string? ProjectData = null,
    EmbosserDeviceProfile? Device = null,
    string? ReadyData = null,
    string? ReadyFormat = null,
    MacReadyOptions? ReadyOptions = null,
    bool FrontOnlyInterpoint = false,
    string? MusicPartId = null);
