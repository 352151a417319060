using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// RTF is read by RtfPipe (NuGet) into XHTML and then through the HTML importer, so paragraphs,
    /// emphasis, lists and tables follow the same rules as an XHTML file. Legacy code pages are
    /// served by the platform's code-page provider.
    /// </summary>
    public static LoadResult ImportRtf(Stream input)
    {
        using var buffer = DocumentFormats.ReadBounded(input, 8388608);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var fragment = new StringBuilder();
        try
        {
            using var reader = new StreamReader(buffer, Encoding.Latin1);
            using (var writer = XmlWriter.Create(fragment, new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment }))
                RtfPipe.Rtf.ToHtml(new RtfPipe.RtfSource(reader), writer);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not InvalidDataException)
        {
            throw new InvalidDataException("Il file RTF non è leggibile.", exception);
        }
        XNamespace xhtml = "http://www.w3.org/1999/xhtml";
        var body = XElement.Parse("<body>" + fragment + "</body>");
        foreach (var element in body.DescendantsAndSelf()) element.Name = xhtml + element.Name.LocalName;
        var document = new XDocument(new XElement(xhtml + "html", new XElement(xhtml + "head", new XElement(xhtml + "title")), body));
        using var html = new MemoryStream(Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)));
        var loaded = ImportHtml(html);
        // The HTML importer's XHTML notice does not apply to an RTF source.
        return loaded with { Warnings = loaded.Warnings.Where(w => !w.StartsWith("Importazione HTML", StringComparison.Ordinal)).Prepend("Importazione RTF: testo, paragrafi, enfasi, elenchi e tabelle; immagini e oggetti incorporati non vengono importati.").ToArray() };
    }
}
