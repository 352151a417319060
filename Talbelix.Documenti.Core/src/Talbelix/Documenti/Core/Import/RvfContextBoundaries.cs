/*
 * Locates each context control record of a verified eBiblos recovery as a paragraph and character
 * position in the recovered document, and produces one boundary entry per context. Analyze first
 * checks the ledger against the document and pairs ledger context entries with the rebuilt context
 * events by position. For each pair it decodes the original control bytes, checks the header and
 * field lines, then checks the adjacent text records and segments for contiguity. Recoverable
 * problems become unresolved boundaries with a reason. Inconsistent or corrupt data throws and
 * yields no report. ToText checks a report and renders it as text.
 */
namespace Talbelix.Documenti.Core.Import;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Confini dei contesti recuperabili da una copia RVF già verificata.</summary>
public static class RvfContextBoundaries {
	/// <summary>
	/// Written into every report; ToText rejects any other value.
	/// </summary>
	public const int Schema = 1;
	/// <summary>
	/// The header limit counts bytes before the CR. The raw limit is checked against the ledger's
	/// declared length before decoding.
	/// </summary>
	public const int MaximumHeaderBytes = 64 * 1024, MaximumRawRecordBytes = 327682;
	/// <summary>
	/// No BOM, and invalid UTF-8 throws instead of being replaced, so bad bytes surface as
	/// DecoderFallbackException below.
	/// </summary>
	private static readonly UTF8Encoding Utf8 = new(false, true);
	/// <summary>
	/// Five integers, then either 0 or a quoted string with doubled quotes as escapes.
	/// NonBacktracking and the one-second timeout bound matching cost.
	/// </summary>
	private static readonly Regex Header = new(@"^(?<kind>-?[0-9]+) (?<count>[0-9]+) (?<para>-?[0-9]+) (?<flags>[0-9]+) (?<query>[0-3]) (?:0|""(?:[^""]|"""")*"")$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromSeconds(1));
	/// <summary>
	/// Byte layout of a text segment, inferred only from the byte-to-character ratio in ProfileFor.
	/// </summary>
	private enum SegmentEncoding { Ascii, BinaryUnicode, HexUnicode }
	/// <summary>
	/// Carries the current entry, its neighbours and the header match, so Create and TryInt read
	/// them without extra parameters.
	/// </summary>
	private struct AnalysisState { public EbiblosRecoveryEntry Entry; public EbiblosRecoveryEntry? Left, Right; public Match Match; }

	/// <summary>
	/// A missing ledger or context report counts as invalid data, not as a null argument.
	/// </summary>
	public static RvfContextBoundaryReport Analyze(EbiblosRecoveryResult recovery) {
		ArgumentNullException.ThrowIfNull(recovery);
		return Analyze(recovery.Document, recovery.Ledger ?? throw new InvalidDataException("Manca il registro eBiblos necessario per verificare i confini."), recovery.Contexts ?? throw new InvalidDataException("Manca il rapporto dei contesti eBiblos."));
	}

	public static RvfContextBoundaryReport Analyze(DocumentContent document, EbiblosRecoveryLedger ledger, EbiblosContextReport contexts) {
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(ledger);
		ArgumentNullException.ThrowIfNull(contexts);
		EbiblosRecoveryLedgerService.Validate(document, ledger);
		if(contexts.Schema != 1) throw new InvalidDataException("Versione del rapporto contesti non supportata per la mappa dei confini.");
		// The supplied events are rebuilt through EbiblosContexts.BuildReport, and that result,
		// not the supplied report, is used for comparison.
		var canonical = EbiblosContexts.BuildReport(contexts.Events);
		// Keeps each context's index in the full ledger so its immediate neighbours can be read.
		var ledgerContexts = ledger.Entries.Select((entry, index) => (Entry: entry, Index: index)).Where(x => x.Entry.IsContext).ToArray();
		// The i-th ledger context is paired with the i-th event, so the counts must match exactly.
		if(ledgerContexts.Length != canonical.Events.Count) throw new InvalidDataException("Registro e rapporto contesti non descrivono gli stessi record originali.");
		var boundaries = new List<RvfContextBoundary>(ledgerContexts.Length);
		// Per-call cache of text-element start offsets, keyed by paragraph index.
		var scalarOffsets = new Dictionary<int, int[]>();
		for(var i = 0; i < ledgerContexts.Length; i++) {
			AnalysisState state = default;
			(state.Entry, var entryIndex) = ledgerContexts[i];
			var evidence = canonical.Events[i];
			if(state.Entry.RecordNumber != evidence.RecordNumber || state.Entry.SourceByteOffset != evidence.SourceByteOffset || !string.Equals(state.Entry.SourceSha256, evidence.SourceRecordSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Identità dei record di contesto non coincidente fra registro e rapporto.");
			var previous = entryIndex > 0 ? ledger.Entries[entryIndex - 1] : null;
			// A preceding entry without a RecordType does not count as left text.
			state.Left = previous?.RecordType is not null ? previous : null;
			state.Right = entryIndex + 1 < ledger.Entries.Count ? ledger.Entries[entryIndex + 1] : null;
			// Context record 1 preceded by an untyped record 0 counts as a verifiable stream start
			// in place of left text.
			var rightStream = state.Entry.RecordNumber == 1 && previous?.RecordNumber == 0 && previous.RecordType is null;
			var endOfStream = entryIndex == ledger.Entries.Count - 1;
			// From here, each unsupported case adds an unresolved boundary and continues. Identity
			// or byte inconsistencies throw and abort the whole report.
			if(state.Entry.RawBase64 is null) { boundaries.Add(Create(RvfContextBoundaryStatus.MissingOriginalBytes, "Il registro conserva l'impronta ma non i byte originali del controllo. Serve il record sorgente integro per verificare intestazione e campi.", state)); continue; }
			if(state.Entry.SourceByteLength > MaximumRawRecordBytes) { boundaries.Add(Create(RvfContextBoundaryStatus.UnsupportedControlHeader, "Record di controllo oltre il sottoinsieme analizzabile. Nessun confine è dedotto.", state)); continue; }
			byte[] raw;
			try { raw = Convert.FromBase64String(state.Entry.RawBase64); }
			catch(FormatException exception) { throw new InvalidDataException("Byte del controllo eBiblos non validi.", exception); }
			var lf = Array.IndexOf(raw, (byte)'\n');
			// The LF must have a CR before it, and the header may hold at most 64 KiB. For
			// example, lf = 65537 leaves 65536 header bytes and is still accepted.
			if(lf < 1 || lf > MaximumHeaderBytes + 1 || raw[lf - 1] != '\r') { boundaries.Add(Create(RvfContextBoundaryStatus.UnsupportedControlHeader, "Intestazione del controllo non incorniciata con CRLF entro i limiti verificati.", state)); continue; }
			string headerText, fieldsText;
			// The header excludes the CR, and the fields start after the LF.
			try { headerText = Utf8.GetString(raw, 0, lf - 1); fieldsText = Utf8.GetString(raw, lf + 1, raw.Length - lf - 1); }
			catch(DecoderFallbackException exception) { throw new InvalidDataException("Intestazione o campi del controllo non sono UTF-8 validi.", exception); }
			state.Match = Header.Match(headerText);
			// Short-circuiting parses groups in order. A value that overflows int fails TryParse
			// and is reported as unsupported, not thrown.
			if(!state.Match.Success || !TryInt("kind", out var kind, ref state) || kind != -1024 || !TryInt("count", out var count, ref state) || !TryInt("para", out var paragraph, ref state) || !TryInt("flags", out var style, ref state) || !TryInt("query", out var query, ref state)) { boundaries.Add(Create(RvfContextBoundaryStatus.UnsupportedControlHeader, "Intestazione con tag, parametri o numeri fuori dalla grammatica verificata del controllo.", state)); continue; }
			// For example, "a\r\nb\r\n" gives ["a","b"]. A count of 0 with "\r\n" gives [""],
			// which then fails the count check and throws.
			var lines = count == 0 && fieldsText.Length == 0 ? Array.Empty<string>() : fieldsText.EndsWith("\r\n", StringComparison.Ordinal) ? fieldsText[..^2].Split("\r\n") : throw new InvalidDataException("Campi originali del controllo troncati: la mappa non viene restituita.");
			if(count != lines.Length || query != evidence.Query || !lines.SequenceEqual(evidence.RawLines)) throw new InvalidDataException("Intestazione, campi originali e osservazione del contesto non coincidono.");
			// Only query mode 1, paragraph -1 and flags 1 or 9 are mapped.
			if(query != 1 || paragraph != -1 || style is not (1 or 9)) { boundaries.Add(Create(RvfContextBoundaryStatus.UnsupportedControlHeader, "Questo controllo richiede una prova dei confini: sono supportati solo modalità uno, stile ereditato e continuazione senza interruzioni.", state)); continue; }
			if(!evidence.HasRecognizedPayload || evidence.Fields.Count != 3 || evidence.Fields.Any(x => !x.RecognizedKey)) { boundaries.Add(Create(RvfContextBoundaryStatus.UnrecognizedContextPayload, "I campi del contesto sono ambigui o fuori dal sottoinsieme verificato. Serve un'interpretazione esplicita prima di proiettare il controllo.", state)); continue; }
			// Missing left text is accepted only at a verified stream start that is not also the
			// last ledger entry.
			if(state.Left is null && (!rightStream || endOfStream)) { boundaries.Add(Create(RvfContextBoundaryStatus.MissingLeftText, "Manca un record testuale immediatamente precedente o un inizio verificabile del flusso.", state)); continue; }
			// Right text may be absent only when the context is the last ledger entry.
			if(state.Right?.RecordType is null && !endOfStream) { boundaries.Add(Create(RvfContextBoundaryStatus.MissingRightText, "Manca un record testuale immediatamente successivo o una fine verificabile del flusso.", state)); continue; }
			// A negative RecordType is a non-text record between the control and the text.
			if(state.Left?.RecordType is < 0 || state.Right?.RecordType is < 0) { boundaries.Add(Create(RvfContextBoundaryStatus.AmbiguousNeighbour, "Fra il controllo e il testo è presente un altro oggetto o controllo. L’elemento intermedio resta da verificare.", state)); continue; }
			if(state.Left is not null && !IsPlainTextRecord(state.Left) || state.Right is not null && !IsPlainTextRecord(state.Right)) { boundaries.Add(Create(RvfContextBoundaryStatus.UnsupportedTextProjection, "I record adiacenti devono contenere soltanto frammenti di testo non vuoti in un formato verificato, senza separatori generati o contenuti sostitutivi.", state)); continue; }
			var leftSegment = state.Left?.Segments[^1];
			var rightSegment = state.Right?.Segments[0];
			// When there is no left segment, the earlier checks guarantee a plain-text right
			// record, so the right segment is non-null.
			var targetParagraph = leftSegment?.ParagraphIndex ?? rightSegment!.ParagraphIndex;
			var paragraphText = document.Paragraphs[targetParagraph].Text;
			// For example, a left segment at offset 10 with length 5 gives 15, and the right
			// segment must then start at 15 in the same paragraph.
			var characterOffset = leftSegment is null ? rightSegment!.CharacterOffset : leftSegment.CharacterOffset + leftSegment.CharacterLength;
			if(leftSegment is not null && rightSegment is not null && (leftSegment.ParagraphIndex != rightSegment.ParagraphIndex || characterOffset != rightSegment.CharacterOffset)) { boundaries.Add(Create(RvfContextBoundaryStatus.DiscontinuousText, "La posizione non coincide con due frammenti contigui nello stesso paragrafo o con un estremo della copia recuperata.", state)); continue; }
			// With only right text, the position must be the start of paragraph 0. With only left
			// text, it must be the end of the last paragraph.
			if(leftSegment is null && (targetParagraph != 0 || characterOffset != 0) || rightSegment is null && (targetParagraph != document.Paragraphs.Count - 1 || characterOffset != paragraphText.Length)) { boundaries.Add(Create(RvfContextBoundaryStatus.DiscontinuousText, "La posizione non coincide con due frammenti contigui nello stesso paragrafo o con un estremo della copia recuperata.", state)); continue; }
			if(characterOffset != 0 && characterOffset != paragraphText.Length) {
				if(!scalarOffsets.TryGetValue(targetParagraph, out var validOffsets)) { validOffsets = StringInfo.ParseCombiningCharacters(paragraphText); scalarOffsets.Add(targetParagraph, validOffsets); }
				if(Array.BinarySearch(validOffsets, characterOffset) < 0) { boundaries.Add(Create(RvfContextBoundaryStatus.IncompleteUnicodeCharacter, "Il confine cade dentro un carattere Unicode completo, un accento combinante o una coppia CRLF.", state)); continue; }
			}
			var side = leftSegment is null ? "all’inizio del testo recuperato" : rightSegment is null ? "alla fine del testo recuperato" : "tra due frammenti di testo contigui";
			boundaries.Add(new(state.Entry.RecordNumber, state.Entry.SourceByteOffset, RvfContextBoundaryStatus.MappedInRecoveredCopy, targetParagraph, characterOffset, state.Left?.RecordNumber, state.Right?.RecordNumber, "Confine verificato " + side + ". Profilo Braille e codici del contesto ancora da verificare."));
		}
		return new(Schema, ledger.SourceSha256, ledger.RecoveredDocumentSha256, boundaries.AsReadOnly());
	}

	/// <summary>
	/// Accepts a typed, non-negative record whose Disposition is Applied or PartiallyApplied. Its
	/// segments must share one encoding and follow one another in the source bytes. The first must
	/// start after the record's first byte, and the last must end at the record's end. For example,
	/// a record at 100 with length 30 and segments 110+8 and 118+12 ends at 130 and passes.
	/// </summary>
	private static bool IsPlainTextRecord(EbiblosRecoveryEntry entry) {
		if(entry.RecordType is null or < 0 || entry.Segments.Count == 0 || entry.Disposition is not (EbiblosRecoveryDisposition.Applied or EbiblosRecoveryDisposition.PartiallyApplied)) return false;
		var expectedOffset = ProfileFor(entry.Segments[0]);
		if(expectedOffset is null || entry.Segments[0].SourceByteOffset <= entry.SourceByteOffset) return false;
		long expected = entry.Segments[0].SourceByteOffset;
		foreach(var segment in entry.Segments) {
			if(segment.SourceByteOffset != expected || ProfileFor(segment) != expectedOffset) return false;
			expected += segment.SourceByteLength;
		}
		return expected == (long)entry.SourceByteOffset + entry.SourceByteLength;
	}

	/// <summary>
	/// Only "testo" segments with positive length have a profile. For 5 characters the expected
	/// byte lengths are 7, 12 or 26. No two formulas agree for any positive length, so the first
	/// match is the only one.
	/// </summary>
	private static SegmentEncoding? ProfileFor(EbiblosRecoverySegment segment) {
		if(segment.Role != "testo" || segment.CharacterLength <= 0) return null;
		var length = (long)segment.CharacterLength;
		if(segment.SourceByteLength == length + 2) return SegmentEncoding.Ascii;
		if(segment.SourceByteLength == 2 * (length + 1)) return SegmentEncoding.BinaryUnicode;
		if(segment.SourceByteLength == 4 * (length + 1) + 2) return SegmentEncoding.HexUnicode;
		return null;
	}

	/// <summary>
	/// An unresolved boundary has no paragraph and no offset.
	/// </summary>
	private static RvfContextBoundary Create(RvfContextBoundaryStatus status, string reason, AnalysisState state) => new(state.Entry.RecordNumber, state.Entry.SourceByteOffset, status, null, null, state.Left?.RecordNumber, state.Right?.RecordNumber, reason);

	/// <summary>
	/// Reads the named group. Because of the regex, only kind and para can carry a sign.
	/// </summary>
	private static bool TryInt(string name, out int value, ref AnalysisState state) => int.TryParse(state.Match.Groups[name].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

	public static string ToText(RvfContextBoundaryReport report) {
		ArgumentNullException.ThrowIfNull(report);
		// Rejects an unknown schema, a missing list, more than 2048 boundaries and null entries
		// before writing anything.
		if(report.Schema != Schema || report.Boundaries is null || report.Boundaries.Count > 2048 || report.Boundaries.Any(b => b is null)) throw new InvalidDataException("Rapporto dei confini RVF non valido o con versione non supportata.");
		var text = new StringBuilder();
		text.AppendLine($"Confini dei contesti nella copia recuperata: {report.MappedCount} verificati, {report.UnresolvedCount} da ricostruire.");
		foreach(var boundary in report.Boundaries) {
			// A mapped boundary must carry a non-negative paragraph and offset, and every boundary
			// needs a defined status and a reason.
			if(!Enum.IsDefined(boundary.Status) || boundary.Reason is null || boundary.IsMapped && (boundary.ParagraphIndex is null or < 0 || boundary.CharacterOffset is null or < 0)) throw new InvalidDataException("Confine RVF mancante o non valido.");
			text.Append($"Record {boundary.RecordNumber}, byte sorgente {boundary.SourceByteOffset}. ");
			// Indices are printed one-based. For example, paragraph 0 and offset 15 are printed as
			// paragraph 1, position 16.
			if(boundary.IsMapped) text.Append($"Paragrafo {boundary.ParagraphIndex + 1}, posizione {boundary.CharacterOffset + 1} della copia. ");
			text.AppendLine(boundary.Reason);
		}
		text.Append("La mappa è derivata dal documento e dal registro originali verificati. Non applica profili o codici e non sblocca la preparazione Braille.");
		return text.ToString();
	}
}
