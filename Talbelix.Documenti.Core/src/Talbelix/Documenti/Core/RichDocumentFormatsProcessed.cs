/*
 * Turns the single section-properties element of a Word body, plus the document settings part,
 * into a DocumentPageLayout, and throws InvalidDataException for any page, column, grid,
 * numbering, binding or header construct it cannot carry over unchanged. BuildPageLayout checks
 * the section and settings, then resolves each header and footer reference to its part.
 * ReadHeaderRelationships keeps only that part's external hyperlink targets that pass
 * DocumentPages.IsSafeLinkTarget. ReadRichHeaderPart first tries ReadSimpleHeaderPart on the whole
 * part. If that fails, it splits the part into single-run or single-field pieces and feeds each
 * piece back through ReadSimpleHeaderPart.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
	/// <summary>
	/// Returns null when there is no section to model. The registerParagraph callback receives
	/// every top-level paragraph of each referenced header and footer part before that part is
	/// parsed.
	/// </summary>
	private static DocumentPageLayout? BuildPageLayout(XElement body, Dictionary<string, ZipArchiveEntry> entries, Dictionary<string, (string Part, string Type)> resources, Action<XElement> registerParagraph)
	{
		var filter = new PageSetupFilter();
		// Descendants is used so that section breaks nested inside paragraphs are also found. Only
		// one sectPr that is a direct child of body is accepted.
		var sections = body.Descendants(WordNamespace + "sectPr").ToArray();
		if (sections.Length == 0) return null;
		if (sections.Length != 1 || sections[0].Parent != body) throw new InvalidDataException("DOCX con sezioni multiple non ancora rappresentabili: il file originale è conservato.");
		var section = sections[0];
		filter.allowed = new[] { "headerReference", "footerReference", "type", "pgSz", "pgMar", "pgNumType", "cols", "titlePg", "docGrid" }.Select(name => WordNamespace + name).ToHashSet();
		// Header and footer references may repeat, one per variant. Every other allowed property
		// may appear at most once, so two pgMar elements are rejected rather than one being
		// silently chosen.
		if (section.Elements().Any(filter.IsDisallowedElement) || section.Elements().Where(x => x.Name != WordNamespace + "headerReference" && x.Name != WordNamespace + "footerReference").GroupBy(x => x.Name).Any(x => x.Count() > 1)) throw new InvalidDataException("Proprietà di sezione Word non rappresentabili senza perdita.");
		var columns = section.Element(WordNamespace + "cols");
		// A cols element is accepted only when num is absent or "1" and it has no per-column
		// children.
		if (columns != null) { var columnCount = (string?)columns.Attribute(WordNamespace + "num"); if ((columnCount != null && columnCount != "1") || columns.HasElements) throw new InvalidDataException("Colonne di pagina Word multiple non ancora supportate."); }
		var gridType = section.Element(WordNamespace + "docGrid")?.Attribute(WordNamespace + "type"); if(gridType!=null&&gridType.Value!="default")throw new InvalidDataException("Griglia tipografica Word attiva non ancora supportata.");
		// Every attribute must be exactly fmt="decimal" or start="1". For example, start="2"
		// throws, while an empty pgNumType passes.
		var pageNumbering = section.Element(WordNamespace + "pgNumType"); if(pageNumbering!=null&&pageNumbering.Attributes().Any(x=>!(x.Name == WordNamespace + "fmt" && x.Value == "decimal") && !(x.Name == WordNamespace + "start" && x.Value == "1")))throw new InvalidDataException("Numerazione di pagina Word diversa da decimale iniziale1 non ancora supportata.");
		filter.size = section.Element(WordNamespace + "pgSz"); filter.margins = section.Element(WordNamespace + "pgMar");
		// A missing orient counts as portrait. The next check rejects any value other than
		// portrait or landscape.
		var landscape = (string?)filter.size?.Attribute(WordNamespace + "orient") == "landscape";
		if (filter.size?.Attribute(WordNamespace + "orient") is {Value:not ("portrait" or "landscape")}) throw new InvalidDataException("Orientamento Word non supportato.");
		if (ReadTwipsAttribute(filter.margins,"gutter",0)!=0)throw new InvalidDataException("Rilegatura Word non ancora supportata.");
		var width = ReadTwipsAttribute(filter.size,"w",210d);
		var height = ReadTwipsAttribute(filter.size,"h",297d);
		var evenAndOdd = false; var mirror = false;
		// The settings part is located through its relationship type in resources, not by file
		// name.
		var settingsParts = resources.Values.Where(v=>v.Type==RelationshipsNamespace.NamespaceName+"/settings").ToArray();
		if(settingsParts.Length>1)throw new InvalidDataException("Parti settings Word duplicate.");
		if(settingsParts.Length==1)
		{
			var settings = new RootAttributeChecker();
			if(!entries.TryGetValue(settingsParts[0].Part,out var settingsEntry))throw new InvalidDataException("Impostazioni Word mancanti.");
			settings.xml=DocumentFormats.LoadXmlEntry(settingsEntry);
			if(settings.xml.Root?.Name!=WordNamespace+"settings")throw new InvalidDataException("Parte settings Word non valida.");
			// If the checker reports any of these names on the settings root, the file is
			// rejected.
			if(new[]{"bookFoldPrinting","bookFoldRevPrinting","gutterAtTop","printTwoOnOne"}.Any(settings.HasRootAttribute))throw new InvalidDataException("Imposizione o rilegatura Word non rappresentata dal modello corrente.");
			var mirrorElements = settings.xml.Root.Elements(WordNamespace + "mirrorMargins").ToArray();
			if (mirrorElements.Length > 1) throw new InvalidDataException("Impostazione margini speculari Word duplicata.");
			var mirrorElement = mirrorElements.FirstOrDefault();
			if (mirrorElement != null)
			{
				var mirrorValue = (string?)mirrorElement.Attribute(WordNamespace + "val");
				// The element must be empty apart from an optional val attribute, and val must be
				// one of the Word on/off spellings.
				if(mirrorElement.HasElements || mirrorElement.Nodes().OfType<XText>().Any(t=>!string.IsNullOrWhiteSpace(t.Value)) || mirrorElement.Attributes().Any(x=>x.Name!=WordNamespace+"val")|| (mirrorValue!=null && mirrorValue!="0" && mirrorValue!="1" && mirrorValue!="false" && mirrorValue!="true" && mirrorValue!="off" && mirrorValue!="on"))throw new InvalidDataException("Impostazione margini speculari Word non valida.");
				// A missing val means on. For example, <w:mirrorMargins/> gives true, while
				// val="off" gives false.
				mirror = mirrorValue!="0" && mirrorValue!="false" && mirrorValue!="off";
			}
			evenAndOdd=HasOnOffFlag(settings.xml.Root,"evenAndOddHeaders");
		}
		// A section with no children or non-blank text, only rsid* attributes, and neither mirror
		// margins nor even/odd headers carries nothing to model. In that case the result is null
		// rather than a default layout.
		if (!section.HasElements && !mirror && !evenAndOdd && !(section.Nodes().OfType<XText>().Any(t=>!string.IsNullOrWhiteSpace(t.Value))) && section.Attributes().All(x => x.Name.LocalName.StartsWith("rsid", StringComparison.Ordinal))) return null;
		// From here on, page size and all six margin distances must be present. None is filled
		// with a default.
		if (filter.size == null || filter.margins == null || new[] { "w", "h" }.Any(filter.IsMissingSizeAttribute) || new[] { "left", "top", "right", "bottom", "header", "footer" }.Any(filter.IsMissingMarginAttribute)) throw new InvalidDataException("Misure di pagina Word incomplete: nessun formato, margine o distanza viene inventato.");
		var texts = new Dictionary<string, DocumentPageText>();
		// Each reference is stored under kind + variant, for example "footerfirst". A second
		// reference with the same key, an unknown variant, an id missing from resources, a
		// relationship type that does not match the kind, or a part absent from the archive all
		// throw.
		foreach (var reference in section.Elements().Where(x => x.Name == WordNamespace + "headerReference" || x.Name == WordNamespace + "footerReference"))
		{ var kind = reference.Name == WordNamespace + "headerReference" ? "header" : "footer"; var variant = (string?)reference.Attribute(WordNamespace + "type"); var relationId = (string?)reference.Attribute(RelationshipsNamespace + "id"); if (variant is not ("default" or "first" or "even") || relationId == null || !resources.TryGetValue(relationId, out var resource) || resource.Type != RelationshipsNamespace.NamespaceName + "/" + kind || !entries.TryGetValue(resource.Part, out var partEntry) || texts.ContainsKey(kind + variant)) throw new InvalidDataException("Riferimento o parte della testata Word non valido, esterno o duplicato."); var partXml = DocumentFormats.LoadXmlEntry(partEntry);foreach (var paragraph in partXml.Root?.Elements(WordNamespace+"p")??[]) registerParagraph(paragraph);texts.Add(kind+variant,ReadRichHeaderPart(partXml,kind,ReadHeaderRelationships(entries,resource.Part)));
		}
		// When orientation is landscape, the w and h values are passed in swapped positions.
		// Fallbacks for margins (20) and header/footer distances (10) are given here.
		// DocumentPages.Validate then checks the assembled layout before it is returned.
		var layout = new DocumentPageLayout(landscape ? height : width, landscape ? width : height, landscape, ReadTwipsAttribute(filter.margins, "left", 20), ReadTwipsAttribute(filter.margins, "top", 20), ReadTwipsAttribute(filter.margins, "right", 20), ReadTwipsAttribute(filter.margins, "bottom", 20), ReadTwipsAttribute(filter.margins, "header", 10), ReadTwipsAttribute(filter.margins, "footer", 10), HasOnOffFlag(section, "titlePg"), evenAndOdd, texts.GetValueOrDefault("headerdefault"), texts.GetValueOrDefault("footerdefault"), texts.GetValueOrDefault("headerfirst"), texts.GetValueOrDefault("footerfirst"),texts.GetValueOrDefault("headereven"),texts.GetValueOrDefault("footereven")){MirrorMargins=mirror};
		DocumentPages.Validate(layout);
		return layout;
	}
	/// <summary>
	/// Returns a map from relationship id to target for the header or footer part, and returns it
	/// empty when the part has no relationships entry.
	/// </summary>
	private static Dictionary<string, string> ReadHeaderRelationships(Dictionary<string, ZipArchiveEntry> entries, string partName)
	{
		// The path follows the OPC rule of putting rels next to the part. For example,
		// "word/header1.xml" gives "word/_rels/header1.xml.rels".
		var relsPath = partName[..(partName.LastIndexOf('/') + 1)] + "_rels/" + Path.GetFileName(partName) + ".rels";
		var links = new Dictionary<string, string>(StringComparer.Ordinal);
		if (!entries.TryGetValue(relsPath, out var relsEntry)) return links;
		var root = DocumentFormats.LoadXmlEntry(relsEntry).Root;
		// Take(4097) caps the counting work: more than 4096 relationships throws without
		// enumerating the rest.
		if (root?.Name != PackageRelationshipsNamespace + "Relationships" || root.Elements().Take(4097).Count() > 4096 || root.Elements().Any(x => x.Name != PackageRelationshipsNamespace + "Relationship") || root.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) throw new InvalidDataException("Relazioni della testata Word non valide o oltre il limite.");
		var ids = new HashSet<string>(StringComparer.Ordinal);
		foreach (var relationship in root.Elements())
		{
			var id = (string?)relationship.Attribute("Id");
			var target = (string?)relationship.Attribute("Target");
			var type = (string?)relationship.Attribute("Type");
			var mode = (string?)relationship.Attribute("TargetMode");
			// Ids must be unique under ordinal comparison and at most 256 characters. Any
			// attribute beyond Id, Type, Target and TargetMode rejects the whole part.
			if (string.IsNullOrWhiteSpace(id) || id.Length > 256 || !ids.Add(id) || target == null || type == null || relationship.HasElements || relationship.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value)) || relationship.Attributes().Any(x => x.Name != "Id" && x.Name != "Type" && x.Name != "Target" && x.Name != "TargetMode")) throw new InvalidDataException("Relazione della testata Word incompleta, duplicata o non rappresentabile.");
			// Relationships that are not external hyperlinks, or that fail IsSafeLinkTarget, are
			// validated but left out of the map. A header hyperlink using one of them therefore
			// fails the later lookup.
			if (mode == "External" && type == RelationshipsNamespace.NamespaceName + "/hyperlink" && DocumentPages.IsSafeLinkTarget(target))links.Add(id,target);
		}
		return links;
	}
	/// <summary>
	/// After sanitising, the simple single-paragraph reader is tried first. If it rejects the part,
	/// the root is checked: hdr or ftr, 1 to 128 paragraphs, at most 10000 descendants. If that
	/// check fails, the simple reader's exception is rethrown. Otherwise each run, field, or child
	/// of a hyperlink becomes a one-paragraph document that carries a copy of the paragraph's pPr,
	/// and it is parsed again by ReadSimpleHeaderPart. Segments are capped at 1024 and text at 4096
	/// characters across the whole part. A field keeps its placeholder template and records the
	/// current paragraph and span indices. An empty paragraph gets a synthetic empty run.
	/// </summary>
	private static DocumentPageText ReadRichHeaderPart(XDocument xml, string kind, Dictionary<string, string> links)
	{xml=SanitizeHeaderDocument(xml);try{return ReadSimpleHeaderPart(xml,kind);}catch(InvalidDataException){var root=xml.Root;if(root?.Name!=WordNamespace+(kind=="header"?"hdr":"ftr")||root.Elements().Any(x=>x.Name!=WordNamespace+"p")||root.Elements().Count() is <1 or>128||root.Descendants().Take(10001).Count()>10000||root.Nodes().OfType<XText>().Any(t=>!string.IsNullOrWhiteSpace(t.Value)))throw;var paragraphs=new List<Paragraph>();var fields=new List<DocumentPageFieldReference>();int segmentCount=0,charCount=0;foreach(var paragraph in root.Elements()){if(paragraph.Elements(WordNamespace+"pPr").Count()>1||paragraph.Elements().Any(x=>x.Name!=WordNamespace+"pPr"&&x.Name!=WordNamespace+"r"&&x.Name!=WordNamespace+"hyperlink"&&x.Name!=WordNamespace+"fldSimple")||paragraph.Nodes().OfType<XText>().Any(t=>!string.IsNullOrWhiteSpace(t.Value)))throw new InvalidDataException("Struttura non supportata nella testata ricca.");var spans=new List<InlineSpan>();DocumentPageText?segment=null;foreach(var item in paragraph.Elements().Where(x=>x.Name!=WordNamespace+"pPr").DefaultIfEmpty(new XElement(WordNamespace+"r"))){string? link=null;if(item.Name==WordNamespace+"hyperlink"){var relationId=(string?)item.Attribute(RelationshipsNamespace+"id");var history=(string?)item.Attribute(WordNamespace+"history");if(relationId==null||!links.TryGetValue(relationId,out link)||item.Attributes().Any(x=>x.Name!=RelationshipsNamespace+"id"&&x.Name!=WordNamespace+"history")||(history!=null&&history!="0"&&history!="1"&&history!="false"&&history!="true"&&history!="off"&&history!="on")||!item.HasElements||item.Elements().Any(x=>x.Name!=WordNamespace+"r"&&x.Name!=WordNamespace+"fldSimple")||item.Nodes().OfType<XText>().Any(t=>!string.IsNullOrWhiteSpace(t.Value)))throw new InvalidDataException("Collegamento della testata Word privo di destinazione sicura o con proprietà non rappresentabili.");}foreach(var child in link==null?new[]{item}:item.Elements()){if(++segmentCount>1024)throw new InvalidDataException("Troppi segmenti nella testata ricca Word.");segment=ReadSimpleHeaderPart(new XDocument(new XElement(root.Name,new XElement(WordNamespace+"p",paragraph.Element(WordNamespace+"pPr")==null?null:new XElement(paragraph.Element(WordNamespace+"pPr")!),new XElement(child))),null),kind);var isField=child.Name==WordNamespace+"fldSimple";var text=isField?segment.Template:DocumentPages.Expand(segment.Template,0,1);if(isField)fields.Add(new DocumentPageFieldReference(paragraphs.Count,spans.Count,((string)child.Attribute(WordNamespace+"instr")!).Trim()=="PAGE"?DocumentPageField.PageNumber:DocumentPageField.PageCount));if((charCount+=text.Length)>4096)throw new InvalidDataException("Testata ricca Word oltre4096caratteri complessivi.");spans.Add(new InlineSpan(text,segment.Formatting,null,null,link));}}var paragraphText=string.Concat(spans.Select(x=>x.Text));paragraphs.Add(new(paragraphText,ParagraphStyle.Normal){Runs=spans.ToArray(),Formatting=new(segment!.Alignment,0,0,0,0,0,1,segment.RightToLeft,ListKind.None,0,null)});}return DocumentPages.FromRichParagraphs(paragraphs,fields.Count==0?null:fields.ToArray());}}
	/// <summary>
	/// Accepts only a root matching the kind ("hdr" for header, "ftr" for footer) that holds
	/// exactly one paragraph. Runs and simple PAGE/NUMPAGES fields are collected into a single
	/// template string with shared formatting.
	/// </summary>
	private static DocumentPageText ReadSimpleHeaderPart(XDocument xml, string kind)
	{
		XElement? root = xml.Root;
		if (root?.Name != WordNamespace + (kind == "header" ? "hdr" : "ftr") || root.Elements().Count() != 1 || root.Elements().First().Name != WordNamespace + "p") throw new InvalidDataException("Testata Word ricca o con blocchi multipli non rappresentabile in questo profilo.");
		// Take(10001) bounds the count, so oversized parts are rejected without enumerating every
		// element.
		if (root.Descendants().Take(10001).Count() > 10000) throw new InvalidDataException("Troppi elementi nella testata Word.");
		XElement? paragraph = root.Element(WordNamespace + "p");
		var properties = paragraph!.Element(WordNamespace + "pPr");
		if (paragraph.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) throw new InvalidDataException("Testo estraneo alla struttura della testata Word.");
		var justification=properties?.Element(WordNamespace+"jc")?.Attribute(WordNamespace+"val");ParagraphAlignment alignment;
		if(justification!=null&&justification.Value is not ("left" or "start" or "center" or "right" or "end"))throw new InvalidDataException("Allineamento della testata Word non rappresentabile.");
		// Paragraph properties may hold only bidi and jc. Any other style property throws instead
		// of being dropped.
		if(properties!=null&&properties.Elements().Any(x=>x.Name!=WordNamespace+"bidi"&&x.Name!=WordNamespace+"jc"))throw new InvalidDataException("Stile o proprietà della testata Word non supportati.");
		// The state is shared by reference with ReadHeaderStory across all runs, including runs
		// inside fields, so the template and common formatting accumulate in document order.
		FormattingState state = default;
		state.template = new StringBuilder();
		state.common = null;
		state.formatSeen = false;
		foreach (var child in paragraph.Elements())
			if (child.Name == WordNamespace + "pPr") continue;
			else if (child.Name == WordNamespace + "r") ReadHeaderStory(child, false, ref state);
			else if (child.Name == WordNamespace + "fldSimple")
			{
				// Unlike elsewhere, even whitespace-only text directly inside fldSimple is
				// rejected, because IsNullOrEmpty is used here.
				var dirty = (string?)child.Attribute(WordNamespace + "dirty"); if (child.Attributes().Any(x => x.Name != WordNamespace + "instr" && x.Name != WordNamespace + "dirty" && x.Name != WordNamespace + "fldLock") || child.Nodes().OfType<XText>().Any(t => !string.IsNullOrEmpty(t.Value)) || dirty is not (null or "0" or "1" or "false" or "true" or "off" or "on")) throw new InvalidDataException("Attributi o testo estranei nel campo della testata Word.");
				// A locked field is refused unless fldLock is explicitly 0, false or off.
				var fieldLock = child.Attribute(WordNamespace + "fldLock"); if (fieldLock != null && fieldLock.Value is not ("0" or "false" or "off")) throw new InvalidDataException("Campo bloccato nella testata Word: non viene convertito in campo attivo.");
				var instruction = ((string?)child.Attribute(WordNamespace + "instr"))?.Trim(); if (instruction is not ("PAGE" or "NUMPAGES") || child.Elements().Any(x => x.Name != WordNamespace + "r") || !child.HasElements) throw new InvalidDataException("Campo Word diverso da PAGE/NUMPAGES semplice: conservare l'originale.");
				// The field's cached result runs are read with true. The placeholder "{pagina}" or
				// "{pagine}" is then appended after them.
				foreach (var run in child.Elements()) ReadHeaderStory(run, true, ref state);state.template.Append(instruction == "PAGE" ? "{pagina}" : "{pagine}");
			}
			else throw new InvalidDataException("Contenuto della testata Word non supportato: nessun oggetto viene scartato.");
		// Alignment comes from jc, which has already been limited above to left, start, center,
		// right or end. Right-to-left comes from the bidi flag.
		alignment=ToParagraphAlignment((string?)properties?.Element(WordNamespace+"jc")?.Attribute(WordNamespace+"val"));
		return new DocumentPageText(state.template.ToString(), alignment, state.common, properties != null && HasOnOffFlag(properties, "bidi"));
	}
}
