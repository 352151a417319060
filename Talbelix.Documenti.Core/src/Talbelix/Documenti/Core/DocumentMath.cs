/*
 * Converts Word OMML formulas into MathML for the Italian braille translator, and converts the
 * translator's MathML back into OMML. ReadOriginal bounds and screens the stored OMML string.
 * Analyze then turns the checked oMath tree into presentation MathML through Content, Convert and
 * the per-structure readers, and passes it to ItalianMathBraille; it wraps either the result or
 * the failure message in a bracketed display text. TryRecoverSpan goes the other way through
 * ToOmml and keeps its OMML only when reading it back through Analyze gives the same MathML the
 * translator produced, so both directions must change together. Find, HasFormulas,
 * HasUntranscribedFormulas and RewriteFormulas walk body paragraphs, table cells and notes, and
 * RewriteFormulas copies lists only where a run changed.
 */
using System.Text;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Primo adattatore tra formule Word OMML e il traduttore nazionale.
/// Il successo recupera il MathML; gli elementi non ancora verificati rifiutano.
/// </summary>
public static partial class DocumentMath
{
    /// <summary>
    /// Caps the raw OMML string length and is reused as the XML reader's MaxCharactersInDocument,
    /// so a 64,001-character string is refused before parsing.
    /// </summary>
    public const int MaximumFormulaLength = 64_000;
    /// <summary>
    /// OMML namespace; every element of an accepted formula must be in it, apart from the Word
    /// run-property elements listed in ReadOriginal.
    /// </summary>
    public static readonly XNamespace OfficeMath =
        "http://schemas.openxmlformats.org/officeDocument/2006/math";
    /// <summary>
    /// WordprocessingML namespace, admitted only for the run properties that may sit inside m:r.
    /// </summary>
    private static readonly XNamespace Word =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// MathML namespace of every element the conversion builds and of every element ToOmml accepts.
    /// </summary>
    private static readonly XNamespace Ml =
        "http://www.w3.org/1998/Math/MathML";
    /// <summary>
    /// Root name that TryRecoverSpan requires; any other element makes it return null at once.
    /// </summary>
    internal static readonly XName PresentationMath = Ml + "math";

    /// <summary>
    /// True as soon as any run in body, table or note paragraphs carries a formula; a paragraph
    /// with null Runs counts as having none.
    /// </summary>
    public static bool HasFormulas(DocumentContent source) =>
        AllParagraphs(source).Any(static paragraph =>
            paragraph.Runs?.Any(static run => run.Formula is not null) == true);

    /// <summary>
    /// Body paragraphs first, then each table cell's paragraphs in row and cell order, then note
    /// paragraphs; null Tables or Notes contribute nothing.
    /// </summary>
    private static IEnumerable<Paragraph> AllParagraphs(DocumentContent source) =>
        source.Paragraphs
            .Concat(source.Tables?.SelectMany(static table => table.Rows)
                .SelectMany(static row => row.Cells)
                .SelectMany(static cell => cell.Paragraphs) ?? [])
            .Concat(source.Notes?.SelectMany(static note => note.Paragraphs) ?? []);

