/*
 * Parses a size-limited PEF XML document into volumes, sections, pages and rows, and can cut a
 * copy down to a single volume or section. Read and ExtractPart both go through Load, which parses
 * with DTD processing prohibited and no resolver. Layout resolves cols, rows, rowgap and duplex on
 * a volume and lets a section inherit any it leaves out; Gap does the same for page and row gaps.
 * Read keeps the original bytes in its result next to the parsed structure.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Reads PEF 2008-1 files (at most 4 MiB) keeping volumes, sections, blank pages, row gap
/// and duplex; extracts a volume or a section as a standalone PEF.
/// </summary>
public static class PefBrailleImport
{
    public const int MaximumBytes = 4 * 1024 * 1024;
    private static readonly XNamespace Pef = "http://www.daisy.org/ns/2008/pef";

    public static PefBrailleDocument Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The buffer is one byte over the limit so an oversized stream is detected; the range on
        // the next line copies only the bytes actually read.
        byte[] buffer = new byte[MaximumBytes + 1]; int length = stream.ReadAtLeast(buffer, buffer.Length, false);
        if (length == 0 || length > MaximumBytes) throw new BraillePreparationException("Il PEF deve avere da 1 byte a 4 MiB.");
        byte[] source = buffer[..length];
        var root = Load(source).Root!;
        var meta = root.Element(Pef + "head")?.Element(Pef + "meta");
        var body = root.Element(Pef + "body");
        // The root must be pef in the PEF namespace with version exactly 2008-1, and head/meta and
        // body must both exist.
        if (root.Name != Pef + "pef" || (string?)root.Attribute("version") != "2008-1" || meta is null || body is null)
            throw new BraillePreparationException("Il file non è un PEF 2008-1 con intestazione e corpo.");
        var metadata = meta.Elements().Select(item => new PefMetadata(item.Name.NamespaceName, item.Name.LocalName, item.Value)).ToArray();
        var warnings = new List<string>();
        var volumes = body.Elements(Pef + "volume").Select(volume =>
        {
            var layout = Layout(volume, null);
            var sections = volume.Elements(Pef + "section").Select(section =>
            {
                var sectionLayout = Layout(section, layout);
                var pages = section.Elements(Pef + "page").Select(page =>
                {
                    // A row without rowgap gets 0, while a page without one inherits its section's
                    // resolved gap.
                    var rows = page.Elements(Pef + "row").Select(row => new PefRow(row.Value, Gap(row, 0))).ToArray();
                    // Each page is checked against its section's resolved grid. For example, with
                    // rows=25 a 26th row fails. Every character must lie in the Unicode Braille
                    // Patterns block, U+2800 to U+28FF.
                    if (rows.Length > sectionLayout.Rows || rows.Any(row => row.Cells.Length > sectionLayout.Columns || row.Cells.Any(cell => cell is < '\u2800' or > '\u28ff')))
                        throw new BraillePreparationException("Una pagina PEF supera la griglia dichiarata o contiene caratteri che non sono celle Braille.");
                    return new PefPage(Array.AsReadOnly(rows), Gap(page, sectionLayout.RowGap));
                }).ToArray();
                if (pages.Length == 0) throw new BraillePreparationException("Ogni sezione PEF deve contenere almeno una pagina.");
                return new PefSection(sectionLayout, Array.AsReadOnly(pages));
            }).ToArray();
            if (sections.Length == 0) throw new BraillePreparationException("Ogni volume PEF deve contenere almeno una sezione.");
            return new PefVolume(layout, Array.AsReadOnly(sections));
        }).ToArray();
        if (volumes.Length == 0) throw new BraillePreparationException("Il PEF non contiene volumi.");
        // Six-dot patterns end at U+283F; any higher cell uses dot 7 or 8, which only adds a
        // warning here.
        if (volumes.SelectMany(v => v.Sections).SelectMany(s => s.Pages).SelectMany(p => p.Rows).Any(row => row.Cells.Any(cell => cell > '\u283f')))
            warnings.Add("Il PEF contiene celle a otto punti: la conversione BRF a sei punti non è disponibile.");
        return new PefBrailleDocument(source, Array.AsReadOnly(volumes), Array.AsReadOnly(metadata), warnings.AsReadOnly());
    }

    /// <summary>Keeps the head and one volume, or one section of it with its effective layout written on the volume.</summary>
    public static byte[] ExtractPart(byte[] source, int volumeNumber, int? sectionNumber)
    {
        var document = Load(source);
        var volumes = document.Root!.Element(Pef + "body")!.Elements(Pef + "volume").ToArray();
        // Volume and section numbers start at 1: in a PEF with 3 volumes, volumeNumber 3 keeps the
        // last one, and 0 or 4 are refused.
        if (volumeNumber < 1 || volumeNumber > volumes.Length) throw new BraillePreparationException("Scegli un volume presente nel PEF.");
        var volume = volumes[volumeNumber - 1];
        foreach (var other in volumes.Where(item => item != volume)) other.Remove();
        if (sectionNumber is { } number)
        {
            var sections = volume.Elements(Pef + "section").ToArray();
            if (number < 1 || number > sections.Length) throw new BraillePreparationException("Scegli una sezione presente nel volume.");
            var chosen = sections[number - 1];
            // The chosen section's effective layout is resolved through its volume before its
            // siblings are detached. That layout is then written onto the volume and removed from
            // the section, so the lone section keeps the values it had in the source.
            var layout = Layout(chosen, Layout(volume, null));
            foreach (var other in sections.Where(item => item != chosen)) other.Remove();
            volume.SetAttributeValue("cols", layout.Columns); volume.SetAttributeValue("rows", layout.Rows);
            volume.SetAttributeValue("rowgap", layout.RowGap); volume.SetAttributeValue("duplex", layout.Duplex ? "true" : "false");
            foreach (var name in new[] { "cols", "rows", "rowgap", "duplex" }) chosen.Attribute(name)?.Remove();
        }
        using var output = new MemoryStream();
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            document.Save(writer);
        return output.ToArray();
    }

    private static XDocument Load(byte[] source)
    {
        try
        {
            // DTDs are refused and no external resource is resolved; any XML syntax error becomes
            // a preparation exception.
            using var reader = XmlReader.Create(new MemoryStream(source, false), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            return XDocument.Load(reader);
        }
        catch (XmlException exception) { throw new BraillePreparationException("Il PEF non è un documento XML valido.", exception); }
    }

    /// <summary>Volume attributes are required; a section inherits the ones it does not declare.</summary>
    private static PefLayout Layout(XElement element, PefLayout? inherited)
    {
        // A missing attribute takes the inherited value when there is one; otherwise it must parse
        // as an unsigned decimal within the bounds, so on a volume, which has no inheritance,
        // every attribute is required.
        int Number(string name, int? fallback, int minimum, int maximum)
        {
            var raw = (string?)element.Attribute(name);
            if (raw is null && fallback is { } value) return value;
            return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number >= minimum && number <= maximum
                ? number : throw new BraillePreparationException($"Attributo PEF «{name}» assente o fuori dai limiti.");
        }
        var duplex = (string?)element.Attribute("duplex");
        // Duplex must be literally true or false, and it may be absent only when an inherited
        // layout supplies it, as on a section.
        if (duplex is null && inherited is null || duplex is not (null or "true" or "false"))
            throw new BraillePreparationException("Attributo PEF «duplex» assente o non valido.");
        // Example: a section with only rows=20, inside a volume with cols=40 rows=25 rowgap=0
        // duplex=true, resolves to 40 columns, 20 rows, gap 0, duplex.
        return new(Number("cols", inherited?.Columns, 1, 1000), Number("rows", inherited?.Rows, 1, 1000),
            Number("rowgap", inherited?.RowGap, 0, 3), duplex is null ? inherited!.Duplex : duplex == "true");
    }

    private static int Gap(XElement element, int inherited)
    {
        var raw = (string?)element.Attribute("rowgap");
        if (raw is null) return inherited;
        // NumberStyles.None rejects signs and spaces, so only the upper bound of 3 needs testing.
        return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var gap) && gap <= 3 ? gap : throw new BraillePreparationException("Attributo PEF «rowgap» non valido.");
    }
}
