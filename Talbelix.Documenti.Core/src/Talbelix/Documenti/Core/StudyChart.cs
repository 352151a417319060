/*
 * Turns a numeric table, either delimited text or a document table, into x-axis values plus up to
 * twelve series, and writes a plain description of each series. Both Read overloads reduce their
 * input to InputRow lists of a line number and cell strings, then hand them to BuildTable.
 * BuildTable treats the first row as headers, parses every data cell through ParseNumber and asks
 * Describe for each series' summary. For text input, DetectDelimiter fixes the delimiter from the
 * first non-blank line and SplitLine splits every line with it. Every rule violation throws
 * InvalidDataException with a message naming the row.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Talbelix.Documenti.Core;

/// <summary>Interpreta un foglio numerico in serie e descrive il contenuto senza giudizi clinici.</summary>
public static partial class StudyChart
{
    /// <summary>
    /// Read(string) compares this limit against the string's character count.
    /// </summary>
    public const int MaximumFileBytes = 1024 * 1024;
    /// <summary>
    /// Counts data rows only, so the row checks allow one extra row for the headers.
    /// </summary>
    public const int MaximumPoints = 2_000;
    /// <summary>
    /// One x-axis column plus at most twelve series.
    /// </summary>
    private const int MaximumColumns = 13;

    public static StudyChartReport Read(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Length > MaximumFileBytes) throw new InvalidDataException("Dati oltre il limite di un megabyte.");
        var input = new List<InputRow>();
        // A leading byte-order mark is removed so it does not become part of the first header.
        using var reader = new StringReader(source.TrimStart('\uFEFF'));
        char? delimiter = null;
        // lineNumber also counts skipped blank lines, so error messages point to the physical
        // source line.
        for (var lineNumber = 1;; lineNumber++)
        {
            var rawLine = reader.ReadLine();
            if (rawLine is null) break;
            // Blank lines are skipped, except that once tab is the delimiter, a line containing
            // tabs is kept as a row of empty cells.
            if (string.IsNullOrWhiteSpace(rawLine) && (delimiter != '\t' || !rawLine.Contains('\t')))
                continue;
            // The first kept line, the header row, decides the delimiter for every later line.
            delimiter ??= DetectDelimiter(rawLine);
            input.Add(new(lineNumber, SplitLine(rawLine, delimiter.Value, lineNumber)));
            // The check runs after Add, so the header plus MaximumPoints data rows are accepted.
            if (input.Count > MaximumPoints + 1) throw new InvalidDataException($"Usa al massimo {MaximumPoints} punti.");
        }
        return BuildTable("Dati del grafico", input);
    }

    /// <summary>Converte una tabella RTF in serie.</summary>
    public static StudyChartReport Read(DocumentTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Exactly one label row is accepted, and it must be the first row.
        if (table.HeaderRowCount > 1) throw new InvalidDataException("Per ricavare il grafico occorre una tabella numerica con una singola riga di etichette.");
        if (!table.FirstRowHeader) throw new InvalidDataException("Segna come intestazione la prima riga della tabella numerica.");
        if (table.Rows.Count > MaximumPoints + 1) throw new InvalidDataException($"Usa al massimo {MaximumPoints} punti.");
        var input = new List<InputRow>(table.Rows.Count);
        foreach (var row in table.Rows)
        {
            if (row.Cells.Count > MaximumColumns) throw new InvalidDataException("Usa una colonna per le ascisse e al massimo dodici serie.");
            var cells = new List<string>(row.Cells.Count);
            foreach (var cell in row.Cells)
            {
                // Merged cells, cells with several paragraphs and runs carrying raw RTF are
                // rejected; input.Count + 1 is the 1-based number of the row being read.
                if (cell.RowSpan != 1 || cell.ColumnSpan != 1 || cell.Paragraphs.Count > 1 || cell.Paragraphs.Any(paragraph => paragraph.EffectiveRuns.Any(run => run.RawRtfText is not null)))
                    throw new InvalidDataException($"Riga {input.Count + 1}. Usa celle individuali con un solo valore o un’intestazione.");
                // A cell with no paragraph becomes an empty string, which BuildTable later treats
                // as a missing value.
                cells.Add(cell.Paragraphs.FirstOrDefault()?.Text.Trim() ?? "");
            }
            // Table rows have no source line, so the 1-based row position is used instead.
            input.Add(new(input.Count + 1, cells.ToArray()));
        }
        return BuildTable(string.IsNullOrWhiteSpace(table.Caption) ? "Dati della tabella" : table.Caption.Trim(), input);
    }

    private static StudyChartReport BuildTable(string title, List<InputRow> input)
    {
        if (input.Count < 2) throw new InvalidDataException("Servono una riga di intestazioni e almeno una riga di dati.");
        var headers = input[0].Cells;
        // Two to thirteen columns give one x column and one to twelve series.
        if (headers.Length is < 2 or > MaximumColumns)
            throw new InvalidDataException("Usa una prima colonna per le ascisse e tra una e dodici serie.");
        // Duplicate names are compared case-insensitively, and a header that parses as a number is
        // rejected, which catches tables whose first row is already data.
        if (headers.Any(IsInvalidHeader) || headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headers.Length)
            throw new InvalidDataException("Scrivi nella prima riga nomi di colonne distinti, fino a 120 caratteri. Puoi aggiungere le unità tra parentesi.");
        var x = new Value[input.Count - 1];
        var series = Enumerable.Range(1, headers.Length - 1).Select(_ => new Value?[x.Length]).ToArray();
        var points = new StudyChartPoint[x.Length];
        for (var row = 0; row < x.Length; row++)
        {
            var source = input[row + 1];
            if (source.Cells.Length != headers.Length) throw new InvalidDataException($"Riga {source.SourceLine}. Attese {headers.Length} colonne, trovate {source.Cells.Length}.");
            x[row] = ParseNumber(source.Cells[0], source.SourceLine, headers[0]);
            var readings = new string?[series.Length];
            for (var column = 0; column < series.Length; column++)
            {
                var cell = source.Cells[column + 1];
                // An empty series cell leaves null as a missing value; an empty x cell fails in
                // ParseNumber because the pattern needs digits.
                if (cell.Length > 0)
                {
                    series[column][row] = ParseNumber(cell, source.SourceLine, headers[column + 1]);
                    readings[column] = series[column][row]!.Reading;
                }
            }
            // Each point keeps the normalized readings, with null where the series has no value.
            points[row] = new(x[row].Reading, Array.AsReadOnly(readings));
        }
        // Strictly increasing x is required; for x = 1, 2, 2 this is false, and the note below
        // reports repeated abscissas.
        var progression = x.Length > 1 && Enumerable.Range(1, x.Length - 1).All(row => x[row].Number > x[row - 1].Number);
        var repeated = x.Select(value => value.Number).Distinct().Count() != x.Length;
        // Conditions are tested in order: a single point first, then increasing order, then
        // repeats, then any other order.
        var note = x.Length == 1 ? "Un solo punto." : progression ? "Ascisse in ordine crescente." : repeated ? "Ascisse ripetute. I punti seguono l’ordine della fonte." : "Ascisse fuori ordine crescente. I punti seguono l’ordine della fonte.";
        var parsedSeries = Enumerable.Range(0, series.Length).Select(column => new StudyChartSeries(headers[column + 1], Describe(headers[column + 1], headers[0], x, series[column], progression))).ToArray();
        return new(title, headers[0], note, Array.AsReadOnly(parsedSeries), Array.AsReadOnly(points));
    }

    private static bool IsInvalidHeader(string header) =>
        header.Length is 0 or > 120 || header.Any(char.IsControl) || NumberPattern().IsMatch(header);

    private static string Describe(string label, string xLabel, Value[] x, Value?[] points, bool progression)
    {
        // Indices of the rows where this series has a value.
        var available = Enumerable.Range(0, points.Length).Where(index => points[index] is not null).ToArray();
        if (available.Length == 0) return $"{label}. Nessun valore.";
        // MinBy and MaxBy return the earliest index among tied values, and Point then reports how
        // many points share that value.
        var first = available.MinBy(index => points[index]!.Number);
        var last = available.MaxBy(index => points[index]!.Number);
        var missing = points.Length - available.Length;
        // For values 5, 3, 3 the minimum reads "3, punto 2, …" followed by "Presente in 2 punti.".
        string Point(int index) => $"{points[index]!.Reading}, punto {index + 1}, {xLabel} {x[index].Reading}" +
            (available.Count(point => points[point]!.Number == points[index]!.Number) == 1 ? "." : $". Presente in {available.Count(point => points[point]!.Number == points[index]!.Number)} punti.");
        var text = $"{label}. Valori disponibili {available.Length} su {points.Length}.\n" +
            $"Minimo osservato {Point(first)}\nMassimo osservato {Point(last)}";
        // The trend is described only when every row has a value, there are at least two, and x
        // strictly increases.
        if (available.Length < 2 || missing > 0 || !progression)
        {
            var reason = available.Length < 2 ? "servono almeno due valori" : missing > 0 ? "la serie contiene dati mancanti" : "le ascisse non sono strettamente crescenti";
            return text + $"\nAndamento dei punti non descritto. {reason}.";
        }
        var hasRise = false;
        var hasFall = false;
        // missing is zero on this path, so every element of points is non-null.
        for (var index = 1; index < points.Length; index++)
        {
            hasRise |= points[index]!.Number > points[index - 1]!.Number;
            hasFall |= points[index]!.Number < points[index - 1]!.Number;
        }
        // For 1, 2, 2 only hasRise is set and the series "cresce o resta stabile"; for 1, 2, 1
        // both flags are set.
        var direction = hasRise && hasFall ? "comprende aumenti e diminuzioni" : hasRise ? "cresce o resta stabile" : hasFall ? "diminuisce o resta stabile" : "resta stabile";
        return text + $"\nNei punti misurati la serie {direction}.";
    }

    private static Value ParseNumber(string value, int line, string label)
    {
        // Accepts a comma or a dot as the decimal mark, an optional exponent and no thousands
        // separators.
        if (value.Length > 64 || !NumberPattern().IsMatch(value))
            throw new InvalidDataException($"Riga {line}, {label}. Inserisci un numero con virgola o punto decimale e senza separatori delle migliaia.");
        // FitsDecimalReading screens the digit count and scale before decimal.TryParse; the comma
        // becomes a dot for the invariant culture.
        if (!FitsDecimalReading(value) || !decimal.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            throw new InvalidDataException($"Riga {line}, {label}. Numero oltre il limite di precisione decimale.");
        // The displayed reading always uses a comma as the decimal mark and keeps any exponent as
        // written.
        return new(value.Replace('.', ','), number);
    }

    /// <summary>
    /// Estimates the significant digits and the decimal scale the text would need; for "1.50e1",
    /// digits "150" trim to "15", scale = 2 − 1 − 1 = 0, and the value fits.
    /// </summary>
    private static bool FitsDecimalReading(string value)
    {
        var exponentIndex = value.IndexOfAny(['e', 'E']);
        var exponent = 0;
        // Exponents outside −64..64 are refused before any digit counting.
        if (exponentIndex >= 0 && (!int.TryParse(value.AsSpan(exponentIndex + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent) || exponent is < -64 or > 64))
            return false;
        var unsigned = (exponentIndex < 0 ? value : value[..exponentIndex]).TrimStart('+', '-');
        var separator = unsigned.IndexOfAny(['.', ',']);
        var digits = unsigned.Replace(".", "", StringComparison.Ordinal).Replace(",", "", StringComparison.Ordinal).TrimStart('0');
        // A value made only of zeros, such as "0,000", always fits.
        if (digits.Length == 0) return true;
        var trimmedDigits = digits.TrimEnd('0');
        // Scale is the digits after the separator, minus the exponent, minus the trailing zeros
        // dropped from digits.
        var scale = (separator < 0 ? 0 : unsigned.Length - separator - 1) - exponent - (digits.Length - trimmedDigits.Length);
        // Limits the significant digits, the decimal places and the integer digits to 28 each.
        return trimmedDigits.Length <= 28 && scale <= 28 && trimmedDigits.Length - scale is <= 28;
    }

    [GeneratedRegex(@"^[+-]?(?:[0-9]+(?:[.,][0-9]+)?|[.,][0-9]+)(?:[eE][+-]?[0-9]+)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex NumberPattern();

    /// <summary>
    /// Delimiter characters inside double quotes are ignored; tab wins over semicolon, and comma is
    /// the fallback.
    /// </summary>
    private static char DetectDelimiter(string line)
    {
        var quoted = false;
        var hasTab = false;
        var hasSemicolon = false;
        foreach (var character in line)
        {
            if (character == '"') quoted = !quoted;
            if (!quoted)
            {
                hasTab |= character == '\t';
                hasSemicolon |= character == ';';
            }
        }
        if (hasTab) return '\t';
        return hasSemicolon ? ';' : ',';
    }

    /// <summary>
    /// Leading spaces before each field are skipped; a trailing delimiter adds a final empty field.
    /// </summary>
    private static string[] SplitLine(string line, char delimiter, int number)
    {
        var columns = new List<string>();
        var start = 0;
        while (true)
        {
            while (start < line.Length && line[start] == ' ') start++;
            var end = start;
            while (end < line.Length && line[end] != delimiter) end++;
            string value;
            // A quoted field ends at the first single quote mark, and a doubled quote mark inside
            // it stands for one literal quote mark.
            if (start < line.Length && line[start] == '"')
            {
                var builder = new StringBuilder();
                end = start + 1;
                while (end < line.Length)
                {
                    if (line[end] != '"') { builder.Append(line[end++]); continue; }
                    if (end + 1 < line.Length && line[end + 1] == '"') { builder.Append('"'); end += 2; continue; }
                    break;
                }
                // Reaching the end of the line means the closing quote was never found.
                if (end == line.Length) throw new InvalidDataException($"Riga {number}. Virgolette non chiuse sulla stessa riga.");
                end++;
                while (end < line.Length && line[end] == ' ') end++;
                // Only spaces may sit between the closing quote and the next delimiter.
                if (end < line.Length && line[end] != delimiter) throw new InvalidDataException($"Riga {number}. Testo dopo le virgolette di chiusura.");
                value = builder.ToString().Trim();
            }
            else
            {
                value = line[start..end].Trim();
                // An unquoted field may not contain a quote mark anywhere.
                if (value.Contains('"')) throw new InvalidDataException($"Riga {number}. Virgolette non valide nel campo.");
            }
            columns.Add(value);
            if (columns.Count > MaximumColumns) throw new InvalidDataException($"Riga {number}. Troppe colonne per un grafico.");
            // The loop ends once a field reaches the end of the line; otherwise it continues after
            // the delimiter.
            if (end == line.Length) break;
            start = end + 1;
        }
        return columns.ToArray();
    }

    private sealed record InputRow(int SourceLine, string[] Cells);
    /// <summary>
    /// Reading is the display text; Number is the parsed value used for comparisons.
    /// </summary>
    private sealed record Value(string Reading, decimal Number);
}
