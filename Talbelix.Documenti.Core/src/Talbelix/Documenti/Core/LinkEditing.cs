/*
 * Immutable records that locate a link in a document's body, a note or a table cell, describe one
 * found link with its run span, destination, text and document hash, and report counts from an
 * edit.
 */
using System;

namespace Talbelix.Documenti.Core;

/// <summary>
/// RowIndex and CellIndex default to -1 and are read only for TableCell.
/// </summary>
public sealed record DocumentLinkAddress(
    DocumentLinkScope Scope,
    string OwnerId,
    int ParagraphIndex,
    int RowIndex = -1,
    int CellIndex = -1)
{
    /// <summary>
    /// Indexes are zero-based, so ParagraphIndex 0 shows as "paragrafo 1"; an unlisted Scope value
    /// throws.
    /// </summary>
    public string Description => Scope switch
    {
        DocumentLinkScope.Body =>
            $"Corpo, paragrafo {ParagraphIndex + 1}",

        DocumentLinkScope.Note =>
            $"Nota {OwnerId}, paragrafo {ParagraphIndex + 1}",

        DocumentLinkScope.TableCell =>
            $"Tabella {OwnerId}, riga {RowIndex + 1}, cella {CellIndex + 1}, paragrafo {ParagraphIndex + 1}",

        _ => throw new ArgumentOutOfRangeException(nameof(Scope))
    };
}

public sealed record DocumentLinkOccurrence(
    DocumentLinkAddress Address,
    int FirstRun,
    int RunCount,
    string Destination,
    string Text,
    string DocumentSha256);

public sealed record DocumentLinkEditResult(
    DocumentContent Document,
    int ChangedOccurrences,
    int ChangedRuns);
