namespace Talbelix.Documenti.Core;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CompoundFile;

public static class DocumentFormats
{
 public const int MaxArchiveBytes = 32 * 1048576, MaxEntryBytes = 8 * 1048576, MaxExpandedBytes = 64 * 1048576, MaxTexBytes = 1048576;
 internal const string TexFormulaFallbackPrefix="[Formula LaTeX da verificare";
 internal const string TexTableFallbackPrefix="[Tabella LaTeX da verificare";
 /// <summary>
 /// This encoding writes no BOM and throws on invalid bytes instead of substituting characters.
 /// ImportTex relies on that exception.
 /// </summary>
 static readonly UTF8Encoding Utf8 = new(false, true);
 static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
 static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
 static readonly XNamespace Xhtml = "http://www.w3.org/1999/xhtml";
 public static LoadResult Load(string path)
 {
  using var input=File.OpenRead(path);
  return Path.GetExtension(path).ToLowerInvariant() switch{".txt"=>ImportTxt(input),".docx"=>ImportDocx(input),".epub"=>ImportEpub(input),".tadoc"=>RichDocumentFormats.ImportTadoc(input),".htm" or ".html" or ".xhtml"=>RichDocumentFormats.ImportHtml(input),".tex"=>ImportTex(input),".doc"=>LegacyWordText.Import(input),_=>throw new NotSupportedException("Formato non supportato. Scegliere TXT UTF-8, DOCX, EPUB senza DRM o LaTeX UTF-8.")};
 }
 public static void Save(DocumentContent document, string path)
 {
  var ext=Path.GetExtension(path).ToLowerInvariant();
  // ".xhtml" goes through the HTML exporter. The rewrite must come before the allow-list check,
  // which does not list ".xhtml".
  if(ext==".xhtml")ext=".html";
  if(ext is not (".txt" or ".docx" or ".epub" or ".html" or ".htm" or ".tadoc"))throw new NotSupportedException("Formato di salvataggio non supportato.");
  // Validation runs before the temporary file exists, so a rejected document leaves nothing behind
  // on disk.
  DocumentModel.Validate(document);
  var target=Path.GetFullPath(path);
  // The temporary file sits in the target's own directory, so the final move is a rename within
  // one volume. The random name and FileMode.CreateNew stop it from ever reusing or overwriting an
  // existing file.
  var temporary=Path.Combine(Path.GetDirectoryName(target)!,"."+Path.GetFileName(target)+"."+Guid.NewGuid().ToString("N")+".tmp");
  try
  {
   // Flush(true) pushes the bytes to disk before the stream closes, so the move at line 41 never
   // publishes a file whose contents are still only in memory.
   using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){switch(ext){case ".txt":ExportTxt(document,output);break;case ".docx":ExportDocx(document,output);break;case ".epub":ExportEpub(document,output);break;case ".tadoc":RichDocumentFormats.ExportTadoc(document,output);break;default:ExportHtml(document, output);break;}output.Flush(true);}
   // I limiti di importazione documentati sono verificati dopo la scrittura, per non lasciare
   // un file formalmente valido ma respinto dal relativo lettore al momento successivo.
   var limit=ext is ".txt"or".html"or".htm"?MaxEntryBytes:MaxArchiveBytes;
   if(new FileInfo(temporary).Length>limit)throw new InvalidDataException("Il file supera i limiti di riapertura. Il precedente file è stato conservato; suddividere il documento.");
   // The move is the only step that touches the target. Any earlier exception leaves the previous
   // file in place, and the finally block then removes the temporary copy.
   File.Move(temporary,target,true);
  }
  finally{if(File.Exists(temporary))File.Delete(temporary);}
 }
 /// <summary>
 /// What the chosen format (by extension) does not keep; TADOC keeps the whole model and has no
 /// warnings.
 /// </summary>
 public static IReadOnlyList<string> GetExportWarnings(DocumentContent document, string path)
 {
  var ext=Path.GetExtension(path).ToLowerInvariant(); var warnings=new List<string>();
  if(ext==".tadoc")return warnings;
  if(ext==".txt"){if(DocumentModel.HasRichContent(document))warnings.Add("Il testo semplice non conserva formattazione, tabelle, note, immagini, metadati e impostazioni di pagina.");return warnings;}
  if(ext is not ".docx"&&(document.PageLayout is not null||document.Paragraphs.Any(p=>p.SectionPageLayout is not null)))warnings.Add("Impostazioni di pagina, sezioni e testate non vengono esportate in questo formato.");
  if(ext==".docx")warnings.AddRange(DocumentWordContents.Preview(document).Warnings);
  if(document.Paragraphs.Any(p=>p.BrailleOddPageBefore||p.BrailleVolumeBreakBefore))warnings.Add("Le interruzioni di volume e di pagina dispari Braille restano soltanto nel formato TADOC.");
  return warnings;
 }
 public static LoadResult ImportDocx(Stream input) => RichDocumentFormats.ImportDocx(input);
 public static void ExportDocx(DocumentContent document, Stream output) => RichDocumentFormats.ExportDocx(document,output);
 public static LoadResult ImportEpub(Stream input) => RichDocumentFormats.ImportEpub(input);
 public static void ExportEpub(DocumentContent document, Stream output) => RichDocumentFormats.ExportEpub(document,output);
 public static void ExportHtml(DocumentContent document, Stream output) => RichDocumentFormats.ExportHtml(document,output);

 public static LoadResult ImportTex(Stream input)
 {
  if(input is null)throw new ArgumentNullException(nameof(input));
  using var buffered=ReadBounded(input,MaxTexBytes);
  using var reader=new StreamReader(buffered,Utf8,false);
  try{return LatexImporter.Load(reader.ReadToEnd());}
  catch(DecoderFallbackException ex){throw new InvalidDataException("Il file LaTeX non è UTF-8 valido. Salvalo in UTF-8 e riprova.",ex);}
 }
 public static LoadResult ImportTxt(Stream input)
 {
  using var buffered=ReadBounded(input,MaxEntryBytes);
  using var reader=new StreamReader(buffered,Utf8,false,-1,true);
  var text=reader.ReadToEnd();
  // The encoding has no preamble and BOM detection is off, so a leading UTF-8 BOM reaches the text
  // as U+FEFF and has to be removed here.
  if(text.StartsWith('\uFEFF'))text=text[1..];
  return new LoadResult(DocumentContent.FromText(text,string.Empty,string.Empty),Array.Empty<string>());
 }
 public static void ExportTxt(DocumentContent document, Stream output) => WriteText(output,document.ToPlainText(),false);


 internal static LoadResult ParseDocxContent(Stream input)
 {
  // The package is copied into a bounded buffer first. This gives ZipArchive a seekable stream and
  // caps the input at MaxArchiveBytes.
  using var buffered = ReadBounded(input, MaxArchiveBytes);
  using var archive = new ZipArchive(buffered, ZipArchiveMode.Read, leaveOpen:true);
  var entries = IndexZipEntries(archive);
  var document = LoadXmlEntry(GetRequiredEntry(entries,"word/document.xml")).Root?.Element(W+"body")
      ?? throw new InvalidDataException("DOCX privo del corpo del documento Word.");
  // Paragraphs that are direct children of the body stay as they are. Other blocks, such as
  // tables, are flattened into their descendant paragraphs in document order.
  var paragraphs = document.Elements().SelectMany(e=>e.Name==W+"p"?new[]{e}:e.Descendants(W+"p"))
      .Select(p=>new Paragraph(string.Concat(p.Descendants().Select(RunText)),ReadHeading(p))).ToArray();
  string title="", author="";
  if(entries.TryGetValue("docProps/core.xml",out var core)){
   var root=LoadXmlEntry(core); title=root.Descendants(Dc+"title").FirstOrDefault()?.Value??""; author=root.Descendants(Dc+"creator").FirstOrDefault()?.Value??"";
  }
  return new LoadResult(new DocumentContent(title,author,paragraphs),new[]{"Importazione DOCX limitata al testo e ai titoli Heading1–Heading9: tabelle appiattite, immagini, note, formattazione e altri elementi non vengono conservati. Verificare il risultato prima di salvarlo."});
 }

 static string RunText(XElement e) => e.Name==W+"t" ? e.Value : e.Name==W+"tab" ? "\t" : e.Name==W+"br" ? "\n" : string.Empty;

 static ParagraphStyle ReadHeading(XElement p)
 {
  var style=(string?)p.Element(W+"pPr")?.Element(W+"pStyle")?.Attribute(W+"val") ?? "";
  // Only "Heading1" to "Heading9", in any letter case, map to a level. "Heading", "Heading0" or
  // "Heading10" fall back to Normal. The numeric cast matches ToWord, which writes "Heading" plus
  // (int)Style.
  return style.StartsWith("Heading",StringComparison.OrdinalIgnoreCase)
      && int.TryParse(style["Heading".Length..],out var level) && level is >=1 and <=9
      ? (ParagraphStyle)level : ParagraphStyle.Normal;
 }

 internal static void WriteDocxPackage(DocumentContent d,Stream s)
 {
  using var archive=new ZipArchive(s,ZipArchiveMode.Create,true);
  WriteXmlEntry(archive,"[Content_Types].xml",new XDocument(new XElement(XNamespace.Get("http://schemas.openxmlformats.org/package/2006/content-types")+"Types",
   new XElement(XNamespace.Get("http://schemas.openxmlformats.org/package/2006/content-types")+"Default",new XAttribute("Extension","rels"),new XAttribute("ContentType","application/vnd.openxmlformats-package.relationships+xml")),
   new XElement(XNamespace.Get("http://schemas.openxmlformats.org/package/2006/content-types")+"Default",new XAttribute("Extension","xml"),new XAttribute("ContentType","application/xml")),
   Override("/word/document.xml","application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"),
   Override("/word/styles.xml","application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml"),
   Override("/docProps/core.xml","application/vnd.openxmlformats-package.core-properties+xml"))));
  WriteXmlEntry(archive,"_rels/.rels",Relationships(("rId1","http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument","word/document.xml"),("rId2","http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties","docProps/core.xml")));
  WriteXmlEntry(archive,"word/_rels/document.xml.rels",Relationships(("rId1","http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles","styles.xml")));
  WriteXmlEntry(archive,"word/document.xml",new XDocument(new XElement(W+"document",new XAttribute(XNamespace.Xmlns+"w",W),new XElement(W+"body",d.Paragraphs.Select(p=>ToWord(p))))));
  var language=d.Metadata?.Language;var defaults=string.IsNullOrEmpty(language)?null:new XElement(W+"docDefaults",new XElement(W+"rPrDefault",new XElement(W+"rPr",new XElement(W+"lang",new XAttribute(W+"val",language)))));WriteXmlEntry(archive,"word/styles.xml",new XDocument(new XElement(W+"styles",defaults,Enumerable.Range(1,9).Select(i=>new XElement(W+"style",new XAttribute(W+"type","paragraph"),new XAttribute(W+"styleId","Heading"+i),new XElement(W+"name",new XAttribute(W+"val","heading "+i)),new XElement(W+"pPr",new XElement(W+"outlineLvl",new XAttribute(W+"val",i-1))))))));
  WriteXmlEntry(archive,"docProps/core.xml",new XDocument(new XElement(XNamespace.Get("http://schemas.openxmlformats.org/package/2006/metadata/core-properties")+"coreProperties",
   new XElement(Dc+"title",d.Title),new XElement(Dc+"creator",d.Author),string.IsNullOrEmpty(language)?null:new XElement(Dc+"language",language))));
 }
 static XElement ToWord(Paragraph p)
 {
  var paragraph=new XElement(W+"pPr");
  // The style id must match the nine "HeadingN" styles that WriteDocxPackage writes into
  // styles.xml.
  if(p.Style!=ParagraphStyle.Normal)paragraph.Add(new XElement(W+"pStyle",new XAttribute(W+"val","Heading"+((int)p.Style).ToString())));
  if(p.Formatting?.RightToLeft ?? false)paragraph.Add(new XElement(W+"bidi"));
  var element=new XElement(W+"p",paragraph.HasElements?paragraph:null);
  foreach(var r in p.EffectiveRuns)
  {
   var props=WordRunLanguages.FromFormatting(r.Formatting).ToXml();
   var rpr=props is null?null:new XElement(W+"rPr",props);
   element.Add(new XElement(W+"r",rpr,Word(r.Text)));
  }
  return element;
 }
 internal static LoadResult ParseEpubContent(Stream s)
 {
  using var buffered=ReadBounded(s,MaxArchiveBytes);
  using var archive=new ZipArchive(buffered,ZipArchiveMode.Read,leaveOpen:true);
  var entries=IndexZipEntries(archive);
  // The mere presence of encryption.xml rejects the package, whatever it lists.
  if(entries.ContainsKey("META-INF/encryption.xml"))throw new InvalidDataException("EPUB con risorse cifrate: questo importatore supporta solo file senza DRM o cifratura.");
  var container=LoadXmlEntry(GetRequiredEntry(entries,"META-INF/container.xml"));
  var path=container.Descendants().FirstOrDefault(e=>e.Name.LocalName=="rootfile")?.Attribute("full-path")?.Value
   ?? throw new InvalidDataException("EPUB privo di package.");
  ValidateArchivePath(path);
  var package=LoadXmlEntry(GetRequiredEntry(entries,path));
  var manifest=package.Descendants().Where(e=>e.Name.LocalName=="item").ToDictionary(e=>(string?)e.Attribute("id")??throw new InvalidDataException("Elemento manifest senza id."),e=>e,StringComparer.Ordinal);
  var paragraphs=new List<Paragraph>();
  var spine=package.Descendants().Where(e=>e.Name.LocalName=="itemref").ToArray();
  if(spine.Length==0)throw new InvalidDataException("EPUB privo di risorse nella spine.");
  foreach(var itemRef in spine)
  {
   var idref=(string?)itemRef.Attribute("idref")??throw new InvalidDataException("Spine senza idref.");
   if(!manifest.TryGetValue(idref,out var item))throw new InvalidDataException("Riferimento spine assente dal manifest.");
   if((string?)item.Attribute("media-type")!="application/xhtml+xml")throw new InvalidDataException("La spine contiene una risorsa non XHTML non supportata.");
   var href=((string?)item.Attribute("href"))??throw new InvalidDataException("Risorsa senza href.");
   var part=ResolveEpubPath(path,href);
   var document=LoadXmlEntry(GetRequiredEntry(entries,part));
   var body=document.Descendants().FirstOrDefault(e=>e.Name.LocalName=="body")??throw new InvalidDataException("Capitolo EPUB senza body.");
   // Only the outermost block counts. A paragraph nested inside a list item, for example, is not
   // emitted a second time, because TextContent of the outer block already includes its text.
   bool Structural(XElement e)=>IsHtmlParagraph(e.Name.LocalName)||HtmlHeadingMapper.HasHeadingRole(e)
      ? !e.Ancestors().TakeWhile(a=>a!=body).Any(a=>IsHtmlParagraph(a.Name.LocalName)||HtmlHeadingMapper.HasHeadingRole(a)) : false;
   var blocks=body.Descendants().Where(Structural).ToArray();
   // A chapter with no recognised blocks still contributes all of its body text as a single Normal
   // paragraph, so no text is lost.
   if(blocks.Length==0)paragraphs.Add(new Paragraph(TextContent(body),ParagraphStyle.Normal));
   else foreach(var block in blocks)paragraphs.Add(new Paragraph(TextContent(block),HtmlHeadingMapper.ParagraphStyleOf(block)));
  }
  return new LoadResult(new DocumentContent(package.Descendants(Dc+"title").FirstOrDefault()?.Value??string.Empty,
   package.Descendants(Dc+"creator").FirstOrDefault()?.Value??string.Empty,paragraphs.ToArray()),
   new[]{"Importazione EPUB 2/3 limitata al testo nell'ordine della spine e ai titoli: immagini, collegamenti, note strutturate, tabelle e impaginazione non vengono conservati. Controllare i contenuti importati."});
 }
 internal static void WriteEpubPackage(DocumentContent d,Stream s)
 {
  using var archive=new ZipArchive(s,ZipArchiveMode.Create,true);
  // The EPUB container format requires "mimetype" to be the first entry and stored uncompressed,
  // so this entry must stay ahead of every other write.
  using(var stored=archive.CreateEntry("mimetype",CompressionLevel.NoCompression).Open())
  {
   var bytes=Utf8.GetBytes("application/epub+zip");
   stored.Write(bytes);
  }
  XNamespace containerNs="urn:oasis:names:tc:opendocument:xmlns:container";
  WriteXmlEntry(archive,"META-INF/container.xml",new XDocument(new XElement(containerNs+"container",new XAttribute("version","1.0"),new XElement(containerNs+"rootfiles",new XElement(containerNs+"rootfile",new XAttribute("full-path","EPUB/package.opf"),new XAttribute("media-type","application/oebps-package+xml"))))));
  XNamespace opfNs="http://www.idpf.org/2007/opf";
  WriteXmlEntry(archive,"EPUB/package.opf",new XDocument(new XElement(opfNs+"package",new XAttribute("version","3.0"),new XAttribute("unique-identifier","book-id"),
   new XElement(opfNs+"metadata",new XElement(Dc+"identifier",new XAttribute("id","book-id"),"urn:uuid:"+Guid.NewGuid()),new XElement(Dc+"title",d.Title.Length==0?"Documento":d.Title),new XElement(Dc+"creator",d.Author),new XElement(Dc+"language","it"),new XElement(opfNs+"meta",new XAttribute("property","dcterms:modified"),DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"))),
   new XElement(opfNs+"manifest",new XElement(opfNs+"item",new XAttribute("id","content"),new XAttribute("href","content.xhtml"),new XAttribute("media-type","application/xhtml+xml")),new XElement(opfNs+"item",new XAttribute("id","nav"),new XAttribute("href","nav.xhtml"),new XAttribute("media-type","application/xhtml+xml"),new XAttribute("properties","nav"))),
   new XElement(opfNs+"spine",new XElement(opfNs+"itemref",new XAttribute("idref","content"))))));
  WriteXmlEntry(archive,"EPUB/content.xhtml",HtmlDocument(d));
  // The anchors "p" plus the paragraph index must match the ids that HtmlDocument assigns. If
  // there are no headings, one link to the whole content file keeps the table of contents from
  // being empty.
  XNamespace nav="http://www.idpf.org/2007/ops";var items=d.Paragraphs.Select((p,i)=>new{p,i}).Where(x=>x.p.Style!=ParagraphStyle.Normal).Select(x=>new XElement(Xhtml+"li",new XElement(Xhtml+"a",new XAttribute("href","content.xhtml#p"+x.i),x.p.Text))).ToArray();if(items.Length==0)items=new[]{new XElement(Xhtml+"li",new XElement(Xhtml+"a",new XAttribute("href","content.xhtml"),d.Title.Length==0?"Documento":d.Title))};WriteXmlEntry(archive,"EPUB/nav.xhtml",new XDocument(new XElement(Xhtml+"html",new XAttribute(XNamespace.Xmlns+"epub",nav),new XAttribute("lang","it"),new XElement(Xhtml+"head",new XElement(Xhtml+"title","Indice")),new XElement(Xhtml+"body",new XElement(Xhtml+"nav",new XAttribute(nav+"type","toc"),new XElement(Xhtml+"h1","Indice"),new XElement(Xhtml+"ol",items))))));
 }
 internal static void WriteXhtmlDocument(DocumentContent d,Stream s)
 {
  using var writer=XmlWriter.Create(s,new XmlWriterSettings{Encoding=Utf8,Indent=true,CloseOutput=false});
  HtmlDocument(d).Save(writer);
 }
 /// <summary>
 /// Styles numbered above 6 also get bold in their inline style. Every paragraph keeps white-space:
 /// pre-wrap so that tabs and repeated spaces survive.
 /// </summary>
 static XDocument HtmlDocument(DocumentContent d) => new(new XElement(Xhtml+"html",new XAttribute("lang","it"),new XElement(Xhtml+"head",new XElement(Xhtml+"meta",new XAttribute("charset","utf-8")),new XElement(Xhtml+"title",d.Title),new XElement(Xhtml+"meta",new XAttribute("name","author"),new XAttribute("content",d.Author))),new XElement(Xhtml+"body",d.Paragraphs.Select((p,i)=>new XElement(Xhtml+HtmlHeadingMapper.StyleToTagName(p.Style),HtmlHeadingMapper.StyleAttributes(p.Style),new XAttribute("id","p"+i),new XAttribute("style","white-space: pre-wrap"+((int)p.Style>6?"; font-weight:bold":"")),ParagraphInline(p.Text))))));
 static bool IsHtmlParagraph(string name)=>name is "p"or"h1"or"h2"or"h3"or"h4"or"h5"or"h6"or"li"or"pre"or"blockquote";
 static IEnumerable<XNode> ParagraphInline(string text)
 {
  // CRLF and lone CR are turned into LF before splitting, so each line break yields exactly one br
  // and never an empty extra line.
  var lines=text.Replace("\r\n","\n").Replace('\r','\n').Split('\n');
  for(var i=0;i<lines.Length;i++){if(i>0)yield return new XElement(Xhtml+"br");yield return new XText(lines[i]);}
 }
 static IEnumerable<XElement> Word(string text)
 {
  var lines=text.Replace("\r\n","\n").Replace('\r','\n').Split('\n');
  for(var i=0;i<lines.Length;i++)
  {
   if(i>0)yield return new XElement(W+"br");
   var parts=lines[i].Split('\t');
   // xml:space="preserve" keeps leading and trailing spaces in each text run.
   for(var j=0;j<parts.Length;j++){if(j>0)yield return new XElement(W+"tab");yield return new XElement(W+"t",new XAttribute(XNamespace.Xml+"space","preserve"),parts[j]);}
  }
 }
 static string TextContent(XElement element) => string.Concat(element.Nodes().Select(node => node switch
 {
  XText text => text.Value,
  XElement child when child.Name.LocalName=="script" || child.Name.LocalName=="style" => string.Empty,
  XElement child when child.Name.LocalName is "br" => "\n",
  XElement child => TextContent(child),
  _ => string.Empty
 }));
 static XElement Override(string name,string type)=>new(XName.Get("Override","http://schemas.openxmlformats.org/package/2006/content-types"),new XAttribute("PartName",name),new XAttribute("ContentType",type));
 static XDocument Relationships(params(string,string,string)[] values)
 {
  XNamespace rel="http://schemas.openxmlformats.org/package/2006/relationships";
  return new(new XElement(rel+"Relationships",values.Select(v=>new XElement(rel+"Relationship",new XAttribute("Id",v.Item1),new XAttribute("Type",v.Item2),new XAttribute("Target",v.Item3)))));
 }
 internal static Dictionary<string,ZipArchiveEntry> IndexZipEntries(ZipArchive archive)
 {
  // The entry count is capped before any entry is examined, which bounds the work done on a
  // hostile central directory.
  if(archive.Entries.Count>2048)throw new InvalidDataException("Archivio con troppi elementi.");
  long expanded=0;var names=new Dictionary<string,ZipArchiveEntry>(StringComparer.Ordinal);
  foreach(var entry in archive.Entries)
  {
   // The trailing slash of a directory entry is trimmed first; otherwise "dir/" would end in an
   // empty segment and fail the path check.
   ValidateArchivePath(entry.FullName.TrimEnd('/'));
   // Entry.Length is the uncompressed size declared by the archive. The running total stops many
   // entries that are each under the limit but large together: nine 8 MiB entries reach 72 MiB,
   // which is over the 64 MiB cap.
   if(entry.Length>MaxEntryBytes||(expanded+=entry.Length)>MaxExpandedBytes)throw new InvalidDataException("Archivio espanso oltre i limiti consentiti.");
   // The ratio check applies only to entries above 1 MiB. Math.Max guards against a compressed
   // length of zero. Example: a 2 MiB entry (2,097,152 bytes) stored in 10 KiB allows at most
   // 10,240 × 200 = 2,048,000 bytes, so it is rejected.
   if(entry.Length>1048576 && entry.Length>Math.Max(1,entry.CompressedLength)*200)throw new InvalidDataException("Rapporto di compressione eccessivo.");
   // Names are compared ordinally, so "A.xml" and "a.xml" are distinct and only exact repeats are
   // rejected.
   if(!names.TryAdd(entry.FullName,entry))throw new InvalidDataException("Archivio con percorsi duplicati.");
  }
  return names;
 }
 internal const string CustomPropertyFormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}";
 internal static void ValidateArchivePath(string path)
 {
  // A path is rejected if it is blank or rooted, if it contains a backslash or a drive or scheme
  // colon, or if it has any ".", ".." or empty segment.
  if(string.IsNullOrWhiteSpace(path)||path.StartsWith('/')||path.Contains('\\')||path.Contains(':')||path.Split('/').Any(p=>p is ".."or"."or""))
   throw new InvalidDataException("Percorso archivio non sicuro.");
 }
 internal static string ResolveEpubPath(string baseFile,string href)
 {
  // The fragment is cut off before percent-decoding, so an encoded "%23" stays part of the file
  // name instead of starting a fragment.
  var target=Uri.UnescapeDataString(href.Split('#')[0]);
  if(string.IsNullOrWhiteSpace(target)||target.StartsWith('/')||target.Contains('\\')||target.Contains(':'))throw new InvalidDataException("Riferimento EPUB non sicuro.");
  var parts=baseFile.Split('/').SkipLast(1).ToList();
  // Segments resolve against the package file's folder. Example: base "OEBPS/content.opf" with
  // href "../Text/a.xhtml#x" gives "Text/a.xhtml". A ".." at the archive root throws instead of
  // escaping it.
  foreach(var p in target.Split('/')){if(p=="."){continue;}if(p==".."){if(parts.Count==0)throw new InvalidDataException("Riferimento EPUB esterno alla radice dell'archivio.");parts.RemoveAt(parts.Count-1);continue;}if(p.Length==0)throw new InvalidDataException("Riferimento EPUB non sicuro.");parts.Add(p);}
  // The resolved path is checked again with the same rules used for archive entries, so lookups
  // only match names that IndexZipEntries would have accepted.
  var result=string.Join('/',parts);ValidateArchivePath(result);return result;
 }
 internal static ZipArchiveEntry GetRequiredEntry(Dictionary<string,ZipArchiveEntry> entries,string name)
  => entries.TryGetValue(name,out var entry)?entry:throw new InvalidDataException("Elemento necessario assente: "+name);
 internal static XDocument LoadXmlEntry(ZipArchiveEntry entry)
 {
  using var source=entry.Open(); using var buffered=ReadBounded(source,MaxEntryBytes);
  var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=8*1048576,MaxCharactersFromEntities=1024};
  // The first pass only measures nesting depth and never builds a tree, so a deeply nested
  // document fails before any XDocument is allocated. DTDs are prohibited, and entity expansion is
  // capped at 1024 characters.
  using(var measuring=XmlReader.Create(buffered,settings))while(measuring.Read()){if(measuring.Depth>128)throw new InvalidDataException("XML con annidamento eccessivo.");}
  // The rewind depends on ReadBounded returning a seekable MemoryStream; the raw entry stream
  // could not be read twice.
  buffered.Position=0;
  using var reader=XmlReader.Create(buffered,settings);
  return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
 }
 internal static MemoryStream ReadBounded(Stream input,int maximum)
 {
  var result=new MemoryStream();var buffer=new byte[81920];
  // The limit is checked before each write, so the buffer never grows past the maximum. A stream
  // of exactly the maximum length is accepted.
  try{int n;while((n=input.Read(buffer,0,buffer.Length))>0){if(result.Length+n>maximum)throw new InvalidDataException("File oltre il limite consentito.");result.Write(buffer,0,n);}result.Position=0;return result;}
  catch{result.Dispose();throw;}
 }
 internal static void WriteXmlEntry(ZipArchive archive,string name,XDocument document)
 {
  using var stream=archive.CreateEntry(name,CompressionLevel.Optimal).Open();
  using var writer=XmlWriter.Create(stream,new XmlWriterSettings{Encoding=Utf8,Indent=true,CloseOutput=false});
  document.Save(writer);
 }
 static void WriteText(Stream stream,string text,bool closeStream=false)
 {
  // The writer leaves the stream open by default, because the caller owns the output stream and
  // disposes it itself.
  using var writer=new StreamWriter(stream,Utf8,-1,!closeStream);
  writer.Write(text);
 }
}
