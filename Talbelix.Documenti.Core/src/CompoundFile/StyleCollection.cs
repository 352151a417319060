/*
 * Reads character and paragraph style tables from a binary style block (raw bytes or hex text) and
 * turns them into formatting lookups that callers query by index. LoadStyles parses the block with
 * the nested StyleBlockReader into rows of key/value dictionaries. Font rows are converted at
 * once, while paragraph rows are kept raw until BuildParagraphs converts them, so BuildParagraphs
 * must run after each paragraph load and after MarkExplicitUnits. Lookups count unresolved
 * references, and conversion records unknown or rejected keys in a sorted set. Those counts, the
 * rejected keys and up to 16 warnings are gathered by CreateReport.
 */
using System.Buffers.Binary;
using System.Text;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

/// <summary>Collezione degli stili carattere e paragrafo letti da un blocco di streaming Delphi.</summary>
internal sealed partial class StyleCollection
{
    /// <summary>
    /// Converted font rows, indexed by the style number that GetInlineFormatting receives.
    /// </summary>
    private IReadOnlyList<InlineFormatting> _fonts = Array.Empty<InlineFormatting>();
    private IReadOnlyList<ParagraphFormatting> _paragraphs = Array.Empty<ParagraphFormatting>();
    /// <summary>
    /// Raw paragraph rows as parsed; _paragraphs is derived from them one to one, so an index means
    /// the same row in both.
    /// </summary>
    private IReadOnlyList<Dictionary<string, object?>> _paragraphValues = Array.Empty<Dictionary<string, object?>>();
    /// <summary>
    /// Rejected keys written as "Paragrafo.&lt;key&gt;" and similar; ordinal sorting fixes the
    /// order that CreateReport truncates to 128.
    /// </summary>
    private readonly SortedSet<string> _omitted = new(StringComparer.Ordinal);
    private readonly List<string> _warnings = new();
    private bool _fontSeen, _paraSeen, _explicitUnits;
    /// <summary>
    /// _layoutStyles and _tabStops are recomputed by each BuildParagraphs; the other counters only
    /// grow across lookups.
    /// </summary>
    private int _layoutStyles, _tabStops, _formatted, _unresolvedFonts, _unresolvedParagraphs;
    /// <summary>
    /// Incremented by every load and by MarkExplicitUnits; checked arithmetic throws rather than
    /// wrapping.
    /// </summary>
    private long _styleRevision;

    internal long StyleRevision => _styleRevision;
    internal int StyleDefinitionCount => _fonts.Count + _paragraphValues.Count;

    /// <summary>Copia profonda di stili, scarti e avvisi.</summary>
    internal StyleCollection Clone()
    {
        // The copy's seen flags, counters and revision are not copied and start at their defaults;
        // font records are copied with an empty with-expression, and row values are copied
        // recursively.
        var copy = new StyleCollection
        {
            _fonts = _fonts.Select(f => f with { }).ToArray(),
            _paragraphValues = _paragraphValues
                .Select(p => p.ToDictionary(kv => kv.Key, kv => CloneValue(kv.Value), StringComparer.OrdinalIgnoreCase))
                .ToArray(),
            _explicitUnits = _explicitUnits
        };
        copy._omitted.UnionWith(_omitted);
        copy._warnings.AddRange(_warnings);
        copy.BuildParagraphs();
        return copy;
    }

