/*
 * Replaces the whole text body of an eBiblos source with the edited paragraphs, writing one native
 * record per paragraph that reuses the source's single font and paragraph IDs. Prepare first
 * delegates to the bibliographic splice writer and falls back to the uniform rewrite only when
 * that writer throws InvalidDataException. The fallback requires the edit to change the paragraph
 * count and the concatenated text while leaving every other property alone. It keeps the bytes
 * before the first text record, writes new records after them, then recovers and rescans its own
 * output to prove the result. RequireCurrent later replays Prepare on the stored source bytes to
 * confirm that a prepared result still matches the edited document.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CompoundFile;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Sostituisce interamente il corpo testuale di un profilo eBiblos con metadati tipografici uniformi.
/// Tutti i record del corpo sorgente vengono tolti e nuovi record nativi vengono scritti,
/// mentre il prefisso globale sorgente resta identico.
/// </summary>
public static class EbiblosUniformBodySourceWriter
{
	/// <summary>
	/// Budgets shared by source checks, the output size estimate and Scan: bytes per file, UTF-16
	/// units of body text, and record or fragment counts.
	/// </summary>
	private const int MaximumSourceBytes = 32 * 1024 * 1024;
	private const int MaximumTextUnits = 4_000_000;
	private const int MaximumRecords = 100_000;

	/// <summary>
	/// Little-endian UTF-16 without BOM that throws on invalid input, so ValidateAdded can reject
	/// lone surrogates through GetByteCount.
	/// </summary>
	private static readonly UnicodeEncoding Utf16 = new(false, false, true);

	/// <summary>
	/// Returns the JSON text of value, not a digest; callers compare these strings as structural
	/// fingerprints of models.
	/// </summary>
	private static string Hash(object value)
		=> JsonSerializer.Serialize(value);

	/// <summary>
	/// Uppercase hex SHA-256 of the raw bytes.
	/// </summary>
	private static string Hash(byte[] content)
		=> Convert.ToHexString(SHA256.HashData(content));

	/// <summary>
	/// The cast to object selects the JSON overload rather than recursing; the JSON is then UTF-8
	/// encoded and SHA-256 hashed.
	/// </summary>
	private static string Hash(DocumentContent content)
		=> Hash(Encoding.UTF8.GetBytes(Hash((object)content)));

	public static EbiblosUniformBodyRewriteResult FromEditedDocumentWithConservativeFallback(
		byte[] originalBytes,
		DocumentContent edited)
	{
		ArgumentNullException.ThrowIfNull(originalBytes);
		ArgumentNullException.ThrowIfNull(edited);
		return Prepare(originalBytes, edited);
	}

	private static EbiblosUniformBodyRewriteResult Prepare(
		byte[] sourceBytes,
		DocumentContent edited)
	{
		// The size is checked before the input is copied.
		if (sourceBytes.Length > MaximumSourceBytes)
		{
			throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
		}

		DocumentModel.Validate(edited);
		// The fingerprint is taken before any rewriting, so RequireCurrent can detect a document
		// that changed after preparation.
		var inputFingerprint = Hash(edited);
		var source = sourceBytes.ToArray();
		EbiblosRecoveryResult sourceRecovery;
		DocumentContent sourceBody;
		EbiblosUniformBodyRewriteResult? protectedResult;
		List<SourceFrame> originalFrames;
		SourceFrame firstFrame;
		int fontId, paragraphId;
		Paragraph template;
		int firstStart;
		string frameHeader;
		byte[] frameHeaderBytes;
		long actualByteCount, sourceTextUnits, sourceFragmentCount;
		List<Paragraph> writtenTemplates;
		List<EbiblosTailAppendedRecord> writtenRecords;
		byte[] actual;
		EbiblosRecoveryResult actualRecovery;
		List<SourceFrame> actualFrames;
		EbiblosTailRemovedRecord[] removed;
		EbiblosBibliographicParagraphSpliceRewriteResult baseRewrite;
		try
		{
			// A successful splice wins and is wrapped with six zero counters and no byte fields;
			// RequireCurrent recognises this branch by a non-null BaseRewrite. Only
			// InvalidDataException falls through to the body replacement; other exceptions
			// propagate.
			baseRewrite = EbiblosBibliographicParagraphSpliceSourceWriter
				.FromEditedDocumentWithConservativeFallback(source, edited);
			return new EbiblosUniformBodyRewriteResult(
				baseRewrite,
				baseRewrite.CanonicalDocument,
				inputFingerprint,
				baseRewrite.OriginalSha256,
				0,
				0,
				0,
				0,
				0,
				0);
		}
		catch (InvalidDataException)
		{
		}

		sourceRecovery = EbiblosTextRecovery.FromBytes(source, true);
		sourceBody = sourceRecovery.Document;
		// A protected empty-frame result, when one applies, takes precedence over body
		// replacement.
		protectedResult = RewriteHelpers.TryProtectedEmptyFrame(source, sourceRecovery, edited, inputFingerprint);
		if (protectedResult is not null)
		{
			return protectedResult;
		}
		// An unchanged paragraph count is refused outright, so this path only handles edits that
		// change how many paragraphs there are.
		if (edited.Paragraphs.Count == sourceBody.Paragraphs.Count)
		{
			throw new InvalidDataException(
				"Syvolor non può verificare questa modifica nel formato eBiblos con la struttura del documento originale. Per conservarla, scegli Salva con nome e il formato Syvolor (.tadoc).");
		}

		// Scan throws unless every native text record maps exactly onto a source run, and this
		// happens before the text comparison below.
		originalFrames = Scan(source, sourceRecovery);
		if (edited.Paragraphs.Count == 0 ||
			string.Concat(edited.Paragraphs.Select(static paragraph => paragraph.Text)) ==
			string.Concat(sourceBody.Paragraphs.Select(static paragraph => paragraph.Text)))
		{
			throw new InvalidDataException(
				"Il nuovo profilo sostituisce il corpo soltanto quando cambiano testo concatenato e numero di paragrafi.");
		}

		// Everything except paragraphs must match: the edited document with the source paragraphs
		// put back must normalise to the same JSON as the source body.
		if (Hash((object)DocumentNormalizer.NormalizeBibliography(
				edited with { Paragraphs = sourceBody.Paragraphs })) !=
			Hash((object)DocumentNormalizer.NormalizeBibliography(sourceBody)))
		{
			throw new InvalidDataException(
				"La sostituzione conserva tutte le altre proprietà e la provenienza originale.");
		}

		// Scan guarantees at least one frame. Its record type becomes the shared font ID, and
		// header field 2 becomes the paragraph ID.
		firstFrame = originalFrames[0];
		fontId = firstFrame.Entry.RecordType!.Value;
		paragraphId = int.Parse(firstFrame.Fields[2], CultureInfo.InvariantCulture);
		template = sourceBody.Paragraphs[0];
		// Uniformity check: every frame shares the record type and formatting, and every opening
		// frame (offset 0) shares the paragraph ID. Every source paragraph must also equal the
		// template once text and runs are ignored.
		if (originalFrames.Any(frame =>
				frame.Entry.RecordType != fontId ||
				frame.Run.Formatting != firstFrame.Run.Formatting ||
				frame.Segment.CharacterOffset == 0 &&
				int.Parse(frame.Fields[2], CultureInfo.InvariantCulture) != paragraphId) ||
			sourceBody.Paragraphs.Any(paragraph =>
				Hash(paragraph with { Text = template.Text, Runs = null }) !=
				Hash(template with { Runs = null })))
		{
			throw new InvalidDataException(
				"Tutti i record sorgente devono condividere gli stessi ID nativi di font e paragrafo, inclusi accessori e proprietà.");
		}
		// Record budget after the swap, for example 500 records minus 300 replaced frames plus 40
		// new paragraphs gives 240. The long cast prevents overflow.
		if ((long)sourceRecovery.Records - originalFrames.Count + edited.Paragraphs.Count > MaximumRecords)
		{
			throw new InvalidDataException("Troppi record dopo la sostituzione del corpo.");
		}

		// Scan proved that text records run from the first one to the end of the file, so
		// everything before firstStart is the global prefix copied verbatim.
		firstStart = firstFrame.Entry.SourceByteOffset;
		// Field 3 is set to 8, which Scan accepts only for opening frames. Field 2 carries the
		// shared paragraph ID, field 4 keeps the source encoding mode, and field 5 must be 0.
		frameHeader = $"{firstFrame.Fields[0]} 1 {firstFrame.Fields[2]} 8 {firstFrame.Fields[4]} 0\r\n";
		frameHeaderBytes = Encoding.UTF8.GetBytes(frameHeader);
		actualByteCount = firstStart;
		sourceTextUnits = 0;
		sourceFragmentCount = 0;
		writtenTemplates = [];
		writtenRecords = [];
		// This first pass only validates and budgets; no bytes are written until every paragraph
		// has passed.
		for (var index = 0; index < edited.Paragraphs.Count; index++)
		{
			var paragraph = edited.Paragraphs[index];
			ValidateAdded(paragraph.Text);
			sourceTextUnits += paragraph.Text.Length;
			sourceFragmentCount += paragraph.Runs?.Count ?? 0;
			// Each paragraph must be non-empty, its runs must concatenate to its text, and its
			// non-text properties must equal the template.
			if (paragraph.Text.Length == 0 || paragraph.Runs is null || paragraph.Runs.Count == 0 ||
				string.Concat(paragraph.Runs.Select(static fragment => fragment.Text)) != paragraph.Text ||
				Hash(paragraph with { Text = template.Text, Runs = null }) !=
				Hash(template with { Runs = null }))
			{
				throw new InvalidDataException(
					"Ogni nuovo paragrafo non vuoto deve conservare le proprietà comuni della sorgente.");
			}
			foreach (var fragment in paragraph.Runs)
			{
				// Each run must use the single source formatting and carry no note, image, link,
				// formula, field or bookmark.
				if (fragment.Text.Length == 0 || fragment.Formatting != firstFrame.Run.Formatting ||
					fragment.NoteId is not null || fragment.ImageId is not null || fragment.Link is not null ||
					fragment.Formula is not null || fragment.TextField is not null ||
					fragment.FieldBookmark is not null)
				{
					throw new InvalidDataException(
						"Il nuovo corpo mantiene il solo font comune originale, senza oggetti o riferimenti.");
				}
			}

			if (sourceTextUnits > MaximumTextUnits ||
				sourceFragmentCount > MaximumRecords)
			{
				throw new InvalidDataException("Testo o frammenti oltre il budget finale.");
			}
			// Mode "3" stores hex of the UTF-16 bytes, which is 4 bytes per unit, plus CRLF; other
			// modes store raw 2-byte units. The +1 counts the U+2029 terminator. "Ciao" costs the
			// header plus 22 bytes in mode 3, or the header plus 10 otherwise.
			actualByteCount += frameHeaderBytes.Length +
				(paragraph.Text.Length + 1L) *
				(firstFrame.Fields[4] == "3" ? 4 : 2) +
				(firstFrame.Fields[4] == "3" ? 2 : 0);
			if (actualByteCount > MaximumSourceBytes)
			{
				throw new InvalidDataException("Copia eBiblos oltre32MiB.");
			}
			// This is the run shape that recovery of the new bytes is expected to yield: one run
			// with the source formatting covering the whole text.
			writtenTemplates.Add(paragraph with
			{
				Runs = [new InlineSpan(paragraph.Text, firstFrame.Run.Formatting)],
			});
			// Output record numbers continue from the first frame's number, one per paragraph,
			// with an overflow check.
			writtenRecords.Add(new EbiblosTailAppendedRecord(
				checked(firstFrame.Entry.RecordNumber + index),
				index,
				paragraph.Text.Length,
				firstFrame.Entry.RecordNumber,
				firstFrame.Entry.RecordNumber,
				fontId,
				paragraphId,
				int.Parse(firstFrame.Fields[4], CultureInfo.InvariantCulture)));
		}
		// Capacity comes from the size computed above, and the checked cast guards the int
		// conversion.
		using var writer = new MemoryStream(checked((int)actualByteCount));
		writer.Write(source.AsSpan(0, firstStart));
		foreach (var paragraph in edited.Paragraphs)
		{
			writer.Write(frameHeaderBytes);
			// U+2029 ends each paragraph natively; ValidateAdded forbids it inside text, so the
			// terminator is unambiguous.
			var converted = Utf16.GetBytes(paragraph.Text + '\u2029');
			if (firstFrame.Fields[4] == "3")
			{
				writer.Write(Encoding.ASCII.GetBytes(Convert.ToHexString(converted)));
				writer.Write("\r\n"u8);
			}
			else
			{
				writer.Write(converted);
			}
		}
		actual = writer.ToArray();
		// The output is recovered and scanned with the same rules as the source, so the new bytes
		// must pass every structural check as well.
		actualRecovery = EbiblosTextRecovery.FromBytes(actual, true);
		actualFrames = Scan(actual, actualRecovery);
		// The recovered model must equal the source body with the written templates, taking only
		// metadata from the output. There must be one frame per paragraph, the record delta must
		// match, and the prefix must be byte-identical.
		if (Hash((object)(sourceBody with { Paragraphs = writtenTemplates.ToArray(), Metadata = actualRecovery.Document.Metadata })) !=
			Hash((object)actualRecovery.Document) ||
			actualFrames.Count != writtenRecords.Count ||
			actualRecovery.Records - sourceRecovery.Records != writtenRecords.Count - originalFrames.Count ||
			!source.AsSpan(0, firstStart).SequenceEqual(actual.AsSpan(0, firstStart)))
		{
			throw new InvalidDataException(
				"La sostituzione non riproduce il modello completo, il prefisso globale e la copertura dei record.");
		}
		// Each written frame is matched to its expected record: number, paragraph index, zero
		// offset, length, font ID, paragraph ID and encoding mode.
		for (var index = 0; index < writtenRecords.Count; index++)
		{
			var record = writtenRecords[index];
			var frame = actualFrames[index];
			if (frame.Entry.RecordNumber != record.OutputRecordNumber || frame.Segment.ParagraphIndex != index ||
				frame.Segment.CharacterOffset != 0 || frame.Segment.CharacterLength != record.CharacterLength ||
				frame.Entry.RecordType != fontId ||
				frame.Fields[2] != firstFrame.Fields[2] || frame.Fields[4] != firstFrame.Fields[4])
			{
				throw new InvalidDataException("Record scritto non corrispondente alla prova nativa nuova.");
			}
		}
		// Provenance of every replaced source record, with its byte range, text span and
		// per-record hash.
		removed = originalFrames.Select(static frame => new EbiblosTailRemovedRecord(
			frame.Entry.RecordNumber,
			frame.Entry.SourceByteOffset,
			frame.Entry.SourceByteLength,
			frame.Segment.ParagraphIndex,
			frame.Segment.CharacterOffset,
			frame.Segment.CharacterLength,
			frame.Entry.SourceSha256)).ToArray();
		// RemovedOriginalTextUnits sums the run lengths of the original frames, and
		// WrittenTextUnits is the accumulated edited text length.
		return new EbiblosUniformBodyRewriteResult(
			null,
			actualRecovery.Document,
			inputFingerprint,
			sourceRecovery.SourceSha256,
			sourceBody.Paragraphs.Count,
			edited.Paragraphs.Count,
			originalFrames.Count,
			writtenRecords.Count,
			originalFrames.Sum(static frame => frame.Run.Text.Length),
			checked((int)sourceTextUnits))
		{
			SourceBytes = source,
			ActualBytes = actual,
			ActualRecovery = actualRecovery,
			PreservedGlobalPrefixBytes = firstStart,
			PreservedGlobalPrefixSha256 = Hash(source.AsSpan(0, firstStart).ToArray()),
			ReplacedSourceRecords = Array.AsReadOnly(removed),
			WrittenRecords = writtenRecords.AsReadOnly(),
		};
	}

	/// <summary>
	/// Maps each native text record of a file to the run it encodes and checks that the byte
	/// framing accounts for every byte. It is used on both the source and the rewritten output.
	/// </summary>
	private static List<SourceFrame> Scan(byte[] file, EbiblosRecoveryResult recovery)
	{
		ChildComposer.VerifyInheritedStyles(file, recovery);
		var document = recovery.Document;
		// Rejects empty documents, empty paragraphs, paragraphs with bookmarks, and any ledger
		// entry of record type -2.
		if (document.Paragraphs.Count == 0 ||
			document.Paragraphs.Any(static paragraph => paragraph.Text.Length == 0 || paragraph.Bookmarks?.Count > 0) ||
			recovery.Ledger.Entries.Any(static entry => entry.RecordType == -2))
		{
			throw new InvalidDataException("Il profilo finale richiede paragrafi originali non vuoti, senza segnalibri.");
		}
		// From the first text entry onward only text entries may appear, and the last one must end
		// exactly at end of file.
		var entries = recovery.Ledger.Entries.Where(static entry => entry.RecordType >= 0).ToArray();
		if (entries.Length == 0 ||
			recovery.Ledger.Entries
				.Where(entry => entry.SourceByteOffset >= entries[0].SourceByteOffset)
				.Any(static entry => entry.RecordType is null or < 0) ||
			entries[^1].SourceByteOffset + entries[^1].SourceByteLength != file.Length)
		{
			throw new InvalidDataException("Coda nativa non esclusivamente testuale.");
		}

		var sourceText = string.Concat(document.Paragraphs.Select(static paragraph => paragraph.Text));
		if (sourceText.Length > MaximumTextUnits)
		{
			throw new InvalidDataException("Testo sorgente oltre il limite.");
		}
		// These are the text-element start indices plus the total length. Runs must start and end
		// on these boundaries, so "e" followed by a combining accent allows offsets 0 and 2 but
		// never 1.
		var sourceUnitEnds = StringInfo.ParseCombiningCharacters(sourceText).ToHashSet();
		sourceUnitEnds.Add(sourceText.Length);
		// For each paragraph these hold the next run to consume, the characters consumed so far,
		// and the start position within the concatenated text.
		var indices = new int[document.Paragraphs.Count];
		var offsets = new int[document.Paragraphs.Count];
		var starts = new int[document.Paragraphs.Count];
		for (var index = 1; index < starts.Length; index++)
			starts[index] = checked(starts[index - 1] + document.Paragraphs[index - 1].Text.Length);
		var result = new List<SourceFrame>();
		foreach (var entry in entries)
		{
			// Single throws unless the entry has exactly one "testo" segment.
			var segment = entry.Segments.Single(static item => item.Role == "testo");
			var paragraphIndex = segment.ParagraphIndex;
			var fragments = document.Paragraphs[paragraphIndex].Runs ?? throw new InvalidDataException("Frammenti originali assenti.");
			// Entries are consumed in order, each taking the next run of its paragraph, so record
			// order must follow run order.
			var fragment = fragments[indices[paragraphIndex]++];
			if (fragment.Text.Length == 0 || fragment.Formatting is null || fragment.Link is not null ||
				fragment.NoteId is not null || fragment.ImageId is not null || fragment.Formula is not null ||
				fragment.TextField is not null || fragment.FieldBookmark is not null ||
				segment.CharacterOffset != offsets[paragraphIndex] || segment.CharacterLength != fragment.Text.Length ||
				!sourceUnitEnds.Contains(starts[paragraphIndex] + offsets[paragraphIndex]) ||
				!sourceUnitEnds.Contains(starts[paragraphIndex] + offsets[paragraphIndex] + fragment.Text.Length))
			{
				throw new InvalidDataException("Frammento originale vuoto, ambiguo o con riferimenti.");
			}
			var frame = file.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
			var firstBreak = frame.IndexOf("\r\n"u8);
			// Split with count 6 yields at most six fields, and the sixth keeps any remaining
			// spaces.
			var fields = Encoding.UTF8.GetString(frame[..firstBreak]).Split(' ', 6);
			// Opening frames need field 3 equal to 8 and a real paragraph ID; continuations need 9
			// and -1. This is why the uniformity check in Prepare compares IDs only on openings.
			if (fields[5] != "0" || offsets[paragraphIndex] == 0 && (fields[3] != "8" || fields[2] == "-1") ||
				offsets[paragraphIndex] != 0 && (fields[3] != "9" || fields[2] != "-1"))
			{
				throw new InvalidDataException("Apertura o continuazione originale non univoca.");
			}

			// In mode 3 the suffix is 4 hex bytes for the terminator plus CRLF; otherwise it is
			// the raw 2-byte terminator. This matches the size estimate in Prepare.
			var characterBytes = fields[4] == "3" ? 4 : 2;
			var suffixBytes = fields[4] == "3" ? 6 : 2;
			if (segment.SourceByteOffset != entry.SourceByteOffset + firstBreak + 2 ||
				entry.SourceByteLength != firstBreak + 2 + fragment.Text.Length * characterBytes + suffixBytes)
			{
				throw new InvalidDataException("Framing originale non interamente rappresentato.");
			}
			result.Add(new SourceFrame(entry, segment, fragment, fields));
			offsets[paragraphIndex] = checked(offsets[paragraphIndex] + fragment.Text.Length);
		}
		// Every run must have been consumed and every paragraph's text fully covered by records.
		if (document.Paragraphs.Where((paragraph, paragraphIndex) =>
			indices[paragraphIndex] != paragraph.Runs!.Count || offsets[paragraphIndex] != paragraph.Text.Length).Any())
		{
			throw new InvalidDataException("Copertura originale incompleta.");
		}
		return result;
	}

	/// <summary>
	/// Rejects oversize text, an embedded U+2029, lone surrogates (via the throwing encoder), and
	/// characters invalid in XML.
	/// </summary>
	private static void ValidateAdded(string text)
	{
		if (text.Length > MaximumTextUnits || text.Contains('\u2029'))
		{
			throw new InvalidDataException("Testo aggiunto oltre limite o delimitatore nativo non ammesso.");
		}
		try { Utf16.GetByteCount(text); System.Xml.XmlConvert.VerifyXmlChars(text); }
		catch (Exception exception) when (exception is EncoderFallbackException or System.Xml.XmlException)
		{
			throw new InvalidDataException("Unicode aggiunto non valido.", exception);
		}
	}

	/// <summary>
	/// The six counters in a fixed order, so prepared and replayed results can be compared element
	/// by element.
	/// </summary>
	private static int[] Counts(EbiblosUniformBodyRewriteResult value) => new[]
	{
		value.ReplacedSourceParagraphs, value.WrittenBodyParagraphs, value.ReplacedSourceNativeTextRecords,
		value.WrittenNativeTextRecords, value.RemovedOriginalTextUnits, value.WrittenTextUnits,
	};

	/// <summary>
	/// Must pass before a prepared result is used; any difference from a fresh preparation throws.
	/// </summary>
	public static void RequireCurrent(DocumentContent edited, EbiblosUniformBodyRewriteResult prepared)
	{
		ArgumentNullException.ThrowIfNull(edited);
		ArgumentNullException.ThrowIfNull(prepared);
		DocumentModel.Validate(edited);
		if (Hash(edited) != prepared.InputFingerprint)
		{
			throw new InvalidDataException("Il documento richiesto è cambiato dopo la preparazione.");
		}
		// In a delegated result every uniform-only field must still be empty or zero and agree
		// with the wrapped splice result. The splice writer's own check then applies.
		if (prepared.BaseRewrite is { } legacy)
		{
			if (prepared.PackedChange is not null || prepared.SourceBytes is not null ||
				prepared.ActualBytes is not null || prepared.ActualRecovery is not null ||
				prepared.PreservedGlobalPrefixBytes != 0 || prepared.PreservedGlobalPrefixSha256 != "" ||
				prepared.ReplacedSourceRecords.Count != 0 || prepared.WrittenRecords.Count != 0 ||
				Counts(prepared).Any(static count => count != 0) ||
				prepared.OriginalSha256 != legacy.OriginalSha256 ||
				Hash((object)prepared.CanonicalDocument) != Hash((object)legacy.CanonicalDocument))
			{
				throw new InvalidDataException("Delega storica della sostituzione alterata.");
			}
			EbiblosBibliographicParagraphSpliceSourceWriter.RequireCurrent(edited, legacy);
			return;
		}
		// The stored source bytes must hash to the recorded original SHA-256 before they are
		// trusted for replay.
		if (prepared.SourceBytes is null || prepared.SourceBytes.Length > MaximumSourceBytes ||
			prepared.ActualBytes is null || prepared.ActualRecovery is null ||
			Hash(prepared.SourceBytes) != prepared.OriginalSha256)
		{
			throw new InvalidDataException("Provenienza del corpo sostituito alterata.");
		}
		// Preparation is replayed from the stored source, and bytes, models, counters, prefix and
		// record lists must all match.
		var replayed = Prepare(prepared.SourceBytes, edited);
		if (replayed.BaseRewrite is not null ||
			prepared.PackedChange != replayed.PackedChange ||
			!prepared.ActualBytes.AsSpan().SequenceEqual(replayed.Bytes) ||
			Hash(prepared.ActualRecovery) != Hash(replayed.ActualRecovery) ||
			Hash((object)prepared.CanonicalDocument) != Hash((object)replayed.CanonicalDocument) ||
			!Counts(prepared).AsSpan().SequenceEqual(Counts(replayed)) ||
			prepared.PreservedGlobalPrefixBytes != replayed.PreservedGlobalPrefixBytes ||
			prepared.PreservedGlobalPrefixSha256 != replayed.PreservedGlobalPrefixSha256 ||
			!prepared.ReplacedSourceRecords.SequenceEqual(replayed.ReplacedSourceRecords) ||
			!prepared.WrittenRecords.SequenceEqual(replayed.WrittenRecords))
		{
			throw new InvalidDataException(
				"Il corpo preparato non riproduce byte, modello, contatori e prove native completi.");
		}
	}

	/// <summary>
	/// One native text record, paired with its text segment, the run it encodes and its
	/// space-separated header fields.
	/// </summary>
	private sealed record SourceFrame(
		EbiblosRecoveryEntry Entry,
		EbiblosRecoverySegment Segment,
		InlineSpan Run,
		string[] Fields);
}
