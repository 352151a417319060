/*
 * Defines immutable records for context events found during import and the report that gathers
 * them; any single event sends the whole report to manual review.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Import;

public sealed record EbiblosContextEvent(
    int RecordNumber,
    int SourceByteOffset,
    int Query,
    string SourceRecordSha256,
    IReadOnlyList<string> RawLines,
    IReadOnlyList<EbiblosContextField> Fields,
    string TableToken,
    bool? EntryCodeState,
    bool? ExitCodeState,
    bool HasRecognizedPayload,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Alias of the state value, left out of JSON so each state is written once.
    /// </summary>
    [JsonIgnore]
    public bool? EntryCodeRequested => EntryCodeState;

    [JsonIgnore]
    public bool? ExitCodeRequested => ExitCodeState;
}

public sealed record EbiblosContextReport(
    int Schema,
    IReadOnlyList<EbiblosContextEvent> Events)
{
    /// <summary>
    /// These two flags are always opposites: one event makes this true and the next false.
    /// </summary>
    [JsonIgnore]
    public bool RequiresManualReview => Events.Count > 0;

    [JsonIgnore]
    public bool CanPrepareAutomatically => Events.Count == 0;
}
