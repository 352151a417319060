/*
 * Lays a simple document table out as braille rows of fixed-width columns set side by side,
 * keeping every source cell whole and recording where each cell landed. Validate and
 * CanPrepareSource decide whether a table or a whole document can take this layout without losing
 * content; Validate throws and CanPrepareSource returns false. BuildColumnTable validates again,
 * turns each line of every cell paragraph (and of the caption) into one source line, and
 * translates all of them in a single pass. It then chooses column widths, wraps each cell at
 * braille blanks or hyphenation points, and pads the columns into rows exactly CellsPerLine cells
 * long. Slice and VerifyMathEvidence later read those rows back, relying on the span start columns
 * and the math evidence written here.
 */
namespace Talbelix.Documenti.Core.Braille;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrailleColumnTablePreparation;

/// <summary>
/// Converte tabelle semplici in righe testuali parallele affiancate, preservando ogni cella.
/// </summary>
public static class BrailleColumnTables
{
    /// <summary>Colonne massime utilizzabili per pagine sorgente ridotte.</summary>
    public const int MaximumColumns = 12;
    /// <summary>Spazi fra una colonna e la successiva.</summary>
    public const int Gap = 2;

    /// <summary>
    /// Verifica che una tabella possa diventare testo affiancato senza perdita.
    /// </summary>
    public static void Validate(DocumentTable table, DocumentMetadata? metadata = null)
    {
        // The overloads form a chain, each passing false for the next flag, so every call ends in
        // the six-argument version and no option is enabled unless a caller asks for it.
        Validate(table, metadata, false);
    }

    /// <summary>
    /// Verifica includendo o escludendo le unioni orizzontali, senza consentire copertura verticale.
    /// </summary>
    public static void Validate(DocumentTable table, DocumentMetadata? metadata, bool allowHorizontalMerges)
    {
        Validate(table, metadata, allowHorizontalMerges, false);
    }

    /// <summary>
    /// Verifica anche se la consumatrice può applicare spazi preservati e mantenere righe bloccate.
    /// </summary>
    public static void Validate(DocumentTable table, DocumentMetadata? metadata, bool allowHorizontalMerges, bool allowVerticalMerges)
    {
        Validate(table, metadata, allowHorizontalMerges, allowVerticalMerges, false);
    }

    /// <summary>
    /// Verifica anche la possibilità di riservare altezza comune a righe in cui sopravviva una formula.
    /// </summary>
    public static void Validate(DocumentTable table, DocumentMetadata? metadata, bool allowHorizontalMerges, bool allowVerticalMerges, bool allowMathematics)
    {
        Validate(table, metadata, allowHorizontalMerges, allowVerticalMerges, allowMathematics, false);
    }

