/*
 * Loads list style definitions once from a serialized style collection and keeps only those in a
 * narrow recognised subset whose base-style chains end cleanly. It then turns list markers into
 * numbering prefixes. Each marker names a style index, a level, an explicit start and a restart
 * flag. Counters for each index advance and are formatted through per-level counter types and a
 * format string, and they are committed only when the whole prefix succeeds. Global or per-index
 * uncertainty blocks numeric prefixes until a level-zero restart resynchronizes that index, and
 * SubdocumentBudget separately caps paragraphs, runs and characters across subdocuments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace CompoundFile;

internal sealed partial class ListStyleRecovery
{
    /// <summary>
    /// Set on the first load attempt, even one that fails, so a second collection is refused rather
    /// than merged.
    /// </summary>
    private bool _seen;
    private bool _invalid;
    /// <summary>
    /// Nothing in this class sets it back to false; an index escapes it only by entering _resynced.
    /// </summary>
    private bool _globalUncertain;
    /// <summary>
    /// True only when the collection was read without a caught exception, held at least one style,
    /// and every style passed both Parse and the base-chain check.
    /// </summary>
    internal bool AllDefinitionsRecognized => _seen && !_invalid && _styles.Count > 0
        && _styles.All(style => style is not null);

    /// <summary>
    /// Indexed by position in the collection; rejected styles stay as null entries so later indices
    /// keep their positions.
    /// </summary>
    private IReadOnlyList<ListStyle?> _styles = Array.Empty<ListStyle>();
    /// <summary>
    /// Last committed counters per style index: one slot per level, plus the deepest level written.
    /// </summary>
    private readonly Dictionary<int, CounterState> _counters = new();
    /// <summary>
    /// Indices whose last marker failed; a numeric level there needs a level-zero restart before
    /// counting resumes.
    /// </summary>
    private readonly HashSet<int> _uncertain = new();
    private readonly HashSet<int> _resynced = new();
    /// <summary>
    /// Style index, level and base index (null for -1) of the last successful marker; reset to null
    /// at the start of every TryRecoverMarker call.
    /// </summary>
    public (int, int, int?)? LastRecoveredSource { get; private set; }
    /// <summary>
    /// Clearing _resynced makes every index, even one already restarted, wait for a fresh
    /// level-zero restart.
    /// </summary>
    public void MarkGloballyUncertain() { _globalUncertain = true; _resynced.Clear(); }
    public void RecoverFromBytes(byte[] data)
    {
        if (_seen) throw new InvalidDataException("Collezioni di elenchi multiple: recupero interrotto per evitare associazioni ambigue.");
        _seen = true;
        try
        {
            var raw = new StyleCollection.StyleBlockReader(data).ReadStyleCollection().Select(Parse).ToArray();
            // Per style: 0 unvisited, 1 on the current walk, 2 chain ends at -1 through valid
            // styles, 3 rejected.
            var state = new byte[raw.Length];
            for (var start = 0; start < raw.Length; start++)
            {
                if (state[start] != 0) continue;
                var path = new List<int>();
                var i = start;
                var valid = true;
                while (i >= 0)
                {
                    // Example: if style 0 is based on 1 and style 1 on 0, the walk meets index 0
                    // in state 1 again, so both become 3.
                    if (i >= raw.Length || raw[i] is not { } node || state[i] is 1 or 3) { valid = false; break; }
                    if (state[i] == 2) break;
                    state[i] = 1;
                    path.Add(i);
                    i = node.BaseStyleIndex;
                }
                foreach (var node in path) state[node] = (byte)(valid ? 2 : 3);
                // A null style at start breaks out before joining the path, so it is marked
                // rejected here.
                if (path.Count == 0 && state[start] == 0) state[start] = 3;
            }
            // Example: base indices [-1, 0, 5] over three styles give [style0, style1, null],
            // since style 2 points past the end.
            _styles = raw.Select((style, index) => state[index] == 2 ? style : null).ToArray();
        }
        catch (Exception exception) when (exception is InvalidDataException or DecoderFallbackException or XmlException) { _styles = Array.Empty<ListStyle>(); _invalid = true; }
    }
    public void RecoverFromHex(string hexData)
    {
        // Over 4194304 hex characters, or invalid hex, is passed on as an empty array, which still
        // uses up the single allowed load.
        if (hexData.Length > 4194304) { RecoverFromBytes(Array.Empty<byte>()); return; }
        try { RecoverFromBytes(Convert.FromHexString(hexData)); }
        catch (FormatException) { RecoverFromBytes(Array.Empty<byte>()); }
    }
    private sealed record ListLevel(string Type, string Format, int Start, bool ResetOnParent);
    private sealed record ListStyle(ListLevel[] Levels, int BaseStyleIndex);
    private sealed record CounterState(int?[] Values, int LastLevel);
    /// <summary>
    /// BaseStyleNo defaults to -1 and must be a long from -1 to 4095, and there must be 1 to 9
    /// levels.
    /// </summary>
    private static ListStyle? Parse(Dictionary<string, object?> fields)
    {
        if (fields.Keys.Any(key => key is not ("Levels" or "Standard" or "StyleName" or "LstID" or "BaseStyleNo"))
            || fields.GetValueOrDefault("Levels") is not List<Dictionary<string, object?>> levels
            || levels.Count is < 1 or > 9
            || (fields.TryGetValue("BaseStyleNo", out var rawBase) ? rawBase : -1L) is not long baseValue || baseValue is < -1 or > 4095)
            return null;
        var parsed = levels.Select(ParseLevel).ToArray();
        if (parsed.Any(level => level is null)) return null;
        var definitions = parsed.Select(level => level!).ToArray();
        // With several levels, every level must be restarted by its parent and none may be a
        // bullet.
        if (definitions.Length > 1 && definitions.Any(level => !level.ResetOnParent || Isolation(level))) return null;
        // Probing with level+1 counters of "1" rejects formats that are malformed, lack a
        // placeholder or reference a deeper level; at level 0, "%1:s" fails because only counter 0
        // exists.
        for (var level = 0; level < definitions.Length; level++) if (!Isolation(definitions[level]) && FormatCounters(definitions[level].Format, Enumerable.Repeat("1", level + 1).ToArray()) is null) return null;
        return new ListStyle(definitions, (int)baseValue);
    }
    private static bool Isolation(ListLevel level) => level.Type is "rvlstUnicodeBullet" or "rvlstBullet";
    /// <summary>
    /// One list level row: ListType, FormatString (decimal) or FormatStringW (bullet), StartFrom and
    /// the Options set, where rvloLevelReset means the parent level restarts it. Any other property or
    /// value leaves the level unrecognised (null).
    /// </summary>
    private static ListLevel? ParseLevel(Dictionary<string, object?> fields)
    {
        if (fields.Keys.Any(key => key is not ("ListType" or "FormatString" or "FormatStringW" or "StartFrom" or "Options"))
            || fields.GetValueOrDefault("ListType") is not string type) return null;
        var format = (type is "rvlstUnicodeBullet" or "rvlstBullet" ? fields.GetValueOrDefault("FormatStringW") : fields.GetValueOrDefault("FormatString")) as string;
        var start = fields.TryGetValue("StartFrom", out var rawStart) ? rawStart : 1L;
        // An Options value that is not a string array becomes null and rejects the level below.
        var options = fields.TryGetValue("Options", out var rawOptions) ? rawOptions as string[] : [];
        if (string.IsNullOrEmpty(format) || start is not long first || first is < 0 or > 1000000 || options is null || options.Any(option => option != "rvloLevelReset")) return null;
        return new ListLevel(type, format, (int)first, options.Contains("rvloLevelReset"));
    }
    public bool TryRecoverMarker(string info, bool resynchronize, bool continueChild, out string prefix, out string reason)
    {
        prefix = ""; reason = "Stile o struttura dell'elenco fuori dal sottoinsieme verificato supportato."; LastRecoveredSource = null;
        var parameters = info.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // When the style index itself cannot be read, no single counter can be blamed, so every
        // index is tainted.
        if (parameters.Length != 4 || !int.TryParse(parameters[0], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
        { _globalUncertain = true; _resynced.Clear(); return false; }
        // NumberStyles.None rejects signs, so level and explicit start are never negative.
        if (!resynchronize || !continueChild || !int.TryParse(parameters[1], NumberStyles.None, CultureInfo.InvariantCulture, out var level) || level < 0 || !int.TryParse(parameters[2], NumberStyles.None, CultureInfo.InvariantCulture, out var explicitStart) || explicitStart > 1000000 || parameters[3] is not ("0" or "1")) return Uncertain(index);
        if (_invalid || index < 0 || index >= _styles.Count || _styles[index] is not { } style) return Uncertain(index);
        if (level >= style.Levels.Length) return Uncertain(index);
        var hasPayload = Isolation(style.Levels[level]);
        var start = parameters[3] == "1";
        // Bullets carry fixed text, so the restart requirement below does not apply to them.
        var uncertain = (_globalUncertain && !_resynced.Contains(index)) || _uncertain.Contains(index);
        if (!hasPayload && uncertain && (!start || level != 0)) { reason = "Contatore non determinabile dopo un elemento precedente non recuperato; occorre una ripartenza esplicita al livello zero."; return Uncertain(index); }
        // An uncertain index starts from empty counters with no level written, so only level 0 is
        // reachable.
        var state = !uncertain && _counters.TryGetValue(index, out var old) ? old : new CounterState(new int?[style.Levels.Length], -1);
        // Levels may go only one deeper than the last written; after level 0, a level-2 marker is
        // refused.
        if (level > state.LastLevel + 1) return Uncertain(index);
        // Complete atomic state transitions prevent an exception from leaving
        // the shared multi-list counters half-assigned.
        var values = (int?[])state.Values.Clone();
        // Example: a stored 3 gives 4; an empty slot takes the level's StartFrom; a restart takes
        // the explicit start.
        var value = start ? explicitStart : values[level] is {} next ? next + 1 : style.Levels[level].Start;
        if (value > 1000000) return Uncertain(index);
        string? body;
        if (hasPayload) body = style.Levels[level].Format;
        else { values[level] = value; var pieces=new string[level+1]; for (var i=0;i<=level;i++){ if (values[i] is not {} current) return Uncertain(index); if(FormatCounters(style.Levels[i].Type,current) is not {} piece)return Uncertain(index);pieces[i]=piece;} body = FormatCounters(style.Levels[level].Format, pieces); if (body is null) return Uncertain(index); }
        // Prefixes that are empty or longer than 256 characters are refused before anything is
        // committed.
        var counters = body.Length; if (counters > 256 || counters == 0) return Uncertain(index);
        // Deeper levels are cleared so returning to them restarts from their StartFrom.
        values[level] = value; for (var stale = level + 1; stale < values.Length; stale++) values[stale] = null;
        _counters[index] = new CounterState(values, level);
        _uncertain.Remove(index); if (start && level == 0) _resynced.Add(index);
        LastRecoveredSource=(index, level, style.BaseStyleIndex >= 0 ? style.BaseStyleIndex : null);
        prefix = body + " "; reason = "";
        return true;
    }
    /// <summary>
    /// %s takes the counter after the previous reference (starting at 0), %N:s takes counter N, and
    /// %% is a literal percent. Example: "%s.%s" with ["2", "c"] gives "2.c". A malformed
    /// placeholder, an out-of-range counter or no placeholder gives null.
    /// </summary>
    private static string? FormatCounters(string format, string[] counters)
    {
        var result = new StringBuilder(); var used = 0; var nextImplicit = 0;
        for (var i = 0; i < format.Length; i++)
        {
            if (format[i] != '%') { result.Append(format[i]); continue; }
            if (i + 1 < format.Length && format[i+1]=='%'){result.Append('%');i++;continue;}
            var at = i + 1; var reference = nextImplicit;
            if (at < format.Length && char.IsAsciiDigit(format[at]))
            {
                var start = at; while (at < format.Length && char.IsAsciiDigit(format[at])) at++;
                if (!int.TryParse(format.AsSpan(start, at-start), NumberStyles.None, CultureInfo.InvariantCulture, out reference) || at >= format.Length || format[at++] != ':') return null;
            }
            if (at >= format.Length || format[at] != 's' || reference < 0 || reference >= counters.Length) return null;
            result.Append(counters[reference]); nextImplicit = reference + 1; i = at; used++;
        }
        return used >= 1 ? result.ToString() : null;
    }
    private static string? FormatCounters(string type, int value)
    {
        if (type == "rvlstDecimal") return value.ToString(CultureInfo.InvariantCulture);
        // Pads to two digits, so 5 becomes "05".
        if (type == "rvlstDecimalLeadingZero") return value.ToString("D2", CultureInfo.InvariantCulture);
        if (value < 1) return null;
        if (type is "rvlstLowerAlpha" or "rvlstUpperAlpha")
        {
            // Bijective base 26: 1 is A, 26 is Z, 27 is AA (26 gives A with 1 left, then 0 gives
            // A).
            var letters = ""; for (; value > 0; value /= 26) { value--; letters = (char)('A' + value % 26) + letters; }
            return type == "rvlstLowerAlpha" ? letters.ToLowerInvariant() : letters;
        }
        // Any other type name falls through to Roman numerals, uppercase unless rvlstLowerRoman,
        // for 1 to 3999.
        if (value > 3999) return null;
        var roman = new StringBuilder();
        // Greedy subtraction: 1994 gives M, CM, XC, IV, so MCMXCIV.
        foreach (var (numeral, text) in new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") }) for (; value >= numeral; value -= numeral) roman.Append(text);
        return type == "rvlstLowerRoman" ? roman.ToString().ToLowerInvariant() : roman.ToString();
    }
    /// <summary>
    /// Marks the index so its counters restart on its next marker, and reports failure.
    /// </summary>
    private bool Uncertain(int index) { _uncertain.Add(index); return false; }
}

/// <summary>A shared budget for subdocument paragraphs, runs and characters.</summary>
internal sealed class SubdocumentBudget
{
    public int ParagraphsUsed { get; private set; }
    public int RunsUsed { get; private set; }
    public int CharactersUsed { get; private set; }
    /// <summary>
    /// Limits are 4096 paragraphs, 32768 runs and 500000 characters; construction and Consume both
    /// keep the remainders from going negative.
    /// </summary>
    public int RemainingParagraphs => 4096 - ParagraphsUsed;
    public int RemainingRuns => 32768 - RunsUsed;
    public int RemainingCharacters => 500000 - CharactersUsed;
    public SubdocumentBudget(int paragraphs=0,int runs=0,int characters=0)
    {
        if (paragraphs<0||runs<0||characters<0||paragraphs>4096||runs>32768||characters>500000)throw new InvalidDataException("Contatori dei sottodocumenti non validi.");
        ParagraphsUsed=paragraphs;RunsUsed=runs;CharactersUsed=characters;
    }
    public void Consume(int paragraphs, int runs, int characters)
    {
        // All three amounts are checked before any is added, so a refused call leaves the budget
        // unchanged.
        if (paragraphs<0||runs<0||characters<0||paragraphs>RemainingParagraphs||runs>RemainingRuns||characters>RemainingCharacters) throw new InvalidDataException("Budget condiviso dei paragrafi, sequenze o caratteri dei sottodocumenti superato.");
        ParagraphsUsed += paragraphs; RunsUsed += runs; CharactersUsed += characters;
    }
}
