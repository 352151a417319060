/*
 * Maintains chapter-number prefixes on heading paragraphs, recording each numbered heading as a
 * marker bookmark on its body paragraph and the full numbering state as JSON in the document's
 * custom metadata under MetadataKey. Read checks that markers, stored rows and paragraph text
 * still agree, and every other entry point goes through it. Prepare strips any existing managed
 * prefixes, renumbers the headings inside the chosen levels, and returns a preview copy carrying
 * new markers and JSON, which it then checks again with Read. Remove builds a stripped preview.
 * Apply only hands back a preview copy while the source fingerprint is unchanged, and
 * RefreshIndexesAsync regenerates the embedded contents or index inside a preview.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static class DocumentChapterNumbering
{
	public const string MetadataKey = "talbelix.chapter-numbering.v1";
	/// <summary>
	/// Seven characters; Prepare appends a 32-character "N"-format Guid, giving the 39-character
	/// length that ValidMarker requires.
	/// </summary>
	public const string MarkerPrefix = "ta_chp_";
	/// <summary>
	/// Enforced both when reading stored rows and while numbering in Prepare.
	/// </summary>
	public const int MaximumHeadings = 10000;
	/// <summary>
	/// Measured in UTF-8 bytes of the JSON string, before parsing and after serializing.
	/// </summary>
	public const int MaximumMetadataBytes = 4 * 1024 * 1024;
	/// <summary>
	/// Strict deserialization: unknown members, nulls in non-nullable members and missing required
	/// constructor parameters all fail. The depth limit matches the JsonDocument parse in Read.
	/// </summary>
	private static readonly System.Text.Json.JsonSerializerOptions Json = new()
	{
		MaxDepth = 16,
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
		RespectNullableAnnotations = true,
		RespectRequiredConstructorParameters = true
	};

	/// <summary>
	/// Returns the same instance so Prepare can validate and assign in one expression.
	/// </summary>
	public static ChapterNumberingOptions ValidateOptions(ChapterNumberingOptions options)
	{
		ArgumentNullException.ThrowIfNull(options);
		if (options.MinimumLevel is < 1 or > 9 || options.MaximumLevel is < 1 or > 9 || options.MaximumLevel < options.MinimumLevel || options.StartNumber is < 1 or > 9999)
		{
			throw new ArgumentException("Scegliere livelli da 1 a 9 in ordine e un numero iniziale da 1 a 9999.");
		}
		return options;
	}

	/// <summary>
	/// Accepts only the prefix followed by exactly 32 lowercase hex digits, so uppercase or
	/// hyphenated Guid text is refused.
	/// </summary>
	private static bool ValidMarker(string? value) =>
		value is { Length: 39 } && value.StartsWith(MarkerPrefix, StringComparison.Ordinal) &&
		value[(MarkerPrefix.Length)..].All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

	/// <summary>
	/// Body paragraphs come first with their real index and Body true. Note and table-cell
	/// paragraphs follow with index -1 and Body false, so Read can still see their bookmarks and
	/// reject markers placed there.
	/// </summary>
	private static IEnumerable<(Paragraph Paragraph, int Index, bool Body)> EnumerateParagraphs(DocumentContent doc)
	{
		for (var index = 0; index < doc.Paragraphs.Count; index++)
		{
			yield return (doc.Paragraphs[index], index, true);
		}
		foreach (var paragraph in (doc.Notes ?? []).SelectMany(static item => item.Paragraphs)
			.Concat((doc.Tables ?? []).SelectMany(static table => table.Rows).SelectMany(static row => row.Cells).SelectMany(static cell => cell.Paragraphs)))
		{
			yield return (paragraph, -1, false);
		}
	}

	/// <summary>
	/// Walks the parsed tree and rejects any object that repeats a property name at any depth, so a
	/// duplicated key is refused outright instead of being resolved silently by deserialization.
	/// </summary>
	private static void ValidateJsonStructure(System.Text.Json.JsonElement element)
	{
		switch (element.ValueKind)
		{
			case System.Text.Json.JsonValueKind.Object:
				var names = new HashSet<string>(StringComparer.Ordinal);
				foreach (var child in element.EnumerateObject())
				{
					if (!names.Add(child.Name))
					{
						throw new InvalidDataException("Proprietà duplicate nella numerazione dei capitoli.");
					}
					ValidateJsonStructure(child.Value);
				}
				break;
			case System.Text.Json.JsonValueKind.Array:
				foreach (var child in element.EnumerateArray())
				{
					ValidateJsonStructure(child);
				}
				break;
		}
	}

	/// <summary>
	/// The prefix must end with the separator, be at most 80 characters, and hold one dotted number
	/// per level from MinimumLevel to row.Level. For example, with MinimumLevel 1, Level 3 and
	/// TrailingDot, "2.0.4. " splits into three parts.
	/// </summary>
	private static void ValidateRow(ChapterNumberingRow row, ChapterNumberingOptions options)
	{
		var separator = options.TrailingDot ? ". " : " ";
		if (row.Prefix is null || row.Level < options.MinimumLevel || row.Level > options.MaximumLevel || !row.Prefix.EndsWith(separator, StringComparison.Ordinal) || row.Prefix.Length > 80)
		{
			throw new InvalidDataException("Prefisso o livello della numerazione non valido.");
		}
		var parts = row.Prefix[..^separator.Length].Split('.');
		if (parts.Length != row.Level - options.MinimumLevel + 1)
		{
			throw new InvalidDataException("Gerarchia del prefisso non valida.");
		}
		for (var index = 0; index < parts.Length; index++)
		{
			// NumberStyles.None refuses signs and spaces, and the round-trip string comparison
			// refuses leading zeros such as "01". A zero is allowed only for a skipped ancestor
			// and never as the last part.
			if (!int.TryParse(parts[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var part) ||
				part is < 0 or > 999999 || parts[index] != part.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
				part == 0 && (index == parts.Length - 1 || !options.AllowSkippedLevels))
			{
				throw new InvalidDataException("Numero del capitolo non valido.");
			}
		}
	}

	/// <summary>
	/// Returns the paragraph without the prefix but leaves the input unchanged. Read and Prepare
	/// also call it only to prove the prefix can still be removed.
	/// </summary>
	private static Paragraph RemovePrefix(Paragraph paragraph, string prefix)
	{
		if (!paragraph.Text.StartsWith(prefix, StringComparison.Ordinal) ||
			paragraph.Runs is not null && string.Concat(paragraph.Runs.Select(static run => run.Text)) != paragraph.Text)
		{
			throw new InvalidDataException("Prefisso gestito modificato o testo ricco incoerente: numerazione non rimossa automaticamente.");
		}
		// ParseCombiningCharacters gives the start index of each text element. If the prefix end
		// is not one of them, for example when a combining mark follows the trailing space,
		// cutting there would split a grapheme.
		if (paragraph.Text.Length > prefix.Length && Array.IndexOf(System.Globalization.StringInfo.ParseCombiningCharacters(paragraph.Text), prefix.Length) < 0)
		{
			throw new InvalidDataException("Il confine del numero attraversa un grafema Unicode: correggere il titolo prima di aggiornare.");
		}
		if (paragraph.Runs is null)
		{
			return paragraph with { Text = paragraph.Text[prefix.Length..] };
		}
		// Counts prefix characters still to strip across runs.
		var remaining = prefix.Length;
		var runs = new List<InlineSpan>();
		InlineFormatting? prefixFormatting = null;
		var prefixUniform = true;
		foreach (var run in paragraph.Runs)
		{
			if (remaining == 0)
			{
				runs.Add(run);
				continue;
			}
			// A run overlapping the prefix that carries a note, image, formula, field or link
			// would be lost by trimming, so it is refused.
			if (run.NoteId is not null || run.ImageId is not null || run.Formula is not null || run.TextField is not null || run.Link is not null)
			{
				throw new InvalidDataException("Oggetto o collegamento aggiunto nel prefisso: conservarlo prima di rimuovere i numeri.");
			}
			// Empty runs are kept as they are and play no part in the formatting comparison.
			if (run.Text.Length == 0)
			{
				runs.Add(run);
				continue;
			}
			// prefixUniform stays true only until the first non-empty prefix run sets
			// prefixFormatting. Every later run inside the prefix must have equal formatting.
			if (prefixUniform)
			{
				prefixFormatting = run.Formatting;
				prefixUniform = false;
			}
			else if (run.Formatting != prefixFormatting)
			{
				throw new InvalidDataException("Formattazioni miste nel prefisso: uniformarle prima di aggiornare la numerazione.");
			}
			// Example: prefix "1.2 " (4 characters) over runs "1." and "2 Intro". The first run
			// loses 2 characters and is dropped, and the second loses its remaining 2 characters,
			// keeping "Intro".
			var removed = Math.Min(remaining, run.Text.Length);
			remaining -= removed;
			if (removed < run.Text.Length)
			{
				runs.Add(run with { Text = run.Text[removed..] });
			}
		}
		if (remaining != 0)
		{
			throw new InvalidDataException("Prefisso incompleto nei segmenti del titolo.");
		}
		return paragraph with { Text = paragraph.Text[prefix.Length..], Runs = runs.ToArray() };
	}

	/// <summary>
	/// Returns null only when the metadata key is absent and no marker bookmark exists anywhere.
	/// Every other inconsistency throws InvalidDataException.
	/// </summary>
	public static ChapterNumberingLocation? Read(DocumentContent source)
	{
		DocumentModel.Validate(source);
		var paragraphs = EnumerateParagraphs(source).ToArray();
		// Null bookmarks are rejected first because the marker filter below calls StartsWith on
		// each value.
		if (paragraphs.Any(static item => item.Paragraph.Bookmarks?.Any(static value => value is null) is true))
		{
			throw new InvalidDataException("Segnalibro nullo nel documento.");
		}
		// Markers are gathered from every paragraph, notes and table cells included, so misplaced
		// ones can be reported below.
		var markers = paragraphs.SelectMany(static item => (item.Paragraph.Bookmarks ?? [])
			.Where(static value => value.StartsWith(MarkerPrefix, StringComparison.Ordinal)).Select(value => (Value: value, item.Index, item.Body))).ToArray();
		if (source.Metadata?.Custom is not { } custom || !custom.TryGetValue(MetadataKey, out var json))
		{
			if (markers.Length != 0)
			{
				throw new InvalidDataException("Marcatori dei capitoli senza configurazione: usare l’originale TADOC.");
			}
			return null;
		}
		if (json is null || Encoding.UTF8.GetByteCount(json) > MaximumMetadataBytes)
		{
			throw new InvalidDataException("Configurazione dei capitoli assente o oltre 4 MiB.");
		}
		ChapterNumberingState state;
		try
		{
			// The text is parsed once to check for duplicate names, then deserialized separately
			// with the strict options.
			using var document = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions { MaxDepth = 16 });
			ValidateJsonStructure(document.RootElement);
			state = System.Text.Json.JsonSerializer.Deserialize<ChapterNumberingState>(json, Json)
				?? throw new InvalidDataException("Configurazione capitoli assente.");
		}
		catch (System.Text.Json.JsonException exception)
		{
			throw new InvalidDataException("Configurazione capitoli non valida.", exception);
		}
		// Only schema 1 with between 1 and MaximumHeadings rows is accepted.
		if (state.Schema != 1 || state.Options is null || state.Rows is null || state.Rows.Count is < 1 or > MaximumHeadings)
		{
			throw new InvalidDataException("Schema o quantità di capitoli non supportati.");
		}
		ValidateOptions(state.Options);
		var byName = new Dictionary<string, ChapterNumberingRow>(StringComparer.Ordinal);
		foreach (var row in state.Rows)
		{
			// Every row needs a well-formed marker that no other row uses.
			if (row is null || !ValidMarker(row.Marker) || !byName.TryAdd(row.Marker, row))
			{
				throw new InvalidDataException("Identificatore del capitolo duplicato o non valido.");
			}
			ValidateRow(row, state.Options);
		}
		// Each marker must sit in a body paragraph, name a stored row and occur only once, and no
		// paragraph may carry two markers. Stored rows with no marker in the document are not
		// rejected.
		if (markers.Any(marker => !marker.Body || !byName.ContainsKey(marker.Value)) ||
			markers.GroupBy(static value => value.Value, StringComparer.Ordinal).Any(static group => group.Count() != 1) ||
			markers.GroupBy(static value => value.Index).Any(static group => group.Count() != 1))
		{
			throw new InvalidDataException("Marcatori dei capitoli estranei, duplicati o fuori dal corpo.");
		}
		var headings = new List<ChapterNumberingHeading>();
		foreach (var marker in markers)
		{
			var row = byName[marker.Value];
			// The result is discarded; the call only checks that the paragraph still begins with
			// its stored prefix.
			RemovePrefix(source.Paragraphs[marker.Index], row.Prefix);
			headings.Add(new ChapterNumberingHeading(marker.Index, row));
		}
		// Rows are copied into a read-only array so callers cannot alter the deserialized list.
		return new ChapterNumberingLocation(state with { Rows = Array.AsReadOnly(state.Rows.ToArray()) }, headings.AsReadOnly());
	}

	/// <summary>
	/// Yields the markers of all stored rows, not only those found in paragraphs. An absent key or
	/// a Read failure of the listed kinds gives an empty set instead of an exception.
	/// </summary>
	internal static HashSet<string> ReadMarkerSet(DocumentContent source)
	{
		if (source.Metadata?.Custom?.ContainsKey(MetadataKey) != true)
		{
			return new HashSet<string>(StringComparer.Ordinal);
		}
		try
		{
			return Read(source) is { } location
				? location.State.Rows.Select(static row => row.Marker).ToHashSet(StringComparer.Ordinal)
				: new HashSet<string>(StringComparer.Ordinal);
		}
		catch (Exception exception) when (exception is InvalidDataException or ArgumentException or InvalidOperationException)
		{
			return new HashSet<string>(StringComparer.Ordinal);
		}
	}

	/// <summary>
	/// Maps body paragraph index to its current prefix, and is empty when there is no managed
	/// numbering.
	/// </summary>
	public static IReadOnlyDictionary<int, string> Prefixes(DocumentContent source)
	{
		var location = Read(source);
		return new ReadOnlyDictionary<int, string>(location?.Headings.ToDictionary(static heading => heading.ParagraphIndex, static heading => heading.Row.Prefix) ?? new Dictionary<int, string>());
	}

	/// <summary>
	/// Strips the prefix and the marker bookmark from each tracked paragraph and drops the metadata
	/// key. Metadata is non-null here because Read returns a location only after finding the custom
	/// entry.
	/// </summary>
	private static DocumentContent RemovePrefixes(DocumentContent doc, ChapterNumberingLocation location)
	{
		var tracked = location.Headings.ToDictionary(static heading => heading.ParagraphIndex, static heading => heading.Row);
		var paragraphs = doc.Paragraphs.Select((paragraph, index) =>
		{
			if (!tracked.TryGetValue(index, out var row))
			{
				return paragraph;
			}
			var clean = RemovePrefix(paragraph, row.Prefix);
			return clean with { Bookmarks = clean.Bookmarks?.Where(value => value != row.Marker).ToArray() };
		}).ToArray();
		// Remaining custom entries are copied into an ordinally sorted dictionary.
		var metadata = new SortedDictionary<string, string>((doc.Metadata!.Custom ?? new Dictionary<string, string>()).ToDictionary(static pair => pair.Key, static pair => pair.Value), StringComparer.Ordinal);
		metadata.Remove(MetadataKey);
		return doc with { Paragraphs = paragraphs, Metadata = doc.Metadata with { Custom = metadata } };
	}

	/// <summary>
	/// Works on a copy and never changes source. The returned fingerprint binds the preview to this
	/// exact source for Apply.
	/// </summary>
	public static ChapterNumberingPreview Prepare(DocumentContent source, ChapterNumberingOptions? options = null)
	{
		var sourceSha = DocumentContents.Fingerprint(source);
		if (DocumentIndexRegeneration.IsGeneratedReport(source))
		{
			throw new InvalidDataException("Numerare i capitoli nel documento sorgente completo.");
		}
		var existing = Read(source);
		// Explicit options take precedence, then those already stored, then the defaults shown.
		options = ValidateOptions(options ?? existing?.State.Options ?? new ChapterNumberingOptions(1, 9, 1, false, false, false, true));
		var contents = DocumentEmbeddedContents.Read(source);
		var embedded = DocumentEmbeddedIndex.Read(source);
		// Paragraphs belonging to an embedded contents table or index are never numbered.
		var reserved = new HashSet<int>();
		if (contents is not null)
		{
			reserved.UnionWith(Enumerable.Range(contents.StartParagraphIndex, contents.ParagraphCount));
		}
		if (embedded is not null)
		{
			reserved.UnionWith(Enumerable.Range(embedded.StartParagraphIndex, embedded.ParagraphCount));
		}
		// Numbering runs over text without old prefixes, so prefixes are never doubled. Paragraph
		// indices stay valid because RemovePrefixes keeps the paragraph count.
		var clean = existing is null ? source : RemovePrefixes(source, existing);
		var tracked = existing?.Headings.ToDictionary(static heading => heading.ParagraphIndex, static heading => heading.Row) ?? new Dictionary<int, ChapterNumberingRow>();
		var paragraphs = clean.Paragraphs.ToArray();
		// Indexed directly by heading level 1 to 9; slot 0 is unused.
		var counters = new int[10];
		var rows = new List<ChapterNumberingRow>();
		var changes = new List<string>();
		for (var index = 0; index < paragraphs.Length; index++)
		{
			if (reserved.Contains(index))
			{
				continue;
			}
			var paragraph = paragraphs[index];
			var level = (int)paragraph.Style;
			// A heading above the chosen range can reset all counters, for example restarting at
			// StartNumber after each higher heading.
			if (level is > 0 and < 11 && level < options.MinimumLevel)
			{
				if (options.ResetAfterHigherHeading)
				{
					Array.Clear(counters);
				}
				continue;
			}
			if (level < options.MinimumLevel || level > options.MaximumLevel || string.IsNullOrWhiteSpace(paragraph.Text))
			{
				continue;
			}
			if (rows.Count == MaximumHeadings)
			{
				throw new InvalidDataException("Oltre diecimila titoli da numerare.");
			}
			if (paragraph.Runs is not null && string.Concat(paragraph.Runs.Select(static run => run.Text)) != paragraph.Text)
			{
				throw new InvalidDataException("Segmenti del titolo incoerenti con il testo.");
			}
			if (paragraph.Formatting?.ListKind is not null and not ListKind.None)
			{
				throw new InvalidDataException("Titolo già in un elenco: rimuovere prima la numerazione di elenco per evitare numeri doppi.");
			}
			// Untracked headings that already begin like "3.1 " or "2. " are refused unless their
			// numbers are to be kept as text. Tracked headings were cleaned above. The regex runs
			// with a 250 ms timeout.
			if (!tracked.ContainsKey(index) && !options.ExistingNumbersAreText && Regex.IsMatch(paragraph.Text, @"^[0-9]{1,6}(?:\.[0-9]{1,6})*\.? ", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)))
			{
				throw new InvalidDataException("Titolo già numerato senza marcatore: i numeri originali non vengono cancellati. Attivare Mantieni numeri esistenti come testo solo se voluto.");
			}
			// Every ancestor level needs a counter above zero unless skipped levels are allowed,
			// in which case the zero appears in the prefix.
			for (var ancestor = options.MinimumLevel; ancestor < level; ancestor++)
			{
				if (counters[ancestor] == 0 && !options.AllowSkippedLevels)
				{
					throw new InvalidDataException($"Titolo di livello {level} senza livello {ancestor} precedente. Correggere la gerarchia o consentire i livelli saltati con zero.");
				}
			}
			// Example with MinimumLevel 1 and StartNumber 5: H1 gives "5", H2 "5.1", H2 "5.2",
			// then H1 "6", with the deeper counters cleared. The increment is checked, so an
			// overflow throws.
			counters[level] = counters[level] == 0 ? level == options.MinimumLevel ? options.StartNumber : 1 : checked(counters[level] + 1);
			for (var zero = level + 1; zero <= 9; zero++)
			{
				counters[zero] = 0;
			}
			var separator = options.TrailingDot ? ". " : " ";
			var prefix = string.Join(".", Enumerable.Range(options.MinimumLevel, level - options.MinimumLevel + 1).Select(value => counters[value].ToString(System.Globalization.CultureInfo.InvariantCulture))) + separator;
			// An existing marker is reused so the heading keeps its bookmark across renumbering.
			var marker = tracked.GetValueOrDefault(index)?.Marker ?? MarkerPrefix + Guid.NewGuid().ToString("N");
			// OriginalPlain is kept from the first numbering; otherwise it is true when the
			// paragraph had no runs.
			var row = new ChapterNumberingRow(marker, prefix, level, tracked.GetValueOrDefault(index)?.OriginalPlain ?? paragraph.Runs is null);
			ValidateRow(row, options);
			// For a heading that was already tracked and has runs, the new prefix takes the
			// formatting of the source's first run, which is the old prefix run. Other headings
			// take the cleaned paragraph's first run formatting.
			var formatting = existing is not null && tracked.TryGetValue(index, out var oldRow) && source.Paragraphs[index].Runs is not null
				? source.Paragraphs[index].EffectiveRuns.FirstOrDefault()?.Formatting
				: paragraph.EffectiveRuns.FirstOrDefault()?.Formatting;
			paragraphs[index] = paragraph with
			{
				Text = prefix + paragraph.Text,
				Runs = paragraph.Runs is null ? null : new[] { new InlineSpan(prefix, formatting) }.Concat(paragraph.Runs).ToArray(),
				Bookmarks = (paragraph.Bookmarks ?? []).Append(marker).ToArray()
			};
			// Checks straight away that the new prefix can be removed again, with the same rules
			// Read uses.
			_ = RemovePrefix(paragraphs[index], prefix);
			rows.Add(row);
			// Change lines number paragraphs from 1.
			changes.Add($"Paragrafo {index + 1}. {prefix}{paragraph.Text}");
		}
		clean = clean with { Paragraphs = paragraphs };
		// With nothing to number, a fresh document is an error, while existing numbering yields a
		// stripped copy marked as a removal.
		if (rows.Count == 0)
		{
			if (existing is null)
			{
				throw new InvalidDataException("Nessun titolo non vuoto nei livelli scelti.");
			}
			return new ChapterNumberingPreview(sourceSha, clean, ["Nessun titolo nei livelli scelti: numerazione gestita rimossa nella copia."], true);
		}
		var json = System.Text.Json.JsonSerializer.Serialize(new ChapterNumberingState(1, options, rows.AsReadOnly()), Json);
		if (Encoding.UTF8.GetByteCount(json) > MaximumMetadataBytes)
		{
			throw new InvalidDataException("Configurazione capitoli oltre 4 MiB.");
		}
		// A document without metadata gets one created with language "it".
		var metadata = clean.Metadata ?? new DocumentMetadata("it");
		var custom = new SortedDictionary<string, string>((metadata.Custom ?? new Dictionary<string, string>()).ToDictionary(static pair => pair.Key, static pair => pair.Value), StringComparer.Ordinal) { [MetadataKey] = json };
		clean = clean with { Metadata = metadata with { Custom = custom } };
		// Round-trip check: the finished copy must pass Read, or Prepare throws.
		Read(clean);
		return new ChapterNumberingPreview(sourceSha, clean, changes);
	}

	/// <summary>
	/// Read must find managed numbering. The embedded contents and index reads only have to
	/// succeed, and the stripped copy is checked against the document model.
	/// </summary>
	public static ChapterNumberingPreview Remove(DocumentContent source)
	{
		var sourceSha = DocumentContents.Fingerprint(source);
		var location = Read(source) ?? throw new InvalidDataException("Nessuna numerazione dei capitoli gestita.");
		_ = DocumentEmbeddedContents.Read(source);
		_ = DocumentEmbeddedIndex.Read(source);
		var clean = RemovePrefixes(source, location);
		DocumentModel.Validate(clean);
		return new ChapterNumberingPreview(sourceSha, clean, location.Headings.Select(static heading =>
			$"Rimosso soltanto il prefisso gestito al paragrafo {heading.ParagraphIndex + 1}.").ToArray(), true);
	}

	/// <summary>
	/// Refuses a preview built from a different state of the source, compared by fingerprint.
	/// </summary>
	public static DocumentContent Apply(DocumentContent source, ChapterNumberingPreview preview)
	{
		ArgumentNullException.ThrowIfNull(preview);
		if (DocumentContents.Fingerprint(source) != preview.SourceSha256)
		{
			throw new InvalidDataException("La sorgente è cambiata: ripetere la numerazione dei capitoli.");
		}
		return preview.CreateCopy();
	}

	/// <summary>
	/// Returns the preview unchanged when the numbered copy has neither embedded contents nor an
	/// embedded index. Otherwise it passes the page callbacks to index preparation and keeps the
	/// preview's fingerprint and change list.
	/// </summary>
	public static async Task<ChapterNumberingPreview> RefreshIndexesAsync(ChapterNumberingPreview preview, Func<DocumentContent, Task<DocumentPaginationSnapshot>>? contentsPages, Func<DocumentContent, DocumentAnalyticalIndexPlan, Task<DocumentAnalyticalPagination>>? analyticalPages, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(preview);
		var numbered = preview.CreateCopy();
		if (DocumentEmbeddedContents.Read(numbered) is null && DocumentEmbeddedIndex.Read(numbered) is null)
		{
			return preview;
		}
		var indexes = await DocumentEmbeddedIndexes.PrepareAsync(numbered, contentsPages, analyticalPages, cancellationToken).ConfigureAwait(false);
		return new ChapterNumberingPreview(preview.SourceSha256, DocumentEmbeddedIndexes.Apply(numbered, indexes), preview.Changes, preview.Removed, true);
	}
}
