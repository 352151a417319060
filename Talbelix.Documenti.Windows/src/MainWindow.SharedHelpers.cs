/*
 * Helpers for the main window that walk WPF flow-document block trees to collect paragraphs,
 * convert a text position into a one-based printed page number, and shorten long text for display.
 * The nested records carry page-rendering state, index return points and mappings of text segments
 * to runs.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Documents;

namespace Talbelix.Documenti.Windows;

/// <summary>Principal shell window and its workflows.</summary>
public partial class MainWindow : Window
{
    private sealed record PageRenderContext(Talbelix.Documenti.Core.DocumentContent Model, int StartParagraphIndex, int PageOffset, PageDecorator? Paginator);

    /// <summary>
    /// The weak reference lets the open document be collected while this return point is still
    /// held.
    /// </summary>
    private sealed record IndexReturnPoint(
        WeakReference<OpenDocument> Report,
        int ParagraphIndex,
        string ShapeSha256,
        string MapSha256);

    private sealed record IndexTextSegment(int Start, int Length, Run Run);

    /// <summary>
    /// Recurses depth-first into list items and sections, in document order; standalone image
    /// paragraphs and any other block type yield nothing.
    /// </summary>
    internal static IEnumerable<Paragraph> PageParagraphs(BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph paragraph && !WpfRichAdapter.IsStandaloneImageParagraph(paragraph))
            { yield return paragraph; continue; }
            if (block is System.Windows.Documents.List list)
                foreach (var item in list.ListItems)
                    foreach (var nested in PageParagraphs(item.Blocks))
                        yield return nested;
            else if (block is Section section)
                foreach (var nested in PageParagraphs(section.Blocks))
                    yield return nested;
        }
    }

    /// <summary>
    /// Only paragraphs tagged with a core model paragraph are yielded; this descends into lists
    /// but, unlike PageParagraphs, not into sections.
    /// </summary>
    internal static IEnumerable<Paragraph> ModelLinkedParagraphs(BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph paragraph && paragraph.Tag is Talbelix.Documenti.Core.Paragraph)
            { yield return paragraph; continue; }
            if (block is System.Windows.Documents.List list)
            {
                foreach (var item in list.ListItems)
                    foreach (var nested in ModelLinkedParagraphs(item.Blocks))
                        yield return nested;
            }
        }
    }

    internal static string Yes(bool value) => value ? "sì" : "no";

    private static int PrintPageNumber(PrintParagraphLocation location, TextPointer pointer)
    {
        int index = location.Inner.GetPageNumber(pointer);
        // A pointer that the paginator places on no page, or past the page count, is treated as
        // corrupt data.
        if (index < 0 || index >= location.Inner.PageCount)
            throw new InvalidDataException("Posizione del campo non assegnata a una pagina fisica.");
        // Converts the zero-based page index to a one-based number after the offset; offset 10 and
        // index 2 give 13, and overflow throws.
        return checked(location.PageOffset + index + 1);
    }

    internal static string LimitToFiveLines(string text)
    {
        const int columns = 140;
        // Counts text elements, so a base character and its combining marks count as one;
        // boundaries[140] is the start of the 141st element, and cutting there keeps whole
        // elements.
        var boundaries = StringInfo.ParseCombiningCharacters(text);
        if (boundaries.Length <= columns) return text;
        return text[..boundaries[columns]] + "…";
    }

    private sealed partial record PrintParagraphLocation;
}
