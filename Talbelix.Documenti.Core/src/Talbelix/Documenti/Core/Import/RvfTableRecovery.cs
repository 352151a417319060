/*
 * Turns a serialized table record into a grid of decoded cells in two stages. Frame checks the
 * header values against fixed limits and reads the CRLF-terminated UTF-8 preamble lines. It then
 * reads the component, either as a length-prefixed binary block (query 2) or as one hex text line
 * (query 0), and keeps the offsets needed to map positions back to the source. Decode parses that
 * component with Matrix registered for property C of TRVTableSW, then walks the same grid again to
 * pair each recorded span with its TD node. Any framing or shape violation throws
 * InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;
using CompoundFile;

namespace Talbelix.Documenti.Core.Import;

public sealed record RvfTableRecoveryResult(
	RvfTableDecoded Decoded,
	DocumentTable? Table,
	string InertReason,
	IReadOnlyList<string> Warnings)
{
	/// <summary>
	/// True exactly when a table was built; the other members are carried regardless.
	/// </summary>
	public bool Recovered => Table is not null;
}

public static class RvfTableRecovery
{
	public const int RecordType = -60;
	public const int MaximumStrings = 64;
	/// <summary>
	/// Caps the decoded component at 2 MiB; in hex framing the text line may be twice as long.
	/// </summary>
	public const int MaximumComponentBytes = 2 * 1024 * 1024;
	/// <summary>
	/// Half the component cap, so 1 MiB, checked against each cell's c.Data length prefix.
	/// </summary>
	public const int MaximumEmbeddedCellBytes = MaximumComponentBytes / 2;
	public const int MaximumRows = 128;
	public const int MaximumColumns = 128;
	public const int MaximumCells = 4096;
	public const int MaximumCellParagraphs = 10_000;
	public const int MaximumCellRuns = 100_000;
	public const int MaximumCellCharacters = 500_000;
	public const int MaximumInheritedStyleDefinitions = 500_000;
	/// <summary>
	/// Throws on invalid UTF-8 instead of substituting characters, which Frame turns into
	/// InvalidDataException.
	/// </summary>
	private static readonly UTF8Encoding Utf8 = new(false, true);
	private static readonly HashSet<string> TableVisual = new(StringComparer.OrdinalIgnoreCase) { "Color", "BorderColor", "BorderLightColor", "CellBorderColor", "CellBorderLightColor", "VRuleColor", "HRuleColor", "HeadingRowColor", "LastRowColor", "OddRowsColor", "EvenRowsColor", "FirstColumnColor", "LastColumnColor", "OddColumnsColor", "EvenColumnsColor", "CellOverrideColor", "RowBandSize", "ColBandSize", "Opacity", "BackgroundStyle", "BestWidth", "TextRowSeparator", "TextColSeparator", "BorderWidth", "BorderStyle", "BorderVSpacing", "BorderHSpacing", "VisibleBorders", "CellHPadding", "CellVPadding", "CellPadding", "CellBorderStyle", "CellBorderWidth", "CellVSpacing", "CellHSpacing", "VRuleWidth", "HRuleWidth", "VOutermostRule", "HOutermostRule" };
	private static readonly HashSet<string> CellVisual = new(StringComparer.OrdinalIgnoreCase) { "Color", "Opacity", "BorderColor", "BorderLightColor", "BestWidth", "BestHeight", "VisibleBorders", "VAlign", "BackgroundStyle" };

	public static RvfTableFrame Frame(int recordType, int stringsCount, int paragraph, int flags, int query,
		ReadOnlyMemory<byte> bytesAfterHeader, string rvfVersion = "-8 1 3 2", int sourceByteOffset = 0,
		string tag = "", string restOfHeader = "")
	{
		// Accepts only record type -60, 3 to 64 strings, paragraph of at least -1, flags 0 to 15,
		// query 0 or 2 and one of two version strings.
		if (recordType != RecordType || stringsCount is < 3 or > MaximumStrings || paragraph < -1 || flags is < 0 or > 15 || query is not (0 or 2)
			|| rvfVersion is not ("-8 1 3 1" or "-8 1 3 2") || sourceByteOffset < 0 || tag is null || restOfHeader is null)
			throw new InvalidDataException("Framing tabella RVF non supportato o oltre i limiti.");
		var position = 0;
		var strings = new List<string>();
		// Reads stringsCount - 1 preamble lines of up to 64 KiB each, so the component counts as
		// the last string.
		for (var index = 0; index < stringsCount - 1; index++)
			try { strings.Add(Utf8.GetString(ReadLine(bytesAfterHeader, ref position, 64 * 1024).Span)); }
			catch (DecoderFallbackException error) { throw new InvalidDataException("Preambolo tabella RVF non UTF-8 valido.", error); }
		var componentOffset = position;
		int componentLength;
		byte[] component;
		if (query == 2)
		{
			// Binary framing needs a 4-byte little-endian length before the payload.
			if (bytesAfterHeader.Length - position < 4) throw new InvalidDataException("Lunghezza del componente tabella RVF mancante.");
			var length = BinaryPrimitives.ReadUInt32LittleEndian(bytesAfterHeader.Span.Slice(position, 4));
			position += 4;
			componentOffset = position;
			// The comparison stays unsigned so a huge declared length cannot wrap to a negative
			// int before the truncation check.
			if (length > MaximumComponentBytes || length > (ulong)(bytesAfterHeader.Length - position)) throw new InvalidDataException("Componente tabella RVF oltre due MiB o troncato.");
			componentLength = (int)length;
			component = bytesAfterHeader.Slice(position, (int)length).ToArray();
			position += (int)length;
		}
		else
		{
			// Hex framing stores the component as one text line, two characters per byte, so the
			// cap is doubled.
			var hex = ReadLine(bytesAfterHeader, ref position, MaximumComponentBytes * 2);
			// Here the recorded length is the hex text length, not the decoded size: a line "0A1B"
			// gives componentLength 4 and a 2-byte component.
			componentLength = hex.Length;
			// Odd lengths cannot decode to whole bytes, and non-ASCII bytes are rejected before
			// the ASCII conversion.
			if (hex.Length % 2 != 0 || hex.Span.ContainsAnyExceptInRange((byte)0, (byte)127))
				throw new InvalidDataException("Componente esadecimale della tabella RVF non valido.");
			try { component = Convert.FromHexString(Encoding.ASCII.GetString(hex.Span)); }
			catch (FormatException error) { throw new InvalidDataException("Componente esadecimale della tabella RVF non valido.", error); }
		}
		// Ensures sourceByteOffset + position fits in an int, and componentOffset is never past
		// position, so the component's source offset fits too.
		if (sourceByteOffset > int.MaxValue - position) throw new InvalidDataException("Intervallo sorgente della tabella RVF oltre i limiti.");
		return new RvfTableFrame(stringsCount, paragraph, flags, query, sourceByteOffset, position,
			sourceByteOffset + componentOffset, componentLength, rvfVersion, tag, restOfHeader, strings, component);
	}

	private static ReadOnlyMemory<byte> ReadLine(ReadOnlyMemory<byte> source, ref int position, int maximumLength)
	{
		// Looks at most maximumLength + 2 bytes ahead, enough for a maximal line plus its CRLF, so
		// long input is not scanned to the end.
		var end = source.Span.Slice(position, Math.Min(source.Length - position, maximumLength + 2)).IndexOf((byte)'\n');
		if (end >= 0) end += position;
		// A missing newline, a newline at the start, a newline not preceded by a carriage return,
		// or an overlong line all throw. For example, "ab\r\n" at position 0 gives end 3 and a
		// 2-byte line, and moves position to 4.
		if (end <= position || source.Span[end - 1] != (byte)'\r' || end - position - 1 > maximumLength)
			throw new InvalidDataException("Riga della tabella RVF troncata, eccessiva o priva di CRLF.");
		var line = source.Slice(position, end - position - 1);
		position = end + 1;
		return line;
	}

	/// <summary>
	/// Reads the grid in row-major order. The values list holds rows, then columns, then one
	/// width/height pair per anchor cell, and components holds the matching cell nodes. Decode
	/// depends on this layout.
	/// </summary>
	private static DelphiDataValue Matrix(DelphiReader reader)
	{
		var start = reader.Position;
		var values = new List<DelphiDataValue>();
		var components = new List<DelphiComponentNode>();
		var rows = reader.ReadIntegerValue();
		values.Add(rows);
		var rowCount = rows.IntegerValue!.Value;
		// An empty table has no column count and no cell list, so only the row value is kept.
		if (rowCount == 0) return reader.ReadCustomValue(start, values, components);
		var columns = reader.ReadIntegerValue();
		values.Add(columns);
		var columnCount = columns.IntegerValue!.Value;
		// Rows and columns are each limited to 128, and their product to 4096 cells.
		if (rowCount < 0 || rowCount > MaximumColumns || columnCount <= 0 || columnCount > MaximumColumns || rowCount * columnCount > MaximumCells)
			throw new InvalidDataException("Dimensioni della matrice RVF oltre il sottoinsieme supportato.");
		var assigned = new bool[(int)rowCount, (int)columnCount];
		reader.BeginList();
		for (var row = 0; row < rowCount; row++)
			for (var column = 0; column < columnCount; column++)
			{
				// Cells already covered by an earlier merge have no entry in the stream.
				if (assigned[row, column]) continue;
				var spanX = reader.ReadIntegerValue();
				var spanY = reader.ReadIntegerValue();
				values.Add(spanX);
				values.Add(spanY);
				var width = spanX.IntegerValue!.Value;
				var height = spanY.IntegerValue!.Value;
				// A merge must be at least 1 by 1 and fit inside the remaining grid from its
				// anchor.
				if (width <= 0 || height <= 0 || width > columnCount - column || height > rowCount - row)
					throw new InvalidDataException("Unione di celle RVF nulla, negativa o fuori dalla matrice.");
				// Marks every covered cell, so two merges claiming the same cell throw. For
				// example, in a 2x2 grid an anchor at (0,0) with width 2 and height 1 covers
				// (0,1). That leaves (1,0) and (1,1), giving values [2,2,2,1,1,1,1,1] and 3
				// components.
				for (var y = row; y < row + height; y++)
					for (var x = column; x < column + width; x++)
					{
						if (assigned[y, x]) throw new InvalidDataException("Unioni delle celle RVF sovrapposte.");
						assigned[y, x] = true;
					}
				components.Add(reader.ReadComponent());
			}
		reader.EndList();
		return reader.ReadCustomValue(start, values, components);
	}

	public static RvfTableDecoded Decode(RvfTableFrame frame)
	{
		ArgumentNullException.ThrowIfNull(frame);
		var registry = new ReaderRegistry(
			new Dictionary<(string ClassName, string PropertyName), Func<DelphiReader, DelphiDataValue>>
			{
				[("TRVTableSW", "C")] = Matrix
			});
		// Parsing runs Matrix for property C, so spans and overlaps are already checked when the
		// walk below replays them.
		var component = DelphiComponentData.ParseDocument(frame.ComponentBytes.ToArray(), registry);
		var root = component.Root;
		if (!string.Equals(root.ClassName, "TRVTableSW", StringComparison.OrdinalIgnoreCase) || !root.TryGetProperty("C", out var matrix) || matrix.Value.Kind != DelphiDataKind.Custom)
			throw new InvalidDataException("Wrapper o proprietà C della tabella RVF non riconosciuti.");
		var custom = matrix.Value;
		var rowCount = checked((int)custom.Values[0].IntegerValue!.Value);
		// An empty matrix stored no column value, so index 1 is read only when rows exist.
		var columnCount = rowCount == 0 ? 0 : checked((int)custom.Values[1].IntegerValue!.Value);
		var assigned = new bool[rowCount, columnCount];
		var cells = new List<RvfTableCellFrame>();
		var nodeIndex = 0;
		for (var row = 0; row < rowCount; row++)
			for (var column = 0; column < columnCount; column++)
			{
				if (assigned[row, column]) continue;
				// The nodeIndex-th anchor's width and height sit at values 2 + 2n and 3 + 2n,
				// after the row and column counts.
				var width = checked((int)custom.Values[2 + nodeIndex * 2].IntegerValue!.Value);
				var height = checked((int)custom.Values[3 + nodeIndex * 2].IntegerValue!.Value);
				var node = custom.Components[nodeIndex++];
				for (var y = row; y < row + height; y++)
					for (var x = column; x < column + width; x++) assigned[y, x] = true;
				if (!string.Equals(node.ClassName, "TD", StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("Componente cella RVF diverso da TD; nessuna classe viene caricata.");
				byte[]? embedded = null;
				int? embeddedOffset = null;
				var embeddedReservation = 0;
				if (node.TryGetProperty("c.Data", out var embeddedProperty))
				{
					if (embeddedProperty.Value.Kind != DelphiDataKind.Binary) throw new InvalidDataException("c.Data della cella RVF non è un valore binario Delphi.");
					var raw = embeddedProperty.Value.RawPayload;
					if (raw.Length < 4) throw new InvalidDataException("Lunghezza del sottodocumento cella RVF mancante.");
					// The binary payload starts with its own 4-byte little-endian length, which
					// must equal the remaining bytes and be at most 1 MiB.
					var length = BinaryPrimitives.ReadUInt32LittleEndian(raw.Span[..4]);
					if (length > MaximumEmbeddedCellBytes || length != raw.Length - 4)
						throw new InvalidDataException("Lunghezza interna c.Data della cella RVF non corrispondente o eccessiva.");
					embedded = raw.Slice(4, (int)length).ToArray();
					// The source offset skips the 4-byte prefix so it points at the subdocument's
					// first byte.
					embeddedOffset = frame.ToSourceOffset(embeddedProperty.Value.PayloadByteOffset + 4);
					// Hex framing spends two source characters per byte: a 100-byte subdocument
					// reserves 200 in query 0 and 100 in query 2.
					embeddedReservation = (int)length * (frame.Query == 0 ? 2 : 1);
				}
				cells.Add(new RvfTableCellFrame(row, column, width, height, node, embedded, embeddedOffset, embeddedReservation));
			}
		return new RvfTableDecoded(frame, component, rowCount, columnCount, cells.AsReadOnly());
	}

	private static bool IsEmptyValue(DelphiDataValue value)
		=> value.Kind == default || value.Kind == DelphiDataKind.Nil || value.TextValue == "";
}
