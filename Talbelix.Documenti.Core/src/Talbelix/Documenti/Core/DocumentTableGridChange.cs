/*
 * Result of a grid edit: new table, removed anchors, resized and moved counts.
 */
namespace Talbelix.Documenti.Core;

public sealed record DocumentTableGridChange(
    DocumentTable Table,
    IReadOnlyList<DocumentTableAnchor> RemovedCells,
    int ResizedCells,
    int MovedCells);
