/*
 * Tab stops for a paragraph are read from DOCX tab elements or from HTML JSON metadata, checked
 * against one shared set of limits, and resolved from either detailed or legacy formatting. Both
 * parsers return null when their source is absent, so callers can tell "no tab data" from an empty
 * list. Skipped or invalid entries go into the caller's message list instead of failing, except
 * when a DOCX paragraph exceeds the stop limit.
 */
namespace Talbelix.Documenti.Core;

/// <summary>Utilità centralizzate per tabulazioni detailed/legacy e loro metadati.</summary>
public static class DocumentTabStops
{
    public const int MaximumStops = 128;

    /// <summary>
    /// Detailed stops take priority. Legacy positions become left-aligned stops without a leader,
    /// and with neither present the result is an empty list.
    /// </summary>
    public static IReadOnlyList<ParagraphTabStop> Effective(ParagraphFormatting f) => f.DetailedTabStops ?? f.TabStops?.Select(p => new ParagraphTabStop(p, TabStopAlignment.Left, TabStopLeader.None)).ToArray() ?? [];

    public static void Validate(IReadOnlyList<ParagraphTabStop> stops)
    {
        // An empty list passes. The ceiling of 10000 equals the DOCX ceiling of 200000 after
        // division by 20, so parsed DOCX stops stay inside it.
        if (stops.Count > MaximumStops || stops.Any(p => p is null || !double.IsFinite(p.Position) || p.Position < 0 || p.Position > 10000 || !Enum.IsDefined(p.Alignment) || !Enum.IsDefined(p.Leader))) throw new InvalidDataException("Posizioni o proprietà delle tabulazioni non valide.");
        // Each position must be strictly greater than the previous one, so both duplicates and
        // unsorted input are rejected; for example 36, 72, 72 fails at the third entry.
        for (var i = 1; i < stops.Count; i++) if (stops[i].Position <= stops[i - 1].Position) throw new InvalidDataException("Le posizioni delle tabulazioni devono essere distinte e crescenti.");
    }

    internal static IReadOnlyList<ParagraphTabStop>? ParseDocxTabs(System.Xml.Linq.XElement? tabs, System.Xml.Linq.XNamespace w, List<string> messages)
    {
        if (tabs is null) return null;
        var result = new List<ParagraphTabStop>();
        foreach (var element in tabs.Elements(w + "tab"))
        {
            var value = (string?)element.Attribute(w + "val") ?? "left";
            // A missing or unparsable pos attribute skips only this element, with a message, and
            // parsing goes on.
            if (!double.TryParse((string?)element.Attribute(w + "pos"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var position) || !double.IsFinite(position) || position < 0 || position > 200000) { messages.Add("Posizione di tabulazione DOCX non supportata, omessa."); continue; }
            // DOCX positions are in twentieths of a point; for example pos="720" becomes 36.
            position /= 20d;
            // "clear" drops an earlier stop at the same position within this element. Exact
            // equality works because identical attribute text always yields the same double.
            if (value == "clear") { result.RemoveAll(p => p.Position == position); continue; }
            TabStopAlignment? alignment = value switch { "left" => TabStopAlignment.Left, "right" => TabStopAlignment.Right, "center" => TabStopAlignment.Center, "decimal" => TabStopAlignment.Decimal, _ => null };
            if (alignment is null) { messages.Add("Allineamento di tabulazione DOCX non supportato, omesso."); continue; }
            var leaderValue = (string?)element.Attribute(w + "leader") ?? "none";
            TabStopLeader? leader = leaderValue switch { "none" => TabStopLeader.None, "dot" => TabStopLeader.Dots, "hyphen" => TabStopLeader.Dashes, "underscore" => TabStopLeader.Underline, _ => null };
            // An unknown leader keeps the stop and falls back to no leader, unlike an unknown
            // alignment, which drops the stop.
            if (leader is null) { messages.Add("Riempimento di tabulazione DOCX non supportato, omesso."); leader = TabStopLeader.None; }
            // A later stop at the same position replaces the earlier one, so the limit check below
            // counts distinct positions only.
            result.RemoveAll(p => p.Position == position);
            if (result.Count >= MaximumStops) throw new InvalidDataException("Troppe tabulazioni nel paragrafo DOCX.");
            result.Add(new(position, alignment.Value, leader.Value));
        }
        // Sorted here because the order of the XML elements need not be ascending.
        return result.OrderBy(p => p.Position).ToArray();
    }

    internal static IReadOnlyList<ParagraphTabStop>? ParseHtmlTabs(string? text, List<string> messages)
    {
        if (text is null) return null;
        // Over-length text, malformed JSON, a literal null and a validation failure all end in the
        // catch below and yield null. Other exception types propagate.
        try { if (text.Length > 32768) throw new InvalidDataException("Metadati tabulazioni troppo lunghi."); var value = System.Text.Json.JsonSerializer.Deserialize<ParagraphTabStop[]>(text, new System.Text.Json.JsonSerializerOptions { MaxDepth = 8 }) ?? throw new InvalidDataException("Tabulazioni vuote."); Validate(value); return value; }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException) { messages.Add("Metadati delle tabulazioni HTML non validi, omessi."); return null; }
    }
}
