/*
 * Parses and checks per-table Braille column widths chosen by the user. Parse reads one width list
 * from free text. Canonical validates a set of choices keyed by table id and returns them sorted
 * with copied lists, or null when there are none. ValidateForSource runs Canonical, then checks
 * each choice against the document's tables and, when given, the usable line width.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Talbelix.Documenti.Core.Braille;

public static class BrailleTableWidths
{
    /// <summary>
    /// Separators are spaces, tabs, line breaks, commas and semicolons, and empty entries are
    /// dropped. NumberStyles.None admits digits only. For example, "8, 12;20" with three columns
    /// gives 8, 12, 20, while "8 +12 20" fails on the sign.
    /// </summary>
    public static IReadOnlyList<int> Parse(string text, int logicalColumns)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > 4096 || logicalColumns is < 1 or > 12) throw new BraillePreparationException("Larghezze oltre il limite del profilo a colonne.");
        string[] parts = text.Split([' ', '\t', '\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != logicalColumns) throw new BraillePreparationException($"Indicare esattamente {logicalColumns} larghezze, una per colonna logica.");
        var values = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out values[i]) || values[i] is < 1 or > 200)
                throw new BraillePreparationException("Ogni larghezza deve essere un intero da1a200celle, senza segni o decimali.");
        return Array.AsReadOnly(values);
    }

    public static IReadOnlyDictionary<string, IReadOnlyList<int>>? Canonical(IReadOnlyDictionary<string, IReadOnlyList<int>>? choices)
    {
        if (choices is null or { Count: 0 }) return null;
        if (choices.Count > 64) throw new BraillePreparationException("Massimo sessantaquattro scelte di larghezze per progetto.");
        // Ordinal sorting gives the same order for the same keys whatever order or comparer the
        // input used, and ToArray detaches the lists from the caller's own.
        var result = new SortedDictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal);
        foreach (var item in choices)
        {
            if (string.IsNullOrWhiteSpace(item.Key) || item.Key.Length > 512 || item.Value is not { Count: >= 1 and <= 12 }
                || item.Value.Any(value => value is < 1 or > 200))
                throw new BraillePreparationException("Scelta di larghezze non valida: identificativo presente, da1a12interi di1..200celle.");
            result.Add(item.Key, Array.AsReadOnly(item.Value.ToArray()));
        }
        return new ReadOnlyDictionary<string, IReadOnlyList<int>>(result);
    }

    public static void ValidateForSource(DocumentContent source, IReadOnlyDictionary<string, IReadOnlyList<int>>? choices, int? usableCells = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        var agreed = Canonical(choices);
        // With no choices the source tables are not inspected at all.
        if (agreed is null) return;
        // Table ids must be unique under ordinal comparison, because ToDictionary throws on a
        // duplicate key.
        var tables = (source.Tables ?? []).ToDictionary(t => t.Id, StringComparer.Ordinal);
        foreach (var item in agreed)
        {
            if (!tables.TryGetValue(item.Key, out DocumentTable? table)) throw new BraillePreparationException("Una scelta di larghezza si riferisce a una tabella assente. Rimuovere la scelta obsoleta prima di proseguire.");
            int columns;
            try { columns = DocumentTableLayout.Analyze(table).ColumnCount; }
            catch (InvalidDataException ex) { throw new BraillePreparationException("Geometria della tabella non valida per le larghezze personali.", ex); }
            if (columns != item.Value.Count) throw new BraillePreparationException($"Tabella {item.Key}: la scelta non contiene una larghezza per ciascuna delle {columns} colonne logiche.");
            // Adjacent columns are separated by two cells. For example, widths 10, 15 and 20 need
            // 45 + 2 × 2 = 49 cells, so a usableCells of 40 fails. Without usableCells only the
            // column count is checked.
            if (usableCells is { } usable && item.Value.Sum() + 2 * (columns - 1) > usable)
                throw new BraillePreparationException($"Tabella {item.Key}: larghezze e separazioni superano le {usable} celle utili. Nessun ripiego automatico.");
        }
    }
}
