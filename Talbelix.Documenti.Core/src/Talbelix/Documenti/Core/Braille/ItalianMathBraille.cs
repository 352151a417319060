/*
 * Converts one math formula, given as linear text, LaTeX or MathML, into Italian math braille
 * cells, an Italian spoken reading and a normalized MathML copy. Chemistry input is handed to the
 * chemical notation helper instead. The three parsers feed the same private Expression tree:
 * linear text and LaTeX go through Tokenize-style tokens, MathML rows become tokens too, and
 * TokenParser resolves operator precedence for all of them. ValidateStructure then enforces size
 * limits and decides whether the tree is elementary, which goes to ToBraille, or holds analysis
 * nodes, of which ScientificBraille transcribes only a few shapes. Speak and ToMathMl walk the
 * same tree; Paginate retranslates a result before laying it out, and the worksheet helpers parse
 * an auto-detected format and evaluate it as exact fractions where they can.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core.Braille;

public static class ItalianMathBraille
{
    /// <summary>
    /// Profile identifier written into the braille report that Paginate builds.
    /// </summary>
    public const string ProfileId = "it-math-monza-subset-0.2";
    /// <summary>
    /// Upper bound shared by three checks: the source length in Translate, the character limit of
    /// both MathML readers, and the length of the normalized MathML output. Because the output
    /// obeys the input bound, it can be passed back in as MathML input.
    /// </summary>
    public const int MaximumInputLength = 16_000;
    /// <summary>
    /// Nesting bound reused by TokenParser, LatexParser and both MathML depth checks, so every
    /// input format fails at the same depth of 32.
    /// </summary>
    private const int MaximumMathMlDepth = 32;
    /// <summary>
    /// Element cap for a MathML tree, checked on the parsed input and again on the generated
    /// output.
    /// </summary>
    private const int MaximumMathMlElements = 2048;
    /// <summary>
    /// Namespace used for every generated element; the reader accepts it or no namespace at all.
    /// </summary>
    private static readonly XNamespace MathNs = "http://www.w3.org/1998/Math/MathML";
    public const string ReferenceUrl =
        "https://www.bibliotecaciechi.it/wp-content/uploads/2022/03/Codice_Braille.pdf";
    public const string Corroboration =
        "ONCE B 3-2, 19 aprile 2024, appendice E, pagine 78-80";
    /// <summary>
    /// Twenty-six cells indexed by letter minus 'a' in BrailleLetter; only ASCII letters reach that
    /// lookup.
    /// </summary>
    private const string Letters =
        "⠁⠃⠉⠙⠑⠋⠛⠓⠊⠚" + "⠅⠇⠍⠝⠕⠏⠟⠗⠎⠞" + "⠥⠧⠺⠭⠽⠵";
    /// <summary>
    /// Ten cells indexed by digit value; used for ordinary numbers and for the denominator of a
    /// compact numeric fraction.
    /// </summary>
    private const string Digits = "⠚⠁⠃⠉⠙⠑⠋⠛⠓⠊";
    /// <summary>
    /// Ten cells indexed by digit value, used for the numerator when ToBraille writes a numeric
    /// fraction in compact form.
    /// </summary>
    internal const string LowerDigits = "⠴⠂⠆⠒⠲" + "⠢⠖⠶⠦⠔";
    /// <summary>
    /// Twenty-four lowercase Greek letters; the same index selects the matching entry in
    /// GreekCells, GreekNames and LatexParser.GreekCommands, so the four lists must keep the same
    /// order and length.
    /// </summary>
    private const string Greek =
        "αβγδεζηθικλ" + "μνξοπρστυφ" + "χψω";
    private const string GreekCells =
        "⠁⠃⠛⠙⠑⠵⠱⠹⠊⠅" + "⠇⠍⠝⠭⠕⠏⠗⠎⠞⠥" + "⠋⠯⠽⠺";
    private static readonly string[] GreekNames =
    {
        "alfa", "beta", "gamma", "delta", "epsilon", "zeta", "eta", "theta",
        "iota", "kappa", "lambda", "mi", "ni", "xi", "omicron", "pi", "rho",
        "sigma", "tau", "ypsilon", "phi", "chi", "psi", "omega"
    };

    /// <summary>
    /// Accepts ASCII letters and any character whose lowercase form is in the Greek table, so
    /// uppercase Greek letters such as Γ count as well.
    /// </summary>
    private static bool IsMathLetter(char p) =>
        char.IsAsciiLetter(p) ||
        Greek.Contains(char.ToLowerInvariant(p));

    /// <summary>
    /// These eight operators are also the ones that Tokenize and the LaTeX reader let through as
    /// set operators.
    /// </summary>
    private static bool IsSetOperator(string p) =>
        p is "∈" or "∉" or "∩" or "∪" or "⊂" or "⊃" or "⊆" or "⊇";

    /// <summary>
    /// A simple index is a single letter or an unsigned integer; decimals, groups and signed script
    /// runs (which Tokenize wraps in a UnaryExpression) fail this test.
    /// </summary>
    private static bool IsSimpleIndex(Expression p) =>
        p is VariableExpression ||
        p is NumberExpression number && !number.Value.Contains(',');

    /// <summary>
    /// Builds SubscriptExpression when only a lower index is given and ScriptsExpression when both
    /// are given, after checking that each index is simple. Several callers unwrap parentheses
    /// first, so an index written as (1) still qualifies.
    /// </summary>
    private static Expression MakeScripts(
        Expression baseExpression,
        Expression index,
        Expression? upper = null)
    {
        if (!IsSimpleIndex(index) || upper is not null && !IsSimpleIndex(upper))
        {
            throw Fail(
                "indici supportati soltanto come " +
                "numero intero non segnato o lettera singola; " +
                "indice composto conservato ma non trascritto.");
        }

        return upper is null
            ? new SubscriptExpression(baseExpression, index)
            : new ScriptsExpression(baseExpression, index, upper);
    }

    /// <summary>
    /// Every parse and translation failure in this class goes through here, so all messages share
    /// the same prefix.
    /// </summary>
    private static BraillePreparationException Fail(string p) =>
        new("Formula non trascritta: " + p);

    /// <summary>
    /// Checks size and format, parses the source into an Expression, produces braille, normalized
    /// MathML and an Italian reading, and packs them with fixed warnings. The chemistry branch
    /// returns before any of that.
    /// </summary>
    public static MathBrailleResult Translate(
        string source,
        MathInputFormat format = MathInputFormat.Linear)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The length must be 1 to 16,000 characters; an enum value cast from an undefined number
        // is rejected here rather than in the switch below.
        if (source.Length is < 1 or > MaximumInputLength ||
            !Enum.IsDefined(format)) throw Fail("formato o dimensioni non validi.");
        // Chemistry input is translated entirely by the chemical notation helper; no MathML is
        // produced for it, so the MathML slot is empty.
        if (format == MathInputFormat.Chemistry)
        {
            var chem = ItalianChemicalNotation.Translate(source);
            return new MathBrailleResult(
                source,
                format,
                "",
                chem.UnicodeCells,
                chem.SpokenItalian,
                chem.Warnings);
        }
        // Only linear text is limited to one line; LaTeX and MathML sources may contain line
        // breaks.
        if (format == MathInputFormat.Linear &&
            source.Any(c =>
                c is '\n' or '\r'))
                throw Fail("inserire una sola formula per volta, su una riga.");

        // All three branches return the same Expression tree; the linear branch allows a formula
        // that starts with a relation sign, such as "< 5".
        Expression expression = format switch
        {
            MathInputFormat.Linear =>
                new TokenParser(Tokenize(source)).ParseTopLevel(true),
            MathInputFormat.MathMl => ParseMathMl(source),
            MathInputFormat.Latex => ParseLatex(source),
            _ => throw Fail("formato non valido.")
        };
        // ValidateStructure returns false when any analysis node (matrix, derivative, limit, sum,
        // integral, function, infinity) is present; those trees go to ScientificBraille, and when
        // it has no transcription the braille is left empty instead of failing.
        string braille =
            ValidateStructure(expression)
                ? ToBraille(expression)
                : ScientificBraille(expression) ?? "";
        // Output cap of 32,000 characters; since every cell here is one UTF-16 character, this is
        // also the cell count.
        if (braille.Length > 32_000)
            throw Fail("risultato oltre il limite di 32.000 celle.");
        // The whole tree is wrapped in a display block math root, the one attribute ReadElement
        // accepts on the root.
        var normalized = new XElement(
            MathNs + "math",
            new XAttribute("display", "block"),
            ToMathMl(expression));
        // Generated MathML can be larger than the input, for example parentheses become an mrow
        // with two mo elements, so the element and depth limits are checked again on the output.
        CheckMathMlLimits(normalized);
        string mathMl = normalized.ToString();
        // Refusing output above the input bound keeps the normalized MathML readable by
        // ParseMathMl on a later translation.
        if (mathMl.Length > MaximumInputLength)
            throw Fail("MathML normalizzato oltre il limite di riapertura: suddividere esplicitamente la formula.");
        // The second warning depends on whether braille was produced, the third on whether the
        // input was LaTeX.
        return new MathBrailleResult(
            source,
            format,
            mathMl,
            braille,
            Speak(expression),
            new[]
            {
                "Profilo matematico italiano sperimentale: richiede revisione di un lettore Braille. Nessuna certificazione linguistica o hardware.",
                braille.Length > 0
                    ? "Profilo Braille per operazioni, frazioni, radici, potenze, indici semplici e alcune formule isolate di analisi."
                    : "Braille non disponibile per almeno una struttura della formula. Usa la lettura italiana o esporta MathML.",
                format == MathInputFormat.Latex
                    ? "Il convertitore legge una formula alla volta. Esempi: \\frac{a}{b}, \\sqrt{x}. Macro personali e notazione chimica richiedono un formato supportato."
                    : "Nel testo lineare / e : indicano divisione. Usare frac(numeratore;denominatore) per una frazione strutturata. Il punto decimale e la virgola decimale sono normalizzati alla virgola; separatori delle migliaia non riconosciuti.",
                "La formula resta un blocco: non viene spezzata fra righe o pagine. Se non entra, l'esportazione si interrompe senza tagliare celle."
            }
        )
        {
            // MatrixRows is filled only when the formula, after stripping outer parentheses, is a
            // matrix, giving the spoken reading of each cell row by row; SimpleSubscriptReading is
            // filled only for a top-level subscript on a single letter, for example "lettera x con
            // indice inferiore 1" for x₁.
            MatrixRows = Unwrap(expression) is MatrixExpression matrix
                ? matrix.Rows.Select(row => (IReadOnlyList<string>)row.Select(Speak).ToArray())
                    .ToArray()
                : null,
            SimpleSubscriptReading = expression is SubscriptExpression s &&
                s.Base is VariableExpression variable
                    ? Speak(variable) + " con indice inferiore " +
                      Speak(s.Index)
                    : null
        };
    }

    /// <summary>
    /// Lays out a translated formula on braille pages. Chemistry is delegated; math results are
    /// translated again from their stored source and format, so the cells paginated are freshly
    /// computed and not taken from the result object.
    /// </summary>
    public static PaginatedBraille Paginate(
        MathBrailleResult result,
        BrailleLayoutOptions layout)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Format == MathInputFormat.Chemistry)
            return ItalianChemicalNotation.PaginateSource(
                result.Source,
                layout);
        // Math blocks are refused when the layout asks for page numbers or a header.
        if (layout.PageNumbers || layout.Header.Length > 0)
            throw Fail(
                "per questo blocco disattivare " +
                "intestazione e numerazione automatica.");
        MathBrailleResult translated =
            Translate(result.Source, result.Format);
        // A retranslation that reports braille as unavailable (for example an analysis formula
        // with no transcription) stops pagination with that reason.
        string? unavailable = translated.BrailleUnavailableReason;
        if (unavailable is not null)
            throw Fail(unavailable);
        // The report carries the SHA-256 of the file at this assembly's Location, as upper-case
        // hexadecimal.
        string hash =
            Convert.ToHexString(
                SHA256.HashData(
                    File.ReadAllBytes(
                        typeof(ItalianMathBraille).Assembly.Location)));
        // The report is built with no table evidence and a cell count equal to the length of the
        // retranslated cells.
        var report = new BrailleReport(
            "Talbelix Math gestito 0.3",
            0,
            hash,
            ProfileId,
            Array.Empty<BrailleTableEvidence>(),
            1,
            translated.UnicodeCells.Length,
            translated.Warnings);
        // Pagination itself is done by BraillePaginator; this method only prepares the preview and
        // report.
        PaginatedBraille paginated =
            BraillePaginator.Paginate(
                new BraillePreview(
                    translated.UnicodeCells,
                    report),
                layout);
        // Paginator warnings come first and translation warnings are appended; Distinct drops
        // repeats while keeping first occurrences in order.
        return paginated with
        {
            Warnings = paginated.Warnings
                .Concat(translated.Warnings)
                .Distinct()
                .ToArray()
        };
    }

    /// <summary>
    /// Root of the immutable formula tree that every parser builds and that braille, speech, MathML
    /// and evaluation all walk.
    /// </summary>
    private abstract record Expression;

    /// <summary>
    /// Value holds only ASCII digits with at most one comma as decimal separator and no sign; the
    /// parsers turn '.' into ','.
    /// </summary>
    private sealed record NumberExpression(string Value) : Expression;
    /// <summary>
    /// Holds one ASCII or Greek letter, or 'd' when LaTeX \mathrm{d} is read.
    /// </summary>
    private sealed record VariableExpression(char Value) : Expression;
    private sealed record EmptySetExpression : Expression;
    /// <summary>
    /// Produced by MakeScripts, which guarantees a simple index.
    /// </summary>
    private sealed record SubscriptExpression(Expression Base, Expression Index) : Expression;
    private sealed record ScriptsExpression(
        Expression Base,
        Expression Lower,
        Expression Upper) : Expression;
    /// <summary>
    /// Op is "+" or "-"; unary plus is kept so it can be read and written back.
    /// </summary>
    private sealed record UnaryExpression(string Op, Expression Value) : Expression;
    /// <summary>
    /// Op is a token kind from Tokenize, one of the set operators, or "implicit" for juxtaposed
    /// factors such as 2x.
    /// </summary>
    private sealed record BinaryExpression(
        string Op,
        Expression Left,
        Expression Right) : Expression;
    /// <summary>
    /// A formula made only of a relation and an optional numeric threshold, such as "≥ 3";
    /// Threshold is null when the relation sign is the whole input.
    /// </summary>
    private sealed record ComparisonFragment(
        string Op,
        Expression? Threshold) : Expression;
    /// <summary>
    /// Records explicit parentheses so braille, speech and MathML can reproduce them; Unwrap strips
    /// it where parentheses do not matter.
    /// </summary>
    private sealed record GroupExpression(Expression Value) : Expression;
    private sealed record FractionExpression(Expression Numerator, Expression Denominator) : Expression;
    /// <summary>
    /// Index is null for a square root.
    /// </summary>
    private sealed record RootExpression(Expression Value, Expression? Index = null) : Expression;
    private sealed record PowerExpression(Expression Base, Expression Exponent) : Expression;
    /// <summary>
    /// Kind is an operator text, a keyword (frac, sqrt, root), or "atom", "sub" and "super"; Atom
    /// is set only for those last three.
    /// </summary>
    private sealed record Token(string Kind, Expression? Atom = null);

    /// <summary>
    /// Base of the analysis nodes; Arguments lists the child expressions so ValidateStructure can
    /// walk them without knowing each type.
    /// </summary>
    private abstract record ScientificExpression : Expression
    {
        public abstract IEnumerable<Expression> Arguments
        {
            get;
        }
    }

    /// <summary>
    /// Rows are rectangular, at most 16 by 16 and 128 cells, as MakeMatrix enforces; Opening and
    /// Closing keep the bracket pair, empty for a bare matrix.
    /// </summary>
    private sealed record MatrixExpression(
        Expression[][] Rows,
        string Opening = "",
        string Closing = "") : ScientificExpression
    {
        public override IEnumerable<Expression> Arguments => Rows.SelectMany(row => row);
    }

    /// <summary>
    /// Operand null stands for the bare operator d/dx; with an operand it is the first-order
    /// derivative of that operand.
    /// </summary>
    private sealed record DerivativeExpression(char WithRespectTo, Expression? Operand = null)
        : ScientificExpression
    {
        public override IEnumerable<Expression> Arguments =>
            Operand is null ? [] : [Operand];
    }

    /// <summary>
    /// Name is the command text such as "sin" or "log"; Base is set only for a logarithm with an
    /// explicit base.
    /// </summary>
    private sealed record FunctionApplication(string Name, Expression Value, Expression? Base = null)
        : ScientificExpression
    {
        public override IEnumerable<Expression> Arguments =>
            Base is null ? [Value] : [Base, Value];
    }

    /// <summary>
    /// Limit of Value as Variable tends to Target.
    /// </summary>
    private sealed record LimitExpression(char Variable, Expression Target, Expression Value) : ScientificExpression
    {
        public override IEnumerable<Expression> Arguments =>
            [Target, Value];
    }

    /// <summary>
    /// Lower usually holds an equation such as i = 1; ScientificBraille relies on that shape.
    /// </summary>
    private sealed record SummationExpression(Expression Lower, Expression Upper, Expression Value) : ScientificExpression
    {
        public override IEnumerable<Expression> Arguments =>
            [Lower, Upper, Value];
    }

    /// <summary>
    /// Lower and Upper are both set or both null; ReadBounds enforces it for LaTeX and
    /// ReadScientific builds only those two shapes.
    /// </summary>
    private sealed record IntegralExpression(
        char Variable,
        Expression Value,
        Expression? Lower,
        Expression? Upper) : ScientificExpression
    {
        public override IEnumerable<Expression> Arguments =>
            Lower is null || Upper is null
                ? [Value]
                : [Lower, Upper, Value];
    }

    private sealed record InfinityExpression : ScientificExpression
    {
        public override IEnumerable<Expression> Arguments => [];
    }

    /// <summary>
    /// Precedence-climbing parser over a token list; used directly for linear text and for every
    /// LaTeX sequence and MathML row, so all three formats share its operator rules.
    /// </summary>
    private sealed class TokenParser
    {
        private List<Token> tokens;
        private int _index;
        private int _depth;

        public TokenParser(List<Token> tokens) =>
            this.tokens = tokens;

        /// <summary>
        /// Reading past the list yields "end", which has no precedence and therefore stops every
        /// parse loop.
        /// </summary>
        private string Current =>
            _index < tokens.Count
                ? tokens[_index].Kind
                : "end";

        private bool Accept(string p)
        {
            if (Current != p) return false;
            _index++;
            return true;
        }

        private void Expect(string p)
        {
            if (!Accept(p)) throw Fail(
                "parentesi o argomenti incompleti; atteso «" + p + "».");
        }

        /// <summary>
        /// Parses the whole token list and fails if anything is left. When allowLeadingRelation is
        /// true, a formula that starts with &lt;, &gt;, &lt;= or &gt;= becomes a ComparisonFragment
        /// instead of an error.
        /// </summary>
        public Expression ParseTopLevel(bool allowLeadingRelation = false)
        {
            // Only the four inequality signs may lead; "=" or "≠" at the start still fails in
            // ParseExpression.
            if (allowLeadingRelation && Current is "<" or ">" or "<=" or ">=")
            {
                string relation = tokens[_index++].Kind;
                if (Current == "end")
                    return new ComparisonFragment(relation, null);
                Expression threshold = ParseExpression();
                // The threshold must be the entire rest of the input and a plain number or a
                // fraction of two plain numbers: "< frac(3;4)" is accepted, while "< 3/4" (a
                // division) and "< -5" (a unary minus) are refused.
                if (Current != "end" ||
                    threshold is not NumberExpression and not FractionExpression
                    {
                        Numerator: NumberExpression,
                        Denominator: NumberExpression
                    })
                    throw Fail("per un confronto senza membro sinistro " +
                        "indicare un numero o una frazione numerica.");
                return new ComparisonFragment(relation, threshold);
            }
            var result = ParseExpression();
            if (Current != "end")
                throw Fail("elementi residui o operatore mancante.");
            return result;
        }

        /// <summary>
        /// Reads one operand, attaches script tokens, then keeps absorbing operators whose
        /// precedence is at least minimumPrecedence. Each level of recursion counts toward the
        /// 32-level limit, and the finally block undoes the count on every exit, including throws.
        /// </summary>
        private Expression ParseExpression(int minimumPrecedence = 0)
        {
            if (++_depth > MaximumMathMlDepth)
                throw Fail("annidamento oltre 32 livelli.");
            try
            {
                Expression left;
                // A leading sign binds at 35: tighter than products (30) but looser than powers
                // (40), so -2^2 parses as -(2^2) and -a*b as (-a)*b.
                if (Current is "+" or "-")
                {
                    string op = Current;
                    _index++;
                    left = new UnaryExpression(op, ParseExpression(35));
                }
                else if (Accept("("))
                {
                    left = new GroupExpression(ParseExpression());
                    Expect(")");
                }
                else if (Current == "atom") left = tokens[_index++].Atom!;
                else if (Current is "frac" or "sqrt" or "root")
                {
                    // frac and sqrt take one or two arguments in parentheses separated by ';';
                    // sqrt stops after the first argument.
                    string cmd = Current;
                    _index++;
                    Expect("(");
                    Expression first = ParseExpression();
                    Expression result;
                    if (cmd == "sqrt") result = new RootExpression(first);
                    else
                    {
                        Expect(";");
                        Expression second = ParseExpression();
                        // For root the first argument is the index and the second the radicand, so
                        // root(3;8) is the cube root of 8.
                        result = cmd == "frac"
                            ? new FractionExpression(first, second)
                            : new RootExpression(second, first);
                    }
                    Expect(")");
                    left = result;
                }
                else throw Fail(
                    "manca un numero, una lettera o una struttura supportata.");
                // Unicode superscript and subscript runs arrive as separate tokens after the
                // operand; at most one of each is allowed per base.
                Expression? sub = null, sup = null;
                while (Current is "sub" or "super")
                {
                    Token mark = tokens[_index++];
                    if (mark.Kind == "sub" && sub is null)
                        sub = mark.Atom;
                    else if (mark.Kind == "super" && sup is null)
                        sup = mark.Atom;
                    else throw Fail(
                        "apice o pedice duplicato sulla stessa base.");
                }
                // A subscript, with or without a superscript, goes through MakeScripts and its
                // simple-index rule; a lone superscript becomes an ordinary power with no such
                // rule.
                if (sub is not null)
                    left = MakeScripts(left, sub, sup);
                else if (sup is not null)
                    left = new PowerExpression(left, sup);
                while (true)
                {
                    string op = Current;
                    // Relations and most set operators bind at 10, + - and ∪ at 20, * / : and ∩ at
                    // 30, ^ and _ at 40; any other kind, including ")", ";" and "end", gets -1 and
                    // ends the loop.
                    int prec = op switch
                    {
                        "!=" or "<=" or ">=" or "<" or "=" or ">" => 10,
                        "+" or "-" => 20,
                        "*" or "/" or ":" => 30,
                        "^" or "_" => 40,
                        _ => IsSetOperator(op) ? op == "∪" ? 20 : op == "∩" ? 30 : 10 : -1
                    };
                    // An operand token right after an operand means implicit multiplication, with
                    // the same precedence as *; the adjacent token is not consumed here because it
                    // starts the right operand.
                    bool adjacent = op is "atom" or "(" or "sqrt" or "frac" or "root";
                    if (adjacent)
                    {
                        // An operator-only derivative followed directly by another operand, as can
                        // happen in a MathML row, is refused rather than read as a product.
                        if (left is DerivativeExpression adjacentDerivative &&
                            adjacentDerivative.Operand is null)
                            throw Fail(
                                "raggruppare esplicitamente la funzione " +
                                "a cui si applica la derivata.");
                        // A single letter followed by parentheses, written as "(" in linear text
                        // or as a group atom from LaTeX, looks like f(x) and is refused; the
                        // message asks for an explicit *.
                        if (left is VariableExpression && (op == "(" ||
                            tokens[_index].Atom is GroupExpression))
                            throw Fail(
                                "applicazione di funzione non supportata; " +
                                "indicare * se si intende un prodotto.");
                        // Two numbers side by side, such as "1 000", are refused because a
                        // thousands separator cannot be told apart from a product.
                        if (left is NumberExpression && _index < tokens.Count &&
                            tokens[_index].Atom is NumberExpression)
                            throw Fail("numeri adiacenti ambigui: indicare un operatore; i separatori delle migliaia non sono riconosciuti.");
                        op = "implicit"; prec = 30;
                    }
                    // Stopping here hands the operator back to the caller that has the lower
                    // minimum, which gives left-to-right grouping: in a-b-c the right operand of
                    // the first "-" is parsed at 21 and stops before the second "-".
                    if (prec < minimumPrecedence) break;
                    if (!adjacent) _index++;
                    // Only ^ passes its own precedence, so 2^3^2 groups as 2^(3^2); every other
                    // operator passes one more and groups to the left.
                    Expression right = ParseExpression(op == "^" ? prec : prec + 1);
                    // An ASCII "_" makes a subscript from the unwrapped right side; "^" after a
                    // subscripted base merges both into one ScriptsExpression (x_1^2), otherwise
                    // it makes a power; everything else becomes a binary node.
                    left = op == "_"
                        ? MakeScripts(left, Unwrap(right))
                        : op == "^"
                            ? left is SubscriptExpression source
                                ? MakeScripts(
                                    source.Base,
                                    source.Index,
                                    Unwrap(right))
                                : new PowerExpression(left, right)
                        : new BinaryExpression(op, left, right);
                }
                return left;
            } finally { _depth--; }
        }
    }

    /// <summary>
    /// Exact fraction kept reduced, with a positive denominator and zero stored as 0/1; every value
    /// must come from Create to keep those rules.
    /// </summary>
    private readonly record struct Rational(BigInteger Top, BigInteger Bottom)
    {
        public static Rational Create(BigInteger p, BigInteger q)
        {
            // Zero denominators are refused here; Combine also checks division by zero before
            // calling.
            if (q.IsZero) throw new ArithmeticException("Divisione per zero.");
            if (p.IsZero) return new Rational(BigInteger.Zero, BigInteger.One);
            if (q.Sign < 0) { p = -p; q = -q; }
            BigInteger d = BigInteger.GreatestCommonDivisor(p, q);
            p /= d; q /= d;
            // After reduction, a numerator or denominator over 2048 bits stops the calculation, so
            // values cannot grow without bound across repeated operations.
            if (p.GetBitLength() > 2048L || q.GetBitLength() > 2048L)
                throw new ArithmeticException(
                    "Valore esatto troppo grande per questo foglio.");
            return new Rational(p, q);
        }
        /// <summary>
        /// Shifts numerator and denominator down to at most 52 significant bits so each fits a
        /// double exactly, divides, then scales by 2 to the power of the removed bit difference.
        /// For a 100-bit numerator and a 10-bit denominator that is n = 48 and d = 0, so the
        /// quotient is multiplied by 2^48.
        /// </summary>
        public double ToDouble()
        {
            if (Top.IsZero) return 0;
            int n = Math.Max(0, (int)Top.GetBitLength() - 52);
            int d = Math.Max(0, (int)Bottom.GetBitLength() - 52);
            return Math.ScaleB((double)(BigInteger.Abs(Top) >> n) /
                (double)(Bottom >> d), n - d) * Top.Sign;
        }
    }

    /// <summary>
    /// A worksheet value that is either exact (Precise set) or approximate (Precise null,
    /// Approximation used).
    /// </summary>
    private readonly record struct WorksheetNumber(
        Rational? Precise,
        double Approximation)
    {
        /// <summary>
        /// Value converts the exact fraction when there is one; any non-finite result throws
        /// instead of being returned.
        /// </summary>
        public double Value => EnsureFinite(Precise?.ToDouble() ?? Approximation);
        public bool IsZero => Precise?.Top.IsZero ??
            Approximation == 0;
    }

    /// <summary>
    /// Character-level reader for one LaTeX formula. It turns each sequence of operands and
    /// operators into tokens and hands them to TokenParser, while commands such as \frac, \sum or
    /// \int are parsed here into expression atoms.
    /// </summary>
    private sealed class LatexParser
    {
        private string text;
        private int _index;
        private int _depth;
        /// <summary>
        /// _elements counts every token read in the whole document and is never reset, so the 512
        /// limit covers all nested sequences together.
        /// </summary>
        private int _elements;
        public LatexParser(string text) => this.text = text;

        /// <summary>
        /// Returns '\0' past the end, which ParseSequence uses as its closing marker for "up to the
        /// end of the text".
        /// </summary>
        private char Current =>
            _index < text.Length ? text[_index] : '\0';

        public Expression ParseDocument()
        {
            Expression result = ParseSequence(topLevel: true);
            if (_index != text.Length) throw Error("testo residuo dopo la formula");
            return result;
        }
        /// <summary>
        /// Reads tokens until its stop condition and parses them with TokenParser. closing names
        /// the delimiter that ends this sequence ('\0' means end of text); right waits for \right);
        /// environment stops at a matrix cell or row boundary; integrand stops before a
        /// differential such as dx.
        /// </summary>
        private Expression ParseSequence(char closing = '\0',
            bool right = false, bool environment = false,
            bool integrand = false, bool topLevel = false)
        {
            if (++_depth > MaximumMathMlDepth)
                throw Error("annidamento oltre 32 livelli");
            try
            {
                var tokens = new List<Token>();
                while (true)
                {
                    int before = _index;
                    SkipSpace();
                    // An integrand stops only after at least one token and only when the next
                    // thing is a differential preceded by space or a spacing command, by ')' or
                    // '}', or by \mathrm. The differential is only peeked here and read later by
                    // the \int case. Without such a separation, "xdx" is read as three factors and
                    // the integral then fails for lack of a differential.
                    if (integrand && tokens.Count > 0 &&
                        (before != _index ||
                            _index > 0 &&
                                text[_index - 1]
                                    is ')' or '}' ||
                            AtCommand("mathrm")) &&
                        TryReadDifferential(out _, false) ||
                        environment &&
                        (Current == '&' || AtMatrixRowBreak ||
                            AtCommand("end")))
                        break;
                    // Inside \left( the sequence ends only at \right followed by ')'.
                    if (right && AtCommand("right")) {
                        ReadCommand();
                        Expect(')');
                        break;
                    }
                    // For '\0' the sequence ends only at the end of the text; for a real delimiter
                    // the delimiter is consumed.
                    if (!right && Current == closing &&
                        (closing != '\0' || _index == text.Length)) {
                        if (closing == '\0') break;
                        _index++; break;
                    }
                    // Reaching the end while a delimiter is still open is an error.
                    if (_index == text.Length)
                        throw Error("manca il delimitatore di chiusura");
                    if (++_elements > 512)
                        throw Error("oltre 512 elementi");
                    // A command that maps to an operator (\cdot, \leq, \in, …) becomes a token;
                    // any other command is rewound to its backslash so ParseScripted reads it as
                    // an operand.
                    if (Current == '\\') {
                        int after = _index;
                        string? c = CommandOperator(ReadCommand());
                        if (c is not null) { tokens.Add(new(c)); continue; }
                        _index = after;
                    }
                    else if (Current is '+' or '-' or '*' or '/' or ':' or
                        '<' or '=' or '>' or '·' or '×' or '÷' or '−' or
                        '∙' or '≠' or '≤' or '≥' ||
                        IsSetOperator(Current.ToString()))
                    {
                        string op = Current.ToString();
                        _index++;
                        // "<=" and ">=" typed as two characters are merged into one operator.
                        if (Current == '=' && op is "<" or ">")
                        {
                            op += "=";
                            _index++;
                        }
                        // Tokenize maps the Unicode signs (·, ×, −, ≤, …) to the same token kinds
                        // that linear text uses; each of these characters yields exactly one
                        // token.
                        tokens.Add(Tokenize(op).Single());
                        continue;
                    }
                    tokens.Add(new("atom", ParseScripted()));
                }
                // Only the document-level sequence may start with a relation sign.
                return new TokenParser(tokens).ParseTopLevel(topLevel);
            } finally { _depth--; }
        }

        /// <summary>
        /// Reads one operand and, unless single is true, any ^ and _ scripts after it. single mode
        /// returns just the operand, which is how script operands and parenthesized function
        /// arguments are read.
        /// </summary>
        private Expression ParseScripted(bool single = false)
        {
            if (++_depth > MaximumMathMlDepth)
                throw Error("annidamento oltre 32 livelli");
            try
            {
                Expression left = ParsePrimary(single);
                if (single) return left;
                Expression? sub = null, sup = null;
                while (true)
                {
                    int before = _index;
                    SkipSpace();
                    // When no script follows, the index goes back to before the skipped spaces, so
                    // ParseSequence can still see that space and use it to spot an integral's
                    // differential.
                    if (Current is not ('^' or '_')) { _index = before; break; }
                    char mark = Current;
                    _index++;
                    SkipSpace();
                    // Each script operand is read in single mode: one digit, one letter, one
                    // command or one braced group, so x^{12} needs braces.
                    Expression operand = ParseScripted(single: true);
                    if (mark == '_') { if (sub is not null) throw Error("pedice duplicato"); sub = operand; continue; }
                    if (sup is not null) throw Error("esponente duplicato");
                    sup = operand;
                }
                // Same rule as TokenParser: a subscript goes through MakeScripts together with any
                // superscript, and a lone superscript makes a power.
                return sub is not null ? MakeScripts(left, sub, sup) : sup is not null ? new PowerExpression(left, sup) : left;
            } finally { _depth--; }
        }

        private Expression ParsePrimary(bool single = false)
        {
            // Braces group without leaving a GroupExpression, so {a+b} is the bare sum, while
            // parentheses keep a GroupExpression that reappears in the output.
            if (Accept('{')) return ParseSequence('}');
            if (Accept('(')) return new GroupExpression(ParseSequence(')'));
            if (Accept('∅')) return new EmptySetExpression();
            if (Accept('∞')) return new InfinityExpression();
            // Outside single mode a number takes all its digits and one decimal part; in single
            // mode a second digit or a separator is refused, so x^12 asks for x^{12}.
            if (char.IsAsciiDigit(Current))
            {
                int start = _index++;
                if (!single)
                {
                    while (char.IsAsciiDigit(Current)) _index++;
                    if (Current is ',' or '.') { _index++;
                        while (char.IsAsciiDigit(Current)) _index++; }
                }
                else if (char.IsAsciiDigit(Current) || Current is ',' or '.')
                    throw Error("usa le parentesi graffe per un indice o esponente con più caratteri");
                // Tokenize normalizes '.' to ',', enforces the 128-character cap and refuses a
                // separator with no digits after it, such as "3.".
                string number = text[start.._index];
                return Tokenize(number).Single().Atom!;
            }
            // Each letter is a separate variable, so "xy" becomes two atoms and then an implicit
            // product.
            if (IsMathLetter(Current))
                return new VariableExpression(text[_index++]);
            if (Current != '\\') throw Error("atteso un numero, una lettera o un comando matematico supportato");
            string command = ReadCommand();
            switch (command)
            {
            // MakeFraction may turn \frac{d}{dx} or \frac{dy}{dx} into a derivative instead of a
            // fraction.
            case "frac": case "dfrac": case "tfrac": case "nicefrac":
            {
                Expression fraction = MakeFraction(ReadBraced(), ReadBraced());
                // An operator-only derivative absorbs the argument that follows it, so
                // \frac{d}{dx} f becomes the derivative of f.
                if (fraction is DerivativeExpression { Operand: null } derivative)
                {
                    SkipSpace();
                    if (StartsArgument())
                        return derivative with { Operand = ReadArgument() };
                }
                return fraction;
            }
            case "sqrt":
            {
                // An optional [index] comes before the radicand: \sqrt[3]{8}.
                SkipSpace(); Expression? index = Accept('[') ? ParseSequence(']') : null;
                return new RootExpression(ReadBraced(), index);
            }
            case "left":
                // Only a parenthesis may follow \left; the sequence is read in right mode and kept
                // as a GroupExpression.
                Expect('('); return new GroupExpression(ParseSequence(')', true));
            case "emptyset": case "varnothing": return new EmptySetExpression();
            // \mathrm is accepted only around the single letter d, which is then read as the
            // variable d.
            case "mathrm":
                if (ReadBraced() is VariableExpression {
                    Value: 'd'
                })
                    return new VariableExpression('d');
                throw Error("testo o simbolo in \\mathrm non supportato in questo profilo");
            case "partial": throw Error("derivate parziali fuori dal repertorio");
            case "begin": return ParseEnvironment();
            case "infty": return new InfinityExpression();
            case "lim": return ParseLimit();
            case "sum":
            {
                // A sum requires both bounds, so the null-forgiving accesses below cannot see
                // null.
                var sum = ReadBounds(true);
                return new SummationExpression(sum.Lower!, sum.Upper!, ReadArgument());
            }
            case "int":
            {
                var integral = ReadBounds(false);
                // The integrand is read in integrand mode so it stops before the differential; the
                // differential is then read for real, and its absence is an error.
                var value = ParseSequence('\0', false, false, true);
                if (!TryReadDifferential(out char variable, true))
                    throw Error("indica il differenziale, per esempio \\,dx");
                return new IntegralExpression(variable, value, integral.Lower,
                    integral.Upper);
            }
            case "log": case "sin": case "cos": case "tan": case "exp": case "ln":
            {
                SkipSpace();
                // Only \log may take a base, written as _ followed by one script operand, for
                // example \log_{10}.
                Expression? baseExpression =
                    command == "log" && Accept('_') ? ReadScript() : null;
                // Functions read their argument in grouped mode: "\sin(x)^2" takes (x) as the
                // argument and squares the function, while "\sin x^2" takes x^2 as the argument.
                return new FunctionApplication(command, ReadArgument(true), baseExpression);
            }
            default:
            {
                // The command is looked up in lowercase, then accepted as written in lowercase or
                // as one of the listed capitalized names, whose first letter selects the uppercase
                // Greek character: \Pi gives Π, while \Alpha is refused.
                int greek = Array.IndexOf(GreekCommands,
                    command.ToLowerInvariant());
                if (greek >= 0 && (command == GreekCommands[greek] ||
                    command is "Gamma" or "Delta" or "Theta" or
                        "Sigma" or "Omega" or "Lambda" or "Xi" or
                        "Pi" or "Upsilon" or "Phi" or "Psi"))
                {
                    return new VariableExpression(char.IsAsciiLetterUpper(command[0])
                        ? char.ToUpperInvariant(Greek[greek])
                        : Greek[greek]);
                }
                throw Error($"comando \\{command} fuori dal repertorio. Usa una formula singola con i comandi indicati");
            }
            }
        }

        /// <summary>
        /// Reads one script operand after optional spaces.
        /// </summary>
        private Expression ReadScript()
        {
            SkipSpace();
            return ParseScripted(true);
        }

        /// <summary>
        /// Reads a function or operator argument. When the argument is not in parentheses or
        /// braces, anything that could start a second argument is refused, so "\sin x y" must be
        /// rewritten with parentheses or \cdot.
        /// </summary>
        private Expression ReadArgument(bool grouped = false)
        {
            SkipSpace();
            // \left also counts as a parenthesized start.
            bool parentheses = Current is '(' or '{' || AtCommand("left");
            if (!StartsArgument())
                throw Error("manca l’argomento della funzione; " +
                    "racchiudilo tra parentesi o graffe");
            Expression result = ParseScripted(grouped && parentheses);
            int afterArgument = _index;
            SkipSpace();
            if (!parentheses && StartsArgument())
                throw Error("argomento ambiguo: racchiudilo tra " +
                    "parentesi o graffe, oppure scrivi il " +
                    "prodotto con \\cdot");
            // Trailing spaces are left unread for the same reason as in ParseScripted.
            _index = afterArgument;
            return result;
        }

        /// <summary>
        /// Looks ahead without consuming input: an argument may start with a bracket, ∅, ∞, a
        /// digit, a letter or any command that is not an operator; \end, \right and a row break
        /// never start one.
        /// </summary>
        private bool StartsArgument()
        {
            if (Current is '(' or '{' or '∅' or '∞' ||
                char.IsAsciiDigit(Current) ||
                IsMathLetter(Current))
                return true;
            if (Current != '\\' || AtMatrixRowBreak ||
                AtCommand("end") || AtCommand("right")) return false;
            int before = _index;
            string command = ReadCommand();
            _index = before;
            return CommandOperator(command) is null;
        }

        /// <summary>
        /// Reads any mix of _ and ^ bounds in either order. Duplicates fail; one bound without the
        /// other always fails, and no bounds fail when require is true.
        /// </summary>
        private (Expression? Lower, Expression? Upper) ReadBounds(bool require)
        {
            Expression? lower = null, upper = null;
            SkipSpace();
            while (Current is '^' or '_')
            {
                char mark = Current; _index++;
                Expression operand = ReadScript();
                if (mark == '_')
                {
                    if (lower is not null)
                        throw Error("estremo inferiore duplicato");
                    lower = operand;
                }
                else
                {
                    if (upper is not null)
                        throw Error("estremo superiore duplicato");
                    upper = operand;
                }
                SkipSpace();
            }
            if ((lower is null) != (upper is null) ||
                require && lower is null)
                throw Error("indica sia l’estremo inferiore sia quello superiore");
            return (lower, upper);
        }

        /// <summary>
        /// Expects \lim_{variable \to target}; → can be typed directly or written as \to or
        /// \rightarrow, and the expression after the braces is read as the limit's argument.
        /// </summary>
        private Expression ParseLimit()
        {
            Expect('_');
            Expect('{');
            SkipSpace();
            if (ParseScripted(true) is not VariableExpression variable)
                throw Error("indica una variabile per il limite");
            SkipSpace();
            if (!Accept('→'))
            {
                if (!AtCommand("to") && !AtCommand("rightarrow"))
                    throw Error("indica verso dove tende la variabile con \\to");
                ReadCommand();
            }
            Expression limit = ParseSequence('}');
            return new LimitExpression(variable.Value, limit, ReadArgument());
        }

        /// <summary>
        /// Recognizes d or \mathrm{d}, optional space, then one letter not followed by a script or
        /// another argument, so "dx" matches and "dx^2" does not. With commit false the position is
        /// always restored, which turns the method into a look-ahead; with commit true a successful
        /// read leaves the index right after the variable.
        /// </summary>
        private bool TryReadDifferential(out char variable, bool commit)
        {
            variable = '\0';
            int before = _index;
            bool success = false;
            try
            {
                if (!Accept('d'))
                {
                    if (!text.AsSpan(_index).StartsWith("\\mathrm{d}", StringComparison.Ordinal))
                        return false;
                    _index += "\\mathrm{d}".Length;
                }
                SkipSpace();
                if (!IsMathLetter(Current))
                    return false;
                char candidate = Current;
                _index++;
                int afterVariable = _index;
                SkipSpace();
                if (Current is '^' or '_' || StartsArgument())
                    return false;
                variable = candidate;
                success = true;
                _index = afterVariable;
                return true;
            }
            finally
            {
                // The finally block restores the position on every failing return as well as on
                // look-ahead, so callers never see a partial read.
                if (!success || !commit)
                    _index = before;
            }
        }

        /// <summary>
        /// Two backslashes in a row end a matrix row.
        /// </summary>
        private bool AtMatrixRowBreak =>
            text.AsSpan(_index).StartsWith("\\\\", StringComparison.Ordinal);

        /// <summary>
        /// Reads a matrix after \begin, whose name selects the brackets: matrix has none, pmatrix
        /// (), bmatrix [], Bmatrix {}. Cells are read as environment-mode sequences until &amp;, a
        /// row break or \end.
        /// </summary>
        private Expression ParseEnvironment()
        {
            string env = ReadEnvironmentName();
            var delimiters = env switch { "matrix" => ("", ""), "pmatrix" => ("(", ")"), "bmatrix" => ("[", "]"), "Bmatrix" => ("{", "}"), _ => throw Error("ambiente matematico " + env + " fuori dal repertorio") };
            string opening = delimiters.Item1, closing = delimiters.Item2;
            var rows = new List<Expression[]>();
            var row = new List<Expression>();
            while (true)
            {
                row.Add(ParseSequence('\0', false, true));
                // These checks stop runaway input early; MakeMatrix repeats the full size and
                // shape checks.
                if (row.Count > 16) throw Error("matrice oltre 16 colonne");
                if (Accept('&')) continue;
                rows.Add(row.ToArray());
                if (rows.Count > 16) throw Error("matrice oltre 16 righe");
                // A row break just before \end closes the matrix instead of starting an empty row.
                if (AtMatrixRowBreak)
                {
                    _index += 2; SkipSpace();
                    if (AtCommand("end"))
                    {
                        ReadCommand();
                        // The name after \end must match the name after \begin.
                        if (ReadEnvironmentName() != env) throw Error("ambiente matrice chiuso con un nome diverso");
                        return MakeMatrix(rows, opening, closing);
                    }
                    row = new();
                    continue;
                }
                if (!AtCommand("end")) throw Error("ambiente matrice senza chiusura");
                ReadCommand();
                if (ReadEnvironmentName() != env) throw Error("ambiente matrice chiuso con un nome diverso");
                return MakeMatrix(rows, opening, closing);
            }
        }

        /// <summary>
        /// Environment names are ASCII letters only.
        /// </summary>
        private string ReadEnvironmentName()
        {
            Expect('{'); int start = _index;
            while (char.IsAsciiLetter(Current)) _index++;
            string result = text[start.._index];
            if (result.Length == 0 || !Accept('}')) throw Error("nome di ambiente non valido");
            return result;
        }

        private Expression ReadBraced()
        {
            Expect('{');
            return ParseSequence('}');
        }

        /// <summary>
        /// Maps LaTeX operator commands to the token kinds of linear text; null means the command
        /// is not an operator.
        /// </summary>
        private static string? CommandOperator(string c) => c switch { "times" or "cdot" => "*", "div" => "/", "leq" or "le" => "<=", "geq" or "ge" => ">=",
            "neq" or "ne" => "!=", "in" => "∈", "notin" => "∉", "cup" => "∪", "cap" => "∩", "subset" => "⊂",
            "supset" => "⊃", "subseteq" => "⊆", "supseteq" => "⊇", _ => null };

        /// <summary>
        /// Matches a backslash, the exact name and then a non-letter or the end, so AtCommand("in")
        /// does not match \int.
        /// </summary>
        private bool AtCommand(string p)
        {
            var rest = text.AsSpan(_index);
            return rest.Length > p.Length && rest[0] == '\\' &&
                rest[1..].StartsWith(p, StringComparison.Ordinal) &&
                (rest.Length == p.Length + 1 ||
                    !char.IsAsciiLetter(rest[p.Length + 1]));
        }

        /// <summary>
        /// Skips the backslash and reads the letters of the name; a backslash followed by a
        /// non-letter yields that one character as the name (for example "," or a second
        /// backslash), and a trailing backslash is an error.
        /// </summary>
        private string ReadCommand()
        {
            _index++; int start = _index;
            while (char.IsAsciiLetter(Current)) _index++;
            if (start == _index)
            {
                if (_index == text.Length) throw Error("comando finale incompleto");
                _index++;
            }
            return text[start.._index];
        }

        /// <summary>
        /// Skips whitespace and the spacing commands \quad, \qquad, "\ ", \!, \, \: and \;; any
        /// other command is left untouched.
        /// </summary>
        private void SkipSpace()
        {
            while (_index < text.Length)
            {
                if (char.IsWhiteSpace(Current))
                {
                    _index++;
                    continue;
                }
                if (Current != '\\') return;
                int saved = _index;
                if (ReadCommand() is not ("quad" or "qquad" or " " or "!" or "," or ":" or ";"))
                {
                    _index = saved;
                    return;
                }
            }
        }

        private bool Accept(char p)
        {
            if (Current != p) return false;
            _index++;
            return true;
        }

        /// <summary>
        /// Unlike Accept, Expect skips spaces first.
        /// </summary>
        private void Expect(char p)
        {
            SkipSpace();
            if (!Accept(p)) throw Error($"atteso «{p}»");
        }

        /// <summary>
        /// Positions in messages are 1-based.
        /// </summary>
        private BraillePreparationException Error(string p) => Fail($"LaTeX, posizione {_index + 1}. {p}.");

        /// <summary>
        /// Same order as the Greek table, so an index found here selects the matching Greek
        /// character.
        /// </summary>
        private static readonly string[] GreekCommands =
            [.. "alpha beta gamma delta epsilon zeta eta theta iota kappa lambda mu nu xi omicron pi rho sigma tau upsilon phi chi psi omega".Split(' ')];
    }

    /// <summary>
    /// Splits linear text into tokens: numbers, single letters, ∅, operators and the keywords frac,
    /// sqrt and root. The LaTeX and MathML readers also use it to normalize numbers and operator
    /// symbols. More than 512 tokens is an error.
    /// </summary>
    private static List<Token> Tokenize(string raw)
    {
        var result = new List<Token>();
        int index = 0;
        while (index < raw.Length)
        {
            char symbol = raw[index];
            if (symbol is ' ' or '\t' or '\n' or '\r' or '\v' or '\f') { index++; continue; }
            // A run of Unicode superscript or subscript characters, as read by the shared script
            // helper, becomes one "super" or "sub" token whose atom is an unsigned number of up to
            // 128 digits or one letter, optionally with a leading sign.
            if (global::CompoundFile.ScriptSpeaker.TryReadScriptRun(raw, ref index, out bool superscript, out string? digits))
            {
                var span = digits.AsSpan();
                // Both a leading '+' and '−' are peeled off; the sign becomes a UnaryExpression,
                // so MakeScripts later refuses a signed index.
                bool negative = span[0] is '+' or '−';
                if (negative) span = span[1..];
                Expression superAtom;
                if (span.Length is > 0 and <= 128 && !span.ContainsAnyExceptInRange('0', '9'))
                    superAtom = new NumberExpression(span.ToString());
                else if (!negative && span.Length == 1 && IsMathLetter(span[0]))
                    superAtom = new VariableExpression(span[0]);
                else throw Fail("apice o pedice Unicode non interpretabile: usa una formula con raggruppamento esplicito.");
                if (negative) superAtom = new UnaryExpression(digits![0] == '−' ? "-" : "+", superAtom);
                result.Add(new(superscript ? "super" : "sub", superAtom));
            }
            else if (char.IsAsciiDigit(symbol))
            {
                // Digits, then an optional '.' or ',' with at least one digit after it; '.'
                // becomes ',' so "3.14" and "3,14" give the same NumberExpression.
                int start = index++;
                while (index < raw.Length && char.IsAsciiDigit(raw[index]))
                    index++;
                if (index < raw.Length &&
                    raw[index] is ',' or '.')
                {
                    index++;
                    int decimals = index;
                    while (index < raw.Length &&
                        char.IsAsciiDigit(raw[index]))
                        index++;
                    if (index == decimals)
                        throw Fail("separatore decimale senza cifre.");
                }
                string n = raw[start..index].Replace('.', ',');
                if (n.Length > 128)
                    throw Fail("numero oltre 128 caratteri.");
                result.Add(new("atom", new NumberExpression(n)));
            }
            else if (char.IsAsciiLetter(symbol))
            {
                // A run of letters is a variable only when it has one letter; otherwise it must be
                // a keyword, so "ab" fails and "a b" is an implicit product.
                int start = index++;
                while (index < raw.Length && char.IsAsciiLetter(raw[index])) index++;
                string identifier = raw[start..index];
                if (identifier.Length == 1) result.Add(new("atom", new VariableExpression(symbol)));
                else if (identifier is "frac" or "sqrt" or "root") result.Add(new(identifier, null));
                else throw Fail("identificatore «" + identifier + "» non supportato. Usare lettere singole e * per il prodotto.");
            }
            else if (IsMathLetter(symbol)) { result.Add(new("atom", new VariableExpression(symbol))); index++; }
            else if (symbol is '∅') { result.Add(new("atom", new EmptySetExpression())); index++; }
            else
            {
                // Maps Unicode operators to their ASCII kinds (− to -, ·, × and ∙ to *, ÷ to /, ≤,
                // ≥ and ≠ to their two-character forms); any other character keeps its own text.
                string mathmlKind = symbol switch { '−' => "-", '·' or '×' or '∙' => "*", '÷' => "/", '≤' => "<=", '≥' => ">=", '≠' => "!=", _ => symbol.ToString() };
                index++;
                // A following '=' completes <=, >= and !=; "!" alone is then refused by the list
                // below.
                if (index < raw.Length && raw[index] == '=' &&
                    mathmlKind is "<" or ">" or "!")
                {
                    mathmlKind += "=";
                    index++;
                }
                // Anything not in the list is refused, and the message gives the character's code
                // point in hexadecimal.
                if (mathmlKind is not ("!=" or "<=" or ">=" or "(" or ")" or "*" or
                    "+" or "-" or "/" or ":" or ";" or "<" or "=" or ">" or "^" or "_")
                    && !IsSetOperator(mathmlKind))
                    throw Fail($"simbolo U+{(int)symbol:X4} non supportato.");
                result.Add(new(mathmlKind));
            }
            if (result.Count > 512) throw Fail("oltre 512 elementi.");
        }
        return result;
    }

    /// <summary>
    /// Reads MathML in two passes with the same restrictive settings: a streaming scan that fails
    /// on excessive depth before any tree is built, then a load into XDocument that is checked for
    /// element count and depth and converted by ReadElement.
    /// </summary>
    private static Expression ParseMathMl(string source)
    {
        try
        {
            // DTDs are refused and no resolver is set, so external declarations cannot be loaded;
            // the character limit matches the linear input bound.
            var preflight = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumInputLength
            };
            using (var scan = XmlReader.Create(
                new StringReader(source), preflight))
            {
                while (scan.Read())
                    if (scan.Depth > MaximumMathMlDepth)
                        throw Fail("MathML oltre 32 livelli.");
            }
            // A second reader is needed because the first one has already been consumed by the
            // scan.
            using var reader = XmlReader.Create(
                new StringReader(source), preflight);
            XElement? root = XDocument.Load(reader).Root;
            // Only the local name is compared here; ReadElement then checks the namespace.
            if (root is null || root.Name.LocalName != "math")
                throw Fail("radice MathML math richiesta.");
            CheckMathMlLimits(root);
            return ReadElement(root, true);
        }
        catch (XmlException ex)
        {
            // XML errors, including a refused DTD, are reported as a preparation error; the Fail
            // exceptions thrown above are of another type and pass through unchanged.
            throw new BraillePreparationException(
                "MathML non valido o con dichiarazioni esterne non consentite.", ex);
        }
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion, counting elements against the
    /// 2048 cap and tracking depth from 0 at the root.
    /// </summary>
    private static void CheckMathMlLimits(XElement p)
    {
        var stack = new Stack<(XElement Element, int Depth)>();
        stack.Push((p, 0));
        int count = 0;
        while (stack.Count > 0)
        {
            (XElement element, int depth) = stack.Pop();
            if (++count > MaximumMathMlElements)
                throw Fail("MathML oltre 2.048 elementi.");
            // Text directly inside an element at depth 32 is refused as well, which matches the
            // streaming scan where such text sits one level deeper.
            if (depth > MaximumMathMlDepth ||
                depth == MaximumMathMlDepth && element.Nodes().OfType<XText>().Any())
                throw Fail("MathML oltre 32 livelli.");
            foreach (XElement child in element.Elements())
                stack.Push((child, depth + 1));
        }
    }

    private static Expression ReadElement(XElement element) => ReadElement(element, false);

    /// <summary>
    /// Converts one MathML element into an Expression. Analysis shapes are tried first, then token
    /// and layout elements; allowTextRow is true only for the root and its single mrow, where a
    /// leading relation is allowed.
    /// </summary>
    private static Expression ReadElement(XElement element, bool allowTextRow)
    {
        if (element.Name.Namespace != XNamespace.None && element.Name.Namespace != MathNs)
            throw Fail("namespace MathML non riconosciuto.");
        // Only namespace declarations are allowed, plus display="block" or "inline" on a math
        // element; any other attribute is refused.
        foreach (XAttribute attribute in element.Attributes())
        {
            bool isMathRoot =
                element.Name.LocalName == "math" &&
                attribute.Name == "display" &&
                attribute.Value is "block" or "inline";
            if (!attribute.IsNamespaceDeclaration && !isMathRoot)
                throw Fail("attributo MathML non supportato: " +
                    attribute.Name.LocalName + ".");
        }

        XElement[] children = element.Elements().ToArray();
        // An element with child elements may not also hold text other than whitespace.
        if (children.Length > 0 &&
            element.Nodes().OfType<XText>().Any(text =>
                !string.IsNullOrWhiteSpace(text.Value)))
            throw Fail("testo misto MathML non supportato.");
        // ReadScientific returns null when the element is not an analysis shape, and throws when
        // it only partly matches one.
        if (ReadScientific(element, children) is { } scientific)
            return scientific;

        switch (element.Name.LocalName)
        {
        case "mn":
            if (children.Length != 0)
                throw Fail("mn deve contenere soltanto un numero.");
            // The content must tokenize to exactly one number: "3.5" becomes 3,5, while "-3" or "1
            // 000" give two tokens and fail.
            var numberTokens = Tokenize(element.Value.Trim());
            if (numberTokens.Count == 1 &&
                numberTokens[0].Atom is NumberExpression number)
                return number;
            throw Fail("mn richiede un numero non segnato; " +
                "usare mo per il segno.");
        case "mi":
            // mi holds one Latin or Greek letter, or ∅; function names such as "sin" are accepted
            // only inside the function shapes that ReadScientific recognizes.
            if (children.Length == 0 &&
                element.Value.Trim() is { Length: 1 } variable &&
                IsMathLetter(variable[0]))
                return new VariableExpression(variable[0]);
            if (children.Length == 0 &&
                element.Value.Trim() == "∅")
                return new EmptySetExpression();
            throw Fail("mi richiede una lettera latina o greca singola, oppure ∅.");
        case "mfrac":
            if (children.Length != 2)
                throw Fail("mfrac richiede due argomenti.");
            // Fractions go through MakeFraction, so d over d x becomes a derivative.
            return MakeFraction(ReadElement(children[0]), ReadElement(children[1]));
        case "msub":
            if (children.Length != 2)
                throw Fail("msub richiede due argomenti.");
            // The index is unwrapped before the simple-index check, so a parenthesized 1 is still
            // accepted.
            return MakeScripts(ReadElement(children[0]), Unwrap(ReadElement(children[1])));
        case "msubsup":
            if (children.Length != 3)
                throw Fail("msubsup richiede tre argomenti.");
            return MakeScripts(
                ReadElement(children[0]),
                Unwrap(ReadElement(children[1])),
                Unwrap(ReadElement(children[2])));
        // Unlike msub, msup places no limit on its exponent.
        case "msup":
            if (children.Length != 2)
                throw Fail("msup richiede due argomenti.");
            return new PowerExpression(ReadElement(children[0]), ReadElement(children[1]));
        // Several children of msqrt are read as one row.
        case "msqrt":
            if (children.Length == 0)
                throw Fail("msqrt vuoto.");
            return new RootExpression(ReadRow(children));
        // MathML order is radicand first, index second; RootExpression takes them in the same
        // order.
        case "mroot":
            if (children.Length != 2)
                throw Fail("mroot richiede radicando e indice.");
            return new RootExpression(ReadElement(children[0]), ReadElement(children[1]));
        case "math":
        case "mrow":
            if (children.Length == 0)
                throw Fail("riga MathML vuota.");
            // A math root whose only child is an mrow passes the leading-relation permission into
            // that mrow.
            if (allowTextRow && children is
                    { Length: 1 } single &&
                single[0].Name.LocalName == "mrow")
                return ReadElement(single[0], true);
            return ReadRow(children, allowTextRow);
        default:
            throw Fail("elemento MathML non supportato: " +
                element.Name.LocalName + ".");
        }
    }

    /// <summary>
    /// Turns a row of MathML elements into tokens: each non-mo child becomes an atom and each mo an
    /// operator token, then TokenParser combines them. Atoms side by side therefore become implicit
    /// products, and mo parentheses rebuild GroupExpression nodes.
    /// </summary>
    private static Expression ReadRow(XElement[] p, bool allowSingleText = false)
    {
        var tokens = new List<Token>();
        foreach (var child in p)
        {
            // An mo holding ∅ is treated as the empty set, because Tokenize gives ∅ as an atom and
            // the operator check below would refuse it.
            if ((child.Name.Namespace == XNamespace.None ||
                    child.Name.Namespace == MathNs) &&
                child.Name.LocalName == "mo" &&
                child.Value.Trim() == "∅" &&
                !child.HasElements &&
                child.Attributes().All(attribute => attribute.IsNamespaceDeclaration))
            {
                tokens.Add(new("atom", new EmptySetExpression()));
                continue;
            }
            if (child.Name.LocalName != "mo")
            {
                tokens.Add(new("atom", ReadElement(child)));
                continue;
            }
            if (child.Name.Namespace != XNamespace.None &&
                    child.Name.Namespace != MathNs ||
                child.HasElements ||
                child.Attributes().Any(attribute => !attribute.IsNamespaceDeclaration))
                throw Fail("operatore MathML non supportato.");
            var tokenized = Tokenize(child.Value.Trim());
            // An mo must hold exactly one operator; keywords, ';', '^' and '_' are refused, so
            // powers have to use msup.
            if (tokenized.Count != 1 || tokenized[0].Atom is not null ||
                tokenized[0].Kind is "frac" or "sqrt" or "root" or
                    ";" or "^" or "_")
                throw Fail("mo richiede un singolo operatore supportato; " +
                    "per le potenze usare msup.");
            tokens.Add(tokenized[0]);
        }
        return new TokenParser(tokens).ParseTopLevel(allowSingleText);
    }

    /// <summary>
    /// Strips any number of nested parentheses: ((x)) gives x.
    /// </summary>
    private static Expression Unwrap(Expression n)
    {
        while (n is GroupExpression g) n = g.Value;
        return n;
    }

    /// <summary>
    /// Checks the tree against limits of 28 levels and 512 nodes and reports whether it is
    /// elementary. Any analysis node makes the result false, but its arguments are still visited so
    /// the limits cover the whole tree. It throws instead of returning when a limit is exceeded.
    /// </summary>
    private static bool ValidateStructure(Expression root)
    {
        var pending = new Stack<(Expression Expression, int Depth)>();
        pending.Push((root, 1));
        int count = 0;
        bool result = true;
        while (pending.Count > 0)
        {
            (Expression expression, int depth) = pending.Pop();
            // Depth starts at 1 for the root.
            if (depth > 28 || ++count > 512)
                throw Fail("struttura oltre i limiti di profondità o numero di elementi.");
            switch (expression)
            {
            case ScientificExpression scientific:
                result = false;
                foreach (Expression child in scientific.Arguments)
                    Push(child);
                break;
            // A fragment without a threshold has no children.
            case ComparisonFragment comparison when comparison.Threshold is not null:
                Push(comparison.Threshold);
                break;
            case SubscriptExpression s:
                Push(s.Base);
                Push(s.Index);
                break;
            case ScriptsExpression scripts:
                Push(scripts.Base);
                Push(scripts.Lower);
                Push(scripts.Upper);
                break;
            case GroupExpression parentheses:
                Push(parentheses.Value);
                break;
            case UnaryExpression unary:
                Push(unary.Value);
                break;
            case BinaryExpression binary:
                Push(binary.Left);
                Push(binary.Right);
                break;
            case FractionExpression fraction:
                Push(fraction.Numerator);
                Push(fraction.Denominator);
                break;
            case PowerExpression power:
                Push(power.Base);
                Push(power.Exponent);
                break;
            case RootExpression rootExpression:
                Push(rootExpression.Value);
                Expression? index = rootExpression.Index;
                if (index is not null) Push(index);
                break;
            }

            void Push(Expression child) => pending.Push((child, depth + 1));
        }
        return result;
    }

    /// <summary>
    /// Precedence used for braille parentheses; it follows the parser's levels, with implicit, *,
    /// /, : and ∩ all falling to the final 30.
    /// </summary>
    private static int Precedence(string p) =>
        p is "!=" or "<=" or ">=" or "<" or "=" or ">"
            ? 10
            : p is "∈" or "∉" or "⊂" or "⊃" or "⊆" or "⊇"
                ? 10
            : p is "+" or "-" or "∪"
                ? 20
                : 30;

    /// <summary>
    /// Wraps a binary child in the grouping cells when it binds looser than its parent, or equally
    /// on the right side. Trees from nested MathML rows need this because they have no
    /// GroupExpression: a row holding a+b then ×c gives a product whose left side is a sum.
    /// Parenthesized input already arrives as a GroupExpression.
    /// </summary>
    private static string BrailleOperand(Expression p, string op, bool right) => (p is BinaryExpression other && (Precedence(other.Op) < Precedence(op) || (right && Precedence(other.Op) == Precedence(op)))) ? "⠢" + ToBraille(p) + "⠔" : ToBraille(p);
    /// <summary>
    /// A power whose base is subscripted is rewritten as a scripts form, which applies the
    /// simple-index rule to the exponent. Compound bases are wrapped, non-simple exponents get a
    /// leading marker cell, and every power ends with a closing cell.
    /// </summary>
    private static string BraillePower(PowerExpression p)
    {
        if (p.Base is SubscriptExpression indexed)
            return ToBraille(MakeScripts(indexed.Base, indexed.Index, Unwrap(p.Exponent)));
        return (p.Base is BinaryExpression or UnaryExpression or PowerExpression or ScriptsExpression ? "⠢" + ToBraille(p.Base) + "⠔" : ToBraille(p.Base))
            + (IsSimpleExponent(p.Exponent) ? "" : "⠌") + ToBraille(Unwrap(p.Exponent)) + "⠡";
    }
    /// <summary>
    /// Only a number or a letter, after removing parentheses, counts as simple.
    /// </summary>
    private static bool IsSimpleExponent(Expression p)
    {
        Expression v = Unwrap(p);
        return v is NumberExpression or VariableExpression;
    }

    /// <summary>
    /// Numeric prefix, then one cell per digit and the comma cell for ','; "3,5" gives "⠼⠉⠂⠑". The
    /// value must contain only digits and commas.
    /// </summary>
    private static string BrailleNumber(string p) =>
        "⠼" + string.Concat(p.Select(c => c == ',' ? '⠂' : Digits[c - '0']));

    /// <summary>
    /// Main braille writer for elementary trees. A fraction of two integers is written compactly
    /// with the numerator from LowerDigits, so 3/4 gives "⠼⠒⠙"; other fractions use opening, middle
    /// and closing cells around their unwrapped parts. A root omits an index equal to 2. Implicit
    /// multiplication writes no operator cell, except after a subscripted or scripted factor, where
    /// the product cell is written. Analysis nodes and anything else unhandled throw.
    /// </summary>
    private static string ToBraille(Expression p) => p switch
    {
        NumberExpression q => BrailleNumber(q.Value),
        VariableExpression r => BrailleLetter(r.Value),
        EmptySetExpression => "⠯⠽",
        ComparisonFragment comparison => BrailleOperator(comparison.Op) +
            (comparison.Threshold is null
                ? ""
                : ToBraille(comparison.Threshold)),
        SubscriptExpression indexed => BrailleScriptBase(indexed.Base) + "⠐" + ToBraille(indexed.Index),
        ScriptsExpression scripts => BrailleScriptBase(scripts.Base) + "⠐" + ToBraille(scripts.Lower) + "⠰" + ToBraille(scripts.Upper),
        GroupExpression g => "⠢" + ToBraille(g.Value) + "⠔",
        UnaryExpression unary => (unary.Op == "+" ? "⠖" : "⠤") + (unary.Value is BinaryExpression ? "⠢" + ToBraille(unary.Value) + "⠔" : ToBraille(unary.Value)),
        BinaryExpression binary => BrailleOperand(binary.Left, binary.Op, false) + (binary.Op == "implicit" && binary.Left is SubscriptExpression or ScriptsExpression ? "⠦" : BrailleOperator(binary.Op)) + BrailleOperand(binary.Right, binary.Op, true),
        FractionExpression f when Unwrap(f.Numerator) is NumberExpression n && !n.Value.Contains(',') && Unwrap(f.Denominator) is NumberExpression d && !d.Value.Contains(',') => "⠼" + string.Concat(n.Value.Select(x => LowerDigits[x - '0'])) + string.Concat(d.Value.Select(x => Digits[x - '0'])),
        FractionExpression f => "⠫" + ToBraille(Unwrap(f.Numerator)) + "⠝⠏" + ToBraille(Unwrap(f.Denominator)) + "⠹",
        RootExpression r => "⠪" + (r.Index is not null && Unwrap(r.Index) is not NumberExpression { Value: "2" } ? ToBraille(Unwrap(r.Index)) + "⠒" : "") + ToBraille(Unwrap(r.Value)) + "⠕",
        PowerExpression pow => BraillePower(pow),
        _ => throw Fail("struttura non supportata.")
    };

    /// <summary>
    /// Bases other than a single letter or number are wrapped in grouping cells so the index
    /// clearly belongs to the whole base.
    /// </summary>
    private static string BrailleScriptBase(Expression p) => p is VariableExpression or NumberExpression ? ToBraille(p) : "⠢" + ToBraille(Unwrap(p)) + "⠔";

    /// <summary>
    /// Latin letters get a prefix cell chosen by case plus their cell from Letters; Greek letters
    /// get another case-dependent prefix plus their cell from GreekCells. The character must be an
    /// ASCII letter or one of the Greek table letters.
    /// </summary>
    private static string BrailleLetter(char p)
    {
        char q = char.ToLowerInvariant(p); int g = Greek.IndexOf(q);
        return g < 0
            ? (char.IsUpper(p) ? "⠨" : "⠸") + Letters[q - 'a']
            : (char.IsUpper(p) ? "⠰" : "⠘") + GreekCells[g];
    }
    /// <summary>
    /// Operator kinds to braille cells; "implicit" writes nothing, and an unknown kind throws.
    /// </summary>
    private static string BrailleOperator(string p) => p switch
    {
        "+" => "⠖", "-" => "⠤", "*" => "⠦", "/" or ":" => "⠲", "=" => "⠶", "!=" => "⠘⠶", "<" => "⠣", ">" => "⠜", "<=" => "⠣⠶", ">=" => "⠜⠶",
        "∪" => "⠰⠖", "∩" => "⠰⠦", "∈" => "⠐⠣", "∉" => "⠘⠐⠣", "⊂" => "⠰⠣", "⊃" => "⠰⠜",
        "⊆" => "⠸⠣", "⊇" => "⠸⠜", "implicit" => "", _ => throw Fail("operatore non riconosciuto.")
    };
    private static string SpokenComparison(string p) => p switch { "<" => "minore di", ">" => "maggiore di", "<=" => "minore o uguale a", ">=" => "maggiore o uguale a", _ => throw Fail("segno di confronto non riconosciuto.") };

    /// <summary>
    /// Builds the Italian reading by spelling out the structure with matching start and end words.
    /// For x^2 it gives "lettera x, inizio esponente 2, fine esponente"; Greek letters are read as
    /// "lettera greca" plus the name, with "maiuscola" added for capitals.
    /// </summary>
    private static string Speak(Expression p)
    {
        return p switch
        {
            ScientificExpression scientific => SpeakScientific(scientific),
            NumberExpression q => q.Value,
            VariableExpression r => (char.IsUpper(r.Value)
                ? "lettera maiuscola "
                : "lettera ")
                    + (Greek.IndexOf(
                            char.ToLowerInvariant(r.Value)) is var greek
                            && greek < 0
                        ? r.Value.ToString()
                        : "greca " + GreekNames[greek]),
            EmptySetExpression => "insieme vuoto",
            ComparisonFragment comparison =>
                SpokenComparison(comparison.Op) +
                (comparison.Threshold is null
                    ? ""
                    : " " + Speak(comparison.Threshold)),
            SubscriptExpression indexed => Speak(indexed.Base) +
                ", inizio indice inferiore " +
                Speak(indexed.Index) +
                ", fine indice inferiore",
            ScriptsExpression scripts => Speak(scripts.Base) +
                ", indice inferiore " + Speak(scripts.Lower) +
                ", indice superiore " + Speak(scripts.Upper) +
                ", fine indici",
            GroupExpression g =>
                "aperta parentesi, " +
                Speak(g.Value) +
                ", chiusa parentesi",
            UnaryExpression unary =>
                (unary.Op == "+" ? "più " : "meno ") +
                Speak(unary.Value),
            BinaryExpression binary => "inizio espressione, " + Speak(binary.Left) +
                ", " + (binary.Op switch
                {
                    "!=" => "diverso da",
                    "<" or "<=" or ">" or ">=" => SpokenComparison(binary.Op),
                    "∪" => "unione", "∩" => "intersezione",
                    "∈" => "appartiene a", "∉" => "non appartiene a",
                    "⊂" => "incluso strettamente in",
                    "⊃" => "include strettamente",
                    "⊆" => "incluso in senso lato in",
                    "⊇" => "include in senso lato",
                    "+" => "più", "-" => "meno", "*" or "implicit" => "per",
                    "/" or ":" => "diviso", "=" => "uguale", _ => "operatore"
                })
                + ", " + Speak(binary.Right) +
                ", fine espressione",
            FractionExpression f => "inizio frazione, numeratore " +
                Speak(f.Numerator) + ", denominatore " +
                Speak(f.Denominator) + ", fine frazione",
            RootExpression r => "inizio radice, indice " +
                (r.Index is null ? "2" : Speak(r.Index)) +
                ", radicando " + Speak(r.Value) + ", fine radice",
            PowerExpression pow => Speak(pow.Base) +
                ", inizio esponente " + Speak(pow.Exponent) +
                ", fine esponente",
            _ => throw Fail("struttura non supportata.")
        };
    }

    /// <summary>
    /// Writes the tree as MathML in forms that ReadElement accepts again: implicit products become
    /// an mrow with no mo, parentheses become mo elements, and ≤, ≥ and ≠ replace the ASCII kinds.
    /// </summary>
    private static XElement ToMathMl(Expression p) => p switch
    {
        ScientificExpression scientific => ScientificToMathMl(scientific),
        NumberExpression q => new XElement(MathNs + "mn", q.Value),
        VariableExpression r => new XElement(MathNs + "mi", r.Value),
        EmptySetExpression => new XElement(MathNs + "mi", "∅"),
        ComparisonFragment comparison => new XElement(MathNs + "mrow",
            new XElement(MathNs + "mo", comparison.Op switch
            {
                "<=" => "≤",
                ">=" => "≥",
                _ => comparison.Op
            }),
            comparison.Threshold is null
                ? null
                : ToMathMl(comparison.Threshold)),
        SubscriptExpression indexed => new XElement(MathNs + "msub",
            ToMathMl(indexed.Base), ToMathMl(indexed.Index)),
        ScriptsExpression scripts => new XElement(MathNs + "msubsup",
            ToMathMl(scripts.Base), ToMathMl(scripts.Lower), ToMathMl(scripts.Upper)),
        GroupExpression g => new XElement(MathNs + "mrow",
            new XElement(MathNs + "mo", "("), ToMathMl(g.Value),
            new XElement(MathNs + "mo", ")")),
        UnaryExpression unary => new XElement(MathNs + "mrow",
            new XElement(MathNs + "mo", unary.Op), ToMathMl(unary.Value)),
        BinaryExpression { Op: "implicit" } binary => new XElement(MathNs + "mrow", ToMathMl(binary.Left), ToMathMl(binary.Right)),
        BinaryExpression binary => new XElement(MathNs + "mrow", ToMathMl(binary.Left),
            new XElement(MathNs + "mo", binary.Op switch
            {
                "!=" => "≠", "<=" => "≤", ">=" => "≥", _ => binary.Op
            }), ToMathMl(binary.Right)),
        FractionExpression f => new XElement(MathNs + "mfrac", ToMathMl(f.Numerator), ToMathMl(f.Denominator)),
        RootExpression { Index: null } r => new XElement(MathNs + "msqrt", ToMathMl(r.Value)),
        RootExpression r => new XElement(MathNs + "mroot", ToMathMl(r.Value), ToMathMl(r.Index!)),
        PowerExpression pow => new XElement(MathNs + "msup", ToMathMl(pow.Base), ToMathMl(pow.Exponent)),
        _ => throw Fail("struttura non supportata.")
    };

    /// <summary>
    /// Reading used outside this class: the format is detected automatically, limits are checked
    /// (the elementary/analysis result is not needed here), and divisions are turned into fractions
    /// before speaking.
    /// </summary>
    internal static string SpokenReadingOf(string p)
    {
        Expression expression = ParseAuto(p);
        ValidateStructure(expression);
        return Speak(NormalizeDivision(expression));
    }

    /// <summary>
    /// Same preparation as SpokenReadingOf; the math root created here has no display attribute.
    /// </summary>
    internal static XElement MathMlOf(string p)
    {
        Expression expression = ParseAuto(p);
        ValidateStructure(expression);
        return new XElement(MathNs + "math", ToMathMl(NormalizeDivision(expression)));
    }

    /// <summary>
    /// Any backslash, dollar sign or brace marks LaTeX; everything else is read as linear text.
    /// </summary>
    private static MathInputFormat DetectFormat(string p) =>
        p.AsSpan().IndexOfAny(@"\${}".AsSpan()) < 0
            ? MathInputFormat.Linear
            : MathInputFormat.Latex;

    private static Expression ParseAuto(string p) =>
        DetectFormat(p) is MathInputFormat.Linear
            ? new TokenParser(Tokenize(p)).ParseTopLevel(true)
            : ParseLatex(p);

    /// <summary>
    /// Rebuilds "/" divisions as fractions throughout operators, fractions, groups, powers and
    /// roots; ":" stays a division, and subscripts and analysis nodes are returned unchanged
    /// without looking inside.
    /// </summary>
    private static Expression NormalizeDivision(Expression p) => p switch
    {
        BinaryExpression division when division.Op == "/" => new FractionExpression(NormalizeDivision(division.Left), NormalizeDivision(division.Right)),
        BinaryExpression binary => new BinaryExpression(binary.Op, NormalizeDivision(binary.Left), NormalizeDivision(binary.Right)),
        FractionExpression fraction => new FractionExpression(NormalizeDivision(fraction.Numerator), NormalizeDivision(fraction.Denominator)),
        GroupExpression parentheses => new GroupExpression(NormalizeDivision(parentheses.Value)),
        UnaryExpression unary => new UnaryExpression(unary.Op, NormalizeDivision(unary.Value)),
        PowerExpression power => new PowerExpression(NormalizeDivision(power.Base), NormalizeDivision(power.Exponent)),
        RootExpression root => new RootExpression(NormalizeDivision(root.Value), root.Index is null ? null : NormalizeDivision(root.Index)),
        _ => p
    };

    /// <summary>
    /// Evaluates a numeric formula and describes the result in Italian, using it-IT formatting. For
    /// "1/3+1/6" it gives "Risultato esatto: 1 / 2. Numeratore 1; denominatore 2."; integer results
    /// give only the number, and approximate results use 12 significant digits.
    /// </summary>
    internal static string EvaluateToText(string p)
    {
        Expression expression = ParseAuto(p);
        ValidateStructure(expression);
        WorksheetNumber result = Evaluate(expression);
        var culture = CultureInfo.GetCultureInfo("it-IT");
        if (result.Precise is { } number)
        {
            string top = number.Top.ToString(culture);
            if (number.Bottom.IsOne)
                return "Risultato esatto: " + top;
            return $"Risultato esatto: {top} / " +
                $"{number.Bottom.ToString(culture)}. " +
                $"Numeratore {top}; denominatore " +
                $"{number.Bottom.ToString(culture)}.";
        }
        return "Risultato approssimato: " +
            result.Value.ToString("G12", culture);
    }

    /// <summary>
    /// Exact values carry 0 as a placeholder approximation; Value reads the fraction instead.
    /// </summary>
    private static WorksheetNumber Exact(BigInteger p, BigInteger q) =>
        new(Rational.Create(p, q), 0);

    private static WorksheetNumber Approximate(double p) => new(null, EnsureFinite(p));

    private static double EnsureFinite(double p) =>
        double.IsFinite(p)
            ? p
            : throw new ArithmeticException(
                "Risultato fuori dominio o fuori intervallo.");

    /// <summary>
    /// Evaluates recursively with exact fractions wherever possible. Variables, relations, set
    /// operators, subscripts and analysis nodes end in InvalidOperationException, while arithmetic
    /// problems raise ArithmeticException.
    /// </summary>
    private static WorksheetNumber Evaluate(Expression p)
    {
        switch (p)
        {
        case NumberExpression number:
            // The digits without the comma form the numerator and the digits after the comma set a
            // power of ten: "2,50" gives 250/100, reduced to 5/2.
            int comma = number.Value.IndexOf(',');
            return Exact(
                BigInteger.Parse(
                    number.Value.Replace(",", "", StringComparison.Ordinal),
                    CultureInfo.InvariantCulture),
                comma < 0
                    ? 1
                    : BigInteger.Pow(
                        10,
                        number.Value.Length - comma - 1));
        case GroupExpression group:
            return Evaluate(group.Value);
        // Unary minus negates the fraction when it is exact and the double otherwise.
        case UnaryExpression unary:
            WorksheetNumber value = Evaluate(unary.Value);
            return unary.Op == "+"
                ? value
                : value.Precise is not { } exactValue
                    ? Approximate(-value.Value)
                    : Exact(
                        -exactValue.Top,
                        exactValue.Bottom);
        case FractionExpression fraction:
            return Combine(
                "/",
                Evaluate(fraction.Numerator),
                Evaluate(fraction.Denominator));
        case BinaryExpression binary when binary.Op is "+" or "-" or "*"
                or "implicit" or "/" or ":":
            return Combine(
                binary.Op,
                Evaluate(binary.Left),
                Evaluate(binary.Right));
        case PowerExpression power:
            return Power(Evaluate(power.Base), Evaluate(power.Exponent));
        // A square root is evaluated as a root of degree 2.
        case RootExpression root:
            return Root(
                Evaluate(root.Value),
                root.Index is null
                    ? Exact(2, 1)
                    : Evaluate(root.Index));
        default:
            throw new InvalidOperationException(
                "Posso leggere equazioni e lettere. Il calcolo richiede " +
                "una formula che contenga soltanto numeri e operazioni.");
        }
    }

    /// <summary>
    /// Adds, subtracts, multiplies or divides two values; "/", ":" and the fraction bar all end in
    /// the final division branch. The result stays exact only when both inputs are exact.
    /// </summary>
    private static WorksheetNumber Combine(
        string op,
        WorksheetNumber left,
        WorksheetNumber right)
    {
        // Division by zero is checked before either branch, so it fails the same way for exact and
        // approximate values.
        if ((op == "/" || op == ":") && right.IsZero)
            throw new ArithmeticException("Divisione per zero.");
        if (left.Precise is { } leftExact &&
            right.Precise is { } rightExact)
        {
            return op switch
            {
                "+" => Exact(
                    leftExact.Top * rightExact.Bottom + rightExact.Top * leftExact.Bottom,
                    leftExact.Bottom * rightExact.Bottom),
                "-" => Exact(
                    leftExact.Top * rightExact.Bottom - rightExact.Top * leftExact.Bottom,
                    leftExact.Bottom * rightExact.Bottom),
                "*" or "implicit" => Exact(
                    leftExact.Top * rightExact.Top,
                    leftExact.Bottom * rightExact.Bottom),
                _ => Exact(leftExact.Top * rightExact.Bottom, leftExact.Bottom * rightExact.Top)
            };
        }
        // Approximate results pass through Approximate, which refuses infinities and NaN.
        return Approximate(op switch
        {
            "+" => left.Value + right.Value,
            "-" => left.Value - right.Value,
            "*" or "implicit" => left.Value * right.Value,
            _ => left.Value / right.Value
        });
    }

    /// <summary>
    /// Raises to an exact integer exponent between -64 and 64; 2^0,5 is refused because 1/2 is not
    /// an integer.
    /// </summary>
    private static WorksheetNumber Power(WorksheetNumber left, WorksheetNumber right)
    {
        if (right.Precise is not { Bottom.IsOne: true } exponent)
        {
            throw new ArithmeticException(
                "Per calcolare una potenza usa un esponente intero.");
        }
        if (BigInteger.Abs(exponent.Top) > 64)
            throw new ArithmeticException(
                "Usa un esponente intero tra meno 64 e 64.");
        int power = (int)exponent.Top;
        // Zero to the power zero or a negative power is refused before the inversion below, which
        // would otherwise divide by zero.
        if (left.IsZero && power <= 0)
            throw new ArithmeticException(
                "Zero con esponente nullo o negativo non è definito.");
        if (left.Precise is not { } baseValue)
            return Approximate(Math.Pow(left.Value, power));
        // A negative exponent inverts the base first: 2^-3 becomes (1/2)^3 = 1/8.
        if (power < 0)
            baseValue = Rational.Create(baseValue.Bottom, baseValue.Top);
        var factor = Math.Abs(power);
        // Estimates the result size as the longer bit length times the exponent and refuses
        // anything above 4096 bits before computing it; for a 100-bit base and exponent 50 that is
        // 5000.
        if (factor > 1 &&
            Math.Max(baseValue.Top.GetBitLength(),
                baseValue.Bottom.GetBitLength()) * factor > 4096)
            throw new ArithmeticException(
                "Potenza troppo grande per questo foglio.");
        return Exact(
            BigInteger.Pow(baseValue.Top, factor),
            BigInteger.Pow(baseValue.Bottom, factor));
    }

    /// <summary>
    /// Takes an integer root of degree 2 to 16. Even roots of negative values are refused; odd
    /// roots keep the sign. The result is exact when numerator and denominator are both perfect
    /// powers, for example the cube root of 8/27 is 2/3, and approximate otherwise, as for the
    /// square root of 2.
    /// </summary>
    private static WorksheetNumber Root(WorksheetNumber left,
        WorksheetNumber degree)
    {
        if (degree.Precise is not
                { Bottom.IsOne: true } index ||
            index.Top < 2 || index.Top > 16)
            throw new ArithmeticException(
                "Usa un indice della radice intero tra 2 e 16.");
        int n = (int)index.Top;
        // The sign is read from the exact numerator when there is one, since the Approximation
        // field of an exact value is just 0.
        bool negative = left.Precise is { } exactShape
            ? exactShape.Top.Sign < 0
            : left.Approximation < 0;
        if (negative && n % 2 == 0)
            throw new ArithmeticException(
                "Una radice di indice pari non ammette un radicando negativo.");
        if (left.Precise is { } value)
        {
            BigInteger magnitude = BigInteger.Abs(value.Top);
            if (TryExactRoot(magnitude, n, out BigInteger numerator) &&
                TryExactRoot(value.Bottom, n, out BigInteger denominator))
                return Exact(
                    negative ? -numerator : numerator,
                    denominator);
        }
        return Approximate((negative ? -1 : 1) *
            Math.Pow(Math.Abs(left.Value), 1.0 / n));
    }

    /// <summary>
    /// Finds an integer r with r^q equal to p by binary search, returning false when there is none.
    /// Values 0 and 1 are their own roots. The upper bound 2^ceil(bits/q) is at least the root: for
    /// p = 27 and q = 3 that is 2^2 = 4, and the search settles on 3.
    /// </summary>
    private static bool TryExactRoot(
        BigInteger p,
        int q,
        out BigInteger r)
    {
        if (p <= 1)
        {
            r = p;
            return true;
        }
        BigInteger low = 1,
            high = BigInteger.One <<
                (int)((p.GetBitLength() + q - 1) / q);
        while (low <= high)
        {
            BigInteger mid = (low + high) >> 1;
            BigInteger value = BigInteger.Pow(mid, q);
            if (value == p)
            {
                r = mid;
                return true;
            }
            if (value < p) low = mid + 1;
            else high = mid - 1;
        }
        r = 0;
        return false;
    }

    /// <summary>
    /// Removes one pair of math delimiters, if present, before parsing the formula.
    /// </summary>
    private static Expression ParseLatex(string raw)
    {
        string p = raw.Trim();
        // "$$" is tried before "$" so $$x$$ is not taken as $…$ around "$x$".
        foreach ((string opening, string closing) in new[]
        {
            ("$$", "$$"), ("$", "$"), ("\\(", "\\)"), ("\\[", "\\]")
        })
        {
            if (!p.StartsWith(opening, StringComparison.Ordinal))
                continue;
            // The opening must match a closing at the end with something in between.
            if (p.Length <= opening.Length + closing.Length ||
                !p.EndsWith(closing, StringComparison.Ordinal))
                throw Fail("delimitatori LaTeX incompleti.");
            p = p[opening.Length..^closing.Length];
            break;
        }
        return new LatexParser(p).ParseDocument();
    }

    /// <summary>
    /// Italian names of the supported functions; null marks a name that ReadScientific must not
    /// accept as a function.
    /// </summary>
    private static string? FunctionName(string p) => p switch
    { "log" => "logaritmo", "ln" => "logaritmo naturale", "exp" => "esponenziale", "sin" => "seno",
        "cos" => "coseno", "tan" => "tangente", _ => null };
    /// <summary>
    /// Builds a fraction unless the unwrapped denominator is an implicit product starting with d or
    /// ∂. Then d over dx becomes the operator d/dx, dy over dx becomes the derivative of y with
    /// respect to x, and any other numerator starting with a differential, such as d²y over dx², is
    /// refused. A denominator that is not such a product always gives a plain fraction, so
    /// \frac{d}{2} stays a fraction.
    /// </summary>
    private static Expression MakeFraction(Expression p, Expression q)
    {
        Expression r = Unwrap(p);
        if (Unwrap(q) is not BinaryExpression
            {
                Op: "implicit",
                Left: VariableExpression { Value: 'd' or '∂' }
            } o)
            return new FractionExpression(p, q);
        if (r is VariableExpression { Value: 'd' } &&
            o.Right is VariableExpression x)
            return new DerivativeExpression(x.Value, null);
        if (r is BinaryExpression { Op: "implicit", Left: VariableExpression { Value: 'd' }, Right: VariableExpression w } &&
            o.Right is VariableExpression q1)
            return new DerivativeExpression(q1.Value, w);
        if (StartsWithDifferential(r))
            throw Fail("notazione di derivata complessa o incompleta. " +
                "È riconosciuta la derivata ordinaria del primo ordine.");
        return new FractionExpression(p, q);
    }

    /// <summary>
    /// Follows the leftmost factor through implicit products and power bases, so d^2 y counts as
    /// starting with d.
    /// </summary>
    private static bool StartsWithDifferential(Expression p)
    {
        while (true)
        {
            switch (p)
            {
            case VariableExpression r when r.Value is 'd' or '∂':
                return true;
            case BinaryExpression { Op: "implicit" } i:
                p = i.Left;
                continue;
            case PowerExpression power:
                p = power.Base;
                continue;
            default:
                return false;
            }
        }
    }

    /// <summary>
    /// Accepts only a non-empty rectangular grid of at most 16 rows, 16 columns and 128 cells;
    /// later code relies on this when it reads Rows[0].
    /// </summary>
    private static MatrixExpression MakeMatrix(
        List<Expression[]> g,
        string open = "",
        string close = "")
    {
        if (g.Count < 1 || g.Count > 16 ||
            g[0].Length is < 1 or > 16 ||
            g.Any(r => r.Length != g[0].Length) ||
            g.Count * g[0].Length > 128)
            throw Fail("matrice vuota, non rettangolare o " +
                "oltre 16 righe, 16 colonne o 128 celle.");
        return new MatrixExpression(
            g.ToArray(),
            open,
            close);
    }

    /// <summary>
    /// Italian reading of the analysis nodes; a matrix is read with its size and then each cell
    /// with its row and column number, counted from 1.
    /// </summary>
    private static string SpeakScientific(ScientificExpression p)
    {
        return p switch
        {
            MatrixExpression m => $"inizio matrice, " +
                $"{m.Rows.Length} righe, " +
                $"{m.Rows[0].Length} colonne, " +
                string.Join(", ",
                    m.Rows.Select((row, rowIndex) =>
                        $"riga {rowIndex + 1}, " +
                        string.Join(", ",
                            row.Select((cell, columnIndex) =>
                                $"colonna {columnIndex + 1}, {Speak(cell)}")))) +
                ", fine matrice",
            DerivativeExpression derivative when derivative.Operand is null =>
                "operatore derivata rispetto a " +
                Speak(new VariableExpression(derivative.WithRespectTo)),
            DerivativeExpression derivative =>
                $"inizio derivata rispetto a " +
                $"{Speak(new VariableExpression(derivative.WithRespectTo))}, " +
                $"funzione {Speak(derivative.Operand!)}, fine derivata",
            FunctionApplication f =>
                "inizio " + FunctionName(f.Name) +
                (f.Base is null ? "" : ", base " + Speak(f.Base)) +
                ", argomento " + Speak(f.Value) + ", fine funzione",
            LimitExpression limit =>
                $"inizio limite per " +
                $"{Speak(new VariableExpression(limit.Variable))} " +
                $"che tende a {Speak(limit.Target)}, " +
                $"espressione {Speak(limit.Value)}, fine limite",
            SummationExpression sum =>
                $"inizio sommatoria, " +
                $"indice iniziale {Speak(sum.Lower)}, " +
                $"indice finale {Speak(sum.Upper)}, " +
                $"termine {Speak(sum.Value)}, fine sommatoria",
            IntegralExpression integral =>
                "inizio integrale" +
                (integral.Lower is null
                    ? ""
                    : ", estremo inferiore " +
                        Speak(integral.Lower) +
                        ", estremo superiore " +
                        Speak(integral.Upper!)) +
                $", integrando {Speak(integral.Value)}, " +
                $"differenziale di " +
                $"{Speak(new VariableExpression(integral.Variable))}, " +
                $"fine integrale",
            InfinityExpression => "infinito",
            _ => throw Fail("struttura scientifica non supportata.")
        };
    }

    /// <summary>
    /// Writes analysis nodes in the shapes that ReadScientific recognizes: a function is an mrow of
    /// its name, the function application character U+2061 and its argument; a limit uses munder, a
    /// sum munderover, and an integral ends with an mrow of ⅆ and the variable.
    /// </summary>
    private static XElement ScientificToMathMl(ScientificExpression p)
    {
        return p switch
        {
            MatrixExpression m => MatrixToMathMl(m),
            DerivativeExpression d => DerivativeToMathMl(d),
            FunctionApplication f =>
                MakeMathMlElement("mrow",
                    f.Base is null
                        ? MakeMathMlElement("mi", f.Name)
                        : MakeMathMlElement("msub",
                            MakeMathMlElement("mi", f.Name),
                            ToMathMl(f.Base)),
                    MakeMathMlElement("mo", "\u2061"),
                    ToMathMl(f.Value)),
            LimitExpression limit =>
                MakeMathMlElement("mrow",
                    MakeMathMlElement("munder",
                        MakeMathMlElement("mi", "lim"),
                        MakeMathMlElement("mrow",
                            MakeMathMlElement("mi", limit.Variable),
                            MakeMathMlElement("mo", "→"),
                            ToMathMl(limit.Target))),
                    MakeMathMlElement("mo", "\u2061"),
                    ToMathMl(limit.Value)),
            SummationExpression sum =>
                MakeMathMlElement("mrow",
                    MakeMathMlElement("munderover",
                        MakeMathMlElement("mo", "∑"),
                        ToMathMl(sum.Lower),
                        ToMathMl(sum.Upper)),
                    MakeMathMlElement("mo", "\u2061"),
                    ToMathMl(sum.Value)),
            IntegralExpression integral =>
                MakeMathMlElement("mrow",
                    integral.Lower is null
                        ? MakeMathMlElement("mo", "∫")
                        : MakeMathMlElement("msubsup",
                            MakeMathMlElement("mo", "∫"),
                            ToMathMl(integral.Lower),
                            ToMathMl(integral.Upper!)),
                    ToMathMl(integral.Value),
                    MakeMathMlElement("mrow",
                        MakeMathMlElement("mi", "ⅆ"),
                        MakeMathMlElement("mi", integral.Variable))),
            InfinityExpression => MakeMathMlElement("mi", "∞"),
            _ => throw Fail("struttura scientifica non supportata.")
        };
    }

    /// <summary>
    /// Recognizes the MathML shapes of analysis nodes and returns null for anything else. A shape
    /// that matches only partly, such as an integral with an unknown operator or an unknown
    /// function before U+2061, throws instead of falling back to the ordinary reader.
    /// </summary>
    private static Expression? ReadScientific(
        XElement element,
        XElement[] children)
    {
        // An mi holding ∞ is infinity.
        if (IsToken(element, "mi", "∞"))
            return new InfinityExpression();
        // A bare mtable is a matrix without brackets; each row must be an mtr, each cell an mtd,
        // and each cell's children are read as a row.
        if (element.Name.LocalName == "mtable")
        {
            var matrixRows = new List<Expression[]>();
            foreach (XElement row in children)
            {
                XElement[] rowChildren =
                    ChildrenOf(row, "mtr");
                matrixRows.Add(
                    rowChildren.Select(cell => ReadRow(ChildrenOf(cell, "mtd"), false))
                        .ToArray());
            }
            return MakeMatrix(matrixRows);
        }
        // Every other analysis shape is an mrow or math element with exactly three children.
        if (element.Name.LocalName
                is not ("mrow" or "math") ||
            children.Length != 3)
            return null;
        // Brackets around an mtable are kept only when they form a matching pair of (), [] or {}.
        if (children[1].Name.LocalName == "mtable")
        {
            if (IsToken(children[0], "mo", "(") &&
                IsToken(children[2], "mo", ")") ||
                IsToken(children[0], "mo", "[") &&
                IsToken(children[2], "mo", "]") ||
                IsToken(children[0], "mo", "{") &&
                IsToken(children[2], "mo", "}"))
            {
                return ((MatrixExpression)ReadElement(children[1])) with
                {
                    Opening = children[0].Value.Trim(),
                    Closing = children[2].Value.Trim()
                };
            }
        }
        // A third child that is a plain mrow starting with ⅆ marks an integral; its second element
        // must read as a single variable.
        if (children[2].Name.LocalName == "mrow" &&
            IsPlainElement(children[2], "mrow"))
        {
            XElement[] differential =
                children[2].Elements()
                    .ToArray();
            if (differential.Length == 2 &&
                IsToken(differential[0], "mi", "ⅆ"))
            {
                if (ChildrenOf(children[2], "mrow").Length != 2 ||
                    ReadElement(differential[1]) is not
                        VariableExpression compactVariable)
                    throw Fail(
                        "variabile di integrazione MathML " +
                        "non riconosciuta.");
                // A plain ∫ gives an integral without bounds; an msubsup around ∫ supplies both
                // bounds.
                if (IsToken(children[0], "mo", "∫"))
                    return new IntegralExpression(
                        compactVariable.Value,
                        ReadElement(children[1]),
                        null,
                        null);
                if (children[0].Name.LocalName ==
                        "msubsup")
                {
                    XElement[] boundaries =
                        ChildrenOf(children[0],
                            "msubsup");
                    if (boundaries.Length == 3 &&
                        IsToken(boundaries[0],
                            "mo", "∫"))
                        return new IntegralExpression(
                            compactVariable.Value,
                            ReadElement(children[1]),
                            ReadElement(boundaries[1]),
                            ReadElement(boundaries[2]));
                }
                throw Fail(
                    "operatore di " +
                    "integrazione MathML " +
                    "non riconosciuto.");
            }
        }
        // The remaining shapes need U+2061 as the middle child.
        if (!IsToken(children[1], "mo", "\u2061"))
            return null;
        XElement function = children[0];
        // A sum is munderover with ∑ and both bounds; a limit is munder with lim and an mrow of
        // variable, → and target.
        if (function.Name.LocalName == "munderover")
        {
            XElement[] limits = ChildrenOf(function, "munderover");
            if (limits.Length == 3 &&
                IsToken(limits[0], "mo", "∑"))
                return new SummationExpression(
                    ReadElement(limits[1]),
                    ReadElement(limits[2]),
                    ReadElement(children[2]));
        }
        if (function.Name.LocalName == "munder")
        {
            XElement[] under = ChildrenOf(function, "munder");
            if (under.Length == 2 &&
                IsToken(under[0], "mi", "lim"))
            {
                XElement[] limiting = ChildrenOf(under[1], "mrow");
                if (limiting.Length == 3 &&
                    ReadElement(limiting[0]) is
                        VariableExpression variable &&
                    IsToken(limiting[1], "mo", "→"))
                    return new LimitExpression(variable.Value,
                        ReadElement(limiting[2]),
                        ReadElement(children[2]));
            }
        }
        Expression? baseExpression = null;
        // An msub around the function name supplies a base; only log may have one.
        if (function.Name.LocalName == "msub")
        {
            XElement[] sub = ChildrenOf(function, "msub");
            if (sub.Length != 2)
                throw Fail(
                    "base di funzione MathML incompleta.");
            function = sub[0];
            baseExpression = ReadElement(sub[1]);
        }
        string name = function.Value.Trim();
        if (IsToken(function, "mi", name) &&
            FunctionName(name) is not null &&
            (baseExpression is null ||
                name == "log"))
            return new FunctionApplication(
                name,
                ReadElement(children[2]),
                baseExpression);
        // An operator-only derivative written as mfrac takes the third child as its operand.
        if (baseExpression is null &&
            function.Name.LocalName == "mfrac" &&
            ReadElement(function) is DerivativeExpression incomplete &&
            incomplete.Operand is null)
        {
            return incomplete with
            {
                Operand = ReadElement(children[2])
            };
        }
        throw Fail(
            "applicazione di funzione " +
            "MathML non riconosciuta.");
    }

    /// <summary>
    /// True for an element with the given local name in no namespace or the MathML namespace and
    /// with no attributes other than namespace declarations.
    /// </summary>
    private static bool IsPlainElement(
        XElement p,
        string q) => (p.Name.Namespace == XNamespace.None || p.Name.Namespace == MathNs)
            && p.Name.LocalName == q &&
            p.Attributes().All(attribute => attribute.IsNamespaceDeclaration);
    /// <summary>
    /// A plain element with no child elements whose trimmed text equals r.
    /// </summary>
    private static bool IsToken(XElement p, string q, string r) => IsPlainElement(p, q) && !p.HasElements && p.Value.Trim() == r;

    /// <summary>
    /// Returns the child elements of a plain element with the given name, refusing stray text and
    /// an empty element.
    /// </summary>
    private static XElement[] ChildrenOf(XElement p, string q)
    {
        if (!IsPlainElement(p, q) || p.Nodes().OfType<XText>()
                .Any(text => !string.IsNullOrWhiteSpace(text.Value)))
            throw Fail("struttura MathML non riconosciuta: " + q + ".");
        var result = p.Elements().ToArray();
        if (result.Length == 0)
            throw Fail("struttura MathML vuota: " + q + ".");
        return result;
    }

    /// <summary>
    /// Braille for the few analysis shapes this profile transcribes: integrals with or without
    /// simple bounds, sums of the form i = start up to end, and first-order derivatives with an
    /// elementary operand. Every other shape returns null, and Translate then produces no braille.
    /// </summary>
    private static string? ScientificBraille(Expression p)
    {
        switch (p)
        {
        // The integrand must not be a bare sum, difference or signed term, so (x+1) is accepted
        // and x+1 is not; the variable must be an ASCII letter.
        case IntegralExpression { Lower: null, Upper: null } integral
            when char.IsAsciiLetter(integral.Variable)
            && IsSimpleOperand(integral.Value):
            return "⠻" + ToBraille(integral.Value) +
                BrailleDifferential(integral.Variable);
        case IntegralExpression { Lower: { } lower, Upper: { } upper } integral
            when char.IsAsciiLetter(integral.Variable)
            && IsSimpleBound(lower)
            && IsSimpleBound(upper)
            && IsSimpleOperand(integral.Value):
            return "⠻" + ToBraille(Unwrap(lower)) +
                "⠂" + ToBraille(Unwrap(upper)) + "⠒" +
                ToBraille(integral.Value) + BrailleDifferential(integral.Variable);
        // The lower bound must be an equation whose left side is an ASCII letter, as produced by
        // \sum_{i=1}^{n}; the start and end values must be simple bounds.
        case SummationExpression sum
            when Unwrap(sum.Lower) is BinaryExpression
            {
                Op: "=",
                Left: VariableExpression index,
                Right: var start
            } &&
            char.IsAsciiLetter(index.Value) &&
            IsSimpleBound(start) &&
            IsSimpleBound(sum.Upper) &&
            IsSimpleOperand(sum.Value):
            return "⠰⠎" +
                ToBraille(index) + "⠶" +
                ToBraille(Unwrap(start)) + "⠂" +
                ToBraille(Unwrap(sum.Upper)) + "⠒" +
                ToBraille(sum.Value);
        // The operand must be elementary; anything other than a letter or a parenthesized group is
        // wrapped in parentheses before writing.
        case DerivativeExpression { Operand: { } operand } derivative
            when char.IsAsciiLetter(derivative.WithRespectTo) &&
                ValidateStructure(operand):
            return "⠫⠙" + (operand is VariableExpression or GroupExpression
                    ? ToBraille(operand)
                    : ToBraille(new GroupExpression(operand))) +
                "⠝⠏" + BrailleDifferential(derivative.WithRespectTo) + "⠹";
        default:
            return null;
        }
    }

    /// <summary>
    /// Refuses a top-level binary or unary node and anything containing an analysis node;
    /// ValidateStructure can also throw here on its limits.
    /// </summary>
    private static bool IsSimpleOperand(Expression p) =>
        p is not (BinaryExpression or UnaryExpression) && ValidateStructure(p);

    /// <summary>
    /// A simple bound is an ASCII letter or an integer without a decimal comma, after removing
    /// parentheses.
    /// </summary>
    private static bool IsSimpleBound(Expression p) =>
        Unwrap(p) is VariableExpression { Value: var c }
            ? char.IsAsciiLetter(c)
            : Unwrap(p) is NumberExpression { Value: var n }
                && !n.Contains(',');

    /// <summary>
    /// The differential cell followed by the variable's letter cells.
    /// </summary>
    private static string BrailleDifferential(char p) => "⠙" + BrailleLetter(p);

    /// <summary>
    /// Creates an element in the MathML namespace; children may be elements, strings or characters,
    /// as XElement accepts.
    /// </summary>
    internal static XElement MakeMathMlElement(
        string p,
        params object[] children) => new(MathNs + p, children);

    /// <summary>
    /// A matrix with brackets is written as an mrow of opening mo, mtable and closing mo, the shape
    /// that ReadScientific turns back into a bracketed matrix.
    /// </summary>
    private static XElement MatrixToMathMl(MatrixExpression p)
    {
        XElement table = MakeMathMlElement(
            "mtable",
            p.Rows.Select(row => MakeMathMlElement(
                "mtr",
                row.Select(cell => MakeMathMlElement("mtd", ToMathMl(cell))).ToArray())).ToArray());
        if (p.Opening.Length == 0)
            return table;
        return MakeMathMlElement(
            "mrow",
            MakeMathMlElement(
                "mo",
                p.Opening),
            table,
            MakeMathMlElement(
                "mo",
                p.Closing));
    }

    /// <summary>
    /// Writes d over an mrow of d and the variable; with an operand this fraction is followed by
    /// U+2061 and the operand, so ReadScientific rebuilds the same derivative.
    /// </summary>
    private static XElement DerivativeToMathMl(DerivativeExpression p)
    {
        XElement name = MakeMathMlElement(
            "mfrac",
            MakeMathMlElement(
                "mi",
                "d"),
            MakeMathMlElement(
                "mrow",
                MakeMathMlElement(
                    "mi",
                    "d"),
                MakeMathMlElement(
                    "mi",
                    p.WithRespectTo)));
        Expression? operand = p.Operand;
        return operand is null
            ? name
            : MakeMathMlElement(
                "mrow",
                name,
                MakeMathMlElement(
                    "mo",
                    "\u2061"),
                ToMathMl(
                    operand));
    }
}