    /// <summary>
    /// Used for the nested rows of a value, keeping case-insensitive key matching in the copy.
    /// </summary>
    private static Dictionary<string, object?> CloneValue(Dictionary<string, object?> source) =>
        source.ToDictionary(kv => kv.Key, kv => CloneValue(kv.Value), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts the value types that StyleBlockReader.Value can return (null, long, double, bool,
    /// string, string[], nested row lists), so a parsed collection never reaches the throwing
    /// branch.
    /// </summary>
    private static object? CloneValue(object? value) =>
        value switch
        {
            null or string or bool or long or double => value,
            string[] strings => strings.ToArray(),
            List<Dictionary<string, object?>> rows => rows.Select(CloneValue).ToList(),
            _ => throw new InvalidDataException("Valore interno della collezione stili non clonabile.")
        };

    /// <summary>Carica una collezione di stili; una seconda collezione della stessa famiglia la annulla.</summary>
    public void LoadStyles(int kind, byte[] value)
    {
        // The revision changes even when the load is then rejected as a duplicate or fails to
        // parse.
        _styleRevision = checked(_styleRevision + 1);
        // Any kind other than 1 is treated as the paragraph family.
        var seen = kind == 1 ? _fontSeen : _paraSeen;
        if (kind == 1)
        {
            _fontSeen = true;
        }
        else
        {
            _paraSeen = true;
        }

        if (seen)
        {
            // Due collezioni della stessa famiglia sono ambigue: la formattazione di quella famiglia non viene applicata.
            if (kind == 1)
            {
                _fonts = Array.Empty<InlineFormatting>();
            }
            else
            {
                _paragraphs = Array.Empty<ParagraphFormatting>();
                _paragraphValues = Array.Empty<Dictionary<string, object?>>();
            }
            if (_warnings.Count < 16)
            {
                _warnings.Add("Collezioni di stili multiple: formattazione corrispondente non applicata per evitare associazioni ambigue.");
            }
            return;
        }

        try
        {
            // An empty or malformed buffer throws InvalidDataException inside the reader and ends
            // up in the catch below, which clears the family and adds a warning.
            var rows = new StyleBlockReader(value).ReadStyleCollection();
            if (kind == 1)
            {
                // Each row is mapped through Font.
                _fonts = rows.Select(Font).ToArray();
            }
            else
            {
                // _paragraphs is cleared rather than rebuilt here; paragraph lookups return null
                // until BuildParagraphs runs.
                _paragraphValues = rows;
                _paragraphs = Array.Empty<ParagraphFormatting>();
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or DecoderFallbackException or System.Xml.XmlException)
        {
            // A failed parse still leaves the family marked as seen, so a later collection of the
            // same family is treated as ambiguous.
            if (kind == 1)
            {
                _fonts = Array.Empty<InlineFormatting>();
            }
            else
            {
                _paragraphs = Array.Empty<ParagraphFormatting>();
                _paragraphValues = Array.Empty<Dictionary<string, object?>>();
            }
            if (_warnings.Count < 16)
            {
                _warnings.Add($"Collezione stili {(kind == 1 ? "caratteri" : "paragrafi")} non recuperata: {ex.Message}");
            }
        }
    }

    /// <summary>Variante esadecimale; un testo troppo lungo o non valido produce una collezione vuota.</summary>
    public void LoadStylesFromHex(int kind, string value)
    {
        // 4,194,304 hex characters decode to 2,097,152 bytes, the same limit StyleBlockReader
        // enforces; longer text is not decoded at all.
        if (value.Length > 4_194_304)
        {
            // The empty buffer makes the reader throw, so this still marks the family as seen and
            // adds a "not recovered" warning.
            LoadStyles(kind, Array.Empty<byte>());
            return;
        }

        try
        {
            LoadStyles(kind, Convert.FromHexString(value));
        }
        catch (FormatException)
        {
            LoadStyles(kind, Array.Empty<byte>());
        }
    }

    /// <summary>Dichiara esplicitamente che il modello originale usa unità non decodificate.</summary>
    public void MarkExplicitUnits()
    {
        // Takes effect only at the next BuildParagraphs, where D and Tabs then drop every indent,
        // spacing and tab value.
        _styleRevision = checked(_styleRevision + 1);
        _explicitUnits = true;
    }

    /// <summary>Ricalcola i formati di paragrafo dopo il caricamento della collezione.</summary>
    public void BuildParagraphs()
    {
        // Reset so that repeated builds do not count layout styles twice; rejected keys accumulate
        // in _omitted, and the set removes duplicates.
        _layoutStyles = 0;
        _tabStops = 0;
        // A row whose alignment cannot be read yields a null entry instead of being removed, so
        // the following rows keep their indexes.
        _paragraphs = _paragraphValues.Select(Paragraph).ToArray();
        // The prefix check keeps the warning to a single copy across repeated builds.
        if (_layoutStyles > 0
            && _warnings.Count < 16
            && !_warnings.Any(w => w.StartsWith("Rientri e spaziature recuperati", StringComparison.Ordinal)))
        {
            _warnings.Add("Rientri e spaziature recuperati assumendo il valore predefinito documentato: pixel a 96 DPI. " +
                "Controllare le misure se il programma originale usava una scala personalizzata; il DPI di visualizzazione " +
                "e le unità della pagina non definiscono le unità degli stili.");
        }
        if (_explicitUnits
            && _warnings.Count < 16
            && !_warnings.Any(w => w.StartsWith("Unità degli stili dichiarate", StringComparison.Ordinal)))
        {
            _warnings.Add("Unità degli stili dichiarate esplicitamente ma non decodificate: rientri e spaziature originali " +
                "non applicati. Testo, enfasi e allineamento restano recuperabili.");
        }
    }

    /// <summary>Registra solo corrispondenze complete; assenti o fuori indice non usano stili posizionali alternativi.</summary>
    public InlineFormatting? GetInlineFormatting(int? index)
    {
        // A null index returns null without being counted; a negative index, or one at or past the
        // end (for example 5 with three fonts), counts as unresolved.
        if (index is null or < 0 || index.Value >= _fonts.Count)
        {
            if (index != null)
            {
                _unresolvedFonts++;
            }
            return null;
        }
        // Only successful font lookups are counted; paragraph lookups have no success counter.
        _formatted++;
        return _fonts[index.Value];
    }

    /// <summary>Stato del riferimento, separato dalla formattazione effettivamente risolta.</summary>
    public bool IsFontIndexValid(int index) => index >= 0 && index < _fonts.Count;

    /// <summary>Formato del paragrafo all'indice indicato; un indice fuori intervallo viene contato come non risolto.</summary>
    public ParagraphFormatting? GetParagraphFormatting(int? index)
    {
        // An index inside the range whose row failed to convert returns null without being counted
        // as unresolved.
        if (index is null or < 0 || index.Value >= _paragraphs.Count)
        {
            if (index != null)
            {
                _unresolvedParagraphs++;
            }
            return null;
        }
        return _paragraphs[index.Value];
    }

    /// <summary>Riepilogo diagnostico di stili, riferimenti non risolti, scarti e avvisi.</summary>
    public EbiblosFormattingReport CreateReport() => new(_fonts.Count, _paragraphs.Count, _formatted, _unresolvedFonts,
        _unresolvedParagraphs, _omitted.Take(128).ToArray(), _warnings.Take(16).ToArray())
    {
        ParagraphLayoutStyles = _layoutStyles,
        TabStopsDecoded = _tabStops,
        LayoutLengthMode = _explicitUnits ? "explicit-units-not-decoded" :
            (_layoutStyles > 0 || _tabStops > 0 ? "documented-default-pixels-96dpi" : "not-applied")
    };
    /// <summary>
    /// Key list for font rows; matching ignores case, as in the parsed row dictionaries.
    /// </summary>
    private static readonly HashSet<string> FontFields = new(new[] { "Standard", "StyleName", "FontName", "Size", "SizeDouble",
        "Style", "Color", "Charset", "Unicode", "Language", "Jump" }, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paragraph keys outside this set are recorded by Audit as "Paragrafo.&lt;key&gt;".
    /// </summary>
    private static readonly HashSet<string> ParaFields = new(new[] { "Standard", "StyleName", "Alignment", "LeftIndent",
        "RightIndent", "FirstIndent", "SpaceBefore", "SpaceAfter", "Tabs" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>Valore numerico intero o reale, altrimenti null.</summary>
    internal static double? ToNullableDouble(object? value) => value switch { long i => i, double d => d, _ => null };

    /// <summary>
    /// Only records names; the unknown values stay in the row and are otherwise ignored.
    /// </summary>
    private void Audit(Dictionary<string, object?> values, IReadOnlySet<string> known, string prefix)
    {
        foreach (var key in values.Keys)
        {
            if (!known.Contains(key))
            {
                _omitted.Add(prefix + key);
            }
        }
    }

    /// <summary>
    /// Returns the length in points, or 0 when the field is missing or rejected. Only FirstIndent
    /// passes warnAllowed, so it alone may be negative; every value must be finite and at most
    /// 13,333 in magnitude.
    /// </summary>
    private double D(Dictionary<string, object?> values, string field, bool warnAllowed, ref bool applied)
    {
        if (!values.TryGetValue(field, out var value))
        {
            return 0;
        }
        // Con unità dichiarate non decodificate o valori fuori intervallo non si produce un rientro incoerente.
        if (_explicitUnits || ToNullableDouble(value) is not { } raw || !double.IsFinite(raw) || (!warnAllowed && raw < 0) || Math.Abs(raw) > 13_333)
        {
            // Rejected lengths count as 0 and do not set applied.
            _omitted.Add("Paragrafo." + field);
            return 0;
        }
        // A zero value is accepted but does not make the paragraph count as a layout style.
        if (raw != 0)
        {
            applied = true;
        }
        // Pixels at 96 DPI to points: 48 becomes 48 × 72 / 96 = 36.
        return raw * 72d / 96d;
    }

    private ParagraphFormatting? Paragraph(Dictionary<string, object?> values)
    {
        Audit(values, ParaFields, "Paragrafo.");
        // A missing alignment falls back to left; both the name and the numbers 0–3 are accepted,
        // and any other value rejects the whole row.
        var align = values.GetValueOrDefault("Alignment") ?? "rvaLeft";
        ParagraphAlignment? alignment = align switch
        {
            "rvaLeft" or 0L => ParagraphAlignment.Left,
            "rvaRight" or 1L => ParagraphAlignment.Right,
            "rvaCenter" or 2L => ParagraphAlignment.Center,
            "rvaJustify" or 3L => ParagraphAlignment.Justify,
            _ => null
        };
        if (alignment is null)
        {
            _omitted.Add("Paragrafo.Alignment");
            return null;
        }

        var applied = false;
        // Tabs are read before the lengths, and any tab rejections are recorded even when the
        // paragraph is built.
        var tabs = Tabs(values.GetValueOrDefault("Tabs"));
        var paragraph = new ParagraphFormatting(alignment.Value,
            D(values, "LeftIndent", false, ref applied), D(values, "RightIndent", false, ref applied), D(values, "FirstIndent", true, ref applied),
            D(values, "SpaceBefore", false, ref applied), D(values, "SpaceAfter", false, ref applied),
            1d, false, ListKind.None, 0, tabs?.Select(t => t.Position).ToArray())
        {
            DetailedTabStops = tabs
        };
        // A paragraph counts once however many of its five lengths are non-zero.
        if (applied)
        {
            _layoutStyles++;
        }
        return paragraph;
    }

    private IReadOnlyList<ParagraphTabStop>? Tabs(object? value)
    {
        if (value is null)
        {
            return null;
        }
        // Besides a missing value, the Tabs value must be a nested row list of at most 128
        // entries; any other type, or more entries, drops all tabs of the paragraph.
        if (value is not List<Dictionary<string, object?>> rows || rows.Count > 128)
        {
            _omitted.Add("Paragrafo.Tabs");
            return null;
        }
        if (rows.Count == 0)
        {
            return null;
        }
        // Le posizioni sono assunte in pixel a 96 DPI e convertite in punti; con unità dichiarate non decodificate
        // le tabulazioni non vengono applicate.
        if (_explicitUnits)
        {
            // With explicit units set, a non-empty tab list is discarded whole, as D does for the
            // lengths.
            _omitted.Add("Paragrafo.Tabs");
            return null;
        }
        var result = new List<ParagraphTabStop>();
        foreach (var row in rows)
        {
                // The names are compared here case-sensitively, unlike the row lookups below.
                foreach (var key in row.Keys)
            {
                if (key is not ("Position" or "Align" or "Leader"))
                {
                    _omitted.Add("Paragrafo.Tabs." + key);
                }
            }
            // A missing or non-numeric position becomes NaN, so the finiteness test below rejects
            // it.
            var position = row.GetValueOrDefault("Position") switch { long i => (double)i, double d => d, _ => double.NaN };
            // Only this stop is skipped; the other stops of the paragraph are still read.
            if (!double.IsFinite(position) || position < 0 || position > 13_333)
            {
                _omitted.Add("Paragrafo.Tabs.Position");
                continue;
            }
            // A missing Align means left; unknown values skip this stop.
            TabStopAlignment? alignment = (row.GetValueOrDefault("Align") ?? "rvtaLeft") switch
            {
                "rvtaLeft" or 0L => TabStopAlignment.Left,
                "rvtaRight" or 1L => TabStopAlignment.Right,
                "rvtaCenter" or 2L => TabStopAlignment.Center,
                "rvtaDecimal" or 3L => TabStopAlignment.Decimal,
                _ => null
            };
            if (alignment is null)
            {
                _omitted.Add("Paragrafo.Tabs.Align");
                continue;
            }
            // A missing Leader gives "" and so no leader; a non-string value becomes null through
            // the cast and falls back to no leader after being recorded.
            TabStopLeader? leader = ((row.GetValueOrDefault("Leader") ?? "") as string) switch
            {
                "" => TabStopLeader.None,
                "." => TabStopLeader.Dots,
                "-" => TabStopLeader.Dashes,
                "_" => TabStopLeader.Underline,
                _ => null
            };
            if (leader is null)
            {
                _omitted.Add("Paragrafo.Tabs.Leader");
                leader = TabStopLeader.None;
            }
            // Duplicates are found after conversion to points. One repeated position drops the
            // whole tab list, and none of its stops are added to _tabStops.
            if (result.Any(x => x.Position == position * 72 / 96))
            {
                _omitted.Add("Paragrafo.Tabs.DuplicatePosition");
                return null;
            }
            result.Add(new ParagraphTabStop(position * 72 / 96, alignment.Value, leader.Value));
        }
        // Counted before the list is sorted, summed over every paragraph in one build.
        _tabStops += result.Count;
        if (result.Count > 0 && _warnings.Count < 16 && !_warnings.Any(w => w.StartsWith("Tabulazioni:")))
        {
            _warnings.Add("Tabulazioni: posizioni, allineamenti e riempimenti supportati sono conservati nel documento e nel DOCX. " +
                "L'editor usa una resa standard dei TAB; verificare gli allineamenti personalizzati nel DOCX. La scala delle " +
                "posizioni assume pixel a 96 DPI; preparare una copia esplicita prima della trascrizione Braille.");
        }
        // Input order is not kept; stops come back in ascending position.
        return result.OrderBy(x => x.Position).ToArray();
    }

    /// <summary>Colore Delphi (BGR) in formato #RRGGBB; i colori di sistema restano non risolti.</summary>
    private static string? Color(object? value)
    {
        // Named values use the same blue-green-red byte order as numeric colors: clRed is
        // 0x0000FF.
        Dictionary<string, long> names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["clBlack"] = 0L, ["clMaroon"] = 0x000080L, ["clGreen"] = 0x008000L, ["clOlive"] = 0x008080L,
            ["clNavy"] = 0x800000L, ["clPurple"] = 0x800080L, ["clTeal"] = 0x808000L, ["clGray"] = 0x808080L,
            ["clSilver"] = 0xC0C0C0L, ["clRed"] = 0x0000FFL, ["clLime"] = 0x00FF00L, ["clYellow"] = 0x00FFFFL,
            ["clBlue"] = 0xFF0000L, ["clFuchsia"] = 0xFF00FFL, ["clAqua"] = 0xFFFF00L, ["clWhite"] = 0xFFFFFFL
        };
        // Unknown names and non-numeric values become -1 and are thus rejected.
        var n = value switch { long i => i, string s when names.TryGetValue(s, out var known) => known, _ => -1L };
        // Byte swap to #RRGGBB: 0x0000FF gives red FF, green 00, blue 00, so "#FF0000". Negative
        // values and values above 0xFFFFFF give null.
        return n is < 0 or > 0xFFFFFF ? null : $"#{n & 0xFF:X2}{n >> 8 & 0xFF:X2}{n >> 16 & 0xFF:X2}";
    }

    /// <summary>
    /// Single-pass cursor over one block; each instance reads one collection.
    /// </summary>
    internal sealed class StyleBlockReader
    {
        private readonly byte[] _data;
        /// <summary>
        /// _nodes is a single budget of 32,768 shared by rows, properties and values at every
        /// depth, so deep and wide blocks fail alike.
        /// </summary>
        private int _offset, _nodes;
        /// <summary>
        /// The 2,097,152-byte cap runs before any parsing.
        /// </summary>
        public StyleBlockReader(byte[] data) { if (data.Length > 2_097_152) throw new InvalidDataException("Blocco stili oltre due megabyte."); _data = data; }
        private byte U8() { if (_offset >= _data.Length) throw new InvalidDataException("Stili troncati."); return _data[_offset++]; }
        private ReadOnlySpan<byte> Bytes(int length)
        {
            if (length < 0 || length > _data.Length - _offset)
            {
                throw new InvalidDataException("Valore stili fuori dal blocco.");
            }
            var result = _data.AsSpan(_offset, length); _offset += length; return result;
        }
        private byte Marker() { if (_offset >= _data.Length) throw new InvalidDataException("Collezione stili troncata."); return _data[_offset]; }
        private string Text()
        {
            // The length is one byte, so a key or short string holds at most 255 characters.
            var bytes = Bytes(U8());
            // Only 0–127 bytes are accepted, so ASCII decoding is exact. A control character that
            // XML does not allow then throws XmlException, which LoadStyles also catches.
            if (bytes.ContainsAnyExceptInRange((byte)0, (byte)127))
            {
                throw new InvalidDataException("Stringa stili ANSI con codifica non nota.");
            }
            var text = Encoding.ASCII.GetString(bytes);
            System.Xml.XmlConvert.VerifyXmlChars(text); return text;
        }

        public IReadOnlyList<Dictionary<string, object?>> ReadStyleCollection()
        {
            // The block must start with the collection marker that Value also uses for nested
            // collections.
            if (U8() != 14) throw new InvalidDataException("Formato collezione stili non riconosciuto.");
            // Trailing bytes after the closing terminator reject the whole block.
            var rows = ReadStyles(0); if (_offset != _data.Length) throw new InvalidDataException("Dati inattesi dopo la collezione stili."); return rows;
        }

        private List<Dictionary<string, object?>> ReadStyles(int depth)
        {
            var rows = new List<Dictionary<string, object?>>();
            // Marker peeks without advancing; a 0 byte ends the row list and is consumed at the
            // end.
            while (Marker() != 0)
            {
                // Each row must start with byte 1. Limits: nesting deeper than 16, more than 4,096
                // rows, or an exhausted node budget.
                if (depth > 16 || rows.Count >= 4096 || ++_nodes > 32768 || U8() != 1) throw new InvalidDataException("Collezione stili non supportata o troppo complessa.");
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                // Key/value pairs repeat until a 0 byte closes the row.
                while (Marker() != 0)
                {
                    if (row.Count >= 256 || ++_nodes > 32768) throw new InvalidDataException("Troppi valori negli stili.");
                    var key = Text();
                    var value = Value(depth + 1);
                    // Keys differing only in case count as duplicates, because the dictionary
                    // ignores case.
                    if (key.Length == 0 || !row.TryAdd(key, value)) throw new InvalidDataException("Proprietà stili vuota o duplicata.");
                }
                // Consumes the row terminator found by Marker.
                U8(); rows.Add(row);
            }
            U8(); return rows;
        }

        /// <summary>Legge un valore tipizzato nel formato di streaming Delphi.</summary>
        private object? Value(int depth)
        {
            // Depth and node limits are checked again here, since values nest through lists and
            // collections.
            if (depth > 16 || ++_nodes > 32768) throw new InvalidDataException("Stili troppo complessi.");
            var type = U8();
            switch (type)
            {
                case 0: case 13: return null;
                // Sign-extended: byte 0xFF becomes -1, not 255.
                case 2: return (long)unchecked((sbyte)U8());
                case 3: return (long)BinaryPrimitives.ReadInt16LittleEndian(Bytes(2));
                case 4: return (long)BinaryPrimitives.ReadInt32LittleEndian(Bytes(4));
                case 19: return BinaryPrimitives.ReadInt64LittleEndian(Bytes(8));
                case 6: case 7: return Text();
                case 8: return false;
                case 9: return true;
                case 11:
                    var set = new List<string>();
                    // A string list is made of one-byte-length texts ended by a 0 byte, with at
                    // most 64 entries.
                    while (Marker() != 0) { if (set.Count >= 64) throw new InvalidDataException("Insieme stili troppo grande."); set.Add(Text()); }
                    U8(); return set.ToArray();
                // A nested collection becomes a list of row dictionaries, the shape that Tabs
                // reads.
                case 14: return ReadStyles(depth + 1);
                // The items are parsed only to move the cursor past them, and the result is null.
                case 1:
                    while (Marker() != 0) _ = Value(depth + 1);
                    U8(); return null;
                // Fixed-size payloads of 10 and 8 bytes are skipped and return null.
                case 5: _ = Bytes(10); return null;
                // The 32-bit float is widened to double, so every real number comes back as
                // double.
                case 15: return (double)BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(Bytes(4)));
                case 16: _ = Bytes(8); return null;
                // 64-bit IEEE reals; NaN or infinities can come back and are rejected later by D
                // and Tabs.
                case 17: case 21: return BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(Bytes(8)));
                case 10: case 12: case 18: case 20:
                    // Lunghezza a 32 bit, limitata a un megabyte.
                    var length32 = BinaryPrimitives.ReadInt32LittleEndian(Bytes(4));
                    // A negative length or one over 1,048,576 is refused before reading.
                    if (length32 is < 0 or > 1024 * 1024) throw new InvalidDataException("Stringa o dati stili oltre il limite.");
                    // For code 18 the length counts two-byte units: a length of 3 reads 6 bytes;
                    // the checked multiply cannot overflow within the limit.
                    var payload = Bytes(type == 18 ? checked(length32 * 2) : length32);
                    if (type == 20)
                    {
                        // Una sequenza UTF-8 non valida solleva un'eccezione invece di essere sostituita.
                        return new UTF8Encoding(false, true).GetString(payload);
                    }
                    if (type == 18)
                    {
                        // Little-endian UTF-16 without a byte-order mark; invalid sequences throw.
                        return new UnicodeEncoding(false, false, true).GetString(payload);
                    }
                    // Codes 10 and 12 have their payload skipped and give null.
                    return null;
                default: throw new InvalidDataException($"Tipo valore Delphi {type} non supportato.");
            }
        }
    }
}
