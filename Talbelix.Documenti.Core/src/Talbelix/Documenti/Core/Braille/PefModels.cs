/*
 * Immutable records model a paged braille document as volumes of sections of pages of rows, with a
 * layout held per volume and per section.
 */
namespace Talbelix.Documenti.Core.Braille;

public sealed record PefLayout(int Columns, int Rows, int RowGap, bool Duplex);

public sealed record PefRow(string Cells, int RowGap);

public sealed record PefPage(IReadOnlyList<PefRow> Rows, int RowGap);

public sealed record PefSection(PefLayout Layout, IReadOnlyList<PefPage> Pages);

public sealed record PefVolume(PefLayout Layout, IReadOnlyList<PefSection> Sections);

/// <summary>
/// Locates one page by its volume, section and page numbers, along with the layout that applies to
/// it.
/// </summary>
public sealed record PefPageLocation(int Volume, int Section, int Page, PefLayout Layout, PefPage Content);

public sealed record PefMetadata(string Namespace, string Name, string Value);
