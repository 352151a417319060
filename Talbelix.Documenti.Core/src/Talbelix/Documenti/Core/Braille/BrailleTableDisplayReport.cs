/*
 * Turns a paginated Braille document's warnings and column-table evidence into the lines shown to
 * the user. ForDisplay first bounds the warnings, and returns them as they are when there are no
 * tables. Otherwise it validates table identities and each table's measures, formula markers and
 * source segments, throwing BraillePreparationException on any breach. It then drops warnings
 * found in the prebuilt ObsoleteMessages set and appends one summary sentence per table, in table
 * order.
 */
namespace Talbelix.Documenti.Core.Braille;

public static class BrailleTableDisplayReport
{
    /// <summary>
    /// Built once when the type initializes; lookups are ordinal, so only warnings with exactly the
    /// same text are removed.
    /// </summary>
    private static readonly HashSet<string> ObsoleteTableWarnings = ObsoleteMessages();

    public static IReadOnlyList<string> ForDisplay(PaginatedBraille document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A null list fails the pattern and throws, as do more than 100,000 entries, any null
        // entry or over 1,000,000 characters in total; lengths are summed as long so the total
        // cannot overflow.
        if (document.Warnings is not { Count: <= 100_000 } warnings
            || warnings.Any(static warning => warning is null)
            || warnings.Sum(static warning => (long)warning.Length) > 1_000_000L)
        {
            throw new BraillePreparationException("Avvisi Braille assenti o oltre i limiti del riepilogo.");
        }
        var tables = document.ColumnTables;
        // With no tables the warnings come back unfiltered, so obsolete table messages stay in the
        // list.
        if (tables is null or { Count: 0 })
        {
            return warnings;
        }
        // Allows at most 64 tables, each with a non-blank id of up to 512 characters; ids must
        // differ under ordinal comparison, so "A" and "a" count as distinct.
        if (tables.Count > 64
            || tables.Any(static table => table is null
                || string.IsNullOrWhiteSpace(table.TableId)
                || table.TableId.Length > 512)
            || tables.Select(static table => table.TableId).Distinct(StringComparer.Ordinal).Count() != tables.Count)
        {
            throw new BraillePreparationException("Identità tabellari assenti, duplicate o oltre i limiti del riepilogo.");
        }

        var display = warnings.Where(static warning => !ObsoleteTableWarnings.Contains(warning)).ToList();
        for (var table = 0; table < tables.Count; table++)
        {
            var evidence = tables[table];
            var widths = evidence.ColumnWidths;
            var mathematics = evidence.Mathematics;
            var provenance = evidence.SourceSegments;
            // Each table needs 1 to 12 widths of 1 to 200 cells and a gap of exactly 2; marker and
            // segment lists may be null, but when present they hold at most 100,000 non-null items
            // with positions of at least 1, and markers must carry the fixed profile id.
            if (widths is null
                || widths.Count is < 1 or > 12
                || widths.Any(static width => width is < 1 or > 200)
                || evidence.Gap != 2
                || mathematics is { Count: > 100_000 }
                || provenance is { Count: > 100_000 }
                || mathematics?.Any(static marker => marker is null
                    || marker.ProfileId != "it-math-monza-subset-0.2"
                    || marker.Row < 1
                    || marker.Column < 1
                    || marker.Paragraph < 1) == true
                || provenance?.Any(static segment => segment is null
                    || segment.Row < 1
                    || segment.Column < 1
                    || segment.Paragraph < 1
                    || segment.Segment < 1) == true)
            {
                throw new BraillePreparationException("Misure o provenienza tabellare non valide per il riepilogo.");
            }
            // Counts paragraphs split into several segments: segments at (1,1,1), (1,1,1) and
            // (2,1,1) form one group of two, so continuations is 1.
            var continuations = provenance is null
                ? 0
                : provenance.GroupBy(segment => (segment.Row, segment.Column, segment.Paragraph))
                    .Count(static group => group.Count() > 1);
            // The flags are nullable; only an explicit true counts, so null reads as no merges.
            var merges = evidence.HorizontalMergesEnabled == true && evidence.VerticalMergesEnabled == true
                ? "Unioni orizzontali e verticali."
                : evidence.HorizontalMergesEnabled == true ? "Unioni orizzontali."
                : evidence.VerticalMergesEnabled == true ? "Unioni verticali." : "Celle senza unioni.";
            // Tables are numbered from 1, and widths are joined with ", ", so widths 10, 8 and 12
            // print as "10, 8, 12".
            display.Add(
                $"Tabella {table + 1}: {widths.Count} colonne. "
                + $"Larghezze {(evidence.UserWidths == true ? "personali" : "automatiche")} in celle: "
                + $"{string.Join(", ", widths)}. {merges} "
                + (evidence.RepeatHeadersEnabled == true
                    ? "Intestazione ripetuta nelle pagine di continuazione."
                    : "Senza ripetizione aggiunta delle intestazioni.") + " "
                + (evidence.CellHyphenationEnabled == true
                    ? "Sillabazione italiana prudente delle celle attiva."
                    : "Parole letterarie mantenute intere.") + " "
                + (mathematics is { Count: > 0 } marks
                    ? $"Formule matematiche: {marks.Count}, mantenute intere. "
                    : "Nessuna formula matematica tabellare. ")
                + (continuations > 0
                    ? $"Paragrafi con più parti successive: {continuations}. "
                    : "")
                + (evidence.RowContinuations is { Count: > 0 } rows
                    ? $"Righe dati continuate su più pagine: {rows.Count}. Gruppi con unioni verticali mantenuti interi. "
                    : "Righe o gruppi di righe collegati dalle unioni verticali mantenuti interi. ")
                + "Il risultato richiede revisione Braille.");
        }
        return display.AsReadOnly();
    }

    /// <summary>
    /// Combines the two header clauses with the two merge clauses, giving the four complete
    /// messages that ForDisplay filters out.
    /// </summary>
    private static HashSet<string> ObsoleteMessages()
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var repeatHeaders in new[] { false, true })
        foreach (var merges in new[] { false, true })
        {
            result.Add(
                "Tabelle rettangolari a colonne parallele: celle native conservate, due celle vuote fra colonne, righe logiche mantenute intere e didascalie conservate. Le larghezze automatiche rispettano le parole intere. Nessuna sillabazione, enfasi o convenzione matematica applicata alle celle; "
                + (repeatHeaders
                    ? "intestazioni mantenute con la prima riga dati. Solo le tabelle con prima riga dichiarata d’intestazione la ripetono integralmente sulle nuove pagine di continuazione; le copie sono marcate aggiunte per orientamento."
                    : "intestazioni presenti una volta e mantenute con la prima riga dati, senza ripetizione sulle pagine successive.")
                + " " + (merges
                    ? "Unioni orizzontali dichiarate rappresentate; unioni verticali e oggetti interni richiedono la copia in ordine di lettura."
                    : "Celle unite e oggetti interni richiedono la copia in ordine di lettura.")
                + " La provenienza delle celle tabellari è separata dai paragrafi del corpo.");
        }
        return result;
    }
}

/// <summary>
/// Provenance of one source segment of a table cell; the summary only requires Row, Column,
/// Paragraph and Segment to be at least 1, and groups segments by the first three.
/// </summary>
public sealed record BrailleTableSourceSegmentEvidence(
    int Row,
    int Column,
    int Paragraph,
    int Segment,
    int SourceCharacterOffset,
    int SourceCharacterLength,
    int ParagraphLength,
    bool IsMath,
    string ProfileId,
    string InputSha256,
    IReadOnlyList<int> LineCellCounts,
    IReadOnlyList<string> LineCellSha256);