    /// <summary>
    /// Verifica anche celle in cui formule e testo linguistico coesistono in spazi preservati.
    /// </summary>
    public static void Validate(DocumentTable table, DocumentMetadata? metadata, bool allowHorizontalMerges, bool allowVerticalMerges, bool allowMathematics, bool allowMixedMathematics)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The identifier must be non-blank and at most 512 characters, and the table must have
        // between 1 and 10,000 rows; a null Rows list is rejected here rather than failing later.
        if (string.IsNullOrWhiteSpace(table.Id) || table.Id.Length is < 1 or > 512 || table.Rows is null || table.Rows.Count is < 1 or > 10000)
        {
            throw new BraillePreparationException("Tabella a colonne priva di identificativo o righe valide.");
        }
        DocumentTableLayout geometry;
        try
        {
            // Geometry analysis reports bad structure as InvalidDataException; it is rewrapped so
            // callers of Validate only ever see BraillePreparationException.
            geometry = DocumentTableLayout.Analyze(table);
        }
        catch (InvalidDataException exception)
        {
            throw new BraillePreparationException("Geometria della tabella non valida; nessuna cella è stata omessa.", exception);
        }
        int columns = geometry.ColumnCount;
        // Without vertical spans, the ColumnSpan values in each row must add up to the logical
        // column count; for example, with 3 columns a row with spans 2 and 1 passes, but a row
        // with two single cells fails. With vertical spans this sum is skipped, because rows
        // partly covered from above have fewer cells, and coverage is checked later through the
        // anchors. Each cell's RowSpan or ColumnSpan must be 1 unless the matching merge flag is
        // set.
        if (columns is < 1 or > MaximumColumns ||
            table.Rows.Any(row =>
                (!geometry.HasVerticalSpans &&
                 row.Cells.Sum(cell => cell.ColumnSpan) != columns) ||
                row.Cells.Any(cell =>
                    !allowVerticalMerges && cell.RowSpan != 1 ||
                    !allowHorizontalMerges && cell.ColumnSpan != 1)))
        {
            // The message depends on which merge options were on, so the user is told which
            // option, or the reading-order copy, would accept the table.
            throw new BraillePreparationException(allowVerticalMerges
                ? "Il profilo richiede da una a dodici colonne e copertura rettangolare completa; attivare anche le unioni orizzontali quando presenti."
                : allowHorizontalMerges
                    ? "Il profilo richiede da una a dodici colonne logiche, righe rettangolari e nessuna unione verticale."
                    : "Il profilo a colonne richiede una tabella rettangolare da una a dodici colonne, senza celle unite. Usare la copia in ordine di lettura per altre strutture.");
        }
        foreach (var cell in table.Rows.SelectMany(static row => row.Cells))
        {
            foreach (var paragraph in cell.Paragraphs)
            {
                var mathRuns = paragraph.EffectiveRuns.Where(static run => run.Formula is not null).ToArray();
                // Any formula needs allowMathematics. Without allowMixedMathematics, the paragraph
                // must hold exactly one run, and that run must be the formula. A paragraph with a
                // text run and a formula run therefore fails unless mixed mathematics is allowed.
                if (mathRuns.Length > 0 && (!allowMathematics || !allowMixedMathematics && (paragraph.EffectiveRuns.Count() != 1 || mathRuns.Length != 1)))
                {
                    throw new BraillePreparationException("La formula tabellare richiede l’opzione matematica e un paragrafo dedicato con il solo oggetto formula. Nessun testo misto viene omesso.");
                }
                foreach (var run in mathRuns)
                {
                    var analysis = DocumentMath.Analyze(run.Formula!);
                    // The comparison with true also rejects a null Result, which is what an
                    // analysis error produces; the message then shows Error, or the unavailable
                    // reason when there is no error.
                    if (analysis.Result?.BrailleAvailable != true)
                    {
                        throw new BraillePreparationException("Formula nella tabella non trascritta: " + (analysis.Error ?? analysis.Result?.BrailleUnavailableReason));
                    }
                }
                // For a mixed paragraph, the split that BuildColumnTable later uses is run here
                // and its result is thrown away, so any exception it raises surfaces during
                // validation.
                if (mathRuns.Length > 0 && paragraph.EffectiveRuns.Count() > 1) ParagraphMapper.BuildParagraphPieces(paragraph);
                // This rejects paragraph features the column layout cannot place. When Runs is
                // present, the run texts joined together must equal Text exactly, because
                // composition reads the runs, and any text held only in Text would otherwise be
                // dropped.
                if (paragraph.SectionPageLayout is not null ||
                    paragraph.PageBreakBefore ||
                    paragraph.HorizontalRule ||
                    paragraph.Formatting?.RightToLeft == true ||
                    (paragraph.Formatting?.ListKind ?? ListKind.None) != ListKind.None ||
                    paragraph.EffectiveRuns.Any(run =>
                        !allowMathematics && run.Formula is not null ||
                        run.NoteId is not null || run.ImageId is not null || run.TextField is not null ||
                        run.FieldBookmark is not null) ||
                    paragraph.Runs is not null &&
                    string.Concat(paragraph.Runs.Select(static run => run.Text)) != paragraph.Text)
                {
                    throw new BraillePreparationException("Una cella contiene formule, oggetti, campi, elenchi, separatori o cambi di pagina non rappresentabili dal profilo a colonne. Nessun contenuto è stato scartato.");
                }
            }
            // Each cell's paragraphs are wrapped in a temporary document that carries the metadata
            // and are passed through context application. The result is not kept, so the call
            // affects validation only through what it raises.
            BrailleContexts.ApplyContexts(new DocumentContent(string.Empty, string.Empty, cell.Paragraphs) { Metadata = metadata }, null);
        }
        if (!string.IsNullOrEmpty(table.Caption))
        {
            // The caption goes through the same context check as a standalone text document.
            BrailleContexts.ApplyContexts(DocumentContent.FromText(table.Caption, string.Empty, string.Empty) with
            {
                Metadata = metadata
            }, null);
        }
    }

    /// <summary>
    /// Indica se il solo verificatore può escludere ogni perdita; non garantisce l'idoneità editoriale.
    /// </summary>
    public static bool CanPrepareSource(DocumentContent source)
    {
        // Same overload chain as Validate: each step passes false for the next flag.
        return CanPrepareSource(source, false);
    }

    /// <summary>
    /// Indica se il solo verificatore, includendo o escludendo le unioni orizzontali, può escludere ogni perdita; non decide l'idoneità editoriale.
    /// </summary>
    public static bool CanPrepareSource(DocumentContent source, bool allowHorizontalMerges)
    {
        return CanPrepareSource(source, allowHorizontalMerges, false);
    }

    /// <summary>
    /// Verifica anche se la consumatrice può applicare spazi preservati e mantenere righe bloccate.
    /// </summary>
    public static bool CanPrepareSource(DocumentContent source, bool allowHorizontalMerges, bool allowVerticalMerges)
    {
        return CanPrepareSource(source, allowHorizontalMerges, allowVerticalMerges, false);
    }

    /// <summary>
    /// Verifica anche la possibilità di riservare altezza comune a righe in cui sopravviva una formula.
    /// </summary>
    public static bool CanPrepareSource(DocumentContent source, bool allowHorizontalMerges, bool allowVerticalMerges, bool allowMathematics)
    {
        return CanPrepareSource(source, allowHorizontalMerges, allowVerticalMerges, allowMathematics, false);
    }

    /// <summary>
    /// Verifica anche celle in cui formule e testo linguistico coesistono in spazi preservati.
    /// </summary>
    public static bool CanPrepareSource(DocumentContent source, bool allowHorizontalMerges, bool allowVerticalMerges, bool allowMathematics, bool allowMixedMathematics)
    {
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            var tables = source.Tables;
            // A document with no tables, more than 64 tables, or any images or notes is refused at
            // once, without the cost of full validation.
            if (tables is null || tables.Count <= 0 || source.Tables.Count > 64 ||
                source.Images?.Count > 0 || source.Notes?.Count > 0)
            {
                return false;
            }
            // Full structured validation runs with the same merge and math flags. Reaching the
            // next line without an exception is the only way to get true.
            BrailleStructuredDocumentService.ValidateForBraille(source, true, allowHorizontalMerges, allowVerticalMerges,
                allowMathematics, allowMixedMathematics, false);
            return true;
        }
        catch (BraillePreparationException)
        {
            // Only these two exception types become false. Any other exception still propagates,
            // as does the ArgumentNullException thrown above the try block.
            return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Composes an already valid table into layout blocks of fixed rows, plus the evidence that
    /// describes widths, provenance and formulas. Every optional feature is off by default.
    /// reserveMathematicalLines is passed to Validate as allowMathematics, so formulas are accepted
    /// only when it is true. When validation, line alignment, width fitting or any work limit
    /// fails, the method throws instead of returning partial output.
    /// </summary>
    internal static BrailleColumnTablePrepared BuildColumnTable(
        DocumentTable table,
        DocumentMetadata? metadata,
        LibLouisConfiguration configuration,
        BrailleLayoutOptions options,
        bool repeatHeaders = false,
        bool allowHorizontalMerges = false,
        IReadOnlyList<int>? userWidths = null,
        bool cellHyphenation = false,
        string? exceptions = null,
        bool allowVerticalMerges = false,
        bool reserveMathematicalLines = false,
        bool allowMixedMathematics = false)
    {
        // Validation runs on the caller's table before the copy, so the copy below can assume the
        // rectangular coverage and per-cell rules that Validate enforces.
        Validate(table, metadata, allowHorizontalMerges, allowVerticalMerges, reserveMathematicalLines, allowMixedMathematics);
        // The row, cell and paragraph collections, along with runs, bookmarks and both tab-stop
        // lists, are rebuilt into new collections. Every later read, and the JSON hash in the
        // evidence, then works on collections owned by this method. The run and bookmark instances
        // themselves are shared with the caller's table.
        table = table with
        {
            Rows = Array.AsReadOnly(table.Rows
                .Select(static row => row with
                {
                    Cells = Array.AsReadOnly(row.Cells
                        .Select(static cell => cell with
                        {
                            Paragraphs = Array.AsReadOnly(cell.Paragraphs
                                .Select(static paragraph => paragraph with
                                {
                                    Runs = paragraph.Runs is null ? null : [.. paragraph.Runs],
                                    Bookmarks = paragraph.Bookmarks is null ? null : [.. paragraph.Bookmarks],
                                    Formatting = paragraph.Formatting is { } formatting ? formatting with
                                    {
                                        TabStops = formatting.TabStops is null ? null : [.. formatting.TabStops],
                                        DetailedTabStops = formatting.DetailedTabStops is null ? null : [.. formatting.DetailedTabStops]
                                    } : null
                                })
                                .ToArray())
                        })
                        .ToArray())
                })
                .ToArray())
        };
        // The geometry is analysed again on the copy, because anchors and coverage drive both
        // column placement and vertical composition below.
        var geometry = DocumentTableLayout.Analyze(table);
        if (table.HeaderRowCount > 1)
        {
            throw new BraillePreparationException("Per questa tabella con più righe di intestazione prepara la copia in ordine di lettura con le intestazioni di colonna.");
        }
        // Repeating the header is refused when a first-row cell spans down into data rows. This
        // also keeps the first vertical group down to row 0 alone, which the header lookup at the
        // end relies on.
        if (repeatHeaders && table.FirstRowHeader &&
            geometry.Anchors.Any(static anchor => anchor is { RowIndex: 0, RowSpan: > 1 }))
        {
            throw new BraillePreparationException("L’intestazione contiene una cella unita alle righe dati: disattivare la ripetizione per evitare copie di dati o divisioni dell’unione.");
        }
        // Only the two named six-dot literary main tables are accepted, since the width logic
        // below assumes six-dot cells from the native translator as well as from the math engine.
        if (configuration.MainTableFileName != "it-it-comp6.utb" && configuration.MainTableFileName != "talbelix-it6.utb")
        {
            throw new BraillePreparationException("Il profilo a colonne richiede una tabella letteraria italiana verificata a sei punti.");
        }
        // The usable width is the line length minus both margins. For example, 40 cells per line
        // with margins 2 and 1 gives 37.
        int width = options.CellsPerLine - options.LeftMargin - options.RightMargin;
        int columns = geometry.ColumnCount;
        var inputs = new List<ColumnInput>();
        // units counts characters over all inputs, plus one per line, and is capped at 1,000,000.
        // The inputs list is capped separately at 100,000 entries.
        long units = 0;
        // Each entry records one piece of a mixed paragraph: its position, the first input it
        // produced, how many inputs it produced, and the paragraph's text length. These feed the
        // source-segment evidence.
        var mathParts = new List<(int Row, int Column, int Paragraph, BrailleTableSegmentInput Part, int Input, int Count, int SourceLength)>();
        void AddTextInputs(int row, int column, int paragraphIndex, string text, bool caption = false, int span = 1, int? sourceSegment = null)
        {
            string value = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            int line = 0;
            foreach (string paragraph in value.Split('\n'))
            {
                // Both limits are checked before the add, so the list never grows past them and an
                // oversized table fails as a whole.
                if ((units += paragraph.Length + 1L) > 1_000_000 || inputs.Count >= 100_000)
                {
                    throw new BraillePreparationException("Tabella oltre un milione di unità o centomila righe sorgente. Nessuna tabella parziale.");
                }
                inputs.Add(new ColumnInput(row, column, paragraphIndex, ++line, paragraph, caption, span,
                    SourceSegment: sourceSegment));
            }
        }
        // A formula becomes a single input with empty Text. That empty line holds the formula's
        // place in the joined source, so native line indices stay aligned, and it carries the
        // managed math result and the hex SHA-256 of the OMML.
        void AddFormulaInput(int row, int column, int paragraphIndex, DocumentFormula formula, int span, int? sourceSegment = null)
        {
            var analysis = DocumentMath.Analyze(formula);
            var result = analysis.Result ?? throw new BraillePreparationException("Formula tabellare non trascritta: " + analysis.Error);
            BraillePaginator.EnsureBrailleOnly(result.UnicodeCells);
            // After the braille-only check, an empty result or any character above U+283F (a
            // pattern that uses dot 7 or 8) is refused, keeping formulas within the six-dot range.
            if (result.UnicodeCells.Length < 1 || result.UnicodeCells.Any(static ch => ch > '\u283F'))
            {
                throw new BraillePreparationException("Formula fuori dal profilo a sei punti.");
            }
            // A formula is charged its OMML length plus its braille length plus one against the
            // same unit budget as text.
            if ((units += formula.Omml.Length + result.UnicodeCells.Length + 1L) > 1_000_000 || inputs.Count >= 100_000)
            {
                throw new BraillePreparationException("Formule e celle oltre il limite della tabella. Nessun risultato parziale.");
            }
            inputs.Add(new ColumnInput(row, column, paragraphIndex, 1, string.Empty, false, span, result,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(formula.Omml))), sourceSegment));
        }
        if (!string.IsNullOrEmpty(table.Caption))
        {
            // The caption is added first, at row 0 and column 0. That pair is the lookup key
            // ComposeRowBlock uses for the caption block.
            AddTextInputs(0, 0, 1, table.Caption, true, 1);
        }
        // Under vertical merges, cells in partly covered rows sit to the right of positions filled
        // from above. Their logical column must therefore come from their anchor, keyed by row
        // index and cell index.
        Dictionary<(int, int), DocumentTableAnchor>? anchorByCell = geometry.HasVerticalSpans
            ? geometry.Anchors.ToDictionary(anchor => (anchor.RowIndex, anchor.CellIndex))
            : null;
        for (int r = 0; r < table.Rows.Count; r++)
        {
            // logicalColumn is 1-based. Without vertical spans it advances by each cell's
            // ColumnSpan, so spans 2 and 1 place the cells at columns 1 and 3.
            int logicalColumn = 1;
            for (int cellIndex = 0; cellIndex < table.Rows[r].Cells.Count; cellIndex++)
            {
                var cell = table.Rows[r].Cells[cellIndex];
                if (geometry.HasVerticalSpans)
                {
                    logicalColumn = anchorByCell![(r, cellIndex)].ColumnIndex + 1;
                }
                var paragraphs = cell.Paragraphs;
                // An empty cell gets one empty input, with paragraph number 0, so it still owns
                // its position and later wraps into one blank part.
                if (paragraphs.Count == 0)
                {
                    AddTextInputs(r + 1, logicalColumn, 0, string.Empty, span: cell.ColumnSpan);
                }
                for (int p = 0; p < paragraphs.Count; p++)
                {
                    // Only the first formula run is taken. When mixed mathematics is off,
                    // validation already limited the paragraph to that single run.
                    DocumentFormula? formula = paragraphs[p].EffectiveRuns
                        .FirstOrDefault(static run => run.Formula is not null)?.Formula;
                    if (formula is not null)
                    {
                        // A mixed paragraph is split into pieces. Each formula piece becomes one
                        // formula input, and each text piece becomes one input per line, all
                        // tagged with the piece index. The input range each piece added is
                        // recorded so its translated lines can be hashed later.
                        if (allowMixedMathematics && paragraphs[p].EffectiveRuns.Count() > 1)
                        {
                            foreach (var part in ParagraphMapper.BuildParagraphPieces(paragraphs[p]))
                            {
                                int inputIndex = inputs.Count;
                                if (part.Formula is not null)
                                {
                                    AddFormulaInput(r + 1, logicalColumn, p + 1, part.Formula, cell.ColumnSpan, part.Index);
                                }
                                else
                                {
                                    AddTextInputs(r + 1, logicalColumn, p + 1, part.Text, span: cell.ColumnSpan, sourceSegment: part.Index);
                                }
                                mathParts.Add((r + 1, logicalColumn, p + 1, part, inputIndex, inputs.Count - inputIndex, paragraphs[p].Text.Length));
                            }
                            // This skips the whole-paragraph formula path, which would otherwise
                            // add the formula a second time.
                            continue;
                        }
                        AddFormulaInput(r + 1, logicalColumn, p + 1, formula, cell.ColumnSpan);
                    }
                    else
                    {
                        // In a text paragraph the run texts are joined. Each link target is
                        // written inline after its text inside a bracketed label, so the link
                        // stays readable in braille.
                        StringBuilder text = new();
                        foreach (var run in paragraphs[p].EffectiveRuns)
                        {
                            text.Append(run.Text);
                            if (!string.IsNullOrEmpty(run.Link))
                            {
                                text.Append(" [Collegamento: ").Append(run.Link).Append(']');
                            }
                        }
                        AddTextInputs(r + 1, logicalColumn, p + 1, text.ToString(), span: cell.ColumnSpan);
                    }
                }
                logicalColumn += cell.ColumnSpan;
            }
        }
        // All inputs are joined with LF and translated in one call. Formula inputs add empty
        // lines, so line i of the output belongs to inputs[i].
        string source = string.Join("\n", inputs.Select(static input => input.Text));
        var service = new BraillePreparationService();
        // With cell hyphenation the options variant is used, and its hyphenation lines are read
        // later, indexed by the same input numbers as the translated lines.
        BraillePreview preview = cellHyphenation
            ? service.PrepareWithOptions(source, configuration, true, exceptions)
            : service.Prepare(source, configuration);
        string[] translated = preview.UnicodeText.Split('\n');
        // Every later step pairs inputs[i] with translated[i]. If the translator added or merged a
        // line break, all following cells would shift, so any count mismatch is refused.
        if (translated.Length != inputs.Count)
        {
            throw new BraillePreparationException("Le righe native della tabella non corrispondono alla sorgente.");
        }
        for (int i = 0; i < inputs.Count; i++)
        {
            if (inputs[i].Math is { } math)
            {
                // The empty placeholder line is replaced by the managed math cells, so width
                // measuring and wrapping see the real formula length.
                translated[i] = math.UnicodeCells;
            }
        }
        // One evidence entry is produced per formula input, in input order. It holds the 1-based
        // position, the OMML hash, the hash and length of the braille cells, the fixed math
        // profile id and the mixed-paragraph piece index.
        var tableMath = inputs.Select((input, index) => input.Math is null ? null :
            new BrailleTableMathEvidence(input.Row, input.Column, input.Paragraph, input.OmmlSha256!,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input.Math.UnicodeCells))),
                input.Math.UnicodeCells.Length, "it-math-monza-subset-0.2") { SourceSegment = input.SourceSegment })
            .Where(static evidence => evidence is not null)
            .Select(static evidence => evidence!)
            .ToList();
        if (tableMath.Count > 0)
        {
            // When formulas are present, the report gains the math profile id and a hash of the
            // bytes of the assembly file that contains ItalianMathBraille. MaximumCellsInLine is
            // raised to the longest formula. Formula warnings and an explanatory note are merged
            // in, with duplicates removed by ordinal comparison.
            preview = preview with
            {
                Report = preview.Report with
                {
                    MathProfileId = "it-math-monza-subset-0.2",
                    MathEngineSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(typeof(ItalianMathBraille).Assembly.Location))),
                    MaximumCellsInLine = Math.Max(preview.Report.MaximumCellsInLine, tableMath.Max(static item => item.CellCount)),
                    Warnings = preview.Report.Warnings.Concat(inputs.Where(static item => item.Math is not null)
                        .SelectMany(static item => item.Math!.Warnings)).Append("Le righe delle formule hanno segnaposti nativi vuoti soltanto per allineare gli indici; le celle matematiche provengono dal motore gestito e dalle evidenze OMML separate, senza traduzione letteraria del testo Formula.").Distinct(StringComparer.Ordinal).ToArray()
                }
            };
        }
        // For every mixed-paragraph piece this records its offset and length in the paragraph, the
        // paragraph length, and whether it is a formula. It also records which table or profile
        // produced its cells, a hash of its OMML or text, and the length and hash of each
        // translated line the piece produced.
        var sourceSegments = mathParts.Select(part => new BrailleTableSourceSegmentEvidence(
                part.Row, part.Column, part.Paragraph, part.Part.Index, part.Part.Offset, part.Part.Length,
                part.SourceLength, part.Part.Formula is not null,
                part.Part.Formula is null ? configuration.MainTableFileName : "it-math-monza-subset-0.2",
                Sha256Hex(part.Part.Formula?.Omml ?? part.Part.Text),
                Array.AsReadOnly(translated.Skip(part.Input).Take(part.Count).Select(item => item.Length).ToArray()),
                Array.AsReadOnly(translated.Skip(part.Input).Take(part.Count).Select(Sha256Hex).ToArray())))
            .ToArray();
        // These counters are shared by every FitSegmentLength call in this build, across
        // measuring, width checks and composition. The work limits therefore apply to the whole
        // table, not to each cell.
        long decisions = 0, blankVisits = 0;
        // Cerca l'ultimo spazio braille entro width e rifiuta parole troppo lunghe.
        // Se cellHyphenation e' attivo, usa la mappa di sillabazione gia' fornita da preview.
        bool FitSegmentLength(int index, int start, int width, out int count, out char? hyphen)
        {
            if (++decisions > 5_000_000)
            {
                throw new BraillePreparationException("La ricerca delle larghezze supera il limite di lavoro; scegliere misure personali più ampie o dividere la tabella. Nessun risultato parziale.");
            }
            string text = translated[index];
            // count starts as the rest of the line capped at width. When the rest fits, it is
            // taken whole and no search is needed.
            count = Math.Min(text.Length - start, width);
            hyphen = null;
            if (text.Length - start <= width)
            {
                return true;
            }
            // A formula is never broken, so any formula longer than the width fails here. As a
            // result, a math part always holds its whole cell string.
            if (inputs[index].Math is not null)
            {
                return false;
            }
            // When the character just past the window is a blank, the full width is taken and the
            // next segment begins with that blank. Otherwise the search looks backwards for a
            // blank and includes it at the end of the segment. For example, with "⠁⠃⠀⠉⠙⠑", start 0
            // and width 4, text[4] is not a blank, n=3 finds the blank at index 2, and the segment
            // is "⠁⠃⠀"; the next one, "⠉⠙⠑", then fits.
            count = text[start + width] == '⠀' ? width : -1;
            for (int n = width; count < 0 && n >= 1; n--)
            {
                if (++blankVisits > 20_000_000)
                {
                    throw new BraillePreparationException("La composizione tabellare supera il limite di ricerca degli spazi. Nessun risultato parziale.");
                }
                if (text[start + n - 1] == '⠀')
                {
                    count = n;
                }
            }
            // The hyphenation map is used only for non-caption lines when cell hyphenation is on.
            // It must describe exactly the translated line, or the offsets it returns would point
            // into different text.
            HyphenationLine? hmap = cellHyphenation && !inputs[index].Caption
                ? preview.HyphenationLines?[index] : null;
            if (hmap is not null && hmap.Cells != text)
            {
                throw new BraillePreparationException("La mappa di sillabazione tabellare non corrisponde alla traduzione.");
            }
            // Indivisibile: prova un confine di sillabazione (limite interno aggiunto `-`).
            if (count < 0 && hmap is not null)
            {
                // bp is an absolute offset in the line. It is used only when it lies beyond start,
                // so a hyphenated segment is never empty. The caller appends the returned hyphen
                // after the segment.
                int bp = hmap.FindBreakOffset(start, width);
                if (bp > start)
                {
                    count = bp - start;
                    hyphen = hmap.Hyphen;
                }
            }
            // This is false only when the segment overflows and neither a blank nor a usable
            // hyphenation point was found.
            return count >= 0;
        }
        // Reports whether the whole line can be wrapped to the given width by the same rule
        // composition uses. It consumes the shared work budget, and for a formula it succeeds only
        // when the width is at least the formula's length.
        bool CanFitWidth(int index, int width)
        {
            int start = 0;
            do
            {
                if (!FitSegmentLength(index, start, width, out int count, out _))
                {
                    return false;
                }
                start += count;
            }
            while (start < translated[index].Length);
            return true;
        }
        // The natural width of a text line is its longest blank-separated word, with a minimum of
        // 1, so "⠁⠃⠀⠉⠙⠑" gives 3 and an empty line gives 1. A formula's natural width is its full
        // length, since it cannot break.
        var naturalWidths = new int[inputs.Count];
        for (int i = 0; i < inputs.Count; i++)
        {
            int natural = inputs[i].Math is not null
                ? translated[i].Length
                : Math.Max(1, translated[i].Split('⠀').Max(static word => word.Length));
            naturalWidths[i] = natural;
            // When automatic widths and hyphenation are used and the line has break offsets, the
            // smallest width from 1 upward that wraps successfully replaces the natural width. For
            // example, a 9-cell word that can break after 4 cells may be given width 5.
            if (inputs[i].Math is null && userWidths is null && cellHyphenation && !inputs[i].Caption &&
                preview.HyphenationLines?[i].Offsets.Count > 0)
            {
                for (int candidate = 1; candidate <= Math.Min(natural, width); candidate++)
                {
                    if (CanFitWidth(i, candidate))
                    {
                        naturalWidths[i] = candidate;
                        break;
                    }
                }
            }
        }
        // This reflects cells that actually span columns, not the allowHorizontalMerges flag. It
        // chooses the measuring method and sets HorizontalMergesEnabled in the evidence.
        bool hasMultiColumn = inputs.Any(static input => input.Span > 1);
        int[] widths;
        if (userWidths is not null)
        {
            // User widths need one value per column, each between 1 and 200, and their total plus
            // gaps must fit the usable width. For example, 10, 10 and 10 with two gaps of 2 gives
            // 34, which fits in 37.
            if (userWidths.Count != columns || userWidths.Any(static value => value is < 1 or > 200) ||
                userWidths.Sum() + Gap * (columns - 1) > width)
            {
                throw new BraillePreparationException("Larghezze personali incompatibili con le colonne o l’area utile.");
            }
            widths = userWidths.ToArray();
            for (int index = 0; index < inputs.Count; index++)
            {
                var input = inputs[index];
                if (input.Caption)
                {
                    continue;
                }
                // A spanning cell's room is the sum of the columns it covers plus the gaps between
                // them. For example, columns 2 to 3 at widths 10 and 10 give 22.
                int available = Enumerable.Sum(widths.Skip(input.Column - 1).Take(input.Span)) + Gap * (input.Span - 1);
                // With hyphenation or a formula, the full wrap is tried at the chosen width.
                // Otherwise it is enough that the longest word fits, since blanks then always give
                // a break.
                if ((cellHyphenation || input.Math is not null) ? !CanFitWidth(index, available) : naturalWidths[index] > available)
                {
                    throw new BraillePreparationException($"Tabella {table.Id}, colonne {input.Column}..{input.Column + input.Span - 1}: una parola nativa non entra nelle larghezze scelte. Ampliare la misura; nessuna cella viene tagliata o ridimensionata automaticamente.");
                }
            }
        }
        else if (hasMultiColumn)
        {
            // Spanning cells need the interval-based measure below, because their room is shared
            // across several columns.
            widths = Measure(columns, width, inputs, translated, naturalWidths, table.Id);
        }
        else
        {
            // Each column starts at 1 and grows to the largest natural width among its cells.
            // longest holds each column's longest whole line, which caps later growth. The caption
            // is skipped because it uses the full width.
            widths = Enumerable.Repeat(1, columns).ToArray();
            var longest = new int[columns];
            for (int index = 0; index < inputs.Count; index++)
            {
                if (inputs[index].Caption)
                {
                    continue;
                }
                int column = inputs[index].Column - 1;
                widths[column] = Math.Max(widths[column], naturalWidths[index]);
                longest[column] = Math.Max(longest[column], translated[index].Length);
            }
            // The minimum is the column widths plus a gap between each pair of neighbours. For
            // example, widths 5, 8 and 3 need 16 + 4 = 20 cells.
            int required = widths.Sum() + Gap * (columns - 1);
            if (required > width)
            {
                throw new BraillePreparationException($"Tabella {table.Id}: le parole intere e le due celle fra colonne richiedono almeno {required} celle, oltre le {width} disponibili. Ampliare la pagina o preparare una copia in ordine di lettura.");
            }
            // Spare cells are handed out one per column per pass, only to columns still narrower
            // than their longest line. For example, with 3 spare cells, widths 5, 8, 3 and
            // longests 6, 8, 20: the first pass gives 6, 8, 4, the second gives 6, 8, 5, and
            // nothing is left over.
            int remaining = width - required;
            while (remaining > 0)
            {
                bool grew = false;
                for (int column = 0; column < columns && remaining > 0; column++)
                {
                    if (widths[column] < longest[column])
                    {
                        widths[column]++;
                        remaining--;
                        grew = true;
                    }
                }
                if (!grew)
                {
                    break;
                }
            }
        }
        int[]? verticalHeights = null;
        var blocks = new List<BrailleLayoutBlock>();
        int composedRows = 0;
        // Inputs are grouped by their 1-based row and column (0,0 for the caption), keeping the
        // order they were added, which is paragraph and line order.
        var indexed = Enumerable.Range(0, inputs.Count).ToLookup(CellPosition);
        // The anchor column is 0-based. The width is the sum of the covered columns plus the inner
        // gaps, the same rule used for user widths.
        int AnchorWidth(DocumentTableAnchor anchor) =>
            Enumerable.Sum(widths.Skip(anchor.ColumnIndex).Take(anchor.ColumnSpan)) + Gap * (anchor.ColumnSpan - 1);
        List<ColumnPart> GetPieces(DocumentTableAnchor anchor)
        {
            // This converts the 0-based anchor position to the 1-based key used by the lookup.
            return SplitIntoParts(indexed[(anchor.RowIndex + 1, anchor.ColumnIndex + 1)], AnchorWidth(anchor));
        }
        // Wraps each input of one cell in turn, so every paragraph line starts a new part. An
        // empty line produces one empty part. Any segment that cannot fit throws, and a single
        // call may produce at most 200,000 parts.
        List<ColumnPart> SplitIntoParts(IEnumerable<int> indexes, int width)
        {
            var result = new List<ColumnPart>();
            foreach (int index in indexes)
            {
                var input = inputs[index];
                string text = translated[index];
                int start = 0;
                do
                {
                    if (!FitSegmentLength(index, start, width, out int count, out char? hyphen))
                    {
                        throw new BraillePreparationException("Parola troppo larga nella tabella: nessun confine nativo utilizzabile nella misura scelta. Nessuna sequenza è stata tagliata.");
                    }
                    result.Add(new ColumnPart(input.Paragraph, input.Line,
                        text[start..(start + count)], start, count, hyphen, input.Math is not null, input.SourceSegment));
                    start += count;
                    if (result.Count > 200_000)
                    {
                        throw new BraillePreparationException("Troppe righe nella composizione della tabella.");
                    }
                } while (start < text.Length);
            }
            return result;
        }
        (int Row, int Column) CellPosition(int index) => (inputs[index].Row, inputs[index].Column);
        // Builds one block for one 1-based table row, or for the caption when row is 0. The row's
        // height is the largest number of parts in any of its cells, and shorter cells are filled
        // with blanks.
        void ComposeRowBlock(int row, bool caption)
        {
            var placements = new List<(int Column, int Span)>();
            if (caption)
            {
                placements.Add((0, 1));
            }
            else
            {
                int column = 1;
                foreach (var cell in table.Rows[row - 1].Cells)
                {
                    placements.Add((column, cell.ColumnSpan));
                    column += cell.ColumnSpan;
                }
            }
            int cells = placements.Count;
            // The caption takes the whole usable width and ignores the column grid. Other
            // placements use the sum of their columns plus inner gaps.
            int PlacementWidth(int index) => caption ? width :
                Enumerable.Sum(widths.Skip(placements[index].Column - 1).Take(placements[index].Span)) + Gap * (placements[index].Span - 1);
            var pieces = Enumerable.Range(0, cells).Select(index => SplitIntoParts(indexed[(row, placements[index].Column)], PlacementWidth(index))).ToArray();
            var lines = new List<BrailleRow>();
            int maxCount = pieces.Max(static cellPieces => cellPieces.Count);
            for (int line = 0; line < maxCount; line++)
            {
                if (++composedRows > 200_000)
                {
                    throw new BraillePreparationException("Troppe righe complessive nella tabella; nessuna composizione parziale.");
                }
                // Each line begins with the left margin as blanks, so the recorded start columns
                // count from the first cell of the line.
                StringBuilder cells_ = new(new string('⠀', options.LeftMargin));
                var spans = new List<BrailleTableCellSpan>();
                for (int cell = 0; cell < cells; cell++)
                {
                    // A cell with fewer parts than the tallest one gets no part on this line: its
                    // span records zero counts and its area is all blanks.
                    var part = line < pieces[cell].Count ? pieces[cell][line] : null;
                    int cellWidth = PlacementWidth(cell);
                    // StartColumn is 1-based and includes the margin. For example, with a left
                    // margin of 2 and a first width of 10, the cells start at 3 and then at 3 + 10
                    // + 2 = 15.
                    spans.Add(new BrailleTableCellSpan(table.Id, row, placements[cell].Column,
                        part?.Paragraph ?? 0, part?.Line ?? 0, part?.Offset ?? 0, part?.Count ?? 0,
                        cells_.Length + 1, cellWidth, caption)
                    { ColumnSpan = caption || placements[cell].Span <= 1 ? null : placements[cell].Span, GeneratedHyphen = part?.Hyphen,
                      IsMath = part?.IsMath == true ? true : null,
                      SourceSegment = part?.SourceSegment });
                    // The padding is the width minus the part and any hyphen, which keeps each
                    // column exactly its width as long as the part plus hyphen never exceeds it.
                    cells_.Append(part?.Cells ?? string.Empty)
                          .Append(part?.Hyphen?.ToString() ?? string.Empty)
                          .Append(new string('⠀',
                              cellWidth - (part?.Count ?? 0) - (part?.Hyphen is null ? 0 : 1)));
                    // Le celle adiacenti sono divise dal medesimo spazio, anche se
                    // una delle due deve scorrere in una riga supplementare.
                    if (cell + 1 < cells)
                    {
                        cells_.Append(new string('⠀', Gap));
                    }
                }
                // The line is filled up to CellsPerLine, covering the right margin and any space
                // the widths left unused. Slice refuses rows of any other length.
                cells_.Append(new string('⠀', options.CellsPerLine - cells_.Length));
                lines.Add(new BrailleRow(0, cells_.ToString(), caption ? "didascalia tabella" : (table.FirstRowHeader && row == 1 ? "intestazioni tabella" : "riga tabella"))
                { TableCells = spans.AsReadOnly() });
            }
            // The block is attached to the anchor paragraph, with a minimum of 1. The caption, and
            // a header row followed by more rows, are kept with the next block.
            blocks.Add(new BrailleLayoutBlock(Math.Max(1, table.AnchorParagraphIndex + 1), string.Empty)
            {
                FixedTableRows = lines.AsReadOnly(),
                KeepTableWithNext = caption || (table.FirstRowHeader && row == 1 && table.Rows.Count > 1)
            });
        }
        if (inputs.Any(static input => input.Caption))
        {
            ComposeRowBlock(0, true);
        }
        if (geometry.HasVerticalSpans)
        {
            // Composizione riga-banda: il segmento più
            // alto stabilisce il confine e le celle corte terminano in bianco.
            var anchors = geometry.Anchors.ToDictionary(static anchor => anchor, GetPieces);
            // Anchors are grouped by the row boundary just below their last row, which is where
            // their height takes effect.
            var lowerAnchors = geometry.Anchors.ToLookup(static anchor => anchor.RowIndex + anchor.RowSpan);
            // prefix[b] is the line offset where row b starts. Each row gets at least one line,
            // and every anchor ending at boundary b pushes it to at least the anchor's top offset
            // plus its part count. For example, with row 0 holding a 5-part cell that spans two
            // rows and all other cells having one part, prefix becomes 0, 1, 5, giving row heights
            // 1 and 4.
            var prefix = new int[table.Rows.Count + 1];
            for (int band = 1; band < prefix.Length; band++)
            {
                prefix[band] = prefix[band - 1] + 1;
                foreach (var anchor in lowerAnchors[band])
                {
                    prefix[band] = Math.Max(prefix[band], prefix[anchor.RowIndex] + anchors[anchor].Count);
                }
                if (prefix[band] > 200_000)
                {
                    throw new BraillePreparationException("Troppe righe nella composizione delle unioni verticali. Nessun risultato parziale.");
                }
            }
            // These per-row heights are also stored in the evidence as RowHeights.
            verticalHeights = Enumerable.Range(0, table.Rows.Count)
                .Select(index => prefix[index + 1] - prefix[index])
                .ToArray();
            var anchorsByTop = geometry.Anchors.ToLookup(static anchor => anchor.RowIndex);
            // Rows are grouped so no merged cell crosses a block. The inner loop re-reads end as
            // it grows, so a chain of overlapping merges pulls every row it reaches into the same
            // group.
            for (int row = 0; row < table.Rows.Count;)
            {
                int end = row + 1;
                for (int current = row; current < end; current++)
                {
                    foreach (var anchor in anchorsByTop[current])
                    {
                        end = Math.Max(end, anchor.RowIndex + anchor.RowSpan);
                    }
                }
                var block = new List<BrailleRow>();
                for (int r = row; r < end; r++)
                {
                    for (int line = 0; line < verticalHeights[r]; line++)
                    {
                        if (++composedRows > 200_000)
                        {
                            throw new BraillePreparationException("Troppe righe complessive della tabella; nessuna composizione parziale.");
                        }
                    StringBuilder cells = new(new string('⠀', options.LeftMargin));
                    var spans = new List<BrailleTableCellSpan>();
                        for (int column = 0; column < columns;)
                        {
                            // Positions covered from above resolve to their anchor. The anchor
                            // must start exactly at this column, otherwise the walk would lose its
                            // place in the grid.
                            var anchor = geometry.FindAnchor(r, column)
                                         ?? throw new BraillePreparationException("Posizione scoperta nella tabella verticale.");
                            if (anchor.ColumnIndex != column)
                            {
                                throw new BraillePreparationException("Copertura logica della cella verticale incoerente.");
                            }
                            int cellWidth = AnchorWidth(anchor);
                            int bandLine = prefix[r] - prefix[anchor.RowIndex] + line;
                            var pieces_ = anchors[anchor];
                            var part = bandLine < pieces_.Count ? pieces_[bandLine] : null;
                            // The span names the anchor's top row and start column, 1-based, while
                            // LayoutRow gives the physical row the line belongs to.
                            spans.Add(new BrailleTableCellSpan(table.Id, anchor.RowIndex + 1, anchor.ColumnIndex + 1,
                                part?.Paragraph ?? 0, part?.Line ?? 0, part?.Offset ?? 0, part?.Count ?? 0,
                                cells.Length + 1, cellWidth, false)
                            {
                                ColumnSpan = anchor.ColumnSpan > 1 ? anchor.ColumnSpan : null,
                                RowSpan = anchor.RowSpan > 1 ? anchor.RowSpan : null,
                                LayoutRow = r + 1,
                                GeneratedHyphen = part?.Hyphen,
                                IsMath = part?.IsMath == true ? true : null,
                                SourceSegment = part?.SourceSegment
                            });
                            cells.Append(part?.Cells ?? string.Empty)
                                  .Append(part?.Hyphen?.ToString() ?? string.Empty)
                                  .Append(new string('⠀',
                                      cellWidth - (part?.Count ?? 0) - (part?.Hyphen is null ? 0 : 1)));
                            // The walk advances by the anchor's span, and a gap is added only
                            // between columns, never after the last one.
                            column += anchor.ColumnSpan;
                            if (column < columns)
                            {
                                cells.Append(new string('⠀', Gap));
                            }
                        }
                        cells.Append(new string('⠀', options.CellsPerLine - cells.Length));
                        block.Add(new BrailleRow(0, cells.ToString(), table.FirstRowHeader && r == 0 ? "intestazioni tabella" : "riga tabella")
                        { TableCells = spans.AsReadOnly() });
                    }
                }
                // Only the first group, when it is the header and more rows follow, is kept with
                // the next block.
                blocks.Add(new BrailleLayoutBlock(Math.Max(1, table.AnchorParagraphIndex + 1), string.Empty)
                {
                    FixedTableRows = block.AsReadOnly(),
                    KeepTableWithNext = table.FirstRowHeader && row == 0 && end < table.Rows.Count
                });
                row = end;
            }
        }
        else
        {
            for (int row = 1; row <= table.Rows.Count; row++)
            {
                ComposeRowBlock(row, false);
            }
        }
        // Ripete la prima riga quando coincide con l'intestazione.
        if (repeatHeaders && table.FirstRowHeader && table.Rows.Count > 1)
        {
            // Single requires exactly one block whose first line is a header line. The check
            // against header cells spanning down keeps that block to row 0's lines.
            var header = blocks.Single(static block => block.FixedTableRows[0].Role == "intestazioni tabella").FixedTableRows;
            for (int i = 0; i < blocks.Count; i++)
            {
                // Only blocks that start below row 1 get the repeated header; the caption block
                // (row 0) and the header itself (row 1) are left alone.
                if (blocks[i].FixedTableRows[0].TableCells[0].Row > 1)
                {
                    blocks[i] = blocks[i] with { RepeatTableHeaderRows = header };
                }
            }
        }
        preview = preview with
        {
            Report = preview.Report with
            {
                Warnings = preview.Report.Warnings.Append(
                    "Rapporto nativo delle sole righe testuali delle celle; la geometria a colonne è descritta separatamente da larghezze e provenienza.").ToArray()
            }
        };
        // The evidence hashes the JSON of the copied table and records the final widths, the gap
        // and the report. The optional flags are true only when used, and null otherwise.
        var evidence = new BrailleColumnTableEvidence(
            table.Id,
            Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(table))),
            Array.AsReadOnly(widths),
            Gap,
            preview.Report)
        {
            RepeatHeadersEnabled = repeatHeaders && table.FirstRowHeader ? true : null,
            HorizontalMergesEnabled = hasMultiColumn ? true : null,
            UserWidths = userWidths is null ? null : true,
            CellHyphenationEnabled = cellHyphenation ? true : null,
            VerticalMergesEnabled = geometry.HasVerticalSpans ? true : null,
            RowHeights = verticalHeights is null ? null : Array.AsReadOnly(verticalHeights),
            Mathematics = tableMath.Count == 0 ? null : tableMath.AsReadOnly(),
            SourceSegments = sourceSegments.Length == 0 ? null : Array.AsReadOnly(sourceSegments)
        };
        return new BrailleColumnTablePrepared(blocks.AsReadOnly(), evidence);
    }

    /// <summary>
    /// Finds minimum column widths when cells span columns. Cells are grouped into rectangles keyed
    /// by 0-based start column and span, each keeping its largest natural width and its longest
    /// line. Spare cells are then shared out while some covering rectangle is still narrower than
    /// its longest line.
    /// </summary>
    private static int[] Measure(int columns, int width,
        IReadOnlyList<ColumnInput> inputs, IReadOnlyList<string> translated,
        IReadOnlyList<int> naturalWidths, string tableId)
    {
        var rectangles = new Dictionary<(int Column, int Span), (int Width, int Length)>();
        for (int input = 0; input < inputs.Count; input++)
        {
            var item = inputs[input];
            if (item.Caption)
            {
                continue;
            }
            var key = (item.Column - 1, item.Span);
            var value = rectangles.GetValueOrDefault(key);
            string text = translated[input];
            rectangles[key] = (Math.Max(value.Width, naturalWidths[input]), Math.Max(value.Length, text.Length));
        }
        var prefix = new int[columns + 1];
        for (int count = 1; count <= columns; count++)
        {
            prefix[count] = prefix[count - 1] + 1;
            foreach (var rectangle in rectangles)
            {
                if (rectangle.Key.Column + rectangle.Key.Span == count)
                {
                    // A span's inner gaps count towards its room, so its need is its natural width
                    // minus those gaps, and at least one cell per column. For example, with 3
                    // columns, a 10-wide cell over columns 0 to 1, and single cells of widths 3, 2
                    // and 4, prefix becomes 3, 8, 12, giving widths 3, 5, 4 and a minimum of 16.
                    prefix[count] = Math.Max(prefix[count], prefix[rectangle.Key.Column] +
                        Math.Max(rectangle.Key.Span, rectangle.Value.Width - Gap * (rectangle.Key.Span - 1)));
                }
            }
        }
        int[] result = Enumerable.Range(0, columns).Select(index => prefix[index + 1] - prefix[index]).ToArray();
        int minimum = prefix[columns] + Gap * (columns - 1);
        if (minimum > width)
        {
            throw new BraillePreparationException($"Tabella {tableId}: le parole e le unioni richiedono almeno {minimum} celle, oltre le {width} disponibili. Nessuna unione è stata appiattita.");
        }
        int remaining = width - minimum;
        while (remaining > 0)
        {
            bool grew = false;
            for (int column = 0; column < columns && remaining > 0; column++)
            {
                // A column grows only while some rectangle that covers it is narrower than its
                // longest line. Growing a shared column benefits every span that includes it.
                if (!rectangles.Any(item => column >= item.Key.Column && column < item.Key.Column + item.Key.Span &&
                        Enumerable.Sum(result.Skip(item.Key.Column).Take(item.Key.Span)) + Gap * (item.Key.Span - 1) < item.Value.Length))
                {
                    continue;
                }
                result[column]++;
                remaining--;
                grew = true;
            }
            if (!grew)
            {
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Cuts a table row into the cells of each span. The row must fill CellsPerLine and its spans
    /// (1-based StartColumn, left margin included) must follow one another inside the margins,
    /// each holding its translated cells and generated hyphen.
    /// </summary>
    internal static IReadOnlyList<string> Slice(BrailleRow row, BrailleLayoutOptions options)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(options);
        if (row.TableCells is not { Count: > 0 } spans || spans.Any(static span => span is null) || row.Cells.Length != options.CellsPerLine)
        {
            throw new BraillePreparationException("Riga tabellare senza celle mappate o di larghezza incoerente.");
        }
        var parts = new List<string>(spans.Count);
        // next is the first 1-based position the next span may use, and last is the final position
        // before the right margin. For example, 40 cells with margins 2 and 1 give 3 and 39. Spans
        // must therefore come in order, may leave gaps and must not overlap.
        int next = options.LeftMargin + 1, last = options.CellsPerLine - options.RightMargin;
        foreach (var span in spans)
        {
            // The long cast keeps StartColumn plus Width from overflowing before the bound check.
            // The source cells plus any generated hyphen must fit in the width, the same rule the
            // composition padding assumes.
            if (span.Width < 1 || span.StartColumn < next || (long)span.StartColumn + span.Width - 1 > last ||
                span.SourceCellCount < 0 || span.SourceCellCount + (span.GeneratedHyphen is null ? 0 : 1) > span.Width)
            {
                throw new BraillePreparationException("Celle tabellari sovrapposte, fuori dai margini o più larghe della colonna.");
            }
            // Each slice is the whole column area, including its hyphen and padding blanks, not
            // just the source cells.
            parts.Add(row.Cells.Substring(span.StartColumn - 1, span.Width));
            next = span.StartColumn + span.Width;
        }
        return parts.AsReadOnly();
    }

    internal static void VerifyMathEvidence(PaginatedBraille page, BrailleRow line, BrailleTableCellSpan span)
    {
        var evidence = page.ColumnTables
            ?.Where(item => item.TableId == span.TableId).ToArray();
        // Zero matching tables, or more than one, yields null. For a math span that then fails
        // below, and it also makes the later non-null assertion on table hold whenever the
        // evidence exists.
        var table = evidence is { Length: 1 } ? evidence[0] : null;
        var math = table?.Mathematics?.Where(item => item.Row == span.Row && item.Column == span.Column &&
            item.Paragraph == span.Paragraph && item.SourceSegment == span.SourceSegment).ToArray();
        // A span marked as text must have no matching formula entry, so a formula cannot be passed
        // off as literary text.
        if (!span.IsMath.GetValueOrDefault())
        {
            if (math is { Length: > 0 })
            {
                throw new BraillePreparationException("Formula dichiarata nelle evidenze ma nascosta come testo letterario nella mappa.");
            }
            return;
        }
        // Matematica tabellare: evidenza unica e coerente con
        // la cella, con il motore esatto e con il profilo già serializzato.
        var mathEvidence = math is { Length: 1 } ? math[0] : null;
        if (mathEvidence is null || mathEvidence.ProfileId != "it-math-monza-subset-0.2" ||
            mathEvidence.CellCount != span.SourceCellCount || !IsSha256Hex(mathEvidence.SourceSha256) ||
            table!.Translation.MathProfileId != "it-math-monza-subset-0.2" ||
            page.TranslationReport.MathProfileId != "it-math-monza-subset-0.2" ||
            !IsSha256Hex(table.Translation.MathEngineSha256) ||
            !string.Equals(table.Translation.MathEngineSha256, page.TranslationReport.MathEngineSha256, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(mathEvidence.CellsSha256, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line.Cells[(span.StartColumn - 1)..(span.StartColumn - 1 + span.SourceCellCount)]))), StringComparison.OrdinalIgnoreCase))
        {
            throw new BraillePreparationException("Evidenza matematica tabellare assente, duplicata o incoerente con le celle e il motore dichiarato.");
        }
    }

    /// <summary>
    /// Produces uppercase hex of the UTF-8 bytes; the comparisons in this class ignore case.
    /// </summary>
    internal static string Sha256Hex(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    internal static bool IsSha256Hex(string? value)
    {
        // Exactly 64 hex digits in either case are required; null gives false, because the
        // null-conditional length is not 64.
        return value?.Length == 64 && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// One source line for translation. Row and Column are 1-based, with 0 for the caption;
    /// Paragraph is 0 for an empty cell; Line counts from 1 within the paragraph. Formula inputs
    /// carry Math and an OMML hash with empty Text, and mixed-paragraph pieces carry their index.
    /// </summary>
    private sealed record ColumnInput(
        int Row,
        int Column,
        int Paragraph,
        int Line,
        string Text,
        bool Caption,
        int Span,
        MathBrailleResult? Math = null,
        string? OmmlSha256 = null,
        int? SourceSegment = null);

    /// <summary>
    /// One wrapped segment of a translated line. Offset and Count locate it within that line, and
    /// Hyphen is set only when it ends at a hyphenation point.
    /// </summary>
    private sealed record ColumnPart(
        int Paragraph,
        int Line,
        string Cells,
        int Offset,
        int Count,
        char? Hyphen = null,
        bool IsMath = false,
        int? SourceSegment = null);
}
