/*
 * Converts between the in-memory document model and a Word package held as a zip archive. Export
 * builds every Word XML part into a path-to-bytes dictionary, hashes that dictionary, then writes
 * the parts plus a JSON copy of the full model carrying the hash. Import reads the archive into
 * memory and returns the model copy whenever LoadSnapshot yields one; otherwise it rebuilds the
 * document from the Word body, styles, numbering, notes, section layouts, tables and core
 * properties. All of this goes through one DocxParser instance whose fields are filled in a fixed
 * order before paragraphs are parsed. Tables are rebuilt cell by cell, with vertical and
 * horizontal merges tracked per grid column, and any structure that cannot be kept without loss is
 * rejected with an exception.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
	/// <summary>
	/// Passes no recovery handler, so a model copy returned by LoadSnapshot comes back as is, and
	/// nested tables are rejected instead of being read as a readable copy.
	/// </summary>
	public static LoadResult ImportDocx(Stream input) => LoadDocx(input, null);

	/// <summary>
	/// Writes a Word package: body paragraphs and tables, lists, notes, images, hyperlinks, fields,
	/// sections with headers and footers, core and custom properties, and the complete model as
	/// customXml/talbelix-v1.json, hashed over every other part so that a copy changed by another
	/// program reopens from its Word content instead.
	/// </summary>
	public static void ExportDocx(DocumentContent document, Stream output)
	{
		DocumentModel.Validate(document);
		XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
		// Keyed by package path with ordinal comparison; every part except the model copy ends up
		// here, so this dictionary is both the zip content and the input to the content hash.
		var parts = new Dictionary<string, byte[]>(StringComparer.Ordinal);
		// The styles relationship is added first because styles.xml is always written, whereas
		// image, note, numbering and header or footer relationships are appended only when that
		// content exists.
		var relationships = new List<XElement> { CreateRelationship("styles", RelationshipsNamespace + "styles", "styles.xml") };
		var wordContents = DocumentWordContents.Preview(document);
		// Maps a body paragraph index to the bookmark target of the contents link on that
		// paragraph; ConvertParagraph receives it through GetValueOrDefault, so paragraphs without
		// a link get null. Two links on the same paragraph index make ToDictionary throw.
		var contentsLinks = DocumentContentsLinks.Preview(document).Links.ToDictionary(DelegateCache.Instance.GetLinkParagraphIndex, DelegateCache.Instance.GetLinkTargetBookmark);
		var notes = document.Notes ?? [];
		// Chapter, contents and index markers only tie the managed blocks to their configuration,
		// which travels in the model copy: the Word content leaves them out, so another program sees
		// static text with working links.
		var hiddenMarkers = DocumentChapterNumbering.ReadMarkerSet(document);
		if (DocumentEmbeddedContents.Read(document) is { } managedContents) hiddenMarkers.UnionWith(managedContents.State.Rows.Select(row => row.Marker));
		if (DocumentEmbeddedIndex.Read(document) is { } managedIndex) hiddenMarkers.UnionWith(managedIndex.State.Rows.Select(row => row.Marker));
		// Footnote entries are enumerated before endnote entries when noteIds is built, and the
		// dictionary uses ordinal keys, so a duplicate key throws here.
		var state = new DocumentExportState
		{
			numberingInstances = [], wordContents = wordContents, excludedContentsHeadings = wordContents.ExcludedBodyHeadings.ToHashSet(),
			hiddenChapterMarkers = hiddenMarkers, document = document,
			noteIds = notes.Where(n => !n.Endnote).Select(DelegateCache.Instance.CreateNoteEntry).Concat(notes.Where(n => n.Endnote).Select(DelegateCache.Instance.CreateNoteEntry)).ToDictionary(DelegateCache.Instance.CreateAbstractNum, DelegateCache.Instance.BuildTocItem, StringComparer.Ordinal),
			imageRels = new(StringComparer.Ordinal), referenceTargets = DocumentTextFields.ReferenceTargets(document), internalTargets = DocumentInternalLinks.Targets(document),
			linkRels = new(StringComparer.Ordinal), relationships = relationships, ContentTypesNamespace = types,
		};
		// Collects at most one Default content type per image extension, for the content types
		// part.
		var imageTypes = new List<XElement>();
		// Images are numbered from 1 in model order: if GetImageExtension gives ".png", the third
		// image becomes word/media/image3.png with relationship id image3 and target
		// media/image3.png.
		foreach (var (image, index) in (document.Images ?? []).Select((image, index) => (image, index + 1)))
		{
			var name = "image" + index + GetImageExtension(image.MediaType);
			parts["word/media/" + name] = image.Data;
			state.imageRels[image.Id] = "image" + index;
			relationships.Add(CreateRelationship("image" + index, RelationshipsNamespace + "image", "media/" + name));
			// The Default element stores the extension without its leading character, hence the
			// [1..] in the comparison; a second image with the same extension adds nothing.
			if (!imageTypes.Any(t => (string?)t.Attribute("Extension") == GetImageExtension(image.MediaType)[1..])) imageTypes.Add(state.CreateDefaultElement(image));
		}
		// Tables stand before the body paragraph they are anchored to; a section ends on the
		// paragraph before the next one that carries its own page layout.
		var numbering = state.AssignNumberingInstances(DocumentListSequences.Plan(document.Paragraphs));
		// Gathers the ids of every image referenced by a run in body paragraphs, notes or table
		// cells; anchored images missing from this set are written as standalone paragraphs in the
		// loop below.
		var placedImages = document.Paragraphs.Concat(notes.SelectMany(n => n.Paragraphs)).Concat((document.Tables ?? []).SelectMany(t => t.Rows).SelectMany(r => r.Cells).SelectMany(c => c.Paragraphs))
			.SelectMany(p => p.EffectiveRuns).Select(r => r.ImageId).OfType<string>().ToHashSet(StringComparer.Ordinal);
		var body = new XElement(WordNamespace + "body");
		// layout is the page layout of the section still open, context counts the sections already
		// closed, previous is the layout of the section before, and bodyParagraphs records where
		// each model paragraph lands among the w:p children of the body.
		var layout = document.PageLayout; var context = 0; DocumentPageLayout? previous = null; var bodyParagraphs = new List<int>();
		// The loop runs up to Count inclusive so that tables and images anchored after the last
		// paragraph (anchor index equal to Count) are still written; the pass for that index stops
		// at the break before reading a paragraph.
		for (int i = 0; i <= document.Paragraphs.Count; i++)
		{
			foreach (var table in (document.Tables ?? []).Where(t => t.AnchorParagraphIndex == i)) body.Add(state.ConvertTable(table));
			// An image anchored to the paragraph but not placed in any run gets a paragraph of its own.
			foreach (var image in (document.Images ?? []).Where(image => image.AnchorParagraphIndex == i && !placedImages.Contains(image.Id)))
				body.Add(new XElement(WordNamespace + "p", new XElement(WordNamespace + "r", BuildInlineDrawing(image, state.imageRels[image.Id], ++state.drawingSequence))));
			if (i == document.Paragraphs.Count) break;
			var paragraph = document.Paragraphs[i];
			// A paragraph with its own layout closes the section still open: that section's
			// properties go into the last w:p already in the body. At index 0, or when no w:p
			// precedes, the layout is not switched here.
			if (i > 0 && paragraph.SectionPageLayout is { } next && body.Elements(WordNamespace + "p").LastOrDefault() is { } last)
			{
				var ending = BuildSectionProperties(layout, parts, relationships, context++, previous);
				// pPr is created and placed first when missing, and the section properties are
				// appended inside it. When BuildSectionProperties returns null nothing is
				// attached, but the layouts still advance.
				if (ending is not null) { var properties = last.Element(WordNamespace + "pPr"); if (properties is null) last.AddFirst(properties = new XElement(WordNamespace + "pPr")); properties.Add(ending); }
				previous = layout; layout = next;
			}
			// The value is this paragraph's position among the w:p children, so image-only
			// paragraphs shift it while tables do not: one w:tbl and one image paragraph anchored
			// at 0 make bodyParagraphs[0] equal 1.
			bodyParagraphs.Add(body.Elements(WordNamespace + "p").Count());
			body.Add(state.ConvertParagraph(paragraph, numbering[i], contentsLinks.GetValueOrDefault(i), i));
		}
		// The managed contents become the current result of a native TOC field, from its first entry
		// to its last; Word recalculates it only when the user updates the field.
		if (wordContents.Enabled)
		{
			XElement Marker(string type) => new(WordNamespace + "r", new XElement(WordNamespace + "fldChar", new XAttribute(WordNamespace + "fldCharType", type)));
			var converted = body.Elements(WordNamespace + "p").ToArray();
			// The first and last result paragraphs are model indices, translated through
			// bodyParagraphs into the converted w:p elements.
			var first = converted[bodyParagraphs[wordContents.FirstResultParagraph]]; var end = converted[bodyParagraphs[wordContents.LastResultParagraph]];
			var start = first.Element(WordNamespace + "pPr");
			var field = new[] { Marker("begin"), new XElement(WordNamespace + "r", new XElement(WordNamespace + "instrText", new XAttribute(XNamespace.Xml + "space", "preserve"), wordContents.Instruction)), Marker("separate") };
			// The begin, instruction and separate runs go right after pPr, which has to stay the
			// first child of w:p, or at the start when there is none; the end run closes the field
			// at the end of the last result paragraph.
			if (start is null) first.AddFirst(field); else start.AddAfterSelf(field);
			end.Add(Marker("end"));
		}
		// The final section properties are the last child of the body and describe the layout
		// still open after the loop.
		body.Add(BuildSectionProperties(layout, parts, relationships, context, previous));
		parts["word/document.xml"] = SerializeXml(new XDocument(new XElement(WordNamespace + "document", new XAttribute(XNamespace.Xmlns + "w", WordNamespace), new XAttribute(XNamespace.Xmlns + "r", RelationshipsNamespace),
			new XAttribute(XNamespace.Xmlns + "wp", WordDrawingNamespace), new XAttribute(XNamespace.Xmlns + "a", DrawingMainNamespace), new XAttribute(XNamespace.Xmlns + "pic", PictureNamespace), body)));
		// Footnotes first, then endnotes; a part and its relationship are written only for a kind
		// that has at least one note.
		foreach (var endnote in new[] { false, true })
		{
			var builder = new NoteBuilder { name = endnote ? "endnote" : "footnote", KindFilter = new NoteContext { endnote = endnote, Owner = state } };
			var selected = notes.Where(builder.KindFilter.MatchesNoteKind).ToArray();
			if (selected.Length == 0) continue;
			parts["word/" + builder.name + "s.xml"] = SerializeXml(new XDocument(new XElement(WordNamespace + builder.name + "s", new XAttribute(XNamespace.Xmlns + "w", WordNamespace), new XAttribute(XNamespace.Xmlns + "r", RelationshipsNamespace), selected.Select(builder.CreateNoteElement))));
			relationships.Add(CreateRelationship(builder.name + "s", RelationshipsNamespace + (builder.name + "s"), builder.name + "s.xml"));
		}
		// Checked after every paragraph has been converted, so all numbering instances recorded in
		// the state are present when the part is built.
		if (state.numberingInstances.Count > 0)
		{
			parts["word/numbering.xml"] = SerializeXml(BuildNumberingPart(state.numberingInstances));
			relationships.Add(CreateRelationship("numbering", RelationshipsNamespace + "numbering", "numbering.xml"));
		}
		var language = document.Metadata?.Language;
		// Besides the nine heading styles, the enabled contents adds nine excluded heading styles,
		// each based on HeadingN with outline level 9, the same shape LoadDocx checks for when it
		// collects excluded styles.
		parts["word/styles.xml"] = SerializeXml(new XDocument(new XElement(WordNamespace + "styles", new XAttribute(XNamespace.Xmlns + "w", WordNamespace),
			string.IsNullOrEmpty(language) ? null : new XElement(WordNamespace + "docDefaults", new XElement(WordNamespace + "rPrDefault", new XElement(WordNamespace + "rPr", new XElement(WordNamespace + "lang", new XAttribute(WordNamespace + "val", language))))),
			Enumerable.Range(1, 9).Select(DelegateCache.Instance.CreateHeadingStyle),
			wordContents.Enabled ? Enumerable.Range(1, 9).Select(level => new XElement(WordNamespace + "style", new XAttribute(WordNamespace + "type", "paragraph"), new XAttribute(WordNamespace + "styleId", DocumentWordContents.ExcludedStylePrefix + level),
				new XElement(WordNamespace + "name", new XAttribute(WordNamespace + "val", "heading " + level + " (fuori sommario)")), new XElement(WordNamespace + "basedOn", new XAttribute(WordNamespace + "val", "Heading" + level)),
				new XElement(WordNamespace + "pPr", new XElement(WordNamespace + "outlineLvl", new XAttribute(WordNamespace + "val", 9))))) : null)));
		// Serialized only here, after every relationship above has been added; moving it earlier
		// would leave later parts unreferenced.
		parts["word/_rels/document.xml.rels"] = SerializeXml(new XDocument(new XElement(PackageRelationshipsNamespace + "Relationships", relationships)));
		XNamespace core = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
		var metadata = document.Metadata;
		// Title and creator are always written, even when empty; language, subject and description
		// appear only when present.
		parts["docProps/core.xml"] = SerializeXml(new XDocument(new XElement(core + "coreProperties", new XAttribute(XNamespace.Xmlns + "dc", DublinCoreNamespace),
			new XElement(DublinCoreNamespace + "title", document.Title), new XElement(DublinCoreNamespace + "creator", document.Author),
			string.IsNullOrEmpty(language) ? null : new XElement(DublinCoreNamespace + "language", language),
			metadata?.Subject is { } subject ? new XElement(DublinCoreNamespace + "subject", subject) : null,
			metadata?.Description is { } description ? new XElement(DublinCoreNamespace + "description", description) : null)));
		parts["_rels/.rels"] = SerializeXml(new XDocument(new XElement(PackageRelationshipsNamespace + "Relationships",
			CreateRelationship("document", RelationshipsNamespace + "officeDocument", "word/document.xml"),
			CreateRelationship("core", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties", "docProps/core.xml"))));
		// Overrides are listed for the part paths matched by IsWordPartXml in ordinal order, next
		// to the fixed Defaults for rels, xml and json and the per-extension image Defaults.
		parts["[Content_Types].xml"] = SerializeXml(new XDocument(new XElement(types + "Types",
			new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
			new XElement(types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
			new XElement(types + "Default", new XAttribute("Extension", "json"), new XAttribute("ContentType", "application/json")), imageTypes,
			parts.Keys.Where(DelegateCache.Instance.IsWordPartXml).Order(StringComparer.Ordinal).Select(state.CreateOverrideElement),
			new XElement(types + "Override", new XAttribute("PartName", "/docProps/core.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.core-properties+xml")))));
		// Whatever AddCustomProperties places in parts is still covered by the hash computed next.
		if (metadata is not null) AddCustomProperties(parts, metadata);
		// The hash covers every part written so far; the model copy is added after, so it is never
		// part of its own hash.
		var model = SerializeDocumentJson(document, ComputeContentHash(parts));
		// leaveOpen keeps the caller's stream usable; disposing the archive at the end of the
		// method completes the zip. The model copy is written as the last entry.
		using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
		foreach (var part in parts) WriteEntry(archive, part.Key, part.Value);
		WriteEntry(archive, "customXml/talbelix-v1.json", model);
	}

	private static LoadResult LoadDocx(Stream input, IRecoveryHandler? recovery)
	{
		// DocxParser holds all shared import state; its fields are set below before
		// ParseParagraph, the note reader or ReadTable rely on them.
		var state = new DocxParser();
		state.recovery = recovery;
		// At most 32 * 1024 * 1024 = 33,554,432 bytes are read into memory before the archive is
		// opened.
		using var memory = DocumentFormats.ReadBounded(input, 32 * 1024 * 1024);
		using var zip = new ZipArchive(memory, ZipArchiveMode.Read, leaveOpen: true);
		state.entries = DocumentFormats.IndexZipEntries(zip);
		state.warnings = new List<string>();
		// A non-null envelope is returned directly, and none of the Word parts are then parsed.
		var envelope = LoadSnapshot(state.entries, "customXml/talbelix-v1.json", state.warnings);
		if (envelope != null)
		{
			// With a recovery handler an intact model copy is refused, and the message points the
			// user to a normal open to keep all data.
			if (state.recovery != null) throw new InvalidDataException("Il DOCX contiene un modello Syvolor integro. Usare Apri per conservare tutti i dati di Syvolor.");
			return envelope;
		}
		var document = DocumentFormats.LoadXmlEntry(DocumentFormats.GetRequiredEntry(state.entries, "word/document.xml"));
		state.body = document.Root?.Element(WordNamespace + "body") ?? throw new InvalidDataException("DOCX privo di corpo Word.");
		// Content controls are unwrapped before anything else reads the body, so later searches
		// see their contents directly.
		UnwrapContentControls(state.body, state.warnings);
		state.recovery?.ValidateTableBody(state.body);
		if (state.body.Descendants(WordNamespace + "hyperlink").Any(static h => h.Attribute(WordNamespace + "anchor") != null))
			state.warnings.Add("I collegamenti interni DOCX ai segnalibri portabili vengono conservati. Il sommario standard resta un contenuto statico: per rigenerarlo usare la copia con configurazione Talbelix valida.");
		if (state.body.Descendants(WordNamespace + "instrText").Any(static h => (((string?)h) ?? "").Contains("TOC", StringComparison.Ordinal)) || state.body.Descendants(WordNamespace + "fldSimple").Any(static h => (((string?)h.Attribute(WordNamespace + "instr")) ?? "").Contains("TOC", StringComparison.Ordinal)))
			state.warnings.Add("Campo sommario nativo Word recuperato come risultato statico con testo e rimandi. Le istruzioni non vengono eseguite; la configurazione aggiornabile Talbelix richiede uno snapshot valido.");
		state.scopes = new Dictionary<string, (Dictionary<string, (string Type, string Target)> Relations, Dictionary<string, string> Targets)>(StringComparer.Ordinal);
		// Relationships of the main part are loaded through the per-part scope cache; only the
		// relation map is needed here.
		Dictionary<string, (string Type, string Target)> documentRelations = state.LoadRelationshipScope("word/document.xml").Item1;
		var styleParts = documentRelations.Values
			.Where(static relation => relation.Type == "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles")
			.Select(static relation => relation.Target).Distinct(StringComparer.Ordinal).ToArray();
		// More than one distinct styles target is rejected; none falls back to word/styles.xml,
		// which may itself be missing, leaving styles null.
		if (styleParts.Length > 1) throw new InvalidDataException("Più parti di stili Word usate dal documento.");
		string stylesPart = styleParts.SingleOrDefault() ?? "word/styles.xml";
		XElement? styles = state.entries.TryGetValue(stylesPart, out var stylesEntry) ? DocumentFormats.LoadXmlEntry(stylesEntry).Root : null;
		var stylesParts = new List<XElement?> { styles };
		// Parts linked as stylesWithEffects are added as extra style roots, skipping one that
		// repeats the main styles part.
		foreach (string part in documentRelations.Values.Where(static r => r.Type == "http://schemas.microsoft.com/office/2007/relationships/stylesWithEffects").Select(static r => r.Target).Distinct(StringComparer.Ordinal))
			if (part != stylesPart && state.entries.TryGetValue(part, out var partEntry))
				stylesParts.Add(DocumentFormats.LoadXmlEntry(partEntry).Root);
		state.hiddenGuards = stylesParts.Select(static root => new ElementWrapper(root)).ToArray();
		state.scientific = new FormulaRecognizer(stylesParts, state.warnings);
		state.excludedStyles = new HashSet<string>(StringComparer.Ordinal);
		if (styles != null) foreach (var style in styles.Elements(WordNamespace + "style"))
		{
			string? id = (string?)style.Attribute(WordNamespace + "styleId");
			// A style counts as excluded from the contents only when all four conditions hold: for
			// example TaNonTocHeading2 based on Heading3 is not added.
			for (int i = 1; i <= 9; i++) if (id == "TaNonTocHeading" + i && (string?)style.Attribute(WordNamespace + "type") == "paragraph" && (string?)style.Element(WordNamespace + "basedOn")?.Attribute(WordNamespace + "val") == "Heading" + i && (string?)style.Element(WordNamespace + "pPr")?.Element(WordNamespace + "outlineLvl")?.Attribute(WordNamespace + "val") == "9") state.excludedStyles.Add(id);
		}
		state.referenceTargets = PortableBookmarkNames(state.body);
		// Returns the layout of the final section and, in pageLayouts, the layouts keyed by the
		// index of the paragraph where each earlier-declared section boundary falls; they are
		// attached during body parsing and checked afterwards.
		var pageLayout = ReadSectionLayouts(state.body, state.entries, documentRelations, state.ApplyHiddenContentRules, out var pageLayouts);
		state.images = new List<DocumentImage>();
		var parsedNotes = new List<DocumentNote>();
		var parsedTables = new List<DocumentTable>();
		// One budget is shared by every table in the body, nested recovery reads included.
		var budget = new TableBudget();
		state.numbering = ReadNumberingDefinitions(state.entries);
		state.recoveredFormulaCount = 0;
		state.recoveredFormulaUnits = 0;
		state.paragraphNumberingStyles = new Dictionary<string, XElement>(StringComparer.Ordinal);
		state.defaultNumberingStyle = null;
		state.inheritedNumberingCache = new Dictionary<string, bool>(StringComparer.Ordinal);
		// Paragraph styles, typed as paragraph or untyped, are indexed by id; a duplicate id
		// throws, and so does a second style marked default with 1, true or on.
		if (styles != null) foreach (var style in styles.Elements(WordNamespace + "style"))
			if ((string?)style.Attribute(WordNamespace + "type") is "paragraph" or null
				&& (string?)style.Attribute(WordNamespace + "styleId") is { } id)
			{
				if (!state.paragraphNumberingStyles.TryAdd(id, style))
					throw new InvalidDataException("Identità stile Word di paragrafo duplicata.");
				if ((string?)style.Attribute(WordNamespace + "default") is "1" or "true" or "on")
				{
					if (state.defaultNumberingStyle != null) throw new InvalidDataException("Più stili Word di paragrafo predefiniti.");
					state.defaultNumberingStyle = id;
				}
			}
		state.listScopes = new Dictionary<XElement, string>();
		state.listActiveLevels = new Dictionary<(XElement List, string Scope), HashSet<int>>();
		state.unresolvedLinkParts = new HashSet<string>(StringComparer.Ordinal);
		state.unresolvedImageParts = new HashSet<string>(StringComparer.Ordinal);

		// Notes are read before body paragraphs. Ids that are missing, negative or 0 are skipped,
		// and a kept note gets an id such as footnote-3.
		foreach (bool endnote in new[] { false, true })
		{
			var noteReader = new NoteReader();
			noteReader.DocumentParser = state;
			noteReader.name = endnote ? "endnote" : "footnote";
			if (noteReader.DocumentParser.entries.TryGetValue("word/" + noteReader.name + "s.xml", out var noteEntry))
			{
				var noteDocument = DocumentFormats.LoadXmlEntry(noteEntry);
				if (noteDocument.Root is XElement noteRoot) UnwrapContentControls(noteRoot, noteReader.DocumentParser.warnings);
				foreach (var note in noteDocument.Descendants(WordNamespace + noteReader.name))
				{
					string? id = (string?)note.Attribute(WordNamespace + "id");
					if (id == null || id.StartsWith('-') || id == "0") continue;
					// In recovery mode a note with any non-paragraph child is refused; otherwise
					// only its w:p children are read.
					if (noteReader.DocumentParser.recovery != null && note.Elements().Any(static b => b.Name != WordNamespace + "p")) throw new InvalidDataException("Una nota Word contiene tabelle o altri blocchi non rappresentabili nella copia di lettura. Conservare il DOCX originale.");
					parsedNotes.Add(new DocumentNote($"{noteReader.name}-{id}", note.Elements(WordNamespace + "p").Select(noteReader.ReadPart).ToArray(), endnote));
				}
			}
		}

		state.paragraphs = new List<Paragraph>();
		// Only w:p and w:tbl children of the body are turned into content; other body children are
		// not read here.
		foreach (var child in state.body.Elements())
		{
			if (child.Name == WordNamespace + "p")
			{
				var paragraph = state.ParseParagraph(child, "word/document.xml");
				// pageLayouts is keyed by the paragraph count at the time of parsing, which is
				// this paragraph's index in the result.
				if (pageLayouts.TryGetValue(state.paragraphs.Count, out var boundaryLayout)) paragraph = paragraph with { SectionPageLayout = boundaryLayout };
				state.paragraphs.Add(paragraph);
			}
			else if (child.Name == WordNamespace + "tbl")
			{
				string tableId = "table-" + parsedTables.Count.ToString();
				// A table is anchored to the count of paragraphs read so far, so it stands before
				// the next paragraph, matching the order ExportDocx writes; ids run table-0,
				// table-1 and so on.
				parsedTables.Add(ReadTable(child, tableId, state.paragraphs.Count, state.ParseDocumentParagraph, budget, state.recovery, 0));
			}
		}
		// A boundary key rejected by IsBeyondParagraphs makes the whole import fail rather than
		// drop a section.
		if (pageLayouts.Keys.Any(state.IsBeyondParagraphs)) throw new InvalidDataException("Confini di sezione non corrispondenti ai paragrafi importati.");
		var core = state.entries.TryGetValue("docProps/core.xml", out var coreEntry) ? DocumentFormats.LoadXmlEntry(coreEntry) : new XDocument();
		var customProperties = ReadCustomProperties(state.entries, state.warnings);
		// Without a core properties part, title and creator become empty strings and the metadata
		// fields null.
		var content = new DocumentContent(core.Descendants(DublinCoreNamespace + "title").FirstOrDefault()?.Value ?? "",
			core.Descendants(DublinCoreNamespace + "creator").FirstOrDefault()?.Value ?? "",
			state.paragraphs.ToArray())
		{
			PageLayout = pageLayout,
			Images = state.images.ToArray(),
			Notes = parsedNotes.ToArray(),
			Tables = parsedTables.ToArray(),
			Metadata = new DocumentMetadata(core.Descendants(DublinCoreNamespace + "language").FirstOrDefault()?.Value,
				core.Descendants(DublinCoreNamespace + "subject").FirstOrDefault()?.Value,
				core.Descendants(DublinCoreNamespace + "description").FirstOrDefault()?.Value,
				customProperties.Item1, customProperties.Item2, null, null)
		};
		// The recovery note is placed before every other warning.
		if (state.recovery != null) state.warnings.Insert(0, state.recovery.BuildReadableCopyNote(parsedNotes));
		state.warnings.Add("DOCX importato con testo, formattazione diretta, titoli, elenchi, tabelle con unioni supportate, immagini incorporate e note. Stili ereditati, oggetti avanzati e impaginazione Word possono differire; conservare il file originale.");
		state.warnings.AddRange(DocumentInternalLinks.Warnings(content));
		state.warnings.AddRange(DocumentModel.Validate(content));
		// Distinct keeps the first occurrence of each repeated warning, in order.
		return new LoadResult(content, [.. state.warnings.Distinct()]);
	}

	private static int ReadSpanValue(XAttribute? attribute, string name, int maximum, bool allowZero = false)
	{
		// A missing attribute means a span of 1, even when zero is allowed.
		if (attribute is null) return 1;
		string raw = attribute.Value;
		// Only plain ASCII digits within range are accepted: "03" yields 3, while "+3", " 3" or
		// "-1" throw; "0" passes only with allowZero.
		if (raw is not { Length: > 0 }
			|| raw.AsSpan().ContainsAnyExceptInRange('0', '9')
			|| !int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int value)
			|| value < (allowZero ? 0 : 1) || value > maximum)
			throw new InvalidDataException("Estensione tabella " + name + " non valida o oltre i limiti; conservare il file originale.");
		return value;
	}
	/// <summary>
	/// True only for a cell holding a single w:p with no Word-namespace attribute anywhere inside
	/// it and only text, runs and bookmarks as children, and with no cell child matched by
	/// IsRowContentNode; ReadTable requires this of vMerge continuation cells so that folding them
	/// into the cell above drops nothing.
	/// </summary>
	private static bool IsSimpleCell(XElement cell)
	{
		var filter = new RowContentFilter();
		filter.paragraphs = cell.Elements(WordNamespace + "p").ToArray();
		if (filter.paragraphs.Length != 1 || cell.Elements().Any(filter.IsRowContentNode)) return false;
		return !filter.paragraphs[0].DescendantsAndSelf().Attributes().Any(static a => a.Name.Namespace == WordNamespace) && filter.paragraphs[0].Nodes().All(static node => node is XText || node is XElement element && (element.Name == WordNamespace + "r" || element.Name == WordNamespace + "bookmarkStart" || element.Name == WordNamespace + "bookmarkEnd"));
	}

	/// <summary>
	/// Vertical merges are tracked by starting grid column: if row 0 has a restart cell of span 2
	/// at column 0 and row 1 a continue cell of span 2 at column 0, the first cell's RowSpan
	/// becomes 2 and the merge stays open for row 2.
	/// </summary>
	private static DocumentTable ReadTable(XElement source, string id, int firstParticipant, Func<XElement, Paragraph> p, TableBudget budget, IRecoveryHandler? recovery = null, int depth = 0)
	{
		var builder = new TableBuilder();
		builder.recovery = recovery;
		// Without a recovery handler any nested table aborts the import.
		if (builder.recovery == null && source.Descendants(WordNamespace + "tbl").Any()) throw new InvalidDataException("Il DOCX contiene una tabella annidata. Nel menu File scegli Recupera tabelle annidate da Word per aprire una copia di lettura con righe, colonne e unioni esplicite.");
		if (source.Elements().Any(static child => child.Name != WordNamespace + "tblPr" && child.Name != WordNamespace + "tblGrid" && child.Name != WordNamespace + "tr")) throw new InvalidDataException("Struttura Word della tabella non rappresentabile senza perdere contenuti.");
		var rows = source.Elements(WordNamespace + "tr").ToArray();
		// Limits: 10,000 rows, 100,000 cells that are not continuations, and 1,000 grid columns
		// per row.
		if (rows.Length > 10000) throw new InvalidDataException("Troppe righe nella tabella Word.");
		var cellRows = new List<List<DocumentTableCell>>();
		var anchors = new List<List<int>>();
		var active = new Dictionary<int, (int Row, int Cell, int Span)>();
		var rowWidths = new List<int>();
		long realTableCells = 0;
		foreach (var row in rows)
		{
			if (row.Elements().Any(static child => child.Name != WordNamespace + "trPr" && child.Name != WordNamespace + "tc")) throw new InvalidDataException("Contenuti di riga Word non rappresentabili senza perdita.");
			// gridBefore and gridAfter are accepted only with value 0, since skipped columns are
			// not compacted.
			foreach (var before in (row.Element(WordNamespace + "trPr")?.Elements().Where(static value => value.Name == WordNamespace + "gridBefore" || value.Name == WordNamespace + "gridAfter")) ?? [])
				if (ReadSpanValue(before.Attribute(WordNamespace + "val"), before.Name.LocalName, 1000, true) != 0) throw new InvalidDataException("Colonne omesse gridBefore/gridAfter non rappresentabili: nessuna colonna viene compattata.");
			var cells = new List<DocumentTableCell>();
			var cellAnchors = new List<int>();
			var nextActive = new Dictionary<int, (int Row, int Cell, int Span)>();
			int columnNumbers = 0;
			cellRows.Add(cells);
			anchors.Add(cellAnchors);
			int rowIndex = cellRows.Count - 1;
			foreach (var cell in row.Elements(WordNamespace + "tc"))
			{
				if (cell.Elements(WordNamespace + "tcPr").Take(2).Count() > 1) throw new InvalidDataException("Proprietà cella Word duplicate.");
				var properties = cell.Element(WordNamespace + "tcPr");
				if (properties != null && properties.Elements(WordNamespace + "gridSpan").Take(2).Count() > 1 || properties != null && properties.Elements(WordNamespace + "vMerge").Take(2).Count() > 1 || properties?.Element(WordNamespace + "hMerge") != null) throw new InvalidDataException("Unioni Word duplicate o hMerge legacy non supportato: nessuna copertura viene indovinata.");
				var grid = properties?.Element(WordNamespace + "gridSpan");
				if (grid != null && grid.Attribute(WordNamespace + "val") == null) throw new InvalidDataException("gridSpan Word senza valore.");
				int columns = ReadSpanValue(grid?.Attribute(WordNamespace + "val"), "gridSpan", 1000);
				if (columnNumbers > 1000 - columns) throw new InvalidDataException("La riga Word supera mille colonne fisiche.");
				var verticalMerge = properties?.Element(WordNamespace + "vMerge");
				// A vMerge element without val counts as a continuation.
				string? verticalMergeValue = verticalMerge == null ? null : (string?)verticalMerge.Attribute(WordNamespace + "val") ?? "continue";
				if (verticalMergeValue is not (null or "restart" or "continue")) throw new InvalidDataException("Tipo vMerge Word non riconosciuto.");
				if (verticalMergeValue == "continue")
				{
					// active holds only the merges restarted or continued in the previous row, so
					// a continuation must start at the same grid column with the same span, and a
					// row that does not continue a merge ends it.
					if (!active.TryGetValue(columnNumbers, out var covering) || covering.Span != columns) throw new InvalidDataException("Continuazione vMerge orfana o con colonne diverse dalla cella iniziale.");
					if (!IsSimpleCell(cell)) throw new InvalidDataException("La continuazione vMerge contiene testo, riferimenti o oggetti: nessun contenuto viene scartato.");
					var previous = cellRows[covering.Row][covering.Cell];
					// checked makes an overflowing row span throw instead of wrapping.
					cellRows[covering.Row][covering.Cell] = previous with { RowSpan = checked(previous.RowSpan + 1) };
					nextActive.Add(columnNumbers, covering);
				}
				else
				{
					if (++realTableCells > 100000) throw new InvalidDataException("Troppe celle reali nella tabella Word.");
					if (cell.Elements().Any(builder.IsLayoutElement)) throw new InvalidDataException("La cella Word contiene blocchi non rappresentati: nessun contenuto viene omesso.");
					// Only with a recovery handler does a cell holding a nested table go through
					// ReadCellParagraphs; otherwise its w:p children are parsed with the supplied
					// delegate.
					var paragraphs = builder.recovery != null && cell.Element(WordNamespace + "tbl") != null ? builder.recovery.ReadCellParagraphs(cell, p, budget, depth) : cell.Elements(WordNamespace + "p").Select(p).ToArray();
					cellAnchors.Add(columnNumbers);
					cells.Add(new DocumentTableCell(paragraphs, columns));
					// A restart cell registers itself, with its row, cell position and span, for
					// matching in the next row.
					if (verticalMergeValue == "restart") nextActive.Add(columnNumbers, (rowIndex, cells.Count - 1, columns));
				}
				columnNumbers += columns;
			}
			rowWidths.Add(columnNumbers);
			active = nextActive;
		}
		string? caption = (string?)source.Element(WordNamespace + "tblPr")?.Element(WordNamespace + "tblCaption")?.Attribute(WordNamespace + "val");
		if (builder.recovery != null && depth == 0) caption = builder.recovery.BuildOuterTableCaption(source, rows, caption);
		// Header rows are the leading rows marked tblHeader; counting stops at the first unmarked
		// row.
		int headerRowCount = rows.TakeWhile(static row => row.Element(WordNamespace + "trPr")?.Element(WordNamespace + "tblHeader") != null).Count();
		var table = new DocumentTable(id, firstParticipant, cellRows.Select(static cells => new DocumentTableRow(cells)).ToArray(), caption, false).WithHeaderRowCount(headerRowCount);
		if (cellRows.Any(static row => row.Any(static cell => cell.RowSpan > 1)))
			budget.ReserveVerticalSlots(cellRows.Count, rowWidths.Count == 0 ? 0 : rowWidths.Max());
		builder.layout = DocumentTableLayout.Analyze(table);
		if (builder.layout.HasVerticalSpans)
		{
			// With vertical spans, each row width is checked through IsNotFinalColumn against the
			// analyzed layout, and a tblGrid with more columns than the layout is refused.
			if (rowWidths.Any(builder.IsNotFinalColumn)) throw new InvalidDataException("La copertura delle righe Word non coincide con la griglia verticale.");
			int grid = source.Element(WordNamespace + "tblGrid")?.Elements(WordNamespace + "gridCol").Count() ?? 0;
			if (grid > builder.layout.ColumnCount) throw new InvalidDataException("La griglia Word contiene colonne omesse non rappresentabili.");
		}
		// Each anchor from the analyzed layout must sit at the grid column recorded while reading,
		// which cross-checks the rebuilt merges against the Word positions.
		foreach (var anchor in builder.layout.Anchors) if (anchors[anchor.RowIndex][anchor.CellIndex] != anchor.ColumnIndex) throw new InvalidDataException("La posizione fisica della cella Word non coincide con l'unione ricostruita.");
		return table;
	}

	/// <summary>
	/// A present element without val, or with any val other than 0, false or off, counts as on.
	/// </summary>
	private static bool HasOnOffFlag(XElement properties, string name) => properties.Element(WordNamespace + name) is XElement value && ((string?)value.Attribute(WordNamespace + "val")) is not ("0" or "false" or "off");
	/// <summary>
	/// Unknown or missing values fall back to Left; right and end map to Right, both and justify to
	/// Justify.
	/// </summary>
	private static ParagraphAlignment ToParagraphAlignment(string? value) => value switch { "center" => ParagraphAlignment.Center, "right" or "end" => ParagraphAlignment.Right, "both" or "justify" => ParagraphAlignment.Justify, _ => ParagraphAlignment.Left };
	/// <summary>
	/// Matches the extension case-insensitively; an unknown extension gives
	/// application/octet-stream.
	/// </summary>
	private static string GetImageMimeType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
	{
		".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".bmp" => "image/bmp",
		".tif" or ".tiff" => "image/tiff", _ => "application/octet-stream"
	};
	/// <summary>
	/// An XName type is written as its namespace, a slash and its local name, so
	/// RelationshipsNamespace + "styles" yields that namespace followed by /styles; any other type
	/// is written through ToString.
	/// </summary>
	private static XElement CreateRelationship(string id, object type, string target) => new(PackageRelationshipsNamespace + "Relationship", new XAttribute("Id", id), new XAttribute("Type", type is XName name ? name.NamespaceName + "/" + name.LocalName : type.ToString()!), new XAttribute("Target", target));
}
