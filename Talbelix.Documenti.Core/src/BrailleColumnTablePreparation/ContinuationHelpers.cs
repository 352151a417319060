/*
 * Splits a fixed table block into page-sized slices whose rows carry 1-based part coordinates,
 * validates those coordinates on single rows, and rebuilds per-row continuation evidence from
 * paginated pages. ValidateRowContinuation checks a page's rows against heights of the shape
 * AttachRowContinuations derives, read from the document's column tables. Every path reports
 * failure by throwing BraillePreparationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbelix.Documenti.Core.Braille;

namespace BrailleColumnTablePreparation;

internal static partial class ContinuationHelpers
{
  /// <summary>
  /// The first slice reserves the larger of the header rows and the title reservation, while later
  /// slices reserve only the header rows. For example, 25 lines with 2 header rows and a
  /// reservation of 3 gives a first capacity of 22 and a continuation capacity of 23, so 50 rows
  /// become slices (0,22), (22,23) and (45,5).
  /// </summary>
  internal static IReadOnlyList<BrailleLayoutBlock> SplitTableBlock(BrailleLayoutBlock block, int linesPerPage, int titleReservation)
  {
    var rows = block.FixedTableRows ?? throw new BraillePreparationException("Righe tabellari assenti per la continuazione.");
    var headerRows = block.RepeatTableHeaderRows?.Count ?? 0;
    var repeatedReserve = Math.Max(headerRows, titleReservation);
    var firstCapacity = linesPerPage - repeatedReserve;
    var continuationCapacity = linesPerPage - headerRows;
    if (firstCapacity < 1 || continuationCapacity < 1) throw new BraillePreparationException("Intestazione, didascalia o titoli non lasciano una riga utile per continuare la tabella.");
    // A block that already fits is returned as it is, so the row checks below apply only when a
    // split is needed.
    if (rows.Count <= firstCapacity) return new[] { block };
    // Splitting needs plain data rows with non-null cells, and all cells in the whole block must
    // share a single Row value.
    if (block.KeepTableWithNext || rows.Any(row => row.Role != "riga tabella" || row.RepeatedTableHeader == true || row.TableCells is null || row.TableCells.Count == 0 || row.TableCells.Any(cell => cell is null))
     || rows.SelectMany(row => row.TableCells!).Select(cell => cell.Row).Distinct().Count() != 1)
      throw new BraillePreparationException("La continuazione ammette righe dati senza unioni verticali; intestazioni, didascalie e gruppi verticali restano interi.");

    var slices = new List<(int Start, int Count)>();
    for (var start = 0; start < rows.Count;)
    {
      // The last slice takes whatever rows remain.
      var take = Math.Min(slices.Count == 0 ? firstCapacity : continuationCapacity, rows.Count - start);
      slices.Add((start, take));
      start += take;
      // Caps the slice count at the same 200000 limit that the part checks below enforce.
      if (slices.Count > 200_000) throw new BraillePreparationException("Troppe porzioni nella continuazione tabellare.");
    }
    // Each slice copies the block, clears KeepTableWithNext and stamps its rows with the slice's
    // 1-based index and the total number of slices.
    return slices.Select((slice, index) => block with
    {
      KeepTableWithNext = false,
      FixedTableRows = Array.AsReadOnly(rows.Skip(slice.Start).Take(slice.Count).Select(row => row with { TableContinuationPart = index + 1, TableContinuationParts = slices.Count }).ToArray())
    }).ToArray();
  }

  internal static void ValidateTableRowPart(BrailleRow row)
  {
    var part = row.TableContinuationPart; var parts = row.TableContinuationParts;
    // A row with neither coordinate is an ordinary row; a row with only one of them is rejected
    // below.
    if (!part.HasValue && !parts.HasValue) return;
    if (!part.HasValue || !parts.HasValue || parts.Value is < 2 or > 200_000 || part < 1 || part > parts || row.Role != "riga tabella" ||
        row.RepeatedTableHeader == true || row.TableCells is null || row.TableCells.Count == 0 || row.TableCells.Any(cell => cell is null) || row.TableCells.Select(cell => cell.Row).Distinct().Count() != 1)
      throw new BraillePreparationException("Porzione di riga tabellare priva di coordinate o di provenienza valide.");
  }

  internal static void ValidateRowContinuation(PaginatedBraille document, BrailleRow row, BraillePage page)
  {
    // The first cell is indexed without a check, so the row must already have cells.
    var anchor = row.TableCells![0];
    var id = document.ColumnTables?.Where(table => table.TableId == anchor.TableId).ToArray();
    // Evidence is looked up only when exactly one table has the id; otherwise it stays null, which
    // rejects a marked row and lets an unmarked row pass.
    var rowEvidence = id is not { Length: 1 } ? null : id[0].RowContinuations?.Where(item => item.Row == anchor.Row).ToArray();
    if (row.TableContinuationPart is null)
    {
      if (row.RepeatedTableHeader != true && rowEvidence is { Length: > 0 })
        throw new BraillePreparationException("Marcatore di continuazione rimosso da una riga dichiarata suddivisa.");
      return;
    }

    // Heights must have one entry per part, with 2 to 200000 entries, each from 1 to the page's
    // line count and a total of at most 200000.
    if (rowEvidence is not { Length: 1 } || rowEvidence[0].PartHeights is not { } heights || heights.Count != row.TableContinuationParts
     || heights.Count is < 2 or > 200_000 || heights.Any(value => value < 1 || value > document.Options.LinesPerPage) || heights.Sum(value => (long)value) > 200_000)
      throw new BraillePreparationException("Evidenza della continuazione assente, duplicata o incoerente con le porzioni.");
    // Collects this page's non-header rows for the same table and source row. For example, heights
    // [3,2] require exactly 2 such rows on a page holding part 2.
    var actual = page.Rows.Where(item => item.RepeatedTableHeader != true && item.TableCells is { Count: > 0 } cells && cells[0].TableId == anchor.TableId && cells[0].Row == anchor.Row).ToArray();
    if (actual.Length != heights[row.TableContinuationPart.Value - 1] || actual.Any(item => item.TableContinuationPart != row.TableContinuationPart || item.TableContinuationParts != heights.Count))
      throw new BraillePreparationException("Le righe fisiche della porzione non corrispondono alle altezze dichiarate nella pagina.");
  }

  internal static IReadOnlyList<BrailleColumnTableEvidence> AttachRowContinuations(PaginatedBraille document, IReadOnlyList<BrailleColumnTableEvidence> tables)
  {
    // Continued rows from all pages are grouped by the table id of their first cell.
    var continued = document.Pages.SelectMany(page => page.Rows).Where(IsContinuedTableRow).ToLookup(row => row.TableCells![0].TableId);
    return Array.AsReadOnly(tables.Select(table =>
    {
      var evidence = continued[table.TableId].GroupBy(row => row.TableCells![0].Row).OrderBy(group => group.Key).Select(group =>
      {
        var parts = group.GroupBy(row => row.TableContinuationPart!.Value).OrderBy(part => part.Key).ToArray();
        // Parts must be numbered 1 to n without gaps, with n at least 2, and each row must declare
        // n parts. Rows with parts 1,1,1,2,2 give heights [3,2].
        if (parts.Length < 2 || parts.Where((part, index) => part.Key != index + 1).Any() || group.Any(row => row.TableContinuationParts != parts.Length))
          throw new BraillePreparationException("Parti tabellari non contigue o con conteggio incoerente.");
        return new BrailleTableRowContinuationEvidence(group.Key, Array.AsReadOnly(parts.Select(part => part.Count()).ToArray()));
      }).ToArray();
      // A table with no continued rows is returned unchanged.
      return evidence.Length == 0 ? table : table with { RowContinuations = Array.AsReadOnly(evidence) };
    }).ToArray());
  }

  /// <summary>A data row carrying part coordinates of a split table row; repeated headers are not parts.</summary>
  internal static bool IsContinuedTableRow(BrailleRow row) => row.TableContinuationPart is not null && row.RepeatedTableHeader != true && row.TableCells is { Count: > 0 };
}
