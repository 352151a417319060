/*
 * Lays out translated Braille paragraphs and table rows as numbered pages whose rows each span
 * exactly CellsPerLine cells. Paginate works in three passes. First it cuts each block into rows,
 * breaking text at blank cells, web-address offsets or hyphenation points, and links each note's
 * rows to the row that calls it. Next it walks backwards to find how many rows each keep-with-next
 * chain needs, then fills pages forwards. EmitPage moves notes called on one page into the shared
 * leading list so they open the next page. Input that cannot be placed without cutting cells
 * throws BraillePreparationException.
 */
using BrailleColumnTablePreparation;

namespace Talbelix.Documenti.Core.Braille;

public static class BrailleStructuredPaginator
{
    /// <summary>
    /// The empty Braille pattern pads margins, indents and padding rows, and is the preferred place
    /// to end a text row.
    /// </summary>
    private const char Blank = '⠀';

    public static void ValidateOptions(BrailleLayoutOptions layout, BrailleStructureOptions structure) {
        BraillePaginator.ValidateOptions(layout); ArgumentNullException.ThrowIfNull(structure);
        // The return values of this call and the next are discarded, so here they serve only as
        // checks on the structure options.
        ItalianHyphenationExceptions.Parse(structure.ItalianHyphenationExceptions);
        BrailleTableWidths.Canonical(structure.TableColumnWidths);
        // Usable width is the cells between the margins: 40 cells with margins of 1 and 1 give 38.
        int width=layout.CellsPerLine-layout.LeftMargin-layout.RightMargin;
        // Each indent must leave at least one cell. Deeper list levels multiply
        // ListIndentPerLevel, so they are checked again per row in Paginate.
        if(structure.FirstLineIndent<0||structure.FirstLineIndent>=width||structure.ListIndentPerLevel<0||structure.ListIndentPerLevel>=width)
            throw new BraillePreparationException("I rientri Braille devono essere positivi o nulli e inferiori alla larghezza utile.");
    }
    // Keeps each prepared row with its source paragraph and output column.
    public static PaginatedBraille Paginate(IReadOnlyList<BrailleLayoutBlock> blocks,BrailleReport report,BrailleLayoutOptions layout,BrailleStructureOptions structure,string translatedHeader="",Func<int,string>? pageNumberTranslator=null) {
        ValidateOptions(layout,structure); ArgumentNullException.ThrowIfNull(blocks);
        if(blocks.Count<1||blocks.Count>100000) throw new BraillePreparationException("Numero di paragrafi Braille non valido.");
        BraillePaginator.EnsureBrailleOnly(translatedHeader);
        int width=layout.CellsPerLine-layout.LeftMargin-layout.RightMargin;
        if(translatedHeader.Length>width) throw new BraillePreparationException("Intestazione oltre la larghezza utile.");
        // The caller must deliberately supply its own numbering presentation.
        if(layout.PageNumbers&&pageNumberTranslator==null)
            throw new BraillePreparationException("Manca la traduzione esplicita dei numeri di pagina.");
        // Rows left for content, notes and repeated table headers on each page: 28 lines with
        // margins of 1 and 1, a header and page numbers give 24.
        int capacity=layout.LinesPerPage-layout.TopMargin-layout.BottomMargin-(translatedHeader.Length>0?1:0)-(layout.PageNumbers?1:0);
        if(capacity<1) throw new BraillePreparationException("Nessuna riga disponibile per il testo dopo margini, intestazione e numerazione.");
        // complete holds one entry per block, or per table fragment, in document order. notesByRow
        // maps a calling row to the note rows it sends to the next page.
        var complete=new List<PreparedBlock>(); var notesByRow=new Dictionary<BrailleRow,List<BrailleRow>>();
        // contentLines numbers translated lines across the whole document and becomes each text
        // row's line reference. contentRows counts text, table and note rows against the 200000
        // limit.
        int contentLines=0,contentRows=0;
        foreach(var block in blocks) {
            if(block.SourceParagraph<1||block.ListLevel<0||block.ListLevel>8||block.UnicodeText==null) throw new BraillePreparationException("Origine o livello del paragrafo Braille non valido.");
            if(block.OriginalPage!=null) {
                BrailleOriginalPages.ValidateReference(block.OriginalPage);
                // A page reference may come from the same paragraph or an earlier one, never a
                // later one.
                if(block.OriginalPage.Paragraph>block.SourceParagraph)
                    throw new BraillePreparationException("Origine del riferimento di pagina successiva al contenuto.");
            }
            if(block.IsOriginalPageMarker&&(block.OriginalPage==null||block.OriginalPage.Paragraph!=block.SourceParagraph))
                throw new BraillePreparationException("Marcatore di pagina originale senza riferimento coerente.");
            // Tables are measured as complete logical rows, so no native
            // cell is ever split.
            if(block.FixedTableRows is {} fixedRows) {
                // Without continuation a table block must fit on one page; with it, the block is
                // split further below.
                if(fixedRows.Count<1||(fixedRows.Count>capacity&&structure.TableRowContinuation!=true))
                    throw new BraillePreparationException("Una riga logica della tabella supera la pagina utile; nessuna cella o riga è stata tagliata.");
                foreach(var add in fixedRows) {
                    BraillePaginator.EnsureBrailleOnly(add.Cells);
                    if(add.Cells.Length!=layout.CellsPerLine) throw new BraillePreparationException("Larghezza della riga tabellare incoerente.");
                    BrailleColumnTables.Slice(add,layout);
                    if(++contentRows>200000) throw new BraillePreparationException("Troppe righe complessive per l’impaginazione.");
                }
                if(structure.TableRowContinuation==true) {
                    // lookahead adds up the rows of preceding keep-with-next blocks and empty
                    // spacers that must share a page with the table's first fragment. The scan
                    // runs backwards and stops at any other block or at an honoured page break. A
                    // one-row heading plus a one-row spacer gives 2.
                    int lookahead=0;
                    for(int j=complete.Count-1;j>=0;j--) {
                        var earlier=complete[j];
                        bool require=earlier.Block.KeepTableWithNext||earlier.Block.IsOriginalPageMarker||
                            (structure.KeepHeadingsWithNext&&earlier.Block.IsHeading);
                        bool transparent=earlier.Block.FixedTableRows==null&&earlier.Block.UnicodeText.Length==0;
                        if(!require&&!transparent) break;
                        // A break before block j+1 (or before the table itself, for the newest
                        // block) separates block j from what follows, so the chain ends there.
                        if(structure.HonorPageBreaks&&(j+1<complete.Count?complete[j+1].Block.PageBreakBefore:block.PageBreakBefore)) break;
                        // The cap of capacity+1 is enough to show that the chain cannot fit, and
                        // it keeps the sum small.
                        lookahead=Math.Min(capacity+1,checked(lookahead+earlier.Rows.Count));
                    }
                    // Each fragment is stored as its own prepared block, so the later passes treat
                    // it as an independent table. The continue skips adding the unsplit block.
                    foreach(var fragment in ContinuationHelpers.SplitTableBlock(block,capacity,lookahead)) {
                        foreach(var add in fragment.FixedTableRows!) BrailleColumnTables.Slice(add,layout);
                        complete.Add(new PreparedBlock(fragment,fragment.FixedTableRows!));
                    }
                    continue;
                }
                complete.Add(new PreparedBlock(block,fixedRows));
            } else {
            var prepared=new List<BrailleRow>();
            // Each line is laid out on its own. An empty line still yields one blank row, because
            // the loop below is a do-while.
            var lines=block.UnicodeText.Split('\n');
            int contentLine=0;
            // Notes are grouped by 1-based line number, which matches contentLine once it is
            // incremented.
            var notesByLine=block.NotePositions?.ToLookup(n=>n.Line);
            int preparedNotes=0;
            foreach(var content in lines) {
                int position=0;
                // Math, original cells and page markers are never hyphenated.
                var hyphenation=structure.ItalianHyphenation!=true||block.IsMath||block.IsOriginalCells||block.IsOriginalPageMarker
                    ?null:block.HyphenationLines?.ElementAtOrDefault(contentLine);
                var web=block.WebAddressLines?.ElementAtOrDefault(contentLine);
                // A map is valid only for the exact translated line. Any
                // mismatch fails closed rather than cutting at the wrong cell.
                if(hyphenation!=null&&hyphenation.Cells!=content)
                    throw new BraillePreparationException("La mappa di sillabazione non corrisponde alla traduzione attuale.");
                contentLine++; contentLines++;
                BraillePaginator.EnsureBrailleOnly(content);
                do {
                    // Math and original cells get no indent. List rows get
                    // (level+1)*ListIndentPerLevel on every row, so level 1 with 2 gives 4. Other
                    // text gets FirstLineIndent only on the block's first row, when that row is
                    // not empty, a heading or a marker.
                    int indent=block.IsMath||block.IsOriginalCells?0:block.IsList?checked((block.ListLevel+1)*structure.ListIndentPerLevel):
                        block.IsHeading||block.IsOriginalPageMarker||content.Length==0||prepared.Count>0?0:structure.FirstLineIndent;
                    int available=width-indent;
                    if(available<1) throw new BraillePreparationException($"Il rientro dell'elenco nel paragrafo {block.SourceParagraph} non lascia celle per il testo.");
                    int remaining=content.Length-position;
                    int count=Math.Min(remaining,available);
                    char? hyphen=null;
                    // A line longer than the window needs a break point. Math and cell sequences
                    // are never broken.
                    if(remaining>available) {
                        if(block.IsMath||block.IsOriginalCells)
                            throw new BraillePreparationException($"Il blocco matematico o di celle nel paragrafo {block.SourceParagraph} supera {available} celle utili. Ampliare la pagina; nessuna sequenza è stata spezzata.");
                        // Prefer a blank cell boundary. Otherwise, fall back to
                        // a web address break or a hyphenation opportunity.
                        count=content[position+available]==Blank?available:-1;
                        for(int candidate=available;count<0&&candidate>=1;candidate--)
                            if(content[position+candidate-1]==Blank) count=candidate;
                        // The web map is used only if it was built from this exact line. Its
                        // offset is absolute, so position is subtracted, and an offset not past
                        // position is ignored.
                        if(count<0&&web!=null&&web.Cells==content) {
                            int safe=web.MapOffset(position,available);
                            if(safe>position) count=safe-position;
                        }
                        // A hyphenation break adds a generated hyphen cell after the slice, and
                        // the padding below subtracts one cell for it.
                        if(count<0&&hyphenation!=null) {
                            int safe=hyphenation.FindBreakOffset(position,available);
                            if(safe>position) {
                                count=safe-position; hyphen=hyphenation.Hyphen;
                            }
                        }
                        if(count<0)
                            throw new BraillePreparationException($"Una parola del paragrafo {block.SourceParagraph} supera {available} celle utili. Ampliare la pagina o ridurre il rientro; nessuna cella è stata tagliata.");
                    }
                    if(block.IsHeading&&structure.CenterHeadings&&!block.IsList&&!block.IsMath&&!block.IsOriginalCells)
                        indent=(width-count-(hyphen==null?0:1))/2;
                    int right=width-indent-count-(hyphen==null?0:1);
                    // Margins and list indent are real rendered Braille blanks. The source
                    // offset below still references the translated logical line only.
                    var cells=new string(Blank,layout.LeftMargin+indent)+content.Substring(position,count)+hyphen+new string(Blank,right+layout.RightMargin);
                    // The row number 0 is a placeholder that EmitPage replaces. Markers carry no
                    // line reference and a zero offset and length. SourceContentColumn is the
                    // 1-based first cell after margin and indent.
                    prepared.Add(new BrailleRow(0,cells,block.IsOriginalPageMarker?"riferimento pagina originale":block.IsMath?"formula matematica":block.IsOriginalCells?"celle originali":block.IsHeading?"titolo":block.IsList?"elenco":"testo",
                        block.IsOriginalPageMarker?null:contentLines,block.IsOriginalPageMarker?0:position,block.IsOriginalPageMarker?0:count){
                        SourceParagraph=block.SourceParagraph,SourceContentColumn=layout.LeftMargin+indent+1,OriginalPage=block.OriginalPage,GeneratedHyphen=hyphen});
                    // Resolve a note through the exact source line that contained
                    // its Italbra sequence.
                    if(notesByLine!=null) foreach(var note in notesByLine[contentLine].Where(n=>n.Cell>=position&&n.Cell<position+count)) {
                        // Only notes whose cell offset falls inside this row's slice attach, and
                        // they attach to the row just added.
                        var owner=prepared[^1];
                        if(!notesByRow.TryGetValue(owner,out var notes)) { notes=[]; notesByRow.Add(owner,notes); }
                        notes.AddRange(note.Rows); preparedNotes++; contentRows+=note.Rows.Count;
                    }
                    if(++contentRows>200000) throw new BraillePreparationException("Impaginazione oltre il limite di duecentomila righe di contenuto.");
                    position+=count;
                } while(position<content.Length);
            }
            // A note whose line or cell lies outside every produced row leaves the count short,
            // and the block is rejected.
            if(block.NotePositions!=null&&preparedNotes!=block.NotePositions.Count) throw new BraillePreparationException("Un richiamo Italbra non è stato associato a una riga. Nessuna nota è stata omessa.");
                complete.Add(new PreparedBlock(block,prepared.AsReadOnly()));
            }
        }
        // Works backwards so that each block can add the need of the block after it.
        var rowsNeeded=new int[complete.Count];
        for(int i=complete.Count-1;i>=0;i--) {
            bool require=complete[i].Block.KeepTableWithNext||complete[i].Block.IsOriginalPageMarker||(structure.KeepHeadingsWithNext&&complete[i].Block.IsHeading);
            // Blank separators must not pull real content onto a new page merely
            // because the paragraph itself is empty.
            bool transparentSpacer=complete[i].Block.FixedTableRows==null&&complete[i].Block.UnicodeText.Length==0;
            // A plain paragraph needs only its first row on a page to count as kept with the block
            // before it. Tables, kept blocks and spacers need all of their rows.
            rowsNeeded[i]=require||transparentSpacer||complete[i].Block.FixedTableRows!=null?complete[i].Rows.Count:1;
            // A chain adds the next block's need unless an honoured page break stands between
            // them: a one-row heading before a paragraph needs 2, and before a four-row table it
            // needs 5.
            if((require||transparentSpacer)&&i+1<complete.Count&&
                !(structure.HonorPageBreaks&&complete[i+1].Block.PageBreakBefore))
                rowsNeeded[i]=Math.Min(capacity+1,rowsNeeded[i]+rowsNeeded[i+1]);
        }
        // body holds the current page's rows and leading the note rows that open it.
        // followingNotes holds notes called on this page, which belong to the next page.
        var pages=new List<BraillePage>(); var body=new List<BrailleRow>(); var leading=new List<BrailleRow>(); var followingNotes=new List<BrailleRow>();
        for(int blockIndex=0;blockIndex<complete.Count;blockIndex++) {
            var current=complete[blockIndex];
            // An explicit break closes the page only if it has body rows. Pending notes stay in
            // leading for the next page.
            if(structure.HonorPageBreaks&&current.Block.PageBreakBefore) {
                if(body.Count>0) EmitPage(false,checked(layout.FirstPageNumber+pages.Count),layout,width,translatedHeader,capacity,pageNumberTranslator,body,leading,ref followingNotes,ref pages);
                // The next page number is FirstPageNumber plus the pages so far. If it is even, a
                // blank page is inserted so the block starts on an odd page.
                if(current.Block.OddPageBefore&&(layout.FirstPageNumber+pages.Count)%2==0)
                    EmitPage(true,checked(layout.FirstPageNumber+pages.Count),layout,width,translatedHeader,capacity,pageNumberTranslator,body,leading,ref followingNotes,ref pages);
            }
            if(current.Block.KeepTableWithNext||current.Block.IsOriginalPageMarker||
                (structure.KeepHeadingsWithNext&&current.Block.IsHeading)) {
                if(rowsNeeded[blockIndex]>capacity)
                    throw new BraillePreparationException($"Il titolo o riferimento nel paragrafo {current.Block.SourceParagraph} e il testo seguente non entrano insieme nella pagina. Ampliare la pagina; per i titoli si può disattivare il mantenimento con il testo.");
                // Starts a new page only when the current one has body rows and too little room
                // left. Reserve then checks that the notes on the landing page leave room.
                if(body.Count>0&&capacity-leading.Count-body.Count<rowsNeeded[blockIndex]) EmitPage(false,checked(layout.FirstPageNumber+pages.Count),layout,width,translatedHeader,capacity,pageNumberTranslator,body,leading,ref followingNotes,ref pages);
                Reserve(rowsNeeded[blockIndex],current.Block.SourceParagraph,leading,capacity);
            }
            // A native cell table is an indivisible rendering block, not a hint.
            if(current.Block.FixedTableRows!=null&&body.Count+leading.Count>0&&capacity-leading.Count-body.Count<current.Rows.Count) EmitPage(false,checked(layout.FirstPageNumber+pages.Count),layout,width,translatedHeader,capacity,pageNumberTranslator,body,leading,ref followingNotes,ref pages);
            // Each logical table page repeats its original header without
            // merging with, or hiding, the following source rows.
            if(current.Block.RepeatTableHeaderRows is {} tableHeaders) {
                if(tableHeaders.Count+current.Rows.Count>capacity)
                    throw new BraillePreparationException("L’intestazione ripetuta e una riga logica non entrano insieme nella pagina. Ampliare la pagina o disattivare la ripetizione; nessuna riga è stata tagliata.");
                // Headers are copied only when the block starts on a page with no body rows yet.
                // They are marked with their own role and flag.
                if(body.Count==0) foreach(var header in tableHeaders) {
                    var add=header with{Role="intestazioni ripetute tabella",RepeatedTableHeader=true};
                    BrailleColumnTables.Slice(add,layout);
                    if(++contentRows>200000) throw new BraillePreparationException("Le intestazioni ripetute superano il limite complessivo di righe; nessun documento parziale.");
                    body.Add(add);
                }
            }
            foreach(var row in current.Rows) {
                // A full page is emitted before the next row. If body is empty while notes already
                // fill the page, Reserve throws instead.
                if(body.Count>0&&body.Count+leading.Count==capacity) EmitPage(false,checked(layout.FirstPageNumber+pages.Count),layout,width,translatedHeader,capacity,pageNumberTranslator,body,leading,ref followingNotes,ref pages);
                Reserve(1,current.Block.SourceParagraph,leading,capacity); body.Add(row);
                if(notesByRow.TryGetValue(row,out var notes)) {
                    // Notes called from this row open the next page.
                    followingNotes.AddRange(notes);
                    // Notes called from one page must all fit on the page that follows.
                    if(followingNotes.Count>capacity) throw new BraillePreparationException("Le note richiamate dalla stessa facciata superano le righe disponibili nella successiva. Aumenta le righe o distribuisci i richiami.");
                }
            }
        }
        // The last partly filled page is emitted.
        if(body.Count>0) EmitPage(false,checked(layout.FirstPageNumber+pages.Count),layout,width,translatedHeader,capacity,pageNumberTranslator,body,leading,ref followingNotes,ref pages);
        // Notes called from the final page form one more page rather than being lost.
        if(leading.Count>0) EmitPage(false,checked(layout.FirstPageNumber+pages.Count),layout,width,translatedHeader,capacity,pageNumberTranslator,body,leading,ref followingNotes,ref pages);
        // Besides the pages, the result carries two fixed notices; the second depends on whether
        // Italian hyphenation was on.
        return new PaginatedBraille(layout,pages.AsReadOnly(),report,[
            "Impaginazione strutturata sperimentale: ogni riga di contenuto indica il paragrafo di origine e la colonna iniziale; tutte le celle tradotte e le righe vuote sono conservate.",
            structure.ItalianHyphenation==true?"Sillabazione italiana prudente it-consonant-safe-1: solo parole che non entrano nella riga, confini consonantici verificati e celle native integralmente conservate. Nessuna divisione automatica fra vocali, sigle, parole miste o token con apostrofi/numeri/URL; nessuna trascrizione automatica dell’enfasi. Trattini generati distinti dal testo. Rivedere il risultato editoriale.":"Nessuna sillabazione o trascrizione automatica dell'enfasi. Convenzioni editoriali, indicatori fra righe/pagine e risultato tattile richiedono revisione umana."]);
    }
    /// <summary>
    /// Only checks that the notes at the top of the page plus the rows needed fit in capacity; it
    /// reserves nothing.
    /// </summary>
    private static void Reserve(int needed,int paragraph,List<BrailleRow> leading,int capacity) { if(leading.Count+needed>capacity) throw new BraillePreparationException($"Le note nella pagina di arrivo non lasciano spazio al blocco del paragrafo {paragraph}. Aumenta le righe disponibili o rivedi le note."); }
    private static void EmitPage(bool blank,int pageNumber,BrailleLayoutOptions layout,int width,string header,int capacity,Func<int,string>? pageNumberTranslator,List<BrailleRow> body,List<BrailleRow> leading,ref List<BrailleRow> followingNotes,ref List<BraillePage> pages) {
        if(pages.Count>=10000) throw new BraillePreparationException("Impaginazione oltre diecimila pagine.");
        var rows=new List<BrailleRow>();
        // A blank page lets the next page start on an odd number.
        if(blank) { while(rows.Count<layout.LinesPerPage) Margin("retro bianco prima di facciata dispari"); pages.Add(new BraillePage(pageNumber,rows.AsReadOnly())); return; }
        for(int i=0;i<layout.TopMargin;i++) Margin("margine");
        if(header.Length>0) Centered(header,"intestazione");
        // Rows are renumbered by 1-based position on the page, with margin and header rows
        // counted, and notes come first.
        foreach(var row in leading.Concat(body)) rows.Add(row with{Number=rows.Count+1});
        while(rows.Count<layout.TopMargin+(header.Length>0?1:0)+capacity) Margin("riempimento");
        // Blanks in front of the number fill the usable width, which right-aligns it.
        if(layout.PageNumbers) { var n=pageNumberTranslator!(pageNumber); BraillePaginator.EnsureBrailleOnly(n); if(n.Length>width) throw new BraillePreparationException("Numero di pagina oltre la larghezza utile."); Centered(new string(Blank,width-n.Length)+n,"numero pagina"); }
        for(int i=0;i<layout.BottomMargin;i++) Margin("margine");
        pages.Add(new BraillePage(pageNumber,rows.AsReadOnly()));
        // Notes apply only to the page that directly follows the rows calling
        // them; they are not carried through successive pages.
        body.Clear(); leading.Clear(); leading.AddRange(followingNotes); followingNotes.Clear();
        void Margin(string role){rows.Add(new BrailleRow(rows.Count+1,new string(Blank,layout.CellsPerLine),role,null,0,0));}
        // Writes the cells from the left margin and pads the rest of the usable width and the
        // right margin with blanks.
        void Centered(string cells,string role){rows.Add(new BrailleRow(rows.Count+1,new string(Blank,layout.LeftMargin)+cells+new string(Blank,width-cells.Length+layout.RightMargin),role,null,0,0));}
    }
    /// <summary>
    /// Pairs a source block, or a table fragment, with its prepared rows.
    /// </summary>
    private sealed record PreparedBlock(BrailleLayoutBlock Block,IReadOnlyList<BrailleRow> Rows);
}
