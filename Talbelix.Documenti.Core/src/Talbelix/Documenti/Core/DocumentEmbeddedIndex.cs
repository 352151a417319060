/*
 * Keeps a term index inside a document's body as a contiguous run of paragraphs, each carrying one
 * marker bookmark, plus a JSON state under a custom metadata key holding the settings, each row's
 * marker and entry id, and a SHA-256 of the row texts. Read is the gate the other operations go
 * through: it finds the block from the bookmarks and rejects any state, layout or text that no
 * longer matches. Prepare builds or rebuilds the block with placeholder pages. Repaginate is then
 * called with measured pagination until the row texts stop changing, and Apply hands back the
 * result only when the plan is ready and the source fingerprint is unchanged. Remove deletes the
 * block and its metadata, while Resolve and MapEntryDestinations map rows back to the occurrences
 * they cite. Searches run on a copy where the index, the embedded contents block and chapter
 * prefixes are blanked.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Talbelix.Documenti.Core;
public static class DocumentEmbeddedIndex
{
    public const string MetadataKey = "talbelix.embedded-index.v1";
    public const string MarkerPrefix = "ta_idx_";
    /// <summary>
    /// Limit on the UTF-8 size of the stored JSON, checked both when reading and when writing, so
    /// an oversized state is rejected either way.
    /// </summary>
    public const int MaximumMetadataBytes = 256 * 1024;
    /// <summary>
    /// Cap on pagination passes: Repaginate refuses a plan already at this count, and fails on the
    /// last pass if the texts still differ.
    /// </summary>
    public const int MaximumIterations = 8;
    /// <summary>
    /// Strict deserialization: unknown JSON members, nulls in non-nullable members and missing
    /// required constructor parameters all throw, and the depth limit matches the one used for the
    /// raw parse in Read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { MaxDepth = 16, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };
    private static string NewMarker()=>MarkerPrefix+Guid.NewGuid().ToString("N");
    /// <summary>
    /// A valid marker is the prefix plus 32 lowercase hex digits (39 characters in total), which is
    /// the shape NewMarker produces with the "N" Guid format.
    /// </summary>
    private static bool ValidMarker(string?value)=>value is not null&&value.StartsWith(MarkerPrefix,StringComparison.Ordinal)&&value.Length==39&&value[MarkerPrefix.Length..].All(c=>char.IsAsciiHexDigitLower(c)||char.IsAsciiDigit(c));
    /// <summary>
    /// Hashes the UTF-8 JSON array of the paragraph texts only, so formatting changes do not alter
    /// the digest; Convert.ToHexString yields uppercase hex, which is what Read requires.
    /// </summary>
    private static string Sha(IEnumerable<Paragraph>rows)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows.Select(r=>r.Text).ToArray())));
    /// <summary>
    /// JsonDocument accepts repeated property names, so this walk rejects any object, at any
    /// nesting depth, that repeats a name before the text is deserialized.
    /// </summary>
    private static void NoDuplicates(JsonElement value){if(value.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var property in value.EnumerateObject()){if(!names.Add(property.Name))throw new InvalidDataException("Proprietà duplicate nella configurazione dell’indice.");NoDuplicates(property.Value);}}else if(value.ValueKind==JsonValueKind.Array)foreach(var item in value.EnumerateArray())NoDuplicates(item);}
    /// <summary>
    /// Yields body paragraphs with their index and a true flag first, then paragraphs from notes
    /// and table cells with index -1 and false, so bookmarks outside the body can be detected and
    /// rejected.
    /// </summary>
    private static IEnumerable<(Paragraph Paragraph,int Index,bool Generated)>Blocks(DocumentContent doc){for(var i=0;i<doc.Paragraphs.Count;i++)yield return(doc.Paragraphs[i],i,true);foreach(var paragraph in(doc.Notes??[]).SelectMany(n=>n.Paragraphs).Concat((doc.Tables??[]).SelectMany(t=>t.Rows).SelectMany(r=>r.Cells).SelectMany(c=>c.Paragraphs)))yield return(paragraph,-1,false);}
    public static EmbeddedIndexLocation? Read(DocumentContent doc)
    {
        DocumentModel.Validate(doc);
        // Checked before the StartsWith call below, which would otherwise throw on a null
        // bookmark.
        if(Blocks(doc).Any(x=>(x.Paragraph.Bookmarks??[]).Any(b=>b==null)))throw new InvalidDataException("Segnalibro nullo nel documento.");
        var locations=Blocks(doc).SelectMany(x=>(x.Paragraph.Bookmarks??[]).Where(b=>b.StartsWith(MarkerPrefix,StringComparison.Ordinal)).Select(b=>(Bookmark:b,x.Index,x.Generated))).ToArray();
        // With no stored state, marker bookmarks alone are an error, because the block could not
        // be validated; with neither, the document simply has no index and null is returned.
        if(doc.Metadata is not { Custom:{} custom } || !custom.TryGetValue(MetadataKey,out var json))
            return locations.Length>0 ? throw new InvalidDataException("Segnalibri dell’indice senza configurazione: usare l’originale TADOC.") : null;
        if(json==null||System.Text.Encoding.UTF8.GetByteCount(json)>MaximumMetadataBytes)throw new InvalidDataException("Configurazione dell’indice assente o oltre 256 KiB.");
        EmbeddedIndexState state;
        try
        {
            using var raw=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=16});
            // Runs on the raw parse first so that duplicate names are rejected before the strict
            // deserializer sees the text.
            NoDuplicates(raw.RootElement);
            state=JsonSerializer.Deserialize<EmbeddedIndexState>(json,Json)??throw new InvalidDataException("Configurazione dell’indice assente.");
        }
        catch(JsonException ex){throw new InvalidDataException("Configurazione dell’indice non valida.",ex);}
        // Row 0 is the heading and the rest are entries, so 2 to 101 rows allow 1 to 100 entries;
        // the hash must be exactly 64 uppercase hex characters, as Sha writes it.
        if(state.Schema!=1||state.Settings==null||state.Rows==null||state.Rows.Count<2||state.Rows.Count>101||state.TextSha256?.Length!=64||state.TextSha256.Any(c=>!char.IsAsciiHexDigitUpper(c)))
            throw new InvalidDataException("Schema, righe o impronta dell’indice non validi.");
        var settings=DocumentStructuredIndex.ValidateSettings(state.Settings);
        var configured=settings.Entries.Select(x=>x.Id).ToHashSet(StringComparer.Ordinal);var names=new HashSet<string>(StringComparer.Ordinal);var ids=new HashSet<string>(StringComparer.Ordinal);
        // Markers must be well formed and unique; the heading row has no entry id, and each other
        // row needs a configured id that appears only once.
        for(var rowIndex=0;rowIndex<state.Rows.Count;rowIndex++){var row=state.Rows[rowIndex];if(row==null||!ValidMarker(row.Marker)||!names.Add(row.Marker)||(rowIndex==0&&row.EntryId!=null)||(rowIndex>0&&(row.EntryId==null||!configured.Contains(row.EntryId)||!ids.Add(row.EntryId))))throw new InvalidDataException("Identificatori o voci dell’indice duplicati o non validi.");}
        // Every prefixed bookmark in the document must belong to a row, sit in the body, and occur
        // once; together with the count check this makes bookmarks and rows match one to one.
        if(locations.Length!=state.Rows.Count||locations.Any(x=>!x.Generated||!names.Contains(x.Bookmark))||locations.GroupBy(x=>x.Bookmark,StringComparer.Ordinal).Any(g=>g.Count()!=1))throw new InvalidDataException("Segnalibri dell’indice duplicati, estranei o fuori dal corpo.");
        var byName=locations.ToDictionary(x=>x.Bookmark,x=>x.Index,StringComparer.Ordinal);var start=byName[state.Rows[0].Marker];
        // Rows must occupy consecutive body paragraphs in row order; for example, with the heading
        // at 12 and three rows, the markers must be at 12, 13 and 14.
        for(var i=0;i<state.Rows.Count;i++)if(byName[state.Rows[i].Marker]!=start+i)throw new InvalidDataException("Righe dell’indice spostate, rimosse o separate da altro testo.");
        var block=doc.Paragraphs.Skip(start).Take(state.Rows.Count).ToArray();
        // Catches hand edits of the row texts, since Prepare and Repaginate write the hash of
        // exactly these paragraphs.
        if(Sha(block)!=state.TextSha256)throw new InvalidDataException("Testo dell’indice modificato manualmente: conservarlo prima di aggiornare.");
        // Each row must be plain: no section break, only its own bookmark, runs that spell the
        // paragraph text, no images or notes, and a single formatting; WithText collapses runs to
        // one, which would otherwise lose the rest.
        for(var i=0;i<block.Length;i++){var p=block[i];if(p.SectionPageLayout!=null||p.Bookmarks is not[var bookmark]||bookmark!=state.Rows[i].Marker||p.Runs is not null&&string.Concat(p.Runs.Select(r=>r.Text))!=p.Text||p.EffectiveRuns.Any(r=>r.ImageId!=null||r.NoteId!=null)||p.EffectiveRuns.Select(r=>r.Formatting).Distinct().Count()>1)throw new InvalidDataException("Oggetti, sezioni, segnalibri o formattazioni miste nell’indice: operazione interrotta per preservarli.");}
        if((doc.Tables??[]).Any(t=>t.AnchorParagraphIndex>=start&&t.AnchorParagraphIndex<start+block.Length)||(doc.Images??[]).Any(i=>i.AnchorParagraphIndex>=start&&i.AnchorParagraphIndex<start+block.Length))throw new InvalidDataException("Oggetto ancorato dentro l’indice: nessuna rimozione automatica.");
        // The returned state carries the validated settings and a read-only copy of the rows,
        // detached from the deserialized list.
        return new EmbeddedIndexLocation(start,block.Length,state with{Settings=settings,Rows=Array.AsReadOnly(state.Rows.ToArray())});
    }
    private static DocumentContent WithMetadata(DocumentContent doc,EmbeddedIndexState state)
    {
        var json=JsonSerializer.Serialize(state,Json);
        if(System.Text.Encoding.UTF8.GetByteCount(json)>MaximumMetadataBytes)throw new InvalidDataException("Configurazione indice oltre 256 KiB.");
        // A document without metadata gets a new instance built with "it"; existing custom entries
        // are copied into an ordinally sorted map, and only the index key is overwritten.
        var metadata=doc.Metadata??new DocumentMetadata("it");
        var custom=new SortedDictionary<string,string>((metadata.Custom?.ToDictionary(kvp=>kvp.Key,kvp=>kvp.Value))??[],StringComparer.Ordinal){[MetadataKey]=json};
        return doc with{Metadata=metadata with{Custom=custom}};
    }
    private static DocumentContent WithoutMetadata(DocumentContent doc)
    {
        // Custom is assumed non-null: callers use this only after Read has found a stored state,
        // which requires the custom map.
        var custom=new SortedDictionary<string,string>(doc.Metadata.Custom!.ToDictionary(kvp=>kvp.Key,kvp=>kvp.Value),StringComparer.Ordinal);custom.Remove(MetadataKey);
        return doc with{Metadata=doc.Metadata with{Custom=custom}};
    }
    private static DocumentContent Replace(DocumentContent doc,int at,int count,IReadOnlyList<Paragraph>rows)
    {
        // Splices rows in place of count paragraphs starting at at; count 0 inserts and an empty
        // rows list deletes.
        var paragraphs=doc.Paragraphs.Take(at).Concat(rows).Concat(doc.Paragraphs.Skip(at+count)).ToArray();
        // Anchors at or after the splice shift by the size change, e.g. at=5, count=3, no rows
        // moves anchor 10 to 7; an anchor inside the replaced range throws, negative anchors are
        // left alone, and checked arithmetic throws on overflow.
        var content=doc with{Paragraphs=paragraphs,Tables=doc.Tables?.Select(t=>t.AnchorParagraphIndex is>=0 and var a&&a>=at?a<at+count?throw new InvalidDataException("Ancoraggio dentro l’indice."):t with{AnchorParagraphIndex=checked(a+rows.Count-count)}:t).ToArray(),Images=doc.Images?.Select(i=>i.AnchorParagraphIndex is>=0 and var a&&a>=at?a<at+count?throw new InvalidDataException("Ancoraggio dentro l’indice."):i with{AnchorParagraphIndex=checked(a+rows.Count-count)}:i).ToArray()};
        return content;
    }
    /// <summary>
    /// When runs are present they are collapsed to a single run carrying the first run's
    /// formatting, or none if the list is empty.
    /// </summary>
    private static Paragraph WithText(Paragraph paragraph,string text)=>paragraph with{Text=text,Runs=paragraph.Runs==null?null:[new InlineSpan(text,paragraph.EffectiveRuns.FirstOrDefault()?.Formatting,null,null,null)]};
    /// <summary>
    /// Carries a user's edits on an existing row into a rebuild: levels is the number of ancestors
    /// in the old settings, and a default heading style or indent is replaced by the fallback style
    /// or new depth, while custom values are kept.
    /// </summary>
    private static Paragraph WithHierarchy(Paragraph paragraph,EmbeddedIndexState state,DocumentStructuredIndexEntry entry,Paragraph fallback)
    {
        var definitions=state.Settings.Entries.ToDictionary(e=>e.Id,StringComparer.Ordinal);var node=definitions[entry.Id];var levels=0;
        while(node.ParentId is{} parentId){levels++;node=definitions[parentId];}
        var active=state.Rows.Skip(1).Select(r=>r.EntryId).ToHashSet(StringComparer.Ordinal);
        // A row with at least one active child among the old rows gets heading style levels+2,
        // capped at 9; e.g. two ancestors gives style value 4, and a leaf gets Normal.
        var style=state.Settings.Entries.Any(e=>e.ParentId == entry.Id && active.Contains(e.Id))
            ? (ParagraphStyle)Math.Min(9, levels + 2)
            : ParagraphStyle.Normal;
        // Only an indent equal to the old default, 12 per level, is moved to 12 times the new
        // depth; a differing indent counts as user-set and stays.
        var formatting=paragraph.Formatting is {} current&&current.IndentLeft==levels*12?current with{IndentLeft=entry.Depth*12}:paragraph.Formatting;
        var text=paragraph.Style==style?fallback.Style:paragraph.Style;
        return paragraph with{Style=text,Formatting=formatting};
    }
    private static DocumentContent ClearSectionHeaderFooter(DocumentContent doc)
    {
        // Clears only the first paragraph's section layout and returns the document unchanged when
        // there is nothing to clear.
        if(doc.Paragraphs.Count==0||doc.Paragraphs[0].SectionPageLayout==null)
            return doc;
        return doc with { Paragraphs = doc.Paragraphs.Select((p,i)=>i==0 ? p with { SectionPageLayout=null } : p).ToArray() };
    }
    private static DocumentStructuredIndexPlan OutsideIndex(DocumentStructuredIndexPlan plan,DocumentContent doc)
    {
        // Every occurrence found on the blanked copy must still match the real text at the same
        // position, since the plan is later used against the real document.
        foreach(var occurrence in plan.SearchPlan.Occurrences)
            if(occurrence.ParagraphIndex<0 || occurrence.ParagraphIndex>=doc.Paragraphs.Count || occurrence.Utf16Index<0 || occurrence.Length<1 || occurrence.Utf16Index>doc.Paragraphs[occurrence.ParagraphIndex].Text.Length-occurrence.Length || doc.Paragraphs[occurrence.ParagraphIndex].Text.Substring(occurrence.Utf16Index,occurrence.Length)!=occurrence.Text)
                throw new InvalidDataException("Occorrenza non corrispondente al documento con indice.");
        // The search plan is rebuilt with the fingerprint of the real document rather than the
        // blanked copy it was computed on.
        var search=new DocumentAnalyticalIndexPlan(DocumentContents.Fingerprint(doc),plan.SearchPlan.Options,[.. plan.SearchPlan.Terms],[.. plan.SearchPlan.Occurrences],plan.SearchPlan.SkippedProtectedOccurrences,plan.SearchPlan.SkippedUnicodeMatches);
        // Only entries with search text get a query index, and each of them is assumed to have
        // one.
        return new DocumentStructuredIndexPlan(plan.Settings,search,plan.Settings.Entries.Where(e=>e.SearchText!=null).ToDictionary(e=>e.Id,e=>plan.QueryIndex(e.Id)!.Value,StringComparer.Ordinal));
    }
    private static DocumentStructuredIndexPlan PrepareSearch(DocumentContent doc,DocumentStructuredIndexSettings settings)
    {
        var embedded=Read(doc);var contents=DocumentEmbeddedContents.Read(doc);
        // Paragraphs of the index and of the embedded contents block are excluded so their own
        // text never counts as an occurrence.
        var excluded=new HashSet<int>();if(embedded!=null)excluded.UnionWith(Enumerable.Range(embedded.StartParagraphIndex,embedded.ParagraphCount));if(contents!=null)excluded.UnionWith(Enumerable.Range(contents.StartParagraphIndex,contents.ParagraphCount));
        var prefixes=DocumentChapterNumbering.Prefixes(doc);
        // Excluded paragraphs keep their slot but lose their text, and chapter prefixes become
        // spaces, so paragraph indices and UTF-16 offsets stay the same as in the real document.
        var clean=doc with{Paragraphs=doc.Paragraphs.Select((p,i)=>excluded.Contains(i)?p with{Text="",Runs=null}:prefixes.TryGetValue(i,out var prefix)?WithPrefix(p,prefix.Length):p).ToArray()};
        return OutsideIndex(DocumentStructuredIndex.Find(clean,settings),doc);
    }
    private static Paragraph WithPrefix(Paragraph paragraph,int count)
    {
        // Replaces the first count characters with spaces; e.g. count 4 on "1.2 Intro" gives "
        // Intro".
        if(paragraph.Runs==null)return paragraph with{Text=new string(' ',count)+paragraph.Text[count..]};
        var remaining=count;
        var runs=paragraph.Runs.Select(run=>
        {
            // Spreads the blanking over the runs in order; with count 4 and runs "1." and "2
            // Intro", the first run becomes two spaces and the second "  Intro".
            var hidden=Math.Min(remaining,run.Text.Length);
            remaining -= hidden;
            return hidden==0 ? run : run with { Text = new string(' ',hidden)+run.Text[hidden..] };
        }).ToArray();
        return paragraph with { Text = new string(' ',count)+paragraph.Text[count..], Runs = runs };
    }
    private static DocumentStructuredIndexPreview Page(DocumentContent doc,DocumentStructuredIndexSettings settings)
    {
        var plan=PrepareSearch(doc,settings);
        // Every occurrence is put on page 1, so the first draft has placeholder page numbers until
        // Repaginate supplies measured ones.
        return DocumentStructuredIndex.Preview(doc,plan,DocumentAnalyticalIndex.CapturePagination(doc,plan.SearchPlan,1,plan.SearchPlan.Occurrences.Select((_,i)=>new DocumentIndexOccurrencePage(i,1)).ToArray()));
    }
    public static EmbeddedIndexPlan Prepare(DocumentContent source,int? insertionIndex=null,DocumentStructuredIndexSettings?settings=null)
    {
        var before=DocumentContents.Fingerprint(source);
        // A generated report cannot hold the index; it must go into the complete document.
        if(DocumentIndexRegeneration.IsGeneratedReport(source))throw new InvalidDataException("Inserire l’indice nel documento completo.");
        var existing=Read(source);
        // Explicit settings win, else the stored ones; with neither, the call fails.
        settings=DocumentStructuredIndex.ValidateSettings(settings??existing?.State.Settings??throw new ArgumentException("Definire i termini dell’indice."));
        // An existing block keeps its position; otherwise the requested index is used, or the end
        // of the body.
        var at=existing!=null?existing.StartParagraphIndex:insertionIndex??source.Paragraphs.Count;
        if(at<0||at>source.Paragraphs.Count||(existing!=null&&insertionIndex is not null&&insertionIndex!=at))throw new InvalidDataException("Posizione dell’indice non valida o diversa dal blocco esistente.");
        var toc=DocumentEmbeddedContents.Read(source);
        // Inserting at the start or end of the contents block is allowed; only positions strictly
        // inside it are rejected.
        if(toc!=null&&at>toc.StartParagraphIndex&&at<toc.StartParagraphIndex+toc.ParagraphCount)throw new InvalidDataException("Inserire l’indice fuori dal sommario.");
        var replaceCount=existing?.ParagraphCount??0;
        // The old block and its metadata are removed first, so the new rows are inserted at the
        // same position into a document that has no index.
        var current=existing==null?source:WithoutMetadata(Replace(source,at,replaceCount,[]));
        var withoutHeaders=ClearSectionHeaderFooter(current);
        var layout=DocumentListSequences.Plan(withoutHeaders);
        // A new block may not split a list: if the paragraphs on both sides share a sequence id,
        // numbering would be broken.
        if(existing==null&&at>0&&at<layout.Count&&layout[at-1] is{} previous&&layout[at] is{} after&&previous.SequenceId==after.SequenceId)
            throw new InvalidDataException("Inserire l’indice fuori dall’elenco per conservarne la numerazione.");
        var page=Page(withoutHeaders,settings);var paged=page.CreateCopy();
        var rows=new List<EmbeddedIndexRow>();var newRows=new List<Paragraph>();
        // Maps each old entry id to its current paragraph so a surviving entry keeps its bookmark
        // and user formatting.
        var old=(existing==null?null:existing.State.Rows.Skip(1).Select((row,i)=>(row.EntryId,source.Paragraphs[at+i+1])).ToDictionary(x=>x.EntryId,x=>x.Item2,StringComparer.Ordinal))??new Dictionary<string,Paragraph>(StringComparer.Ordinal);
        var marker=existing?.State.Rows[0].Marker??NewMarker();
        rows.Add(new EmbeddedIndexRow(marker,null));
        // An existing heading paragraph is reused with the new title; a new one is a Heading1
        // carrying a fresh marker.
        newRows.Add(WithText(existing==null
            ? new Paragraph(settings.Options.Title,ParagraphStyle.Heading1){Bookmarks=[marker]}
            : source.Paragraphs[at],
            settings.Options.Title));
        for(var i=0;i<page.Entries.Count;i++)
        {
            var entry=page.Entries[i];
            // Paragraph i+1 of the preview copy is entry i, paragraph 0 being the heading.
            var paragraph=old.GetValueOrDefault(entry.Id) is{} stored ? WithHierarchy(stored,existing!.State,entry,paged.Paragraphs[i+1]) : null;marker=paragraph?.Bookmarks![0]??NewMarker();
            rows.Add(new EmbeddedIndexRow(marker,entry.Id));
            newRows.Add(WithText(paragraph is null ? paged.Paragraphs[i+1] with{Bookmarks=[marker]} : paragraph,paged.Paragraphs[i+1].Text));
        }
        var content=Replace(current,at,0,newRows);
        content=WithMetadata(content,new EmbeddedIndexState(1,settings,rows.AsReadOnly(),Sha(newRows)));
        // Reading the result back checks that the new block passes every rule the other operations
        // rely on.
        Read(content);
        return new EmbeddedIndexPlan(before,content,at,0,false,PrepareSearch(content,settings),"Indice nel documento completo. Calcolare le pagine prima di applicarlo.");
    }
    public static EmbeddedIndexPlan Repaginate(EmbeddedIndexPlan plan,DocumentAnalyticalPagination pages)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if(plan.Removed||plan.SearchPlan==null||plan.Iteration>=MaximumIterations)throw new InvalidDataException("Indice non misurabile o limite di otto passaggi.");
        // Read cannot return null here because the plan's content was produced with a stored
        // state.
        var source=plan.CreateCopy();var location=Read(source)!;
        var page=DocumentStructuredIndex.Preview(source,plan.SearchPlan,pages);var replacement=page.CreateCopy()!;
        // The measured preview must list the same entries in the same order as the rows, or the
        // texts cannot be rewritten row by row.
        if(page.Entries.Count!=location.ParagraphCount-1 || !page.Entries.Select(e=>e.Id).SequenceEqual(location.State.Rows.Skip(1).Select(r=>r.EntryId)))
            throw new InvalidDataException("Voci cambiate durante il calcolo delle pagine.");
        var paragraphs=source.Paragraphs.ToArray();var changed=true;
        // changed stays true only when every row text, heading included, already equals the newly
        // measured text.
        for(var i=0;i<location.ParagraphCount;i++){var at=location.StartParagraphIndex+i;var text=replacement.Paragraphs[i].Text;changed&=paragraphs[at].Text==text;paragraphs[at]=WithText(paragraphs[at],text);}
        // The hash is recomputed over the rewritten rows, and Read checks the updated block.
        source=source with{Paragraphs=paragraphs};source=WithMetadata(source,location.State with{TextSha256=Sha(paragraphs.Skip(location.StartParagraphIndex).Take(location.ParagraphCount))});Read(source);
        // On the last allowed pass, texts that still differ mean the pages never settled, so no
        // result is returned.
        if(!changed&&plan.Iteration+1==MaximumIterations)throw new InvalidDataException("Le pagine dell’indice non si stabilizzano in otto passaggi: nessun risultato applicato.");
        var message=$"Indice inserito nel documento completo, in una copia da salvare con un nome nuovo. Pagine calcolate sulle singole occorrenze, esclusi sommario e indice. Aggiornare esplicitamente dopo le modifiche. Passaggi: {plan.Iteration+1}.\n\n{string.Join("\n",paragraphs.Skip(location.StartParagraphIndex).Take(location.ParagraphCount).Select(p=>p.Text))}"
            +(page.OmittedEntries.Count>0?$"\nVoci senza risultati: {string.Join("; ",page.OmittedEntries)}":"")+(page.Warnings.Count>0?$"\n{string.Join("\n",page.Warnings)}":"");
        // The measured flag is passed where Prepare passes false, and the search plan is refreshed
        // against the rewritten text.
        return new EmbeddedIndexPlan(plan.SourceSha256,source,plan.StartParagraphIndex,plan.Iteration+1,changed,OutsideIndex(plan.SearchPlan,source),message);
    }
    public static DocumentContent Apply(DocumentContent source,EmbeddedIndexPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The source must match the fingerprint taken when the plan was prepared, so a document
        // edited meanwhile cannot receive a stale index.
        if(!plan.Ready||DocumentContents.Fingerprint(source)!=plan.SourceSha256)throw new InvalidDataException("Indice non stabilizzato o sorgente cambiata: ripetere il calcolo.");
        return plan.CreateCopy();
    }
    public static EmbeddedIndexPlan Remove(DocumentContent source)
    {
        var before=DocumentContents.Fingerprint(source);
        // The contents block is read before removal and again afterward; its value is not kept.
        var location=Read(source)??throw new InvalidDataException("Nessun indice inserito.");DocumentEmbeddedContents.Read(source);
        var content=WithoutMetadata(Replace(source,location.StartParagraphIndex,location.ParagraphCount,[]));
        // If the paragraph now first carries a section layout, that layout becomes the document's
        // page layout and is cleared from the paragraph.
        if(content.Paragraphs.Count>0&&content.Paragraphs[0].SectionPageLayout is{} layout)
            content=content with{PageLayout=layout ,Paragraphs=content.Paragraphs.Select((p,i)=>i==0?p with{SectionPageLayout=null}:p).ToArray()};
        DocumentModel.Validate(content);DocumentEmbeddedContents.Read(content);
        // The position is clamped to the last remaining paragraph, or 0 for an empty body; e.g.
        // start 7 with 5 paragraphs left gives 4.
        return new EmbeddedIndexPlan(before,content,Math.Min(location.StartParagraphIndex,Math.Max(0,content.Paragraphs.Count-1)),0,true,null,"Rimozione verificata dell’indice nella copia completa. Testo, sezioni, note, oggetti e sommario restano disponibili.",true);
    }
    public static IReadOnlyList<DocumentIndexLocation>Resolve(DocumentContent source,int paragraphIndex)
    {
        var location=Read(source)??throw new InvalidDataException("Nessun indice inserito.");
        var row=paragraphIndex-location.StartParagraphIndex;
        // Row 0 is the heading, so only entry rows resolve.
        if(row<=0||row>=location.ParagraphCount)throw new InvalidDataException("Posizionarsi su una voce dell’indice inserito.");
        var result=Resolve(PrepareSearch(source,location.State.Settings),location,row);
        return result.Count==0?throw new InvalidDataException("Nessuna occorrenza attuale per la voce: aggiornare l’indice."):result;
    }
    /// <summary>Label of one destination for a picker: paragraph number (from 1) and the text found there.</summary>
    public static string OccurrenceHeading(DocumentIndexLocation location)=>$"Paragrafo {location.ParagraphIndex+1}: «{location.Text}»";
    internal static IReadOnlyDictionary<int,IReadOnlyList<DocumentIndexLocation>> MapEntryDestinations(DocumentContent source,EmbeddedIndexLocation location)
    {
        var plan=PrepareSearch(source,location.State.Settings);
        var result=new Dictionary<int,IReadOnlyList<DocumentIndexLocation>>();
        // One search serves all rows; keys are absolute paragraph indices, and unlike the public
        // Resolve an entry with no occurrences gets an empty list.
        for(var i=1;i<location.ParagraphCount;i++)result.Add(location.StartParagraphIndex+i,Resolve(plan,location,i));
        return result;
    }
    private static IReadOnlyList<DocumentIndexLocation>Resolve(DocumentStructuredIndexPlan plan,EmbeddedIndexLocation location,int row)
    {
        var definitions=plan.Settings.Entries.ToDictionary(e=>e.Id,StringComparer.Ordinal);
        var children=plan.Settings.Entries.ToLookup(e=>e.ParentId??"",StringComparer.Ordinal);
        var visited=new HashSet<string>(StringComparer.Ordinal);var queries=new HashSet<int>();
        // Gathers query indices for the entry, all its descendants, and, when it has no search
        // text of its own, the entry it references; visited stops repeats and cycles.
        void Collect(string id)
        {
            if(!visited.Add(id))return;if(plan.QueryIndex(id) is{} q)queries.Add(q);
            foreach(var child in children[id])Collect(child.Id);
            if(definitions[id].SearchText is null&&definitions[id].ReferenceId is{} reference)Collect(reference);
        }
        Collect(location.State.Rows[row].EntryId!);
        // Taking 10001 lets the check below detect more than 10000 results without materializing
        // the rest.
        var result=plan.SearchPlan.Occurrences.Where(o=>queries.Contains(o.TermIndex)).Select(o=>new DocumentIndexLocation(o.ParagraphIndex,o.Utf16Index,o.Length,o.Text)).Distinct().OrderBy(x=>x.ParagraphIndex).ThenBy(x=>x.Utf16Index).ThenBy(x=>x.Length).Take(10001).ToArray();
        return result.Length>10000 ? throw new InvalidDataException("Oltre diecimila destinazioni per la voce: restringere la ricerca.") : Array.AsReadOnly(result);
    }
}
