/*
 * Turns index hit locations into short numbered labels that show each hit in its paragraph. Each
 * location is checked against the paragraph's text, and its UTF-16 offsets are mapped onto
 * text-element (grapheme) boundaries, which are computed once per paragraph. Slice then widens the
 * hit on both sides within character and element limits.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Talbelix.Documenti.Core;

public static class DocumentIndexContext
{
    public const int MaximumContextCharacters = 512;
    public const int MaximumLabelCharacters = 640;

    public static IReadOnlyList<string> Describe(
        DocumentContent source,
        IReadOnlyList<DocumentIndexLocation> locations)
    {
        DocumentModel.Validate(source);
        ArgumentNullException.ThrowIfNull(locations);
        // Totals are checked before any work, so oversized requests fail early; paragraph lengths
        // are summed as long to avoid overflow.
        if (locations.Count > 10000 || source.Paragraphs.Sum(paragraph => (long)paragraph.Text.Length) > 2_000_000L)
            throw new InvalidDataException("Contesti dell’indice oltre i limiti: scegliere una sottovoce più specifica.");

        Dictionary<int, int[]> starts = new();
        string[] result = new string[locations.Count];
        for (int i = 0; i < locations.Count; i++)
        {
            DocumentIndexLocation location = locations[i];
            if (location is null || location.ParagraphIndex < 0 ||
                location.ParagraphIndex >= source.Paragraphs.Count ||
                location.Utf16Index < 0 || location.Length is < 0 or > 256)
                throw new InvalidDataException("Posizione del contesto dell’indice non valida.");
            string text = source.Paragraphs[location.ParagraphIndex].Text;
            // The end check is written as Utf16Index > Length - location.Length so the sum can't
            // overflow, and it must run before Substring can throw.
            if (location.Utf16Index > text.Length - location.Length ||
                location.Length > 0 && text.Substring(location.Utf16Index, location.Length) != location.Text)
                throw new InvalidDataException("Il testo del contesto non corrisponde alla destinazione.");
            if (!starts.TryGetValue(location.ParagraphIndex, out int[]? paragraphStarts))
            {
                // Decoding every rune first rejects lone surrogates, which
                // ParseCombiningCharacters would otherwise accept without error.
                for (int j = 0; j < text.Length;)
                {
                    if (Rune.DecodeFromUtf16(text.AsSpan(j), out _, out int runeLength) != OperationStatus.Done)
                        throw new InvalidDataException("Contesto con Unicode incompleto.");
                    j += runeLength;
                }
                paragraphStarts = StringInfo.ParseCombiningCharacters(text);
                starts.Add(location.ParagraphIndex, paragraphStarts);
            }
            int start = location.Utf16Index == text.Length
                ? paragraphStarts.Length : Array.BinarySearch(paragraphStarts, location.Utf16Index);
            int end = location.Utf16Index + location.Length;
            int finish = end == text.Length ? paragraphStarts.Length : Array.BinarySearch(paragraphStarts, end);
            if (start < 0 || finish < 0)
                throw new InvalidDataException("Il contesto spezza una sequenza Unicode: ripetere la ricerca.");
            string context = Slice(text, paragraphStarts, start, finish);
            result[i] = "Occorrenza " + (i + 1).ToString(CultureInfo.InvariantCulture) +
                ". Paragrafo " + (location.ParagraphIndex + 1).ToString(CultureInfo.InvariantCulture) +
                ". " + context;
            // The prefix and the context can together pass 640 characters even though the context
            // alone is capped at 512 plus two ellipses.
            if (result[i].Length > MaximumLabelCharacters)
                throw new InvalidDataException("Etichetta dell’indice oltre limite.");
        }
        return Array.AsReadOnly(result);
    }

    private static string Slice(string text, int[] starts, int index, int end)
    {
        if (text.Length == 0) return "Paragrafo vuoto.";
        // right is at least one element past index, so an empty hit still shows its own element,
        // except at the very end of the text.
        int left = index; int right = Math.Max(end, Math.Min(index + 1, starts.Length));
        int Start(int value) => value >= starts.Length ? text.Length : starts[value];
        // If the hit alone spans more than 512 characters, a fixed notice replaces it rather than
        // cutting inside a text element.
        if (Start(right) - Start(left) > MaximumContextCharacters)
            return "[Sequenza Unicode troppo lunga per il contesto]";
        // Adds at most 30 elements of lead-in, stopping before the lead-in would pass 128
        // characters.
        for (int attempts = 0; left > 0 && attempts < 30; left--, attempts++)
            if (Start(index) - Start(left - 1) > 128) break;
        // Widens to the right one element at a time, up to 100 elements in the window, while the
        // whole window stays within 512 characters.
        while (right < starts.Length && right - left < 100 && Start(right + 1) - Start(left) <= MaximumContextCharacters)
            right++;
        StringBuilder builder = new(text[Start(left)..Start(right)].Length);
        foreach (char character in text[Start(left)..Start(right)])
            builder.Append(char.IsControl(character) ? ' ' : character);
        // Control characters became spaces above; ellipses mark whichever sides were cut short.
        return (left > 0 ? "…" : "") + builder + (right < starts.Length ? "…" : "");
    }
}

/// <summary>
/// ParagraphIndex, Utf16Index and Length place the link's own text; the target is given both as a
/// paragraph index and as a bookmark name.
/// </summary>
public sealed record DocumentIndexLink(
    int ParagraphIndex, int Utf16Index, int Length,
    int TargetParagraphIndex, string TargetBookmark, bool CrossReference);

public sealed record DocumentIndexLinkProjection(
    bool HasManagedIndex,
    IReadOnlyList<DocumentIndexLink> Links,
    IReadOnlyDictionary<int, string> Targets,
    IReadOnlyList<string> Warnings);