    /// <summary>
    /// Screens a stored formula before any conversion. It checks the size and LaTeX limits, then
    /// makes a streaming pass capped at 64 levels, then parses the string; the root must be m:oMath
    /// with at most 4,096 elements, each in the OMML namespace or a listed Word run property.
    /// Failures are thrown as InvalidDataException, except malformed XML or an over-long document,
    /// which the XmlReader reports as XmlException without wrapping.
    /// </summary>
    public static XElement ReadOriginal(DocumentFormula formula)
    {
        var source = formula?.Omml;
        // A null formula, a null Omml, an empty string and more than 64,000 characters all land
        // here.
        if (source is null or { Length: < 1 or > MaximumFormulaLength })
            throw new InvalidDataException("Formula Word assente o oltre 64.000 caratteri.");
        // LaTeX is optional: null skips both checks, but when present it must hold 1 to 16,000
        // characters, all of them legal in XML.
        if (formula!.LatexSource is { } latex
            && latex is { Length: < 1 or > 16_000 })
            throw new InvalidDataException(
                "Sorgente LaTeX della formula assente o oltre il limite.");
        if (formula.LatexSource is { } latexSource)
            try { XmlConvert.VerifyXmlChars(latexSource); }
            catch (XmlException error)
            { throw new InvalidDataException(
                "Sorgente LaTeX con caratteri non validi.", error); }
        // DTDs are refused and no resolver is set, so no entity or external resource is fetched
        // while parsing.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
            MaxCharactersInDocument = MaximumFormulaLength
        };
        // This first pass only measures depth, so a deeply nested string is rejected before
        // XElement.Load builds a tree from it. The root is depth 0, so any node 65 levels down
        // throws.
        using (var depthReader = XmlReader.Create(new StringReader(source), settings))
            while (depthReader.Read())
                if (depthReader.Depth > 64)
                    throw new InvalidDataException(
                        "Formula Word oltre 64 livelli.");
        // A second reader over the same string is needed because the first one has been read to
        // the end.
        using var reader = XmlReader.Create(new StringReader(source), settings);
        var math = XElement.Load(reader);
        // The count includes the root, so oMath plus 4,095 descendants is the largest accepted
        // tree.
        if (math.Name != OfficeMath + "oMath"
            || math.DescendantsAndSelf().Count() > 4096)
            throw new InvalidDataException(
                "Formula Word non valida o oltre 4.096 elementi.");
        // Word-namespace elements pass only under the listed run-property names; any other foreign
        // element stops the read with a message asking to keep the original DOCX.
        foreach (var element in math.DescendantsAndSelf())
        {
            if (element.Name.Namespace != OfficeMath
                && !(element.Name.Namespace == Word
                    && element.Name.LocalName is "rPr" or "rtl" or "bCs" or "iCs"
                        or "rFonts" or "color" or "sz" or "szCs"
                        or "lang" or "kern" or "highlight" or "vertAlign"
                        or "spacing" or "noProof" or "b" or "i" or "u"))
                throw new InvalidDataException(
                    "Elemento estraneo alla formula Word: " + element.Name.LocalName
                    + ". Conservare il DOCX originale.");
            // Attributes may only be namespace declarations or be unprefixed, xml:, OMML or Word
            // ones; an attribute from any other namespace is rejected.
            if (element.Attributes().Any(static attribute =>
                !attribute.IsNamespaceDeclaration
                && attribute.Name.Namespace != OfficeMath
                && attribute.Name.Namespace != Word
                && attribute.Name.Namespace != XNamespace.None
                && attribute.Name.Namespace != XNamespace.Xml))
                throw new InvalidDataException(
                    "Riferimento esterno o attributo estraneo nella formula Word.");
        }
        return math;
    }

    /// <summary>
    /// ReadOriginal runs outside the try, so an unreadable original throws to the caller. A
    /// conversion or translation failure instead becomes an analysis with no result, and its
    /// message is embedded in the placeholder text that IsNotExtracted recognizes later.
    /// </summary>
    public static DocumentFormulaAnalysis Analyze(DocumentFormula formula)
    {
        var math = ReadOriginal(formula);
        try
        {
            // The children of the OMML root become the inline math element; Content throws on an
            // empty or unsupported formula, and the catch turns that into the placeholder.
            var presentation = new XElement(Ml + "math",
                new XAttribute("display", "inline"), Content(math));
            var braille = ItalianMathBraille.Translate(
                presentation.ToString(SaveOptions.DisableFormatting),
                MathInputFormat.MathMl);
            return new(formula, $"[Formula: {braille.SpokenItalian}]", braille, null);
        }
        catch (Exception error) when (error is BraillePreparationException
            or InvalidDataException)
        { return new(formula,
            $"[Formula Word non trascritta: {error.Message}]", null, error.Message); }
    }

    /// <summary>
    /// Re-analyzes each run whose text is still the failure placeholder, so formulas that now
    /// convert are updated in place. The counters are shared by the local functions, and
    /// corrections reports only runs whose text changed. When none changed, the original object is
    /// returned; otherwise a copy with rebuilt paragraph, note and table lists is returned.
    /// </summary>
    internal static DocumentContent RewriteFormulas(DocumentContent source, out int corrections)
    {
        int reviewed = 0, corrected = 0;
        // Null body paragraphs stay null rather than becoming an empty list.
        IReadOnlyList<Paragraph>? paragraphs = source.Paragraphs is null ? null
            : RewriteParagraphs(source.Paragraphs);
        IReadOnlyList<DocumentNote>? notes = Update(source.Notes, RewriteNote);
        IReadOnlyList<DocumentTable>? tables = Update(source.Tables, RewriteTable);
        corrections = corrected;
        // All three lists are assigned even if only one changed; the untouched ones are the
        // original instances, because the helpers return their input when nothing changed.
        return corrected == 0 ? source
            : source with { Paragraphs = paragraphs, Notes = notes, Tables = tables };

        // Copy-on-write over a paragraph list: it returns the very same list instance when no run
        // changed, and the callers detect this with ReferenceEquals.
        IReadOnlyList<Paragraph> RewriteParagraphs(IReadOnlyList<Paragraph> items)
        {
            List<Paragraph>? output = null;
            for (var item = 0; item < items.Count; item++)
            {
                var paragraph = items[item];
                // A cheap pre-check, so paragraphs without any placeholder formula run are skipped
                // without copying.
                if (paragraph?.Runs is not { } runs
                    || !runs.Any(static run => run?.Formula is not null
                        && IsNotExtracted(run.Text)))
                    continue;
                // Text is rebuilt below by joining the run texts, so a paragraph whose Text does
                // not already equal that join is left alone rather than losing or altering its
                // other text.
                if (!string.Equals(paragraph.Text, string.Concat(
                    runs.Select(static run => run?.Text)), StringComparison.Ordinal))
                    continue;
                InlineSpan[]? changed = null;
                for (var index = 0; index < runs.Count; index++)
                {
                    var run = runs[index];
                    if (run?.Formula is not { } formula
                        || !IsNotExtracted(run.Text))
                        continue;
                    // Every placeholder formula reviewed in the whole document counts, whether it
                    // changes or not; the 1,001st aborts the rewrite.
                    if (++reviewed > 1000)
                        throw new InvalidDataException(
                            "Troppe formule da aggiornare nel documento.");
                    var text = Analyze(formula).DisplayText;
                    // The formula still fails with the same message, so there is nothing to copy
                    // or count.
                    if (run.Text == text) continue;
                    (changed ??= [.. runs])[index] = run with { Text = text };
                    corrected++;
                }
                if (changed is null) continue;
                (output ??= [.. items])[item] = paragraph with
                {
                    Text = string.Concat(changed.Select(static run => run?.Text)),
                    Runs = changed
                };
            }
            return output ?? items;
        }

        // Notes, cells, rows and tables are replaced by a `with` copy only when their child list
        // came back as a new instance, so unchanged branches keep their identity all the way up.
        DocumentNote? RewriteNote(DocumentNote? note) =>
            note?.Paragraphs is { } paragraphs && RewriteParagraphs(paragraphs) is { } updated
            && !ReferenceEquals(updated, paragraphs) ? note with { Paragraphs = updated } : note;

        DocumentTable? RewriteTable(DocumentTable? table) =>
            table?.Rows is { } rows && Update(rows, RewriteRow) is { } updated
            && !ReferenceEquals(updated, rows) ? table with { Rows = updated } : table;

        DocumentTableRow? RewriteRow(DocumentTableRow? row) =>
            row?.Cells is { } cells && Update(cells, RewriteCell) is { } updated
            && !ReferenceEquals(updated, cells) ? row with { Cells = updated } : row;

        DocumentTableCell? RewriteCell(DocumentTableCell? cell) =>
            cell?.Paragraphs is { } paragraphs && RewriteParagraphs(paragraphs) is { } updated
            && !ReferenceEquals(updated, paragraphs)
                ? cell with { Paragraphs = updated } : cell;
    }

    /// <summary>
    /// Copy-on-write map over a list. The list is copied at the first element whose update returns
    /// a different reference, and the original instance comes back when every update returned its
    /// input. Null lists stay null.
    /// </summary>
    private static IReadOnlyList<T>? Update<T>(IReadOnlyList<T>? items, Func<T, T> update)
        where T : class
    {
        if (items is null) return null;
        List<T>? changed = null;
        for (var index = 0; index < items.Count; index++)
        {
            var updated = update(items[index]);
            if (!ReferenceEquals(updated, items[index]))
                (changed ??= [.. items])[index] = updated;
        }
        return changed ?? items;
    }

    /// <summary>
    /// Matches the exact failure text that Analyze writes, from its prefix to the closing bracket;
    /// the text of a successful formula starts differently and is never re-analyzed.
    /// </summary>
    private static bool IsNotExtracted(string? value) =>
        value?.StartsWith("[Formula Word non trascritta: ", StringComparison.Ordinal) == true
        && value.EndsWith(']');

    /// <summary>
    /// Only (), [] and {} pair up; anything else, including a mismatched ( and ], is incompatible.
    /// </summary>
    private static bool PairCompatible(string left, string right) =>
        left switch { "(" => right is ")", "[" => right is "]",
            _ => left is "{" && right is "}" };

    /// <summary>
    /// Reads m:m as an mtable with one mtr per mr. Only one optional mPr holding the listed
    /// properties (plus ctrlPr) may appear beside the rows.
    /// </summary>
    private static XElement MatrixToMathMl(XElement math)
    {
        ValidateContainer(math, "mPr", "mr");
        // ValidateElements inspects only the first mPr, so a second one is rejected here.
        if (math.Elements(OfficeMath + "mPr").Count() > 1)
            throw new BraillePreparationException(
                "Proprietà della matrice Word duplicate.");
        ValidateElements(math, "mPr", "baseJc", "plcHide", "rSpRule", "rSp",
            "cGpRule", "cGp", "cSp", "mcs");
        var rows = math.Elements(OfficeMath + "mr").Select(Row);
        return new(Ml + "mtable", rows);
    }

    /// <summary>
    /// A row may hold only e cells; each becomes an mtd through Content, so an empty cell throws.
    /// </summary>
    private static XElement Row(XElement row)
    {
        ValidateContainer(row, "e");
        return new(Ml + "mtr", row.Elements().Select(static cell =>
            new XElement(Ml + "mtd", Content(cell))));
    }

    /// <summary>
    /// Rejects attributes, non-whitespace text and any child outside the allowed OMML names; it is
    /// used only for matrix shapes, which is why the message names the matrix.
    /// </summary>
    private static void ValidateContainer(XElement element,
        params string[] allowed)
    {
        if (element.Attributes().Any(static attribute => !attribute.IsNamespaceDeclaration)
            || element.Nodes().OfType<XText>().Any(static text =>
                !string.IsNullOrWhiteSpace(text.Value))
            || element.Elements().Any(child => child.Name.Namespace != OfficeMath
                || !allowed.Contains(child.Name.LocalName)))
            throw new BraillePreparationException(
                "Struttura della matrice Word non riconosciuta.");
    }

    /// <summary>
    /// Analyzes every formula anew; an original that ReadOriginal refuses throws instead of
    /// counting as untranscribed.
    /// </summary>
    internal static bool HasUntranscribedFormulas(DocumentContent source) =>
        AllParagraphs(source).SelectMany(static paragraph => paragraph.EffectiveRuns)
        .Any(static run => run.Formula is not null
            && Analyze(run.Formula).Result is null);

    /// <summary>
    /// Returns the MathML string the translator hands back, parsed and marked inline, with the
    /// spoken Italian as alttext; returns null when the formula does not translate.
    /// </summary>
    internal static XElement? ToMathMlElement(DocumentFormula formula)
    {
        var braille = Analyze(formula).Result;
        if (braille is null) return null;
        var math = XElement.Parse(braille.MathMl);
        math.SetAttributeValue("display", "inline");
        math.SetAttributeValue("alttext", braille.SpokenItalian);
        return math;
    }

    /// <summary>Converte solo la topologia di presentazione non ambigua in OMML.</summary>
    internal static InlineSpan? TryRecoverSpan(XElement math, bool splitSeparateLetters = false)
    {
        // The input is copied, so removing alttext and unwrapping semantics never touch the
        // caller's element.
        if (math.Name != PresentationMath) return null;
        var copy = new XElement(math);
        copy.Attribute("alttext")?.Remove();
        // Le annotazioni di `semantics` non partecipano alla traduzione.
        var children = copy.Elements().Take(2).ToArray();
        // Unwrapped only when semantics is the sole child and everything after its first child is
        // an annotation; otherwise the copy is translated as it stands.
        if (children is [{ } semantics] && semantics.Name == Ml + "semantics"
            && semantics.Elements().FirstOrDefault() is { } content
            && semantics.Elements().Skip(1).All(static item =>
                item.Name == Ml + "annotation" || item.Name == Ml + "annotation-xml"))
            copy.ReplaceNodes(new XElement(content));
        try
        {
            // ToOmml converts the translator's normalized MathML, not the input, and the final
            // check compares against that same string.
            var braille = ItalianMathBraille.Translate(
                copy.ToString(SaveOptions.DisableFormatting), MathInputFormat.MathMl);
            var reparsed = XElement.Parse(braille.MathMl);
            var omml = new XElement(OfficeMath + "oMath", reparsed.Elements()
                .SelectMany(ToOmml));
            // Content joins adjacent runs before tokenizing, and MathText rejects two adjacent
            // ASCII letters, so two single-letter runs would not read back. A leading thin space,
            // which MathText skips as whitespace, keeps them apart: runs x and y become x and
            // thin-space y, and read back as two mi elements.
            if (splitSeparateLetters)
                foreach (var run in omml.Descendants(OfficeMath + "r"))
                {
                    if (run.PreviousNode is not XElement previous
                        || previous.Name != run.Name) continue;
                    // TrimStart lets a run that already received the thin space still count as a
                    // single letter for the run after it.
                    var previousText = previous.Element(OfficeMath + "t")?.Value.TrimStart('\u2009');
                    var text = run.Element(OfficeMath + "t");
                    if (previousText is not { Length: 1 } || !char.IsAsciiLetter(previousText[0])
                        || text?.Value is not { Length: 1 } || !char.IsAsciiLetter(text.Value[0]))
                        continue;
                    // Senza questo, Word legge `sinx` come un’unica parola latina.
                    text.Value = '\u2009' + text.Value;
                }
            // Round-trip guard: the span is kept only when analyzing its OMML yields exactly the
            // same MathML string. A failed analysis gives a null result, which never matches.
            var formula = Recover(omml);
            return Analyze(formula.Formula).Result?.MathMl == braille.MathMl ? formula : null;
        }
        catch (Exception error) when (error is BraillePreparationException
            or InvalidDataException) { return null; }
    }

    /// <summary>
    /// Inverse of Convert: each presentation element becomes the OMML shape that Convert reads
    /// back. Anything without such a shape throws, so TryRecoverSpan returns null.
    /// </summary>
    private static IEnumerable<XElement> ToOmml(XElement element)
    {
        var items = element.Elements().ToArray();
        // The namespace is checked before dispatch, so a non-MathML element throws with its local
        // name.
        if (element.Name.Namespace != Ml) throw new BraillePreparationException("Elemento estraneo al MathML: " + element.Name.LocalName + ".");
        switch (element.Name.LocalName)
        {
            // Each token element becomes one run holding its text; a token with child elements
            // falls to the default case and throws.
            case "mi" or "mn" or "mo" when !element.HasElements: return [RunOf(element.Value)];
            case "math" or "mrow":
                // Function applications and integrals are tried first, because they also have
                // three children and would otherwise be flattened.
                if (ApplicationToOmml(items) is { } application) return [application];
                // A bracketed pair becomes a Word delimiter: round around any content, or a
                // compatible pair around a matrix, as Delimited reads them.
                if (items is [{ } open, { } inner, { } close] && open.Name == Ml + "mo" && close.Name == Ml + "mo"
                    && (open.Value == "(" && close.Value == ")" || inner.Name == Ml + "mtable" && PairCompatible(open.Value, close.Value)))
                    return [new XElement(OfficeMath + "d", open.Value == "(" ? null : new XElement(OfficeMath + "dPr",
                        new XElement(OfficeMath + "begChr", new XAttribute(OfficeMath + "val", open.Value)),
                        new XElement(OfficeMath + "endChr", new XAttribute(OfficeMath + "val", close.Value))), ConvertedElement("e", inner))];
                // Any other row is flattened into the enclosing argument. For example, mi x, mo +
                // and mi y become three runs, which Content joins as "x+y" and tokenizes back into
                // the same three items.
                return items.SelectMany(ToOmml);
            case "mfrac" when items.Length == 2:
                // A d/dx shape is written with Word differentials so that Derivative recognizes it
                // on the way back; other fractions map num and den in order.
                return [DerivativeToOmml(items) ?? new XElement(OfficeMath + "f", ConvertedElement("num", items[0]), ConvertedElement("den", items[1]))];
            case "msub" when items.Length == 2: return [new XElement(OfficeMath + "sSub", ConvertedElement("e", items[0]), ConvertedElement("sub", items[1]))];
            case "msup" when items.Length == 2: return [new XElement(OfficeMath + "sSup", ConvertedElement("e", items[0]), ConvertedElement("sup", items[1]))];
            case "msubsup" when items.Length == 3:
                return [new XElement(OfficeMath + "sSubSup", ConvertedElement("e", items[0]), ConvertedElement("sub", items[1]), ConvertedElement("sup", items[2]))];
            case "msqrt":
                // msqrt may have any number of children, all placed in e; degHide val 1 with an
                // empty deg is what Root reads as a hidden degree.
                return [new XElement(OfficeMath + "rad", new XElement(OfficeMath + "radPr", new XElement(OfficeMath + "degHide", new XAttribute(OfficeMath + "val", "1"))),
                    new XElement(OfficeMath + "deg"), new XElement(OfficeMath + "e", items.SelectMany(ToOmml)))];
            // MathML mroot lists the base and then the index, so items[1] goes to deg and items[0]
            // to e.
            case "mroot" when items.Length == 2: return [new XElement(OfficeMath + "rad", ConvertedElement("deg", items[1]), ConvertedElement("e", items[0]))];
            case "mtable":
                // Rows must be mtr and cells mtd; anything else throws, so the recovery returns
                // null.
                return [new XElement(OfficeMath + "m", items.Select(row => row.Name == Ml + "mtr" ? new XElement(OfficeMath + "mr",
                    row.Elements().Select(cell => cell.Name == Ml + "mtd" ? new XElement(OfficeMath + "e", cell.Elements().SelectMany(ToOmml))
                        : throw new BraillePreparationException("Cella della matrice MathML non riconosciuta.")))
                    : throw new BraillePreparationException("Riga della matrice MathML non riconosciuta.")))];
            default: throw new BraillePreparationException("Struttura MathML senza equivalente Word verificato: " + element.Name.LocalName + ".");
        }
    }

    /// <summary>
    /// Recognizes the three-child rows that Function and Operator produce. One shape is head,
    /// U+2061 and argument, for functions and sums; the other is head, integrand and an mrow of ⅆ
    /// plus a variable, for integrals. Any other row gives null, so ToOmml tries its remaining
    /// cases.
    /// </summary>
    private static XElement? ApplicationToOmml(XElement[] items)
    {
        if (items.Length != 3) return null;
        var head = items[0];
        if (items[1].Name == Ml + "mo" && items[1].Value == "\u2061")
        {
            var parts = head.Elements().ToArray();
            var argument = items[2];
            if (head.Name == Ml + "munderover" && parts is [{ } symbol, { } lower, { } upper]
                && symbol.Value == "∑")
                return NaryToOmml("∑", lower, upper, ToOmml(argument));
            // A munder head becomes limLow inside fName, matching the limLow branch of Function;
            // other heads, such as msub or mfrac, are converted whole into fName.
            var limit = head.Name == Ml + "munder" && parts.Length == 2
                ? new XElement(OfficeMath + "limLow", ConvertedElement("e", parts[0]),
                    ConvertedElement("lim", parts[1]))
                : null;
            return new(OfficeMath + "func",
                limit is null ? ConvertedElement("fName", head)
                    : new XElement(OfficeMath + "fName", limit),
                ConvertedElement("e", argument));
        }
        // Integral branch: the third child must be an mrow of exactly mi ⅆ followed by one more
        // element.
        var differential = items[2];
        if (differential.Name != Ml + "mrow"
            || differential.Elements().ToArray() is not [{ } mark, { } variable]
            || mark.Name != Ml + "mi" || mark.Value != "ⅆ")
            return null;
        // Differential and variable are emitted as two separate runs, because Operator checks the
        // last two items of e as individual runs.
        var integrand = ToOmml(items[1]).Append(RunOf("ⅆ")).Append(RunOf(variable.Value));
        if (head.Name == Ml + "mo" && head.Value == "∫")
            return NaryToOmml("∫", null, null, integrand);
        if (head.Name == Ml + "msubsup"
            && head.Elements().ToArray() is [{ } integral, { } start, { } end]
            && integral.Value == "∫")
            return NaryToOmml("∫", start, end, integrand);
        return null;
    }

    private static XElement ConvertedElement(string name, XElement element) =>
        new(OfficeMath + name, ToOmml(element));

    private static XElement RunOf(string text) =>
        new(OfficeMath + "r", new XElement(OfficeMath + "t", text));

    /// <summary>
    /// Inverse of Derivative: an mfrac of mi d over an mrow of mi d and an mi variable becomes an f
    /// with ⅆ over ⅆ and the variable, each in its own run. Any other fraction gives null.
    /// </summary>
    private static XElement? DerivativeToOmml(XElement[] items)
    {
        if (items is not [{ } numerator, { } denominator]
            || numerator.Name != Ml + "mi" || numerator.Value != "d"
            || denominator.Name != Ml + "mrow"
            || denominator.Elements().ToArray() is not [{ } mark, { } variable]
            || mark.Name != Ml + "mi" || mark.Value != "d"
            || variable.Name != Ml + "mi")
            return null;
        return new(OfficeMath + "f",
            new XElement(OfficeMath + "num", RunOf("ⅆ")),
            new XElement(OfficeMath + "den", RunOf("ⅆ"), RunOf(variable.Value)));
    }

    /// <summary>
    /// Writes the nary shape that Operator reads, with chr holding the symbol. Without limits, both
    /// hide flags are set to 1 and sub and sup are left empty, which Operator then reads as no
    /// limits. Callers pass both limits or neither.
    /// </summary>
    private static XElement NaryToOmml(string symbol, XElement? lower, XElement? upper,
        IEnumerable<XElement> content)
    {
        var properties = new XElement(OfficeMath + "naryPr",
            new XElement(OfficeMath + "chr", new XAttribute(OfficeMath + "val", symbol)));
        if (lower is null)
            properties.Add(
                new XElement(OfficeMath + "subHide", new XAttribute(OfficeMath + "val", "1")),
                new XElement(OfficeMath + "supHide", new XAttribute(OfficeMath + "val", "1")));
        return new(OfficeMath + "nary", properties,
            lower is null ? new XElement(OfficeMath + "sub") : ConvertedElement("sub", lower),
            upper is null ? new XElement(OfficeMath + "sup") : ConvertedElement("sup", upper),
            new XElement(OfficeMath + "e", content));
    }

    /// <summary>
    /// Wraps an OMML tree in a span whose text is whatever Analyze displays, either the bracketed
    /// reading or the failure placeholder.
    /// </summary>
    public static InlineSpan Recover(XElement math)
    {
        var formula = new DocumentFormula(math.ToString(SaveOptions.DisableFormatting));
        return new(Analyze(formula).DisplayText, null, null, null, null)
        { Formula = formula };
    }

    /// <summary>Trova tutte le formule nel testo, nelle tabelle e nelle note.</summary>
    public static IReadOnlyList<LocatedDocumentFormula> Find(DocumentContent source)
    {
        // The model is validated first, so invalid content throws before any formula is analyzed.
        DocumentModel.Validate(source);
        var result = new List<LocatedDocumentFormula>();
        Scan(source.Paragraphs, "Testo");
        foreach (var table in source.Tables ?? [])
        {
            var rowNumber = 0;
            foreach (var row in table.Rows)
            {
                rowNumber++;
                // Cell numbers restart at 1 in each row, and row numbers restart in each table.
                var cellNumber = 0;
                foreach (var cell in row.Cells)
                    Scan(cell.Paragraphs, $"Tabella {table.Id}, riga {rowNumber}, cella {++cellNumber}");
            }
        }
        foreach (var note in source.Notes ?? [])
            Scan(note.Paragraphs, "Nota " + note.Id);
        return result;

        // Locations are 1-based and count every paragraph, not only those holding formulas;
        // formula numbers restart in each paragraph. Example: the second formula in the first
        // paragraph of row 2, cell 3 becomes "Tabella <Id>, riga 2, cella 3, paragrafo 1, formula
        // 2".
        void Scan(IEnumerable<Paragraph> paragraphs, string area)
        {
            var paragraphNumber = 0;
            foreach (var paragraph in paragraphs)
            {
                paragraphNumber++;
                var formulaNumber = 0;
                foreach (var run in paragraph.EffectiveRuns)
                    if (run.Formula is { } formula)
                        result.Add(new(
                            $"{area}, paragrafo {paragraphNumber}, formula {++formulaNumber}",
                            Analyze(formula)));
            }
        }
    }

    /// <summary>
    /// Converts a MathML argument through ToOmml and wraps the result in the named OMML element.
    /// </summary>
    internal static XElement CreateOfficeElement(string name, XElement argument) =>
        new(OfficeMath + name, ToOmml(argument));
    /// <summary>
    /// Wraps already-built OMML elements as they are, with no conversion or checking.
    /// </summary>
    internal static XElement CreateOfficeElements(string name, params XElement[] arguments) =>
        new(OfficeMath + name, arguments);

    /// <summary>
    /// Requires exactly one child of that name; both none and duplicates throw.
    /// </summary>
    private static XElement One(XElement parent, string name)
    {
        if (parent.Elements(OfficeMath + name).Count() != 1)
            throw new BraillePreparationException("Formula Word incompleta: manca " + name + ".");
        return parent.Element(OfficeMath + name)!;
    }

    /// <summary>
    /// Turns the children of an OMML argument into MathML items. Consecutive m:r runs are joined
    /// into one string, which MathText tokenizes only when a structure or the end interrupts them,
    /// so runs 1 and 2 read as the single number 12. Structures go through Convert. Any child whose
    /// name ends in Pr is refused here, and an argument that yields nothing throws.
    /// </summary>
    private static IEnumerable<XElement> Content(XElement argument)
    {
        if (argument.Attributes().Any(static attribute => !attribute.IsNamespaceDeclaration)
            || argument.Nodes().OfType<XText>().Any(static text =>
                !string.IsNullOrWhiteSpace(text.Value)))
            throw new BraillePreparationException(
                "Argomento Word con attributi o testo misto non supportati.");
        var pending = new StringBuilder();
        var result = new List<XElement>();
        foreach (var child in argument.Elements())
        {
            if (child.Name.Namespace != OfficeMath)
                throw new BraillePreparationException(
                    "Contenuto Word estraneo alla struttura matematica.");
            if (child.Name.LocalName == "r")
            {
                ValidateRun(child);
                pending.Append(string.Concat(child.Elements(OfficeMath + "t")
                    .Select(static text => text.Value)));
            }
            else
            {
                if (child.Name.LocalName.EndsWith("Pr", StringComparison.Ordinal))
                    throw new BraillePreparationException(
                        "Proprietà Word non supportata nel contenuto: "
                        + child.Name.LocalName + ".");
                Flush();
                result.Add(Convert(child));
            }
        }
        Flush();
        // An argument made only of whitespace runs also ends up here, because MathText emits
        // nothing for whitespace.
        if (result.Count == 0)
            throw new BraillePreparationException("Argomento matematico Word vuoto.");
        return result;

        void Flush()
        {
            if (pending.Length == 0) return;
            result.AddRange(MathText(pending.ToString()));
            pending.Clear();
        }
    }

    /// <summary>
    /// Requires exactly one child of the given name and wraps its content in an mrow, even when it
    /// is a single item.
    /// </summary>
    private static XElement ArgumentToMathMl(
        XElement parent, string name) => new(Ml + "mrow", Content(One(parent, name)));

    /// <summary>
    /// Checks the optional property element named by owner: no child name may repeat, and each
    /// child must be ctrlPr or in the allowed list. An absent property element passes.
    /// </summary>
    private static void ValidateElements(
        XElement parent, string owner, params string[] allowed)
    {
        var element = parent.Element(OfficeMath + owner);
        if (element is null) return;
        if (element.Elements().GroupBy(static child => child.Name)
            .Any(static group => group.Count() > 1))
            throw new BraillePreparationException(
                "Proprietà matematica Word duplicata.");
        foreach (var child in element.Elements())
            if (child.Name.Namespace != OfficeMath
                || (child.Name.LocalName != "ctrlPr"
                    && !allowed.Contains(child.Name.LocalName)))
                throw new BraillePreparationException(
                    "Proprietà matematica Word non supportata: "
                    + child.Name.LocalName + ".");
    }

    /// <summary>
    /// Checks a structure element: no attributes or text, no child name twice, and only the listed
    /// OMML children. It requires none of them; One does that where an argument is mandatory.
    /// </summary>
    private static void ValidateStructure(XElement element, params string[] allowed)
    {
        if (element.Attributes().Any(static attribute => !attribute.IsNamespaceDeclaration)
            || element.Nodes().OfType<XText>().Any(static text =>
                !string.IsNullOrWhiteSpace(text.Value))
            || element.Elements().GroupBy(static child => child.Name)
                .Any(static group => group.Count() > 1))
            throw new BraillePreparationException(
                "Struttura Word con dati misti o duplicati: "
                + element.Name.LocalName + ".");
        if (element.Elements().Any(child => child.Name.Namespace != OfficeMath
            || !allowed.Contains(child.Name.LocalName)))
            throw new BraillePreparationException(
                "Struttura Word con elementi non supportati: "
                + element.Name.LocalName + ".");
    }

    /// <summary>
    /// Dispatches the structures that may appear inside an argument; runs are handled by Content,
    /// and any other name throws.
    /// </summary>
    private static XElement Convert(XElement element) => element.Name.LocalName switch
    {
        "f" => Fraction(element),
        "sSub" => Pair(element, "msub", "sub"),
        "sSup" => Pair(element, "msup", "sup"),
        "sSubSup" => TripleScript(element, "msubsup"),
        "rad" => Root(element),
        "d" => Delimited(element),
        "m" => MatrixToMathMl(element),
        "func" => Function(element),
        "nary" => Operator(element),
        _ => throw new BraillePreparationException(
            "Elemento matematico Word non supportato: " + element.Name.LocalName + ".")
    };

    private static XElement Fraction(XElement element)
    {
        ValidateStructure(element, "fPr", "num", "den");
        ValidateElements(element, "fPr", "type");
        var type = element.Element(OfficeMath + "fPr")?.Element(OfficeMath + "type");
        // A type element without val also fails, since null is not bar; an fPr without type is
        // read as a plain bar fraction.
        if (type is not null && (string?)type.Attribute(OfficeMath + "val") != "bar")
            throw new BraillePreparationException(
                "Frazione Word senza barra, obliqua o lineare non ancora supportata.");
        // Word differentials, ⅆ over ⅆ and a letter, become mi d over d and the variable; other
        // fractions fall through to a plain mfrac.
        var derivative = Derivative(element);
        if (derivative is not null) return derivative;
        return new(Ml + "mfrac", ArgumentToMathMl(element, "num"),
            ArgumentToMathMl(element, "den"));
    }

    /// <summary>
    /// Used for sSub and sSup. The property element name is derived, for example sSubPr, and it may
    /// contain only ctrlPr.
    /// </summary>
    private static XElement Pair(XElement element, string name, string script)
    {
        var owner = element.Name.LocalName + "Pr";
        ValidateStructure(element, owner, "e", script);
        ValidateElements(element, owner);
        return new(Ml + name, ArgumentToMathMl(element, "e"),
            ArgumentToMathMl(element, script));
    }

    /// <summary>
    /// alnScr is the only property allowed besides ctrlPr; base, lower and upper scripts map to
    /// msubsup in that order.
    /// </summary>
    private static XElement TripleScript(XElement element, string name)
    {
        ValidateStructure(element, "sSubSupPr", "e", "sub", "sup");
        ValidateElements(element, "sSubSupPr", "alnScr");
        return new(Ml + name, ArgumentToMathMl(element, "e"),
            ArgumentToMathMl(element, "sub"), ArgumentToMathMl(element, "sup"));
    }

    /// <summary>
    /// Reads m:rad as msqrt when degHide marks the degree hidden and as mroot otherwise, in which
    /// case deg must exist and contain something.
    /// </summary>
    private static XElement Root(XElement element)
    {
        ValidateStructure(element, "radPr", "e", "deg");
        ValidateElements(element, "radPr", "degHide");
        var hide = element.Element(OfficeMath + "radPr")?.Element(OfficeMath + "degHide");
        var value = (string?)hide?.Attribute(OfficeMath + "val");
        // A degHide with no val, or with val 1, true or on, hides the degree; 0, false, off or any
        // other value leaves it visible, and the root becomes mroot.
        var hidden = hide is not null && value is null or "1" or "true" or "on";
        var degree = element.Element(OfficeMath + "deg");
        if (hidden)
        {
            // A hidden but non-blank index would otherwise be dropped silently, so it stops the
            // conversion instead.
            if (degree is not null && degree.Descendants(OfficeMath + "t")
                .Any(static text => !string.IsNullOrWhiteSpace(text.Value)))
                throw new BraillePreparationException(
                    "Indice di radice nascosto ma non vuoto: revisione richiesta.");
            return new(Ml + "msqrt", ArgumentToMathMl(element, "e"));
        }
        return new(Ml + "mroot", ArgumentToMathMl(element, "e"),
            ArgumentToMathMl(element, "deg"));
    }

    /// <summary>
    /// Reads m:d with a single e, defaulting a missing begChr or endChr to round brackets. A matrix
    /// alone inside a compatible pair keeps its brackets around the mtable, and all other content
    /// needs round brackets. Example: [ and ] around m:m give mrow of mo [, mtable, mo ]; the same
    /// pair around x throws.
    /// </summary>
    private static XElement Delimited(XElement element)
    {
        ValidateStructure(element, "dPr", "e");
        ValidateElements(element, "dPr", "begChr", "endChr", "grow", "shp");
        if (element.Elements(OfficeMath + "e").Count() != 1)
            throw new BraillePreparationException(
                "Delimitatore Word con più argomenti non supportato.");
        var properties = element.Element(OfficeMath + "dPr");
        var opening = (string?)properties?.Element(OfficeMath + "begChr")
            ?.Attribute(OfficeMath + "val") ?? "(";
        var closing = (string?)properties?.Element(OfficeMath + "endChr")
            ?.Attribute(OfficeMath + "val") ?? ")";
        var content = Content(One(element, "e")).ToArray();
        if (content is [{ } table] && table.Name == Ml + "mtable"
            && PairCompatible(opening, closing))
            return new(Ml + "mrow", new XElement(Ml + "mo", opening), table,
                new XElement(Ml + "mo", closing));
        if (opening != "(" || closing != ")")
            throw new BraillePreparationException(
                "Per ora sono supportati solo delimitatori Word tondi.");
        return new(Ml + "mrow", new XElement(Ml + "mo", "("),
            new XElement(Ml + "mrow", content), new XElement(Ml + "mo", ")"));
    }

    /// <summary>
    /// Reads m:func as head, U+2061 and argument. The fName may hold a single limLow (becoming
    /// munder), a single sSub (becoming msub), a single fraction converted as usual, or plain runs
    /// spelling the name.
    /// </summary>
    private static XElement Function(XElement element)
    {
        ValidateStructure(element, "funcPr", "fName", "e");
        ValidateElements(element, "funcPr");
        var name = One(element, "fName");
        var parts = name.Elements().ToArray();
        XElement head;
        if (parts is [{ } limit] && limit.Name == OfficeMath + "limLow")
        {
            ValidateStructure(name, "limLow");
            ValidateStructure(limit, "limLowPr", "e", "lim");
            ValidateElements(limit, "limLowPr");
            head = new XElement(Ml + "munder", FunctionName(One(limit, "e")),
                Single(One(limit, "lim")));
        }
        else if (parts is [{ } subscript] && subscript.Name == OfficeMath + "sSub")
        {
            ValidateStructure(name, "sSub");
            ValidateStructure(subscript, "sSubPr", "e", "sub");
            ValidateElements(subscript, "sSubPr");
            head = new XElement(Ml + "msub", FunctionName(One(subscript, "e")),
                Single(One(subscript, "sub")));
        }
        else if (parts is [{ } fraction] && fraction.Name == OfficeMath + "f")
        {
            ValidateStructure(name, "f");
            head = Convert(fraction);
        }
        else
            head = FunctionName(name);
        return new(Ml + "mrow", head, new XElement(Ml + "mo", "\u2061"),
            Single(One(element, "e")));
    }

    /// <summary>
    /// Accepts 2 or 3 lowercase ASCII letters after trimming: sin and ln pass, while x, Sin and
    /// sinh throw.
    /// </summary>
    private static XElement FunctionName(XElement element)
    {
        var name = RunText(element);
        if (name is not { Length: >= 2 and <= 3 } || !name.All(char.IsAsciiLetterLower))
            throw new BraillePreparationException(
                "Nome della funzione Word non riconosciuto.");
        return new(Ml + "mi", name);
    }

    /// <summary>
    /// Returns null instead of throwing, so Fraction can fall back. The numerator must be exactly ⅆ
    /// and the denominator ⅆ followed by one letter, such as ⅆx, which may be split over several
    /// runs.
    /// </summary>
    private static XElement? Derivative(XElement fraction)
    {
        var numerator = RunText(One(fraction, "num"));
        var denominator = RunText(One(fraction, "den"));
        if (numerator != "ⅆ" || denominator is not { Length: 2 }
            || denominator[0] != 'ⅆ' || !char.IsLetter(denominator[1]))
            return null;
        return new(Ml + "mfrac", new XElement(Ml + "mi", "d"),
            new XElement(Ml + "mrow", new XElement(Ml + "mi", "d"),
                new XElement(Ml + "mi", denominator[1])));
    }

    /// <summary>
    /// Returns the trimmed text of an element made only of runs, or null when it has attributes,
    /// text, no children or non-run children. A run that fails ValidateRun still throws rather than
    /// giving null.
    /// </summary>
    private static string? RunText(XElement element)
    {
        if (element.Attributes().Any(static attribute => !attribute.IsNamespaceDeclaration)
            || element.Nodes().OfType<XText>().Any(static text =>
                !string.IsNullOrWhiteSpace(text.Value)))
            return null;
        var runs = element.Elements().ToArray();
        if (runs.Length == 0 || runs.Any(static run => run.Name != OfficeMath + "r"))
            return null;
        foreach (var run in runs)
            ValidateRun(run);
        // Only the first m:t of each run is read; ValidateRun already refuses a second one.
        return string.Concat(runs.Select(static run =>
            run.Element(OfficeMath + "t")?.Value)).Trim();
    }

    /// <summary>
    /// Reads m:nary; only two shapes convert. One is ∑ with both limits; the other is ∫, with both
    /// limits or none, whose argument ends in an ⅆ run and a one-letter run. Any other symbol, a
    /// missing chr, or ∑ without limits reaches the final throw.
    /// </summary>
    private static XElement Operator(XElement element)
    {
        ValidateStructure(element, "naryPr", "sub", "sup", "e");
        ValidateElements(element, "naryPr", "chr", "limLoc", "grow", "subHide", "supHide");
        var properties = element.Element(OfficeMath + "naryPr");
        var symbol = (string?)properties?.Element(OfficeMath + "chr")
            ?.Attribute(OfficeMath + "val");
        var argument = One(element, "e");
        var lower = One(element, properties, "sub", "subHide");
        var upper = One(element, properties, "sup", "supHide");
        // A limit comes back null only when it is hidden and empty; hiding just one of the two is
        // rejected.
        if ((lower is null) != (upper is null))
            throw new BraillePreparationException(
                "Operatore Word con un solo estremo da verificare.");
        var operatorElement = new XElement(Ml + "mo", symbol);
        if (symbol == "∑" && lower is not null)
            return new(Ml + "mrow",
                new XElement(Ml + "munderover", operatorElement, lower, upper),
                new XElement(Ml + "mo", "\u2061"), Single(argument));
        if (symbol == "∫")
        {
            if (argument.Attributes().Any(static attribute => !attribute.IsNamespaceDeclaration)
                || argument.Nodes().OfType<XText>().Any(static text =>
                    !string.IsNullOrWhiteSpace(text.Value)))
                throw new BraillePreparationException(
                    "Argomento dell’integrale Word non riconosciuto.");
            var items = argument.Elements().ToArray();
            // At least one item must precede the differential, so ∫ ⅆx alone is refused; ⅆ and the
            // variable must be separate runs, and a single run ⅆx fails the check.
            if (items.Length >= 3 && items[^2].Name == OfficeMath + "r"
                && items[^1].Name == OfficeMath + "r")
            {
                var differential = RunText(new XElement(OfficeMath + "e", items[^2]));
                var variable = RunText(new XElement(OfficeMath + "e", items[^1]));
                if (differential == "ⅆ" && variable is { Length: 1 }
                    && char.IsLetter(variable[0]))
                {
                    // With limits the head is an msubsup on the ∫ operator; the integrand is
                    // everything before the last two runs.
                    var head = lower is null ? operatorElement
                        : new XElement(Ml + "msubsup", operatorElement, lower, upper);
                    return new(Ml + "mrow", head,
                        Single(new XElement(OfficeMath + "e", items[..^2])),
                        new XElement(Ml + "mrow", new XElement(Ml + "mi", "ⅆ"),
                            new XElement(Ml + "mi", variable)));
                }
            }
        }
        throw new BraillePreparationException(
            "Operatore Word senza struttura o differenziale riconoscibile.");
    }

    /// <summary>
    /// Accepts only plain m:r runs: at most one each of m:rPr, w:rPr and m:t, with no attributes or
    /// loose text. The m:t may carry only xml:space.
    /// </summary>
    private static void ValidateRun(XElement run)
    {
        if (run.Attributes().Any(static attribute => !attribute.IsNamespaceDeclaration)
            || run.Elements().GroupBy(static child => child.Name)
                .Any(static group => group.Count() > 1)
            || run.Nodes().OfType<XText>().Any(static text =>
                !string.IsNullOrWhiteSpace(text.Value)))
            throw new BraillePreparationException(
                "Sequenza Word con attributi o contenuti duplicati non supportati.");
        if (run.Elements(OfficeMath + "t").Any(static text => text.HasElements
            || text.Attributes().Any(static attribute => !attribute.IsNamespaceDeclaration
                && attribute.Name != XNamespace.Xml + "space")))
            throw new BraillePreparationException("Testo matematico Word non semplice.");
        if (run.Elements().Any(static child => child.Name != OfficeMath + "rPr"
            && child.Name != OfficeMath + "t" && child.Name != Word + "rPr"))
            throw new BraillePreparationException(
                "Contenuto della sequenza matematica Word non supportato.");
        foreach (var child in run.Element(Word + "rPr")?.Elements()
            ?? Array.Empty<XElement>())
        {
            // A b or bCs element turns bold on unless its val is 0, false or off, so a bare b
            // element is rejected; vertAlign is allowed only with val baseline.
            var bold = child.Name.LocalName is "b" or "bCs"
                && (string?)child.Attribute(Word + "val")
                    is not ("0" or "false" or "off");
            if (bold || child.Name.LocalName == "vertAlign"
                && (string?)child.Attribute(Word + "val") != "baseline")
                throw new BraillePreparationException(
                    "Grassetto vettoriale o indici tipografici nel testo della formula: "
                    + "revisione richiesta.");
        }
        foreach (var child in run.Element(OfficeMath + "rPr")?.Elements()
            ?? Array.Empty<XElement>())
        {
            var style = (string?)child.Attribute(OfficeMath + "val");
            // Only sty with i or p and scr with roman pass; any other math style element or value
            // is rejected.
            if (!((child.Name == OfficeMath + "sty" && style is "i" or "p")
                || (child.Name == OfficeMath + "scr" && style == "roman")))
                throw new BraillePreparationException(
                    "Stile matematico Word non supportato: " + child.Name.LocalName
                    + "; evitare di confondere vettori e lettere.");
        }
    }

    /// <summary>
    /// Tokenizes plain run text into mn, mi and mo elements. The iterator is lazy, so errors
    /// surface only on enumeration, which Content triggers at once through AddRange.
    /// </summary>
    private static IEnumerable<XElement> MathText(string text)
    {
        // MathType/Word può rappresentare simboli stilizzati come U+1D44E, mentre MathMl
        // e il traduttore italiano ragionano nello spazio standard del carattere semantico.
        text = string.Concat(text.EnumerateRunes().Select(static rune =>
        {
            var value = rune.Value;
            // Only these code-point ranges are folded with NFKC. U+1D44E from the comment above is
            // 119886 in decimal and falls in the second range. Other supplementary characters
            // remain surrogate pairs and are rejected just below.
            return value is >= 120546 and <= 120603 or >= 119860 and <= 119911
                or 8462 ? rune.ToString().Normalize(NormalizationForm.FormKC)
                : rune.ToString();
        }));
        for (var index = 0; index < text.Length;)
        {
            var character = text[index];
            if (char.IsSurrogate(character))
                throw new BraillePreparationException("Carattere matematico supplementare non supportato: U+"
                    + char.ConvertToUtf32(text, index).ToString("X") + ".");
            // Whitespace, including the thin space that TryRecoverSpan inserts, only separates
            // tokens and produces no element.
            if (char.IsWhiteSpace(character)) { index++; continue; }
            if (char.IsAsciiDigit(character))
            {
                var start = index++;
                while (index < text.Length && char.IsAsciiDigit(text[index])) index++;
                // A number may contain one comma or point followed by a digit: 3,14 is one mn,
                // while 1.2.3 gives mn 1.2, mo . and mn 3, and in 3,x the comma becomes an mo.
                if (index + 1 < text.Length && text[index] is ',' or '.'
                    && char.IsAsciiDigit(text[index + 1]))
                {
                    index++;
                    while (index < text.Length && char.IsAsciiDigit(text[index])) index++;
                }
                yield return new(Ml + "mn", text[start..index]);
                continue;
            }
            if (char.IsAsciiLetter(character))
            {
                // Two adjacent ASCII letters are refused as ambiguous, so xy throws, while x y and
                // xα are read letter by letter.
                if (index + 1 < text.Length && char.IsAsciiLetter(text[index + 1]))
                    throw new BraillePreparationException(
                        "Nome o prodotto alfabetico Word ambiguo: usare una lettera per "
                        + "identificatore e operatori espliciti.");
                yield return new(Ml + "mi", character);
                index++;
                continue;
            }
            // Other letters, such as Greek ones, and ∅ and ∞ become identifiers with no adjacency
            // check, so αβ gives two mi elements.
            if (char.IsLetter(character) || character is '∅' or '∞')
            {
                yield return new(Ml + "mi", character);
                index++;
                continue;
            }
            // Invisible times becomes an explicit * operator.
            if (character == '\u2062') { yield return new(Ml + "mo", "*"); index++; continue; }
            var operatorText = character.ToString();
            // The index moves past the operator before the lookahead. <=, >= and != fold into ≤, ≥
            // and ≠, while an = that follows any other character is its own mo.
            if (++index < text.Length && text[index] == '='
                && character is '<' or '>' or '!')
                operatorText = (operatorText + text[index++]) switch
                {
                    "<=" => "≤",
                    ">=" => "≥",
                    _ => "≠"
                };
            yield return new(Ml + "mo", operatorText);
        }
    }

    /// <summary>
    /// Reads a mandatory sub or sup element whose display may be hidden; the element must exist
    /// exactly once even when hidden. With no hide flag, or with val 0, false or off, it returns
    /// the converted content. With no val, or val 1, true or on, it returns null only for an empty
    /// element; every other combination throws.
    /// </summary>
    private static XElement? One(
        XElement argument, XElement? properties, string name,
        string hiddenProperty)
    {
        var element = One(argument, name);
        var hidden = properties?.Element(OfficeMath + hiddenProperty);
        var value = (string?)hidden?.Attribute(OfficeMath + "val");
        if (hidden is null || value is "0" or "false" or "off") return Single(element);
        // Letture OMML diverse usano forme abbreviate (`1`, `on`, `true`) per un flag
        // equivalente all'attributo canonico Word; un estremo nascosto deve restare vuoto.
        if (value is null or "1" or "true" or "on"
            && !element.HasElements && string.IsNullOrWhiteSpace(element.Value))
            return null;
        throw new BraillePreparationException(
            "Estremo nascosto o valore ambiguo nella formula Word.");
    }

    /// <summary>
    /// Returns a lone converted item itself, or wraps two or more in an mrow; an empty argument has
    /// already thrown in Content.
    /// </summary>
    private static XElement Single(XElement element)
    {
        var converted = Content(element).ToArray();
        return converted.Length == 1 ? converted[0]
            : new XElement(Ml + "mrow", converted);
    }
}
