/*
 * Records describe an embedded index's rows, state and paragraph location. EmbeddedIndexPlan holds
 * plan metadata and freezes a candidate DocumentContent as UTF-8 JSON at construction, rejecting
 * any above the size limit, then CreateCopy rebuilds a fresh instance from those bytes on each
 * call.
 */
using System.Text.Json;

namespace Talbelix.Documenti.Core;

public sealed record EmbeddedIndexRow(
	string Marker,
	string? EntryId);

public sealed record EmbeddedIndexState(
	int Schema,
	DocumentStructuredIndexSettings Settings,
	IReadOnlyList<EmbeddedIndexRow> Rows,
	string TextSha256);

public sealed record EmbeddedIndexLocation(
	int StartParagraphIndex,
	int ParagraphCount,
	EmbeddedIndexState State);

/// <summary>
/// Piano pure di aggiornamento dell'indice inserito nel documento.
/// </summary>
public sealed class EmbeddedIndexPlan {
	/// <summary>
	/// 64 * 1024 * 1024 = 67,108,864 bytes, measured on the serialized JSON length rather than the
	/// in-memory object.
	/// </summary>
	private const int MaxCandidateBytes = 64 * 1024 * 1024;

	private readonly byte[] _candidate;

	public string SourceSha256 { get; }
	public int StartParagraphIndex { get; }
	public int Iteration { get; }
	public bool Ready { get; }
	public bool Removed { get; }
	public DocumentStructuredIndexPlan SearchPlan { get; }
	public string Description { get; }

	internal EmbeddedIndexPlan(
		string sha256,
		DocumentContent candidate,
		int startParagraphIndex,
		int iteration,
		bool ready,
		DocumentStructuredIndexPlan search,
		string description,
		bool removed = false) {
		SourceSha256 = sha256;
		StartParagraphIndex = startParagraphIndex;
		Iteration = iteration;
		Ready = ready;
		SearchPlan = search;
		Description = description;
		Removed = removed;
		// Congelamento completo del candidato. Il chiamante non può mutarlo
		// e si ottiene sempre una copia nuova.
		_candidate = JsonSerializer.SerializeToUtf8Bytes(candidate);
		// The throw leaves the constructor, so no plan ever exists for an oversized candidate.
		if(_candidate.Length > MaxCandidateBytes) {
			throw new InvalidDataException("Documento con indice oltre64MiB.");
		}
	}

	/// <summary>
	/// Every call deserializes the same stored bytes into new objects, so editing one copy never
	/// affects the plan or other copies; a JSON null result becomes InvalidDataException.
	/// </summary>
	public DocumentContent CreateCopy()
		=> JsonSerializer.Deserialize<DocumentContent>(_candidate) ??
			throw new InvalidDataException("Documento con indice non leggibile.");
}
