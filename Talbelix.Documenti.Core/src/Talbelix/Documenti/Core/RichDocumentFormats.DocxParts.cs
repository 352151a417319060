/*
 * Converts between the rich document model and parts of a Word .docx package. Writers produce text
 * runs, inline images, a fixed numbering part and custom properties in a part map keyed by package
 * path. Readers take a map of zip entries and parse numbering definitions and custom properties.
 * Before import, paragraphs and the body are rewritten in place: complex fields become simple
 * fields where possible, and content controls are unwrapped. Structure outside the supported
 * profile throws InvalidDataException, while recoverable cases add messages to a caller-supplied
 * warnings list and keep the static content.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// Splits the text into runs of at most 7200 characters, each with xml:space="preserve" so
    /// leading and trailing spaces survive; 15000 characters give runs of 7200, 7200 and 600, and
    /// an empty string gives no runs.
    /// </summary>
    private static IEnumerable<XElement> YieldRunSegments(string value) { for (var i=0;i<value.Length;i+=7200) yield return new XElement(WordNamespace+"r", new XElement(WordNamespace+"t", new XAttribute(XNamespace.Xml+"space","preserve"), value.Substring(i, Math.Min(7200, value.Length-i)))); }
    /// <summary>
    /// Builds one inline picture whose width and height are scaled by 9525 (a Width of 100 gives cx
    /// 952500), with the same id on docPr and cNvPr, image.Id as name, AltText as description, and
    /// rel as the embedded relationship target.
    /// </summary>
    private static XElement BuildInlineDrawing(DocumentImage image, string rel, int id) =>
        new(WordNamespace+"drawing",new XElement(WordDrawingNamespace+"inline",new XElement(WordDrawingNamespace+"extent",new XAttribute("cx",FormatNumber(image.Width*9525d)),new XAttribute("cy",FormatNumber(image.Height*9525d))),new XElement(WordDrawingNamespace+"docPr",new XAttribute("id",id),new XAttribute("name",image.Id),new XAttribute("descr",image.AltText)),new XElement(DrawingMainNamespace+"graphic",new XElement(DrawingMainNamespace+"graphicData",new XAttribute("uri",PictureNamespace.NamespaceName),new XElement(PictureNamespace+"pic",new XElement(PictureNamespace+"nvPicPr",new XElement(PictureNamespace+"cNvPr",new XAttribute("id",id),new XAttribute("name",image.Id)),new XElement(PictureNamespace+"cNvPicPr")),new XElement(PictureNamespace+"blipFill",new XElement(DrawingMainNamespace+"blip",new XAttribute(RelationshipsNamespace+"embed",rel)),new XElement(DrawingMainNamespace+"stretch",new XElement(DrawingMainNamespace+"fillRect"))),new XElement(PictureNamespace+"spPr",new XElement(DrawingMainNamespace+"xfrm",new XElement(DrawingMainNamespace+"off",new XAttribute("x",0),new XAttribute("y",0)),new XElement(DrawingMainNamespace+"ext",new XAttribute("cx",FormatNumber(image.Width*9525d)),new XAttribute("cy",FormatNumber(image.Height*9525d)))),new XElement(DrawingMainNamespace+"prstGeom",new XAttribute("prst","rect"),new XElement(DrawingMainNamespace+"avLst"))))))));
    /// <summary>
    /// Writes two shared abstract definitions and one num element per instance, each num overriding
    /// only the start value at its own level.
    /// </summary>
    private static XDocument BuildNumberingPart(IReadOnlyList<(int Id,ListKind Kind,int Level,int StartValue)> instances)
    {
        // Abstract id 1 is the bullet list and id 2 the decimal list; each gets levels 0 to 8
        // starting at 1 with the same level text at every level.
        var abstracts=new[]{(Id:1,Name:"bullet",Text:"•"),(Id:2,Name:"decimal",Text:"%1.")};
        // Bulleted instances point to abstract 1 and every other kind to abstract 2, so an
        // instance (7, Bulleted, 2, 3) becomes numId 7 whose level 2 starts at 3.
        return new(new XElement(WordNamespace+"numbering",abstracts.Select(a=>new XElement(WordNamespace+"abstractNum",new XAttribute(WordNamespace+"abstractNumId",a.Id),Enumerable.Range(0,9).Select(l=>new XElement(WordNamespace+"lvl",new XAttribute(WordNamespace+"ilvl",l),new XElement(WordNamespace+"start",new XAttribute(WordNamespace+"val",1)),new XElement(WordNamespace+"numFmt",new XAttribute(WordNamespace+"val",a.Name)),new XElement(WordNamespace+"lvlText",new XAttribute(WordNamespace+"val",a.Text)),new XElement(WordNamespace+"lvlJc",new XAttribute(WordNamespace+"val",a.Name=="bullet"?"left":"start")))))),instances.Select(i=>new XElement(WordNamespace+"num",new XAttribute(WordNamespace+"numId",i.Id),new XElement(WordNamespace+"abstractNumId",new XAttribute(WordNamespace+"val",i.Kind==ListKind.Bulleted?1:2)),new XElement(WordNamespace+"lvlOverride",new XAttribute(WordNamespace+"ilvl",i.Level),new XElement(WordNamespace+"startOverride",new XAttribute(WordNamespace+"val",i.StartValue)))))));
    }
    /// <summary>
    /// Parses a plain decimal attribute value and throws with the label in the message instead of
    /// returning a default.
    /// </summary>
    private static int ParseWordInt(string? text, string label, bool zeroAllowed)
    {
        // The digit check rejects signs, spaces and an empty string before parsing, TryParse fails
        // on values above int.MaxValue, and the lower bound is 0 or 1; "007" gives 7, "-1" and
        // "+3" throw, and "0" throws unless zeroAllowed.
        if (text is null || text.Length == 0 || text.AsSpan().ContainsAnyExceptInRange('0','9') || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < (zeroAllowed ? 0 : 1))
            throw new InvalidDataException($"Valore Word non valido per {label}: usare un intero {(zeroAllowed?"non negativo":"positivo")} entro int.MaxValue.");
        return value;
    }
    /// <summary>
    /// Returns a map from each numId string to its levels 0 to 8, taken from its abstract
    /// definition with the instance's overrides applied; a package without word/numbering.xml gives
    /// an empty map.
    /// </summary>
    private static Dictionary<string,Dictionary<int,ListLevel>> ReadNumberingDefinitions(Dictionary<string,ZipArchiveEntry> package)
    {
        var result=new Dictionary<string,Dictionary<int,ListLevel>>(StringComparer.Ordinal);
        if(!package.TryGetValue("word/numbering.xml",out var entry))return result;
        var document=DocumentFormats.LoadXmlEntry(entry);
        var abstractDefinitions=new Dictionary<string,Dictionary<int,ListLevel>>(StringComparer.Ordinal);
        // Abstract definitions are read first so that every num element can be resolved against
        // them in the next loop.
        foreach(var abstractNum in document.Root?.Elements(WordNamespace+"abstractNum")??[])
        {
            // The value is only validated here; the raw attribute string stays the key, compared
            // ordinally.
            var id=(string?)abstractNum.Attribute(WordNamespace+"abstractNumId"); ParseWordInt(id,"abstractNumId",true);
            var levels=new Dictionary<int,ListLevel>();
            foreach(var level in abstractNum.Elements(WordNamespace+"lvl"))
            {
                var ilvl=ParseWordInt((string?)level.Attribute(WordNamespace+"ilvl"),"livello",true);
                // Levels above 8 are validated but dropped without calling ReadListLevel, while a
                // repeated level between 0 and 8 throws.
                if(ilvl<=8 && !levels.TryAdd(ilvl,ReadListLevel(level,ilvl))) throw new InvalidDataException("Definizione Word del livello duplicata.");
            }
            if(!abstractDefinitions.TryAdd(id!,levels)) throw new InvalidDataException("abstractNumId Word duplicato.");
        }
        // A num must name an abstractNumId that was already read, or the whole import fails rather
        // than guessing a numbering.
        foreach(var instance in document.Root?.Elements(WordNamespace+"num")??[])
        {
            var id=(string?)instance.Attribute(WordNamespace+"numId"); ParseWordInt(id,"numId",false);
            var abstractId=(string?)instance.Element(WordNamespace+"abstractNumId")?.Attribute(WordNamespace+"val");
            if(abstractId is null || !abstractDefinitions.TryGetValue(abstractId,out var source)) throw new InvalidDataException("Istanza Word senza abstractNumId risolto; numerazione non dedotta.");
            // Copies the abstract levels so that overrides in one instance do not change other
            // instances sharing the same definition.
            var levels=new Dictionary<int,ListLevel>(source);
            var overrides=new HashSet<int>();
            foreach(var overrideElement in instance.Elements(WordNamespace+"lvlOverride"))
            {
                var ilvl=ParseWordInt((string?)overrideElement.Attribute(WordNamespace+"ilvl"),"livello override",true);
                // Unlike abstract levels, an override above level 8 throws, as does a second
                // override for the same level.
                if(ilvl>8||!overrides.Add(ilvl))throw new InvalidDataException("Override Word del livello fuori profilo o duplicato.");
                var replacement=overrideElement.Element(WordNamespace+"lvl");
                // A full replacement level is applied before the start override, so a
                // startOverride applies to the replacement when both are present.
                if(replacement is not null)levels[ilvl]=ReadListLevel(replacement,ilvl);
                // An override for a level that neither the abstract definition nor a replacement
                // provides throws, even if it only sets a start value.
                if(!levels.TryGetValue(ilvl,out var baseLevel))throw new InvalidDataException("Override Word senza livello risolto.");
                var startOverride=overrideElement.Element(WordNamespace+"startOverride");
                if(startOverride is not null)
                {
                    // Keeps the level's format and changes only Start, which must be at least 1; a
                    // level starting at 1 with startOverride 5 is numbered from 5.
                    levels[ilvl]=baseLevel with
                    {
                        Start=ParseWordInt((string?)startOverride.Attribute(WordNamespace+"val"),"startOverride",false)
                    };
                }
            }
            // Duplicate numIds are detected on the raw attribute string, like abstract ids.
            if(!result.TryAdd(id!,levels))throw new InvalidDataException("numId Word duplicato.");
        }
        return result;
    }
    /// <summary>
    /// Rewrites begin/instruction/separate/result/end run sequences as w:fldSimple elements when
    /// the instruction parses and CollectTextFields accepts the result, and otherwise keeps the
    /// runs with a warning; the input is returned unchanged when nothing is converted.
    /// </summary>
    private static XElement NormalizeComplexFields(XElement paragraph,List<string> warnings,ISet<string>? referenceTargets=null,bool references=false)
    {
        // Only fldChar elements directly inside top-level runs trigger the rewrite, so a paragraph
        // without them is returned as is.
        if(!paragraph.Elements(WordNamespace+"r").Elements(WordNamespace+"fldChar").Any())return paragraph;
        const int maxNodes=10000;
        // Takes one element past the limit to detect an oversized paragraph without counting all
        // its children.
        var topLevel=paragraph.Elements().Take(maxNodes+1).ToArray();
        if(topLevel.Length>maxNodes) {warnings.Add("Campi complessi oltre il profilo di normalizzazione: risultato statico conservato."); return paragraph;}
        var normalized=new List<XElement>();
        var changed=false;
        for(var index=0;index<topLevel.Length;index++)
        {
            var current=topLevel[index];
            // Elements that are not runs carrying a begin, separate or end marker are copied
            // through unchanged.
            if(current.Name!=WordNamespace+"r"||!current.Elements(WordNamespace+"fldChar").Any(item=>item.Attribute(WordNamespace+"fldCharType")?.Value is "begin" or "separate" or "end"))
            {normalized.Add(new(current));continue;}
            // Counts begin and end markers from this run onward until they balance, which finds
            // the end of the outermost field including nested ones; a count below zero (an end
            // before its begin) stops the scan.
            var nested=0;int endIndex=-1;
            for(var scan=index;scan<topLevel.Length;scan++)
            {
                foreach(var fieldChar in topLevel[scan].Descendants(WordNamespace+"fldChar"))
                {
                    var type=(string?)fieldChar.Attribute(WordNamespace+"fldCharType");
                    if(type=="begin")nested++; else if(type=="end")nested--;
                }
                if(nested==0){endIndex=scan;break;}
                if(nested<0)break;
            }
            // With no balancing end, everything from here on is copied unchanged and the loop
            // stops.
            if(endIndex<0)
            {
                while(index<topLevel.Length)normalized.Add(new(topLevel[index++]));
                break;
            }
            // The slice runs from the begin run to its matching end run inclusive.
            var slice=topLevel.Skip(index).Take(endIndex-index+1).ToArray();
            var instruction=new StringBuilder();
            var separateIndex=-1;var normal=true;
            try
            {
                // ReadFieldDelimiter is called to check the first run as begin and the last as
                // end; any InvalidDataException thrown in this block sends the field to the static
                // fallback.
                ReadFieldDelimiter(slice[0],"begin"); ReadFieldDelimiter(slice[^1],"end");
                for(var child=1;child<slice.Length-1;child++)
                {
                    var item=slice[child];
                    // The first inner run with any fldChar must be the separator, and instruction
                    // collection stops there.
                    if(item.Elements(WordNamespace+"fldChar").Any()){ReadFieldDelimiter(item,"separate");separateIndex=child;break;}
                    // Each instruction run may hold at most one rPr, must hold at least one
                    // instrText and nothing else, and may have only whitespace text, so no visible
                    // content is lost by the rewrite.
                    if(item.Name!=WordNamespace+"r"||item.Elements(WordNamespace+"rPr").Count()>1||!item.Elements(WordNamespace+"instrText").Any()||
                        item.Elements().Any(x=>x.Name!=WordNamespace+"rPr"&&x.Name!=WordNamespace+"instrText")||item.Nodes().OfType<XText>().Any(x=>!string.IsNullOrWhiteSpace(x.Value))) throw new InvalidDataException("Sequenza di istruzione non rappresentabile.");
                    foreach(var instructionElement in item.Elements(WordNamespace+"instrText"))
                    {
                        // An instrText with child elements or any attribute other than xml:space,
                        // or an xml:space value other than default or preserve, is rejected.
                        var unsafeInstruction=instructionElement.HasElements
                            ||instructionElement.Attributes().Any(a=>a.Name!=XNamespace.Xml+"space");
                        if(!unsafeInstruction)
                        {
                            var space=(string?)instructionElement.Attribute(XNamespace.Xml+"space");
                            unsafeInstruction=space is not (null or "default" or "preserve");
                        }
                        // Written as a subtraction so the combined length is capped at 256
                        // characters; 250 collected plus a 7-character piece gives 250 > 249 and
                        // throws.
                        if(unsafeInstruction || instruction.Length>256-instructionElement.Value.Length)
                            throw new InvalidDataException("Istruzione complessa non valida o oltre256caratteri.");
                        instruction.Append(instructionElement.Value);
                    }
                }
                // separateIndex stays -1 when no separator was found, and the upper bound requires
                // at least one result run between separator and end.
                if(separateIndex<1||separateIndex>=slice.Length-2||!DocumentTextFields.TryParseInstruction(instruction.ToString(),out var field)) normal=false;
                else
                {
                    // With begin 0, instruction 1, separate 2, result 3 and end 4, this takes
                    // 5-2-2 = 1 element starting at index 3.
                    var displayed=slice.Skip(separateIndex+1).Take(slice.Length-separateIndex-2).ToArray();
                    // Writes the instruction in its canonical form from the parsed field and marks
                    // the field dirty, keeping copies of the displayed result runs.
                    var simple=new XElement(WordNamespace+"fldSimple",new XAttribute(WordNamespace+"instr",DocumentTextFields.Instruction(field.Kind,field.Bookmark)),new XAttribute(WordNamespace+"dirty",true),displayed.Select(x=>new XElement(x)));
                    var possible=new XElement(WordNamespace+"p",simple);var possibleWarnings=new List<string>();
                    // Checks the candidate in a throwaway paragraph with its own warnings list, so
                    // a rejected candidate adds none of those warnings to the caller's list.
                    if(CollectTextFields(possible,possibleWarnings,referenceTargets,references).ContainsKey(simple)){normalized.Add(simple);changed=true;}
                    else normal=false;
                }
            }
            catch(InvalidDataException) {normal=false;}
            if(!normal)
            {
                foreach(var item in slice)normalized.Add(new(item));
                warnings.Add("Campo Word complesso non rappresentato, bloccato o annidato: risultato statico mantenuto senza attivazione.");
            }
            // Moves the loop to the end run, so the next iteration starts just after the field.
            index=endIndex;
        }
        if(!changed)return paragraph;
        // The rebuilt paragraph is made only from elements, so direct non-whitespace text would be
        // lost; in that case the original paragraph is kept.
        if(paragraph.Nodes().OfType<XText>().Any(x=>!string.IsNullOrWhiteSpace(x.Value)))
        {
            warnings.Add("Testo estraneo ai campi: normalizzazione sospesa, risultato statico mantenuto.");
            return paragraph;
        }
        // Keeps the paragraph's name and attributes around the normalized copies.
        return new(paragraph.Name,paragraph.Attributes(),normalized);
    }
    /// <summary>
    /// Replaces each content control with its content inside the body, after checking nesting depth
    /// and position, and throws when a control's shape or location is outside the handled set.
    /// </summary>
    private static void UnwrapContentControls(XElement body,List<string> warnings)
    {
        const int maxTags=10000;
        // Takes one element past the limit to detect an excess of controls without enumerating all
        // of them.
        var controls=body.Descendants(WordNamespace+"sdt").Take(maxTags+1).ToArray();
        if(controls.Length==0)return;
        if(controls.Length>maxTags)throw new InvalidDataException("DOCX con oltre10000controlli di contenuto: conservare il file originale.");
        // Controls inside a w:del are left in place and not counted, but still pass the checks
        // below.
        var recoverable=controls.Where(x=>!x.Ancestors(WordNamespace+"del").Any()).ToArray();
        foreach(var control in controls)
        {
            // Counts at most 33 sdt ancestors, and 32 or more throw.
            if(control.Ancestors(WordNamespace+"sdt").Take(33).Count()>=32)
                throw new InvalidDataException("Controlli di contenuto Word annidati oltre32livelli.");
            if(control.Ancestors().Any(x=>x.Name==WordNamespace+"sdtPr"||x.Name==WordNamespace+"sdtEndPr"))
                throw new InvalidDataException("Controllo Word dentro le proprietà di un altro controllo: struttura non rappresentabile.");
        }
        // Document order lists an outer control before the controls inside it, so the reverse
        // unwraps the innermost first and an outer control's content is already flattened when it
        // is checked.
        foreach(var control in Enumerable.Reverse(recoverable))
        {
            // A control must have exactly one sdtContent, at most one sdtPr and one sdtEndPr, no
            // other child elements and no non-whitespace text.
            var unsafeControl=control.Elements(WordNamespace+"sdtContent").Count()!=1
                ||control.Elements(WordNamespace+"sdtPr").Count()>1
                ||control.Elements(WordNamespace+"sdtEndPr").Count()>1
                ||control.Elements().Any(x=>x.Name!=WordNamespace+"sdtPr"&&x.Name!=WordNamespace+"sdtEndPr"&&x.Name!=WordNamespace+"sdtContent")
                ||control.Nodes().OfType<XText>().Any(x=>!string.IsNullOrWhiteSpace(x.Value));
            if(unsafeControl)throw new InvalidDataException("Controllo di contenuto Word incompleto o ambiguo: nessun risultato parziale viene applicato.");
            var content=control.Element(WordNamespace+"sdtContent")!; var parent=control.Parent;
            while(parent?.Name==WordNamespace+"sdtContent")parent=parent.Parent?.Parent;
            // The container decides what may be lifted: paragraphs and tables at block level, rows
            // in a table, cells in a row, and none of the listed structural elements inside a
            // paragraph-level container.
            var block=parent?.Name==WordNamespace+"body"||parent?.Name==WordNamespace+"tc"||parent?.Name==WordNamespace+"footnote"||parent?.Name==WordNamespace+"endnote";
            var inline=parent?.Name==WordNamespace+"p"||parent?.Name==WordNamespace+"hyperlink"||parent?.Name==WordNamespace+"fldSimple"||parent?.Name==WordNamespace+"ins";
            var row=parent?.Name==WordNamespace+"tbl"; var cell=parent?.Name==WordNamespace+"tr";
            if((block?1:0)+(inline?1:0)+(row?1:0)+(cell?1:0)!=1||content.Elements().Any(x=>x.Name is var n && !(block&&(n==WordNamespace+"p"||n==WordNamespace+"tbl")) && !(row&&n==WordNamespace+"tr") && !(cell&&n==WordNamespace+"tc") && (n==WordNamespace+"tc"||n==WordNamespace+"tr"||n==WordNamespace+"tbl"||n==WordNamespace+"p"||n==WordNamespace+"hyperlink"||n==WordNamespace+"fldSimple"||n==WordNamespace+"ins"||n==WordNamespace+"customXml"||n==WordNamespace+"sdt"||n==WordNamespace+"commentRangeStart"||n==WordNamespace+"commentRangeEnd"||n==WordNamespace+"commentReference"||n==WordNamespace+"bookmarkStart"||n==WordNamespace+"bookmarkEnd"||n==WordNamespace+"footnote"||n==WordNamespace+"endnote"))
                ||content.Nodes().OfType<XText>().Any(x=>!string.IsNullOrWhiteSpace(x.Value)))
                throw new InvalidDataException("Contenuto o posizione del controllo Word fuori dal profilo rappresentabile: conservare l’originale.");
            // Moves all content nodes into the control's place, preserving their order.
            control.ReplaceWith(content.Nodes().ToArray());
        }
        // Reports the number of unwrapped controls, not counting those under w:del.
        if(recoverable.Length!=0)warnings.Add("Controlli di contenuto Word recuperati come contenuto ordinario modificabile, nell’ordine originale: "+recoverable.Length+". Proprietà dei moduli, blocchi, segnaposto e collegamenti a dati non vengono mantenuti o eseguiti; i risultati dei sommari restano statici.");
    }
    private static void AddCustomProperties(Dictionary<string,byte[]> parts,DocumentMetadata metadata)
    {
        var values=new[]{("Publisher",metadata?.Publisher),("Copyright",metadata?.Copyright)}
            .Where(x=>x.Item2!=null).ToArray();
        if(values.Length==0)return;
        parts["docProps/custom.xml"]=SerializeXml(new XDocument(new XElement(CustomProps+"Properties",new XAttribute(XNamespace.Xmlns+"vt",PropertyTypes),
            values.Select((x,i)=>new XElement(CustomProps+"property",new XAttribute("fmtid",DocumentFormats.CustomPropertyFormatId),
                new XAttribute("pid",i+2),new XAttribute("name",x.Item1),new XElement(PropertyTypes+"lpwstr",x.Item2))))));
        using(var rs=new MemoryStream(parts["_rels/.rels"]))
        {
            var rel=XDocument.Load(rs);
            // Adds a relationship of type custom-properties pointing to the new part, with
            // "bibliography" as the first argument to CreateRelationship.
            rel.Root!.Add(CreateRelationship("bibliography",RelationshipsNamespace+"custom-properties","docProps/custom.xml"));
            parts["_rels/.rels"]=SerializeXml(rel);
        }
        using(var cs=new MemoryStream(parts["[Content_Types].xml"]))
        {
            XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
            var content=XDocument.Load(cs);
            // Declares the new part's content type as an override for its path.
            content.Root!.Add(new XElement(ContentTypes+"Override",new XAttribute("PartName","/docProps/custom.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.custom-properties+xml")));
            parts["[Content_Types].xml"]=SerializeXml(content);
        }
    }
    private static (string? Publisher,string? Copyright) ReadCustomProperties(Dictionary<string,ZipArchiveEntry> package,List<string> warnings)
    {
        if(!package.TryGetValue("docProps/custom.xml",out var entry))return(null,null);
        var document=DocumentFormats.LoadXmlEntry(entry);
        if(document.Root?.Name!=CustomProps+"Properties")
        {
            warnings.Add("Proprietà bibliografiche Word con radice non riconosciuta: non applicate.");
            return(null,null);
        }
        return(Text("Publisher",document,warnings),Text("Copyright",document,warnings));
    }

    /// <summary>
    /// Bullet and decimal levels are kept; any other numFmt (letters, roman numerals, none) is
    /// marked unsupported so the importer refuses it instead of guessing numbers. A missing start
    /// counts as 1.
    /// </summary>
    private static ListLevel ReadListLevel(XElement level,int ilvl)
    {
        var format=(string?)level.Element(WordNamespace+"numFmt")?.Attribute(WordNamespace+"val")??"decimal";
        var startText=(string?)level.Element(WordNamespace+"start")?.Attribute(WordNamespace+"val");
        var start=startText is null?1:ParseWordInt(startText,"start",true);
        return format switch{"bullet"=>new ListLevel(ListKind.Bullet,start,null),"decimal"=>new ListLevel(ListKind.Numbered,start,null),_=>new ListLevel(ListKind.None,start,"formato "+format+" al livello "+ilvl)};
    }
    /// <summary>
    /// The value of one named text property; a repeated name or a non-text value gives a warning
    /// and null.
    /// </summary>
    private static string? Text(string name,XDocument document,List<string> warnings)
    {
        // Taking two matches is enough to tell a single property from a repeated one.
        var matches=document.Root!.Elements(CustomProps+"property").Where(p=>(string?)p.Attribute("name")==name).Take(2).ToArray();
        if(matches.Length==0)return null;
        var value=matches.Length==1?matches[0].Element(PropertyTypes+"lpwstr"):null;
        if(value is null){warnings.Add("Proprietà Word "+name+" ripetuta o non testuale: non applicata.");return null;}
        // An empty lpwstr gives an empty string, not null.
        return value.Value;
    }

    /// <summary>
    /// Accepts only PAGE or NUMPAGES, alone or followed by \* MERGEFORMAT, and returns the name in
    /// upper case.
    /// </summary>
    private static string GetPageFieldName(string instruction)
    {
        if(instruction is null||instruction.Length>256)throw new InvalidDataException("Istruzione del campo di pagina assente o oltre256caratteri.");
        // Splits on whitespace and drops empty entries, so " page  \* MergeFormat " gives three
        // tokens and returns "PAGE".
        var parts=instruction.Split(default(char[]),StringSplitOptions.RemoveEmptyEntries);
        // The switch token must be exactly \*, while the field name and MERGEFORMAT ignore case;
        // "PAGE \* ARABIC" and "PAGE extra" throw.
        if((parts.Length!=1&&parts.Length!=3)
            ||!(parts[0].Equals("PAGE",StringComparison.OrdinalIgnoreCase)||parts[0].Equals("NUMPAGES",StringComparison.OrdinalIgnoreCase))
            ||(parts.Length==3&&(parts[1]!="\\*"||!parts[2].Equals("MERGEFORMAT",StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException("Campo Word diverso da PAGE/NUMPAGES con formato predefinito: conservare l’originale.");
        return parts[0].ToUpperInvariant();
    }
}
