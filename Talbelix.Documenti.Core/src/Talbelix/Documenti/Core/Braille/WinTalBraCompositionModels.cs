/*
 * Imports page grid settings from an INI-style composition model. It keeps only the keys of the
 * Formato section and requires Formato, File and Interpreta sections to exist. It validates rows,
 * cells per line, first page number, pages per volume and the out-of-margin flag, then applies
 * them to a copy of the current layout. It returns the new model, a lowercase SHA-256 of the raw
 * bytes and review notes joined by line feeds.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>Importa l’impostazione della griglia da un modello di composizione WinTalBra.</summary>
public static class WinTalBraCompositionModels
{
    public static WinTalBraCompositionImport Read(Stream source, BrailleCompositionModel current)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(current);
        // The buffer is one byte larger than 128 KiB, so a full read proves the file is too long.
        byte[] bytes = new byte[128 * 1024 + 1]; int length = source.ReadAtLeast(bytes, bytes.Length, false);
        if (length == 0 || length > 128 * 1024) throw new BraillePreparationException("Il modello WinTalBra deve avere da 1 byte a 128 KiB.");
        var content = bytes.AsSpan(0, length);
        var values = ReadSettings(content);
        // Missing or out-of-range values throw. For example "202_caratteriPerRiga=3" is below the
        // minimum of 4 and is rejected.
        int rows = ReadNumber("201_righePerPagina", 3, 100), cells = ReadNumber("202_caratteriPerRiga", 4, 200), first = ReadNumber("204_numeroPrimaPagina", 0, 1_000_000);
        // Pages per volume falls back to the current model when the key is absent. The 203 flag
        // must parse as a boolean, so a missing or non-boolean value throws.
        int volume = ReadNumber("218_pagineVolume", 1, 1_000, current.PagesPerVolume), gap = values.TryGetValue("203_spazioPerPuntoFuoriMargine", out string? rawGap) && bool.TryParse(rawGap, out bool hasGap) ? (hasGap ? 1 : 0) : throw new BraillePreparationException("Impostazione WinTalBra 203 non valida. Serve un valore vero o falso.");
        // When 203 is true one extra cell becomes a left margin: 32 cells become CellsPerLine 33
        // with LeftMargin 1, keeping 32 usable cells. A first page of 0 keeps the current first
        // page number.
        var layout = current.Layout with { CellsPerLine = cells + gap, LinesPerPage = rows, LeftMargin = gap, RightMargin = 0, FirstPageNumber = first == 0 ? current.Layout.FirstPageNumber : first };
        var model = BrailleCompositionModels.Create(layout, current.Structure, volume, current.VolumeFrontMatter);
        var notes = new List<string> { $"Griglia importata: {cells + gap} celle per {rows} righe. Colonne riservate fuori margine: {gap}.", first == 0 ? $"Prima pagina conservata a {layout.FirstPageNumber}. Il valore 0 di WinTalBra richiede di verificare quando compare il numero sulla prima pagina." : $"Numerazione iniziale importata: {first}. Verifica la posizione del numero nell’anteprima.", values.ContainsKey("218_pagineVolume") ? $"Massimo importato: {volume} pagine per volume." : $"Massimo attuale conservato: {volume} pagine per volume. Il modello di origine non lo specifica.", "Mantiene le scelte Syvolor per numeri di pagina, indice, note, sillabazione, margini verticali e fronte/retro.", "Verifica in anteprima lo stile Braille, le marcature Italbra e la composizione del fascicolo. La coda e la tabella della stampante si scelgono separatamente." };
        // The reserved-column note goes at index 3, after the grid, page-number and volume notes.
        if (hasGap) {
            notes.Insert(
                3,
                "La colonna riservata serve a conservare la larghezza del testo. I marcatori automatici in quella colonna richiedono revisione."
            );
        }
        return new(model, Convert.ToHexStringLower(SHA256.HashData(content)), string.Join("\n", notes));

        // With no fallback, a missing key leaves raw null; TryParse then fails and the error names
        // the first three characters of the key, such as "201".
        int ReadNumber(
            string name,
            int minimum,
            int maximum,
            int? fallback = null
        )
        {
            if (!values.TryGetValue(name, out string? raw) && fallback is not null) return fallback.Value;
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits pass.
            if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < minimum || value > maximum) throw new BraillePreparationException($"Impostazione WinTalBra {name[..3]} assente o fuori dai limiti.");
            return value;
        }
    }

    /// <summary>
    /// Returns the Formato keys and values, with case-insensitive keys and values trimmed at the
    /// first '='.
    /// </summary>
    private static Dictionary<string, string> ReadSettings(ReadOnlySpan<byte> content)
    {
        string text;
        try
        {
            // A UTF-8 byte order mark selects strict UTF-8 without the mark; any other input is
            // decoded as code page 1252.
            text = content.StartsWith<byte>([0xef, 0xbb, 0xbf])
                ? new UTF8Encoding(false, true).GetString(content[3..])
                : CodePagesEncodingProvider.Instance.GetEncoding(1252)!.GetString(content);
        }
        catch (DecoderFallbackException exception)
        {
            throw new BraillePreparationException(
                "Codifica UTF-8 del modello WinTalBra non valida.",
                exception
            );
        }
        // Tabs and line breaks are the only control characters allowed.
        if (text.Any(character => char.IsControl(character) && character is not ('\t' or '\n' or '\r'))) throw new BraillePreparationException("Il modello WinTalBra contiene caratteri di controllo non ammessi.");
        var sections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StringReader(text);
        string? line, section = null;
        while ((line = reader.ReadLine()) is not null)
        {
            // Blank lines and lines starting with '#' or ';' are comments.
            line = line.Trim(); if (line.Length == 0 || line[0] is '#' or ';') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                section = line[1..^1];
                // Any section name may appear only once, including sections whose keys are
                // ignored.
                if (!sections.Add(section)) throw new BraillePreparationException("Il modello WinTalBra contiene una sezione ripetuta.");
                continue;
            }
            // Keys before the first section or in other sections are skipped without checks.
            if (!string.Equals(section, "Formato", StringComparison.OrdinalIgnoreCase)) continue;
            int index = line.IndexOf('=');
            // An '=' at position 0 (empty key) or a key repeated in any letter case is rejected.
            if (index < 1 || !values.TryAdd(line[..index].Trim(), line[(index + 1)..].Trim())) throw new BraillePreparationException("Impostazione duplicata o malformata nella sezione Formato del modello WinTalBra.");
        }
        if (!sections.Contains("Formato") || !sections.Contains("File") || !sections.Contains("Interpreta")) throw new BraillePreparationException("Il file INI non contiene le sezioni di un modello di composizione WinTalBra.");
        return values;
    }
}
