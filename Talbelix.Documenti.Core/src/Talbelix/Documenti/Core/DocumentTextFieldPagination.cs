using System;
using System.Collections.Generic;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Identifies a materialized text run whose page number entered paragraph pagination.
/// </summary>
public sealed record DocumentTextFieldPage(
    int ParagraphIndex,
    int RunIndex,
    int PageNumber);

/// <summary>
/// Holds one immutable paragraph-pagination result.
/// </summary>
public sealed class DocumentTextFieldPagination
{
    /// <summary>
    /// Gets the paragraph layout used for field measurement.
    /// </summary>
    public DocumentPaginationSnapshot Paragraphs { get; }

    /// <summary>
    /// Gets fields whose resolved number participated in pagination.
    /// </summary>
    public IReadOnlyList<DocumentTextFieldPage> FieldPages { get; }

    /// <summary>
    /// Internal so only pagination code can build a result.
    /// </summary>
    internal DocumentTextFieldPagination(
        DocumentPaginationSnapshot paragraphs,
        DocumentTextFieldPage[] fieldPages)
    {
        Paragraphs = paragraphs;
        // Array.AsReadOnly wraps the array without copying it, so the caller must not modify
        // fieldPages afterwards or this result changes with it; a null array throws
        // ArgumentNullException.
        FieldPages = Array.AsReadOnly(fieldPages);
    }
}
