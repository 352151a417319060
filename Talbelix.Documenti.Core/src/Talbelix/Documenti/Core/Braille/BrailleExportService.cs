/*
 * Turns an already paginated Braille document into export formats: ASCII BRF bytes through the
 * native translator, or PEF XML built with LINQ to XML. Both paths first run ValidateDocument, so
 * the exported grid is exactly the grid of the preview. ToBrf also checks the printer profile and
 * the configuration, then converts each row under a shared lock, and verifies the display table by
 * round trip when the digests differ. ToPef and ToPefVolumes put volumes into one PEF document,
 * and ToPefVolumes adds limits on volumes, cells and bytes.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>Genera trasporti espliciti del layout già prodotto dall'impaginatore.</summary>
public sealed class BrailleExportService
{
    /// <summary>
    /// Display table name that profiles must use; GenericBrf sets this same name, so its profiles
    /// pass the check in ToBrf.
    /// </summary>
    public const string BrfDisplayTable = "en-us-brf.dis";
    /// <summary>
    /// Reference digest compared with the configured table digest; a difference does not reject the
    /// export but triggers the round-trip check in ValidateBrfEncoding.
    /// </summary>
    public const string BrfDisplayTableSha256 = "47ff9400f4b8a0206b0c1942e13c32b539d17ec099dcd1097873a1b9f5cb8b3c";

    /// <summary>
    /// The document, the profile, the configured digest and the dot range are all checked before
    /// the native library is loaded, so a rejected request throws without reaching native code.
    /// </summary>
    public BrfExport ToBrf(PaginatedBraille document, LibLouisConfiguration configuration, BraillePrinterProfile profile)
    {
        ValidateDocument(document);
        // Every profile field must match the one supported shape: six dots, CRLF, form feeds and a
        // grid equal to the document options; any difference throws and nothing is reflowed.
        if (profile.DisplayTable != BrfDisplayTable || profile.SupportsEightDots ||
            profile.CellsPerLine != document.Options.CellsPerLine || profile.LinesPerPage != document.Options.LinesPerPage ||
            profile.LineEnding != "\r\n" || !profile.FormFeedBetweenPages)
            throw new BraillePreparationException("Questa versione supporta soltanto il profilo BRF generico a sei punti, CRLF e separazione pagine FF, con dimensioni identiche all'anteprima.");
        // The digest is looked up by table name; a null dictionary or a missing entry throws, and
        // the value found is returned later in BrfExport.
        if (configuration.TableSha256 is null || !configuration.TableSha256.TryGetValue(BrfDisplayTable, out string? displayDigest))
            throw new BraillePreparationException("Manca il digest esplicito della tabella en-us-brf.dis per l'encoding BRF scelto.");
        // In the Unicode Braille block, cells above U+283F use dot 7 or dot 8; a single such cell
        // anywhere rejects the whole export.
        if (document.Pages.SelectMany(page => page.Rows).Any(row => row.Cells.Any(cell => cell > '\u283f')))
            throw new BraillePreparationException("Il profilo BRF scelto non supporta punti 7 e 8: nessuna cella è stata sostituita o troncata.");

        // Native translation runs under the same gate that BraillePreparationService exposes, so
        // only one thread at a time is inside this block; the translator is disposed before the
        // lock is released.
        lock (BraillePreparationService.NativeGate)
        {
            Dictionary<string, string> environment = BraillePreparationService.BuildTableManifest(configuration);
            using LibLouisNative translator = new(configuration.LibraryPath, environment);
            // The round-trip check runs when either the configured table digest or the library
            // digest differs from the constants here; when both match, it is skipped.
            if (!string.Equals(displayDigest, BrfDisplayTableSha256, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(configuration.LibrarySha256, "0f1194748deae4d2fc23888ae0787a5870b29a5a1095ab919b2a851ada020763", StringComparison.OrdinalIgnoreCase))
                ValidateBrfEncoding(translator);
            List<string> outputPages = [];
            foreach (BraillePage page in document.Pages)
            {
                List<string> outputRows = [];
                foreach (BrailleRow row in page.Rows)
                {
                    // Each row is converted on its own. A result of a different length, or one
                    // containing a character outside printable ASCII 0x20–0x7E, throws, so no cell
                    // is dropped or merged.
                    string characters = translator.DotsToCharacters(row.Cells, BrfDisplayTable);
                    if (characters.Length != row.Cells.Length || characters.Any(static c => c < 0x20 || c > 0x7E))
                        throw new BraillePreparationException("Conversione BRF non rappresentabile in ASCII: nessun carattere viene perso.");
                    outputRows.Add(characters);
                }
                // Every row, the last one included, ends with the line ending; pages are then
                // joined by a form feed, with none after the last page. Example: pages with rows
                // a,b and c,d give "a\r\nb\r\n\fc\r\nd\r\n".
                outputPages.Add(string.Join(profile.LineEnding, outputRows) + profile.LineEnding);
            }
            _ = BraillePreparationService.BuildTableManifest(configuration);
            return new(Encoding.ASCII.GetBytes(string.Join("\f", outputPages)), profile, displayDigest,
                "Encoding Braille ASCII nordamericano scelto esplicitamente. Impostare lo stesso encoding nel software della stampante. Nessun modello di stampante è stato validato e nessuna stampa viene avviata.");
        }
    }

    /// <summary>
    /// Converts all 64 six-dot cells in order and compares the result with the expected string,
    /// then converts that string back; both directions must match exactly.
    /// </summary>
    private static void ValidateBrfEncoding(LibLouisNative translator)
    {
        // U+2800 to U+283F, the 64 patterns made of dots 1 to 6, in code-point order.
        string sequence = new(Enumerable.Range(0, 64).Select(static d => (char)(0x2800 + d)).ToArray());
        const string Expected = " A1B'K2L@CIF/MSP\"E3H9O6R^DJG>NTQ,*5<-U8V.%[$+X!&;:4\\0Z7(_?W]#Y)=";
        if (translator.DotsToCharacters(sequence, BrfDisplayTable) != Expected ||
            translator.CharactersToDots(Expected, BrfDisplayTable) != sequence)
            throw new BraillePreparationException("La tabella BRF scelta non conserva la corrispondenza standard delle 64 celle a sei punti in entrambe le direzioni. Nessun file BRF è stato prodotto.");
    }

    /// <summary>
    /// Wraps one document as volume 1 with no front matter; unlike ToPefVolumes, it applies no
    /// limit on volumes, cells or bytes.
    /// </summary>
    public string ToPef(PaginatedBraille document, string title = "Documento Braille", string? identifier = null, string language = "it")
        => ToPef([new BrailleVolumePart(1, null, document)], title, identifier, language);

    public string ToPefVolumes(BrailleVolumePlan plan, string title)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Allows 1 to 128 volumes and at most two million cells, front matter pages included; the
        // product is computed in long to avoid int overflow. Example: a 40×25 grid is 1,000 cells
        // per page, so 2,000 pages in total fit.
        if (plan.Volumes.Count is < 1 or > 128 || plan.Volumes.Sum(v => (long)(v.Body.Pages.Count + (v.FrontMatter?.Pages.Count ?? 0)) * v.Body.Options.CellsPerLine * v.Body.Options.LinesPerPage) > 2_000_000L)
            throw new BraillePreparationException("Il PEF supera i limiti dei volumi o delle celle. Prepara una parte più piccola del libro.");
        string pef = ToPef(plan.Volumes, title, null, "it");
        // The size is measured on the finished UTF-8 text, so the whole document is built before
        // this limit can reject it.
        if (Encoding.UTF8.GetByteCount(pef) > 4_194_304)
            throw new BraillePreparationException("Il file PEF supera quattro megabyte. Prepara una parte più piccola del libro.");
        return pef;
    }

    private static string ToPef(IReadOnlyList<BrailleVolumePart> volumes, string title, string? identifier, string language)
    {
        XNamespace pef = "http://www.daisy.org/ns/2008/pef";
        XNamespace dc = "http://purl.org/dc/elements/1.1/";
        // Each section is validated as it is built, so a front matter or body that breaks the
        // layout rules throws while the XML tree is being assembled.
        XElement Section(PaginatedBraille document)
        {
            ValidateDocument(document);
            return new(pef + "section", document.Pages.Select(Page));
        }
        XElement Page(BraillePage page) => new(pef + "page", page.Rows.Select(Row));
        // The cells of the row become the text content of the row element, unchanged.
        XElement Row(BrailleRow row) => new(pef + "row", row.Cells);
        XElement Volume(BrailleVolumePart p)
        {
            var o = p.Body.Options;
            // Front matter and body share one volume element, whose cols, rows and duplex
            // attributes come from the body, so the two must agree on them.
            if (p.FrontMatter is PaginatedBraille front && (front.Options.CellsPerLine != o.CellsPerLine ||
                front.Options.LinesPerPage != o.LinesPerPage || front.Options.Duplex != o.Duplex))
                throw new BraillePreparationException("Il frontespizio e il testo richiedono la stessa griglia e modalità fronte-retro.");
            return new(pef + "volume",
                new XAttribute("cols", o.CellsPerLine), new XAttribute("rows", o.LinesPerPage),
                new XAttribute("rowgap", 0), new XAttribute("duplex", o.Duplex ? "true" : "false"),
                p.FrontMatter is PaginatedBraille frontMatter ? Section(frontMatter) : null, Section(p.Body));
        }
        XDocument document = new(new XDeclaration("1.0", "utf-8", null), new object[] {
            new XElement(pef + "pef", new XAttribute("version", "2008-1"),
                new XElement(pef + "head",
                    new XElement(pef + "meta", new XAttribute(XNamespace.Xmlns + "dc", dc),
                        new XElement(dc + "format", "application/x-pef+xml"),
                        new XElement(dc + "identifier", identifier ?? "urn:uuid:" + Guid.NewGuid()),
                        new XElement(dc + "title", title),
                        language is null ? null : new XElement(dc + "language", language))),
                new XElement(pef + "body", volumes.Select(v => Volume(v)))) });
        using MemoryStream stream = new();
        // UTF8Encoding(false) leaves out the byte-order mark, so the decoded text below starts
        // directly with the XML declaration.
        using (XmlWriter w = XmlWriter.Create(stream, new() { Encoding = new UTF8Encoding(false), Indent = true }))
            document.Save(w);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Checks a document against its own options: 1 to 10,000 pages, each with exactly LinesPerPage
    /// rows of exactly CellsPerLine Braille cells, and consistent original-page references. It
    /// throws on the first mismatch.
    /// </summary>
    public static void ValidateDocument(PaginatedBraille document)
    {
        ArgumentNullException.ThrowIfNull(document);
        BraillePaginator.ValidateOptions(document.Options);
        if (document.Pages.Count is < 1 or > 10_000) throw new BraillePreparationException("Numero di pagine non valido.");
        foreach (BraillePage page in document.Pages)
        {
            if (page.Rows.Count != document.Options.LinesPerPage) throw new BraillePreparationException("Pagina con numero di righe diverso dall'anteprima.");
            foreach (BrailleRow row in page.Rows)
            {
                if (row.Cells.Length != document.Options.CellsPerLine) throw new BraillePreparationException("Riga con larghezza diversa dall'anteprima.");
                BraillePaginator.EnsureBrailleOnly(row.Cells);
                if (row.OriginalPage is not null)
                {
                    BrailleOriginalPages.ValidateReference(row.OriginalPage);
                    // A row that carries a reference must come from the reference's paragraph or a
                    // later one. Example: reference paragraph 5 accepts source paragraph 5 or 7,
                    // and rejects 4 or null.
                    if (row.SourceParagraph is null || row.SourceParagraph.Value < row.OriginalPage.Paragraph)
                        throw new BraillePreparationException("Il riferimento alla pagina originale non corrisponde alla provenienza della riga.");
                }
                // A marker row needs a reference, must point to exactly its paragraph, uses no
                // source cells and has no source line.
                if (row.Role == "riferimento pagina originale" && (row.OriginalPage is null || row.SourceParagraph != row.OriginalPage.Paragraph || row.SourceCellCount != 0 || row.SourceLine is not null))
                    throw new BraillePreparationException("Marcatore di pagina originale con metadati incoerenti.");
            }
        }
    }
}
