/*
 * Records describe a parsed managed table of contents and where it sits among paragraphs.
 * EmbeddedContentsPlan snapshots a candidate document as UTF-8 JSON at construction, rejects
 * oversized results, and rebuilds an independent copy on each CreateCopy call.
 */
using System.Text.Json;

namespace Talbelix.Documenti.Core;

/// <summary>Lettura e pianificazione non distruttive del sommario gestito.</summary>
public sealed record EmbeddedContentsState(
    int Schema,
    DocumentContentsOptions Options,
    IReadOnlyList<EmbeddedContentsRow> Rows,
    string TextSha256);

public sealed record EmbeddedContentsLocation(
    int StartParagraphIndex,
    int ParagraphCount,
    EmbeddedContentsState State);

public sealed class EmbeddedContentsPlan
{
    /// <summary>
    /// 64 × 1024 × 1024 bytes, the 64 MiB cap on the serialized candidate.
    /// </summary>
    const int MaxBytes = 67108864;

    readonly byte[] _candidate;

    internal EmbeddedContentsPlan(string source, DocumentContent candidate, int start, int iteration, bool ready, IReadOnlyList<DocumentContentsEntry> entries, bool removed = false)
    {
        Removed = removed;
        SourceSha256 = source;
        StartParagraphIndex = start;
        Iteration = iteration;
        Ready = ready;
        // Copying into a new array means later changes to the caller's list do not alter the plan.
        Entries = Array.AsReadOnly(entries.ToArray());
        _candidate = JsonSerializer.SerializeToUtf8Bytes(candidate);
        if (_candidate.Length > MaxBytes)
            throw new InvalidDataException("Documento con sommario oltre64MiB.");
    }

    public string SourceSha256 { get; }
    public int StartParagraphIndex { get; }
    public int Iteration { get; }
    public bool Ready { get; }
    public bool Removed { get; }
    public IReadOnlyList<DocumentContentsEntry> Entries { get; }
    /// <summary>
    /// Each call deserializes the stored bytes afresh, so callers never share or mutate the
    /// snapshot; a null result throws.
    /// </summary>
    public DocumentContent CreateCopy()
        => JsonSerializer.Deserialize<DocumentContent>(_candidate)
            ?? throw new InvalidDataException("Sommario inserito non leggibile.");
    /// <summary>
    /// The preview lists at most 200 entries and appends a page only when PageNumber has a value,
    /// formatted culture-invariantly.
    /// </summary>
    public string Description => Removed
        ? "Rimozione del sommario gestito in una copia completa. Il corpo e il documento di partenza rimangono disponibili."
        : $"Sommario nel documento completo. Voci: {Entries.Count}. Iterazioni di impaginazione: {Iteration}. {(Ready ? "Risultato verificato." : "Calcolo delle pagine da completare.")}\nIl risultato si apre in una copia completa. Aggiornare esplicitamente il sommario dopo modifiche; la sorgente rimane aperta.\n\n{string.Join("\n", Entries.Take(200).Select(e => e.Text + (e.PageNumber is { } p ? " — pagina " + p.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")))}{(Entries.Count > 200 ? "\nAnteprima limitata alle prime200voci; il documento contiene tutte le voci." : "")}";
}
