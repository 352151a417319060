/*
 * Checks a recovered record ledger against a fixed conservation profile and gathers what the
 * styled-text path needs from it: the item count of each of the two style collections, the record
 * numbers accepted, preserved native properties, length omission keys and jump font indices.
 * BuildPreservedStyles walks the ledger in order. Several optional flags each admit an extra
 * record kind and also widen what the payload reader accepts. Each collection record is framed as
 * CRLF-terminated text fields read by ReadSourceField, and its payload is decoded by
 * StyleCollectionReader, which rejects any property, type or value outside a small whitelist. Most
 * deviations throw InvalidDataException rather than being skipped.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using CompoundFile;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;

namespace BrailleColumnTablePreparation;

internal static class PreservedStyleImporter
{
	/// <summary>
	/// Strict UTF-8 without a byte order mark: invalid byte sequences make GetString throw instead
	/// of being replaced, so malformed field text never reaches the comparisons below.
	/// </summary>
	private static readonly UTF8Encoding Utf8 = new(false, true);

	/// <summary>
	/// Entries whose RecordType is null are ignored. Order matters: a units record (-9/9) must
	/// precede both collections and anything that sets initializationSeen, initial and collection
	/// records must also precede that point, and -12 tab records must follow it. With every flag
	/// false, only records with RecordType &gt;= 0 and the -9/1 and -9/2 collections are accepted.
	/// </summary>
	public static ContainerStyleCounts BuildPreservedStyles(byte[] source, EbiblosRecoveryLedger ledger, bool verifyParagraphMoveAnnotations = false, bool verifyPictureWrappingStyles = false, bool verifyDocumentTitleAnchors = false, bool verifyLegacyTitleDisplacementTabAnchors = false, bool verifyPreservedSourceStyles = false, bool verifyNativeCommentPromotions = false, bool verifyNativeCharacterSpacingPromotions = false)
	{
		var preservedSourceStyleProperties = new List<EbiblosPreservedSourceStyleProperty>();
		// Indices of font-collection items whose Jump value has type 9; filled only when
		// verifyNativeCommentPromotions is set.
		var jumpFonts = new HashSet<int>();
		// Keys such as Paragrafo.LeftIndent; the reader receives this set only when a units record
		// was seen earlier, so without one nothing is added.
		var lengthOmissions = new HashSet<string>(StringComparer.Ordinal);
		// Set after a -2 checkpoint; the very next entry, whatever its type, has its header
		// validated, and the flag must be clear once the loop ends.
		var pendingTabCheckpoint = false;
		var knownCheckpoints = new HashSet<string>(StringComparer.Ordinal);
		EbiblosPreservedSourceStyleUnits? sourceStyleUnits = null;
		// Record numbers of each entry accepted by a special branch or as a style collection;
		// records with RecordType >= 0 are not added. The set is also handed to the
		// ContainerStyleCounts snapshots used by the structure and -12 checks.
		var seenPictureMarkerPlacements = new HashSet<int>();
		// Null until the matching collection is read; a second collection of the same subtype is
		// rejected.
		int? fontCollectionCount = null, paraCollectionCount = null;
		// Becomes true at the first record with a non-negative type and at any accepted promoted,
		// checkpoint, structural or -12 record.
		var initializationSeen = false;
		// Type/subtype pairs of initial records, used to reject repeats and to refuse a units
		// record after any -9 initial record.
		var initializationCodes = new HashSet<(int TypeCode, int? Subtype)>();
		var titleIdentities = new HashSet<int>();
		foreach (var entry in ledger.Entries.Where(e => e.RecordType is not null))
		{
			// Runs before any type dispatch, so the entry after a checkpoint is validated even
			// when it is a body record; clearing the flag limits the check to that one entry.
			if (pendingTabCheckpoint) { CheckpointRecovery.ValidateCheckpointHeader(source, entry); pendingTabCheckpoint = false; }
			if (entry.RecordType >= 0) { initializationSeen = true; continue; }
			// Tested before the checkpoint, units and collection branches, so an entry accepted
			// here never reaches them.
			if (verifyNativeCharacterSpacingPromotions && ByteSpliceWriter.IsAcceptedRecord(entry))
			{
				ByteSpliceWriter.CopyPreservedSource(source, entry);
				seenPictureMarkerPlacements.Add(entry.RecordNumber);
				initializationSeen = true;
				continue;
			}
			if (entry.RecordType == -2 && verifyNativeCommentPromotions)
			{
				// Add returns false when the anchor was already read from an earlier checkpoint,
				// which throws.
				if (!knownCheckpoints.Add(CheckpointRecovery.ReadCheckpointAnchor(source, entry))) { throw new InvalidDataException("Checkpoint duplicato nel profilo collegamenti."); }
				seenPictureMarkerPlacements.Add(entry.RecordNumber);
				initializationSeen = true;
				// Arms the header check for the next entry.
				pendingTabCheckpoint = true;
				continue;
			}
			if (verifyPreservedSourceStyles && entry.RecordType == -9 && entry.Subtype == 9)
			{
				// The units record must be unique and come before both collections, any -9 initial
				// record and anything that set initializationSeen.
				if (sourceStyleUnits is not null || initializationSeen || fontCollectionCount is not null || paraCollectionCount is not null || initializationCodes.Any(code => code.TypeCode == -9))
				{ throw new InvalidDataException("Unità degli stili duplicate o successive alle collezioni o al corpo."); }
				var body = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
				var bodyPosition = 0;
				if (ReadSourceField(body, ref bodyPosition) != "-9 1 0 0 0 0 9") { throw new InvalidDataException("Framing delle unità degli stili non verificato."); }
				var unitText = ReadSourceField(body, ref bodyPosition);
				// Exactly two fields are allowed, so after the unit field the position must be at
				// the end. For "-9 1 0 0 0 0 9\r\n2\r\n" the unit text is "2", giving code 2 and
				// the name EMU; "1" gives twips and anything else throws.
				var unitCode = bodyPosition == body.Length && unitText is "1" or "2" ? unitText == "1" ? 1 : 2 : throw new InvalidDataException("Solo unità esplicite twip o EMU sono ammesse nel profilo di conservazione.");
				sourceStyleUnits = new(entry.RecordNumber, unitCode, unitCode == 1 ? "twips" : "EMU", entry.SourceByteOffset, entry.SourceByteLength);
				seenPictureMarkerPlacements.Add(entry.RecordNumber);
				continue;
			}
			if (verifyPictureWrappingStyles && InitializedTextValidator.IsInitialRecord(entry))
			{
				// RecordType is non-null here because of the Where filter. An initial record is
				// refused after initializationSeen or when its (type, subtype) pair appeared
				// before.
				if (initializationSeen || !initializationCodes.Add((entry.RecordType!.Value, entry.Subtype))) { throw new InvalidDataException("Inizializzazione duplicata o successiva al corpo."); }
				// Subtype 4 goes to the list-collection parser only when title anchors are
				// verified; otherwise each initial record goes through the generic verifier.
				if (verifyDocumentTitleAnchors && entry.Subtype == 4) { StructuredRecordParser.ApplyListCollection(source, entry); }
				else { InitializedTextValidator.VerifyInitialRecord(source, entry); }
				seenPictureMarkerPlacements.Add(entry.RecordNumber);
				continue;
			}
			// A new ContainerStyleCounts is built from the current state on each call, so the
			// structure check sees only collections read before this entry.
			if (verifyDocumentTitleAnchors && StructuredRecordParser.ValidateStructure(source, entry, new ContainerStyleCounts(seenPictureMarkerPlacements, fontCollectionCount, paraCollectionCount), out var titleIdentity))
			{
				// A null identity may occur any number of times; only non-null identities must be
				// unique.
				if (titleIdentity is int identity && !titleIdentities.Add(identity)) { throw new InvalidDataException("Identità dei titoli duplicate."); }
				seenPictureMarkerPlacements.Add(entry.RecordNumber);
				initializationSeen = true;
				continue;
			}
			if (verifyParagraphMoveAnnotations && entry.RecordType == -12)
			{
				var body = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
				var bodyPosition = 0;
				var parts = ReadSourceField(body, ref bodyPosition).Split(' ');
				var legacyTabMove = 0;
				// The body must be a single field "-12 0 -1 1 0 0 N" with nothing after it. N is
				// parsed with NumberStyles.None, so a sign or spaces fail; for "-12 0 -1 1 0 0 5",
				// HasMarkedParagraphMoveAt(5) must be true for the counts so far.
				if (!initializationSeen || bodyPosition != body.Length || parts.Length != 7 || parts[0] != "-12" || parts[1] != "0" || parts[2] != "-1" || parts[3] != "1" || parts[4] != "0" || parts[5] != "0" || !int.TryParse(parts[6], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out legacyTabMove) || !new ContainerStyleCounts(seenPictureMarkerPlacements, fontCollectionCount, paraCollectionCount).HasMarkedParagraphMoveAt(legacyTabMove))
				{ throw new InvalidDataException("TAB originale fuori dal profilo fisso verificato."); }
				// The entry must map to exactly one segment: a single character with role
				// "tabulazione" and no source bytes of its own.
				if (entry.Segments.Count != 1 || entry.Segments[0].Role != "tabulazione" || entry.Segments[0].CharacterLength != 1 || entry.Segments[0].SourceByteLength != 0)
				{ throw new InvalidDataException("Provenienza del TAB originale non verificata."); }
				seenPictureMarkerPlacements.Add(entry.RecordNumber);
				initializationSeen = true;
				continue;
			}
			// Anything still unhandled must be a -9 collection of subtype 1 or 2 read before
			// initializationSeen.
			if (initializationSeen || entry.RecordType != -9 || entry.Subtype is not (1 or 2))
			{
				throw new InvalidDataException("Il testo con stili richiede collezioni iniziali note, senza altri record opachi o strutturali.");
			}
			if (entry.Subtype == 1 ? fontCollectionCount is not null : paraCollectionCount is not null)
			{
				throw new InvalidDataException("Collezioni di stili duplicate.");
			}
			var span = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
			var position = 0;
			var frame = ReadSourceField(span, ref position).Split(' ');
			// Seven fields "-9 2 0 0 X 0 S": X chooses the payload form (0 hex text, 2
			// length-prefixed binary) and S must equal the entry subtype, e.g. "-9 2 0 0 2 0 1"
			// for a binary subtype-1 collection.
			if (frame.Length != 7 || frame[0] != "-9" || frame[1] != "2" || frame[2] != "0" || frame[3] != "0" || !(frame[4] is "0" or "2") || frame[5] != "0" || frame[6] != entry.Subtype!.Value.ToString(CultureInfo.InvariantCulture))
			{
				throw new InvalidDataException("Framing della collezione stili fuori dal profilo verificato.");
			}
			var label = ReadSourceField(span, ref position);
			// Two labels are accepted for either subtype, and the third depends on it: "Own fonts"
			// for 1, "Own paras" for 2.
			if (label != "BodyStyle" && label != "Owned synthetic collection" && label != (entry.Subtype == 1 ? "Own fonts" : "Own paras"))
			{
				throw new InvalidDataException("Etichetta della collezione stili non verificata.");
			}
			byte[] payload;
			if (frame[4] == "2")
			{
				// The four-byte little-endian length follows the label's CRLF directly and is not
				// a text field.
				if (span.Length - position < 4) { throw new InvalidDataException("Lunghezza della collezione troncata."); }
				var size = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(position, 4));
				position += 4;
				// The declared size must equal the remaining bytes exactly and be at most 2 MiB;
				// with 10 bytes left after the prefix, the prefix must read 10.
				if (size > 2097152 || size != span.Length - position) { throw new InvalidDataException("Dimensione della collezione stili non verificata."); }
				payload = span.Slice(position).ToArray();
				position = span.Length;
			}
			else
			{
				// Hex text is one more CRLF field; 4,194,304 digits decode to at most 2,097,152
				// bytes, the same cap as the binary path.
				var hex = ReadSourceField(span, ref position);
				if (hex.Length > 4_194_304) { throw new InvalidDataException("Collezione esadecimale oltre il limite."); }
				// FromHexString rejects odd lengths and non-hex characters with FormatException,
				// rewrapped here.
				try { payload = Convert.FromHexString(hex); } catch (FormatException exception) { throw new InvalidDataException("Collezione stili esadecimale non valida.", exception); }
			}
			// Only leftover fields after the hex line can trip this, since the binary path moves
			// position to the end.
			if (position != span.Length) { throw new InvalidDataException("Dati dopo la collezione stili."); }
			// Both collections share the property list and jump font set. The returned count is
			// the number of items in the payload.
			var count = new StyleCollectionReader(payload, entry.Subtype.Value, verifyParagraphMoveAnnotations, verifyPictureWrappingStyles, verifyDocumentTitleAnchors, verifyLegacyTitleDisplacementTabAnchors, preservedSourceStyleProperties, sourceStyleUnits is null ? null : lengthOmissions, verifyNativeCommentPromotions, jumpFonts).ReadStyles();
			if (entry.Subtype == 1) { fontCollectionCount = count; } else { paraCollectionCount = count; }
			seenPictureMarkerPlacements.Add(entry.RecordNumber);
		}
		// A checkpoint accepted as the final entry has no following entry to validate.
		if (pendingTabCheckpoint) { throw new InvalidDataException("Checkpoint senza paragrafo testuale seguente."); }
		return new ContainerStyleCounts(seenPictureMarkerPlacements, fontCollectionCount, paraCollectionCount) { JumpFonts = jumpFonts, PreservedSourceStyleProperties = preservedSourceStyleProperties.AsReadOnly(), PreservedSourceStyleUnits = sourceStyleUnits, PreservedLengthOmissions = lengthOmissions };
	}

	/// <summary>
	/// Returns the text from position up to the next CRLF and moves position past it;
	/// "ab\r\ncd\r\n" read from 0 returns "ab" and leaves position at 4. Reading at the end, a
	/// missing CRLF, or a field longer than 4,194,304 bytes throws.
	/// </summary>
	private static string ReadSourceField(ReadOnlySpan<byte> bytes, ref int position)
	{
		var end = bytes[position..].IndexOf("\r\n"u8); if (end < 0 || end > 4_194_304) { throw new InvalidDataException("Riga stili non delimitata."); }
		var value = Utf8.GetString(bytes.Slice(position, end)); position += end + 2; return value;
	}

	/// <summary>
	/// Decodes one payload: byte 14, then items each opened by byte 1 and made of name/type/value
	/// properties ending in 0, then a closing 0. scope is the record subtype: 1 takes character
	/// properties, 2 paragraph properties. The bytes 14, 0 form an empty collection giving 0; 14,
	/// 1, 0, 0 is one item with no properties giving 1.
	/// </summary>
	private sealed class StyleCollectionReader(byte[] data, int scope, bool verifyParagraphMoveAnnotations = false, bool verifyPictureWrappingStyles = false, bool verifyDocumentTitleAnchors = false, bool verifyLegacyTitleDisplacementTabAnchors = false, ICollection<EbiblosPreservedSourceStyleProperty>? preserved = null, ISet<string>? lengthOmissions = null, bool verifyNativeCommentPromotions = false, ISet<int>? jumpFonts = null)
	{
		/// <summary>
		/// position is the read offset in data; nodes counts items, properties and values across
		/// the whole payload against one cap of 32,768; styleIndex is the zero-based index of the
		/// current item.
		/// </summary>
		private int position, nodes, styleIndex;
		/// <summary>
		/// Reset for each item; ansiCharset is set only by a Charset of ANSI_CHARSET, unicode only
		/// by a Unicode value of type 9.
		/// </summary>
		private bool ansiCharset, unicode;

		/// <summary>
		/// Reading past the end throws, so every loop ends on truncated input.
		/// </summary>
		private byte Peek() => position < data.Length ? data[position] : throw new InvalidDataException("Collezione stili troncata.");
		private byte Next() { var value = Peek(); position++; return value; }
		private ReadOnlySpan<byte> Raw(int count)
		{
			// Written as count > data.Length - position so the check cannot overflow.
			if (count < 0 || count > data.Length - position) { throw new InvalidDataException("Valore oltre il blocco stili."); }
			var value = data.AsSpan(position, count); position += count; return value;
		}
		private string ReadAnsiString()
		{
			// The one-byte length prefix limits these strings to 255 bytes, each of which must be
			// 7-bit ASCII.
			var raw = Raw(Next()); if (raw.ContainsAnyExceptInRange((byte)0, (byte)0x7f)) { throw new InvalidDataException("Stringa stili ANSI non verificata."); }
			// VerifyXmlChars throws XmlException for characters XML does not allow, such as most
			// control codes.
			var value = System.Text.Encoding.ASCII.GetString(raw); XmlConvert.VerifyXmlChars(value); return value;
		}

		public int ReadStyles()
		{
			if (data.Length > 2_097_152 || Next() != 14) { throw new InvalidDataException("Collezione stili fuori dal profilo."); }
			var count = 0;
			while (Peek() != 0)
			{
				// At most 4096 items, each opened by byte 1.
				if (count >= 4096 || Interlocked.Increment(ref nodes) > 32768 || Next() != 1) { throw new InvalidDataException("Numero o struttura degli stili oltre il limite."); }
				// Duplicates are found case-insensitively, so "Size" and "size" in one item are
				// rejected, while ReadValue matches names case-sensitively.
				var styleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				styleIndex = count;
				ansiCharset = false;
				unicode = false;
				while (Peek() != 0)
				{
					if (styleNames.Count >= 256 || Interlocked.Increment(ref nodes) > 32768) { throw new InvalidDataException("Troppe proprietà negli stili."); }
					var name = ReadAnsiString();
					if (name.Length == 0 || !styleNames.Add(name)) { throw new InvalidDataException("Proprietà stile vuota o duplicata."); }
					// ReadValue must consume exactly the value bytes of the type byte read here.
					ReadValue(name, Next());
				}
				// A Charset of ANSI_CHARSET needs a type-9 Unicode property in the same item, in
				// either order.
				if (ansiCharset && !unicode) { throw new InvalidDataException("Charset ANSI senza Unicode esplicito non verificato."); }
				// Consumes the zero ending the item's properties.
				Next(); count++;
			}
			// Consumes the zero ending the item list; nothing may follow it.
			Next();
			if (position != data.Length) { throw new InvalidDataException("Dati aggiuntivi dopo gli stili."); }
			return count;
		}

		private static bool IsInteger(byte type) => type is 2 or 3 or 4 or 19;
		/// <summary>
		/// Each width is sign-extended to long and read little-endian: type 2 one byte, 3 two, 4
		/// four, 19 eight; type 2 with byte 0xFF gives -1.
		/// </summary>
		private long ReadInteger(byte type) => type switch
		{
			2 => unchecked((sbyte)Next()),
			3 => BinaryPrimitives.ReadInt16LittleEndian(Raw(2)),
			4 => BinaryPrimitives.ReadInt32LittleEndian(Raw(4)),
			19 => BinaryPrimitives.ReadInt64LittleEndian(Raw(8)),
			_ => throw new InvalidDataException("Intero stili con tipo non rappresentato.")
		};
		/// <summary>
		/// Integer types are widened to double; 15 is a four-byte float, 17 and 21 eight-byte
		/// doubles.
		/// </summary>
		private double ReadNumber(byte type) => IsInteger(type) ? ReadInteger(type) : type switch
		{
			15 => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(Raw(4))),
			17 or 21 => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(Raw(8))),
			_ => throw new InvalidDataException("Numero stili con tipo opaco o non rappresentato.")
		};
		/// <summary>
		/// Types 6 and 7 use the short ASCII form; 18 and 20 carry a four-byte signed length of at
		/// most 1,048,576.
		/// </summary>
		private string ReadString(byte type)
		{
			string value;
			if (type is 6 or 7) { value = ReadAnsiString(); }
			else if (type is 18 or 20)
			{
				var length = BinaryPrimitives.ReadInt32LittleEndian(Raw(4));
				if (length < 0 || length > 1_048_576) { throw new InvalidDataException("Stringa stili oltre il limite."); }
				// For type 18 the length counts UTF-16 units, so 3 reads 6 bytes; for type 20 it
				// counts UTF-8 bytes.
				var raw = Raw(type == 18 ? checked(length * 2) : length);
				// Both decoders throw on invalid input; UTF-16 is read little-endian with no byte
				// order mark.
				value = type == 18 ? new UnicodeEncoding(false, false, true).GetString(raw) : Utf8.GetString(raw);
			}
			else { throw new InvalidDataException("Stringa stili con tipo opaco o non rappresentato."); }
			XmlConvert.VerifyXmlChars(value);
			return value;
		}

		/// <summary>
		/// Names are tried in a fixed order: preserved CharSpacing and OutlineLevel, then the
		/// initial-profile names, then every scope-2 name, then the character switch. A name no
		/// enabled branch matches throws, so clearing a flag narrows what is accepted.
		/// </summary>
		private void ReadValue(string name, byte type)
		{
			if (Interlocked.Increment(ref nodes) > 32768) { throw new InvalidDataException("Troppi valori negli stili."); }
			// The caller has already consumed the type byte, so valueStart points at it and
			// recorded spans cover type and value.
			var valueStart = position - 1;
			if (verifyLegacyTitleDisplacementTabAnchors && scope == 1 && name == "CharSpacing")
			{
				// ReadInteger throws for non-integer types, so floats are refused here.
				var value = ReadInteger(type);
				if (value is < -13333 or > 13333) { throw new InvalidDataException("Spaziatura nativa fuori dal limite del profilo di conservazione."); }
				// For a type-3 value the recorded span is three bytes: the type byte plus two
				// value bytes.
				RecordPreserved(value, "Carattere.CharSpacing", name, type, valueStart);
				return;
			}
			if (verifyLegacyTitleDisplacementTabAnchors && scope == 2 && name == "OutlineLevel")
			{
				var value = ReadInteger(type); if (value is < 0 or > 7) { throw new InvalidDataException("Livello nativo fuori dal profilo di conservazione verificato."); }
				RecordPreserved(value, "Paragrafo.OutlineLevel", name, type, valueStart);
				return;
			}
			// StyleName and Standard are accepted in either scope here, Charset and Unicode only
			// in scope 1.
			if (verifyPictureWrappingStyles)
			{
				if (name == "StyleName")
				{
					var value = ReadString(type); if (string.IsNullOrWhiteSpace(value) || value.Length > 200) { throw new InvalidDataException("Nome dello stile iniziale non valido."); }
					return;
				}
				if (name == "Standard")
				{
					// The type byte is the whole value; no bytes follow type 8.
					if (type != 8) { throw new InvalidDataException("Solo Standard falso è verificato nel profilo iniziale."); }
					return;
				}
				// Without verifyDocumentTitleAnchors a Charset name falls through to the character
				// switch and is rejected there.
				if (verifyDocumentTitleAnchors && scope == 1 && name == "Charset")
				{
					if (ReadString(type) != "ANSI_CHARSET") { throw new InvalidDataException("Charset fuori dal profilo Unicode."); }
					ansiCharset = true;
					return;
				}
				if (scope == 1 && name == "Unicode")
				{
					// A non-9 type throws just after, so whenever this branch returns, unicode is
					// true.
					unicode = type == 9;
					if (type != 9) { throw new InvalidDataException("Solo stili Unicode espliciti sono verificati nel profilo iniziale."); }
					return;
				}
			}
			// In scope 2 every name is settled inside this block; none reaches the character
			// switch.
			if (scope == 2)
			{
				if (verifyParagraphMoveAnnotations && name is "LeftIndent" or "RightIndent" or "FirstIndent" or "SpaceBefore" or "SpaceAfter")
				{
					var value = ReadNumber(type);
					// Magnitude up to 13,333 and only FirstIndent may be negative: -200 passes for
					// FirstIndent but throws for LeftIndent.
					if (!double.IsFinite(value) || Math.Abs(value) > 13_333 || (name != "FirstIndent" && value < 0)) { throw new InvalidDataException("Misura paragrafo non valida."); }
					// The value is dropped; only the key is noted, and only when a units record
					// came first.
					lengthOmissions?.Add($"Paragrafo.{name}");
					return;
				}
				if (verifyParagraphMoveAnnotations && name == "Tabs")
				{
					ReadParagraphTabs(type);
					return;
				}
				// With verifyParagraphMoveAnnotations off, the indent, spacing and tab names also
				// end here.
				if (name != "Alignment") { throw new InvalidDataException("Proprietà paragrafo fuori dal profilo di allineamento."); }
				if (IsInteger(type))
				{
					var value = ReadInteger(type);
					if (value is < 0 or > 3) { throw new InvalidDataException("Allineamento numerico non valido."); }
				}
				else { var value = ReadString(type); if (value is not ("rvaLeft" or "rvaRight" or "rvaCenter" or "rvaJustify")) { throw new InvalidDataException("Allineamento non rappresentato."); } }
				return;
			}
			switch (name)
			{
				case "FontName":
					{
						var value = ReadString(type);
						if (string.IsNullOrWhiteSpace(value) || value.Length > 200) { throw new InvalidDataException("Nome carattere non rappresentato."); }
						break;
					}
				case "Size" or "SizeDouble":
					{
						var value = ReadNumber(type);
						// Size must lie in (0, 1000] and SizeDouble in (0, 2000]; NaN and
						// infinities are refused.
						if (!double.IsFinite(value) || value <= 0 || value > (name == "Size" ? 1000 : 2000)) { throw new InvalidDataException("Dimensione carattere non valida."); }
						break;
					}
				case "Style":
					{
						// Type 11 is a set of ASCII names ending at a zero byte, each allowed
						// once.
						if (type != 11) { throw new InvalidDataException("Enfasi non rappresentata."); }
						var properties = new HashSet<string>(StringComparer.Ordinal);
						while (Peek() != 0)
						{
							var value = ReadAnsiString();
							if (value is not ("fsBold" or "fsItalic" or "fsUnderline") || !properties.Add(value)) { throw new InvalidDataException("Enfasi sconosciuta o duplicata."); }
						}
						Next();
						break;
					}
				case "Color":
					{
						// Integer colours must fit in 24 bits, so 0xFF0000 passes and 0x1000000
						// throws; other types must name one of the sixteen entries in Colors.
						if (IsInteger(type)) { var value = ReadInteger(type); if (value is < 0 or > 0xffffff) { throw new InvalidDataException("Colore fuori dal profilo RGB."); } }
						else if (!Colors.Contains(ReadString(type))) { throw new InvalidDataException("Nome colore non rappresentato."); }
						break;
					}
				case "Language":
					{
						var locale = ReadInteger(type);
						if (locale is < 0 or > int.MaxValue) { throw new InvalidDataException("Lingua dello stile non valida."); }
						// With that flag on, 1024 becomes a preserved property instead of being
						// checked as a culture.
						if (verifyLegacyTitleDisplacementTabAnchors && locale == 1024) { RecordPreserved(locale, "Carattere.Language", name, type, valueStart); return; }
						try
						{
							var culture = CultureInfo.GetCultureInfo((int)locale);
							// The culture must have a non-empty name and appear among all cultures
							// with the same LCID and name.
							if (culture.Name.Length == 0 || !CultureInfo.GetCultures(CultureTypes.AllCultures).Any(item => item.LCID == locale && item.Name == culture.Name)) { throw new InvalidDataException("Lingua dello stile non riconosciuta."); }
						}
						catch (CultureNotFoundException exception) { throw new InvalidDataException("Lingua dello stile non riconosciuta.", exception); }
						break;
					}
				case "Jump":
					// A type-9 Jump adds the item index to jumpFonts only with that flag on; type
					// 8 is always allowed.
					if (verifyNativeCommentPromotions && type == 9) { jumpFonts?.Add(styleIndex); return; }
					if (type != 8) { throw new InvalidDataException("Stili con collegamenti o Jump non verificato esclusi dal profilo."); }
					break;
				default:
					throw new InvalidDataException($"Proprietà carattere non interamente rappresentata: {name}.");
			}
		}

		/// <summary>
		/// Reads a nested tab collection in the same item, property and terminator layout, builds
		/// ParagraphTabStop values and validates them together.
		/// </summary>
		private void ReadParagraphTabs(byte type)
		{
			if (type != 14) { throw new InvalidDataException("Collezione tabulazioni non rappresentata."); }
			var tabs = new List<ParagraphTabStop>();
			var positions = new HashSet<double>();
			while (Peek() != 0)
			{
				// At most 128 tabs, each opened by byte 1; tabs and their values count toward the
				// shared node cap.
				if (tabs.Count >= 128 || Interlocked.Increment(ref nodes) > 32768 || Next() != 1) { throw new InvalidDataException("Troppi elementi o struttura non valida nelle tabulazioni."); }
				// Up to three names per tab; the switch matches case-sensitively, so a name in
				// another case throws in the default branch.
				var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// This local shadows the position field inside this method; Peek and Next still
				// use the byte offset.
				double? position = null;
				var alignment = TabStopAlignment.Left;
				var leader = TabStopLeader.None;
				while (Peek() != 0)
				{
					if (names.Count >= 3 || Interlocked.Increment(ref nodes) > 32768) { throw new InvalidDataException("Proprietà tabulazione non rappresentate."); }
					var name = ReadAnsiString(); if (name.Length == 0 || !names.Add(name)) { throw new InvalidDataException("Proprietà tabulazione duplicata o vuota."); }
					var valueType = Next();
					if (Interlocked.Increment(ref nodes) > 32768) { throw new InvalidDataException("Troppi valori nelle tabulazioni."); }
					switch (name)
					{
						case "Position":
							{
								var twips = ReadNumber(valueType);
								if (!double.IsFinite(twips) || twips < 0 || twips > 13_333) { throw new InvalidDataException("Posizione tabulazione non valida."); }
								// Scaled by 72/96: 960 gives 720, and the maximum 13,333 gives
								// 9,999.75.
								position = twips * 72 / 96;
								break;
							}
						case "Align":
							if (IsInteger(valueType))
							{
								// Codes 0 to 3 map in order to Left, Right, Center and Decimal.
								switch (ReadInteger(valueType)) { case 0: alignment = TabStopAlignment.Left; break; case 1: alignment = TabStopAlignment.Right; break; case 2: alignment = TabStopAlignment.Center; break; case 3: alignment = TabStopAlignment.Decimal; break; default: throw new InvalidDataException("Allineamento tabulazione non valido."); }
							}
							else
							{
								alignment = ReadString(valueType) switch { "rvtaLeft" => TabStopAlignment.Left, "rvtaRight" => TabStopAlignment.Right, "rvtaCenter" => TabStopAlignment.Center, "rvtaDecimal" => TabStopAlignment.Decimal, _ => throw new InvalidDataException("Allineamento tabulazione non rappresentato.") };
							}
							break;
						case "Leader":
							leader = ReadString(valueType) switch { "" => TabStopLeader.None, "." => TabStopLeader.Dots, "-" => TabStopLeader.Dashes, "_" => TabStopLeader.Underline, _ => throw new InvalidDataException("Riempimento tabulazione non rappresentato.") };
							break;
						default:
							throw new InvalidDataException("Proprietà tabulazione sconosciuta.");
					}
				}
				Next();
				// Position is required, and two tabs that convert to the same value are rejected.
				if (position is null || !positions.Add(position.Value)) { throw new InvalidDataException("Posizione tabulazione mancante o duplicata dopo la conversione."); }
				tabs.Add(new ParagraphTabStop(position.Value, alignment, leader));
			}
			Next();
			// Tabs are sorted by position before validation; an empty list is validated too.
			DocumentTabStops.Validate(tabs.OrderBy(item => item.Position).ToArray());
			// Noted only when at least one tab exists and the omission set was supplied.
			if (tabs.Count > 0) { lengthOmissions?.Add("Paragrafo.Tabs"); }
		}

		/// <summary>
		/// Sixteen colour names, compared case-sensitively.
		/// </summary>
		private static readonly HashSet<string> Colors = new(["clBlack", "clMaroon", "clGreen", "clOlive", "clNavy", "clPurple", "clTeal", "clGray", "clSilver", "clRed", "clLime", "clYellow", "clBlue", "clFuchsia", "clAqua", "clWhite"], StringComparer.Ordinal);
		/// <summary>
		/// Stores scope, item index, name, type, value, the type byte's offset in data, the byte
		/// length of type plus value, and the target key.
		/// </summary>
		private void RecordPreserved(long value, string target, string name, byte type, int valueStart)
		{
			// Throws before adding anything when no list was supplied.
			if (preserved is null) { throw new InvalidDataException("Registro delle proprietà native mancante."); }
			preserved.Add(new(scope, styleIndex, name, type, value, valueStart, position - valueStart, target));
		}
	}
}
