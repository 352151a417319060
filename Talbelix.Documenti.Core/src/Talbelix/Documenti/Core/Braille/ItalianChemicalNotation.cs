/*
 * Turns a chemical formula or reaction into an Italian spoken reading and a string of six-dot
 * Braille cells. The input can be written as \ce{…}, as a bare formula, or as a run of \mathrm
 * groups with subscripts and a charge. Parse strips one pair of math delimiters and picks the
 * form, rewriting \mathrm text into the bare syntax first. ChemicalParser then walks the text with
 * one cursor and builds one part per formula, arrow or plus sign. Translate and DescribeFormula
 * each create a fresh parser and call Render once. PaginateSource translates again and passes the
 * cells to the shared paginator along with a report.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Preparazione sperimentale della notazione chimica italiana a sei punti.
/// Copre la sintassi lineare di mhchem e un sottoinsieme dei caratteri
/// indicati nel Codice Braille italiano 2009, paragrafi 309–313 e 327.
/// </summary>
public static class ItalianChemicalNotation
{
    /// <summary>
    /// Passed to the Braille report built in PaginateSource as the profile identifier.
    /// </summary>
    public const string ProfileId = "it-chem-monza-subset-0.1";
    public const string ReferenceUrl =
        "https://www.bibliotecaciechi.it/wp-content/uploads/2022/03/Codice_Braille.pdf";

    /// <summary>
    /// Length cap enforced three times: in Translate, in Render, and in Parse before \mathrm
    /// normalization is attempted.
    /// </summary>
    private const int MaximumLength = 4096;
    /// <summary>
    /// One cell per letter. It is indexed by a lowercase letter's offset from 'a' when element
    /// symbols are encoded.
    /// </summary>
    private const string LetterCells = "⠁⠃⠉⠙⠑⠋⠛⠓⠊⠚⠅⠇⠍⠝⠕⠏⠟⠗⠎⠞⠥⠧⠺⠭⠽⠵";
    /// <summary>
    /// Indexed by digit value, so position 0 is the cell for zero. Used only by EncodeNumber.
    /// </summary>
    private const string DigitCells = "⠚⠁⠃⠉⠙⠑⠋⠛⠓⠊";

    /// <summary>
    /// A recursive-descent reader over one string. _position and _parts are never reset, so every
    /// call site builds a new instance and calls Render once.
    /// </summary>
    private sealed class ChemicalParser(string source, bool usesMhchem)
    {
        /// <summary>
        /// Bracket depth limit. Units throws once its nesting argument exceeds this value.
        /// </summary>
        private const int MaximumNesting = 8;
        /// <summary>
        /// Counts element and bracket units across the whole expression, not per formula, because
        /// _parts is a shared field.
        /// </summary>
        private const int MaximumParts = 256;
        private int _position;
        private int _parts;

        /// <summary>
        /// Because Current yields '\0' past the end, lookahead checks need no bounds test. The
        /// top-level Units call also passes '\0' as its closing character, so it stops only at the
        /// end.
        /// </summary>
        private bool AtEnd => _position == source.Length;
        private char Current => AtEnd ? '\0' : source[_position];

        /// <summary>
        /// Produces the reading and the cells. For "H2O" the reading is "Formula chimica. idrogeno,
        /// pedice 2, ossigeno." The cells are empty whenever any formula has a coefficient or a
        /// state symbol.
        /// </summary>
        internal (string Reading, string Cells) Render()
        {
            if (source.Length > MaximumLength)
            {
                throw Error("la notazione supera 4.096 caratteri. Dividila in espressioni più brevi");
            }
            if (usesMhchem)
            {
                // Parse sets usesMhchem only when the text starts with "\ce", so skipping that
                // length lands just past the command.
                _position = @"\ce".Length;
                SkipSpaces();
                Expect('{');
            }
            SkipSpaces();

            var parts = new List<ChemicalPart> { Formula() };
            var reaction = false;
            while (true)
            {
                // Remembered so that the '+' branch can tell whether any whitespace came before
                // the plus.
                var beforeSeparator = _position;
                SkipSpaces();
                if (AtEnd || (usesMhchem && Current == '}'))
                {
                    break;
                }
                // ArrowAt consumes the arrow only when one matches. A second arrow is rejected, so
                // at most one reaction is described.
                if (ArrowAt() is { } arrow)
                {
                    if (reaction)
                    {
                        throw Error("scrivi una sola reazione per volta");
                    }
                    reaction = true;
                    parts.Add(arrow);
                }
                else if (Accept('+'))
                {
                    // After Accept('+') the cursor is one past the plus. If beforeSeparator equals
                    // _position - 1, no space was skipped before it. A space must also follow, so
                    // "A + B" passes while "A+ B" does not; an attached plus was already taken as
                    // a charge by ChargeAfter.
                    if (beforeSeparator == _position - 1 || !char.IsWhiteSpace(Current))
                    {
                        throw Error("separa i reagenti o i prodotti con uno spazio prima e dopo il più");
                    }
                    parts.Add(new ChemicalPart("più", "⠖"));
                }
                else
                {
                    throw Error("attesi una freccia o un separatore tra specie chimiche");
                }
                SkipSpaces();
                parts.Add(Formula());
            }
            if (usesMhchem)
            {
                Expect('}');
                SkipSpaces();
            }
            if (!AtEnd)
            {
                throw Error("testo residuo dopo la notazione chimica");
            }

            // Label precedence: any arrow makes it a reaction; otherwise a single part is a
            // formula and several parts are species.
            var reading = (reaction ? "Reazione chimica" : parts.Count == 1 ? "Formula chimica" : "Specie chimiche") +
                ". " + string.Join(". ", parts.Select(static item => item.Reading)) + ".";
            // One part without cells (a formula with a coefficient or state) empties the whole
            // cell string rather than producing partial Braille.
            var cells = parts.All(static item => item.Cells is not null)
                ? string.Concat(parts.Select(static item => item.Cells))
                : "";
            return (reading, cells);
        }

        private ChemicalPart Formula()
        {
            // A leading number such as the 2 in "2H2O" becomes the coefficient. Units then starts
            // at the first symbol.
            var stoichiometry = PlainNumber(true);
            if (stoichiometry is not null)
            {
                SkipSpaces();
            }

            var units = Units(0, '\0');
            if (units.Count == 0)
            {
                throw Error("manca una formula con almeno un simbolo di elemento");
            }
            // Charge and state are read only after all units, so they apply to the whole formula.
            var charge = ChargeAfter(units);
            var state = StateReading();
            var values = new List<string>();
            if (stoichiometry is not null)
            {
                values.Add("coefficiente " + stoichiometry);
            }
            values.AddRange(units.Select(static item => item.DescribeReading()));
            if (charge is not null)
            {
                values.Add(charge.Describe());
            }
            if (state is not null)
            {
                values.Add(state);
            }
            var chargeCells = charge?.ToBrailleCells();
            // Only formulas without a coefficient or state get cells; otherwise null is returned
            // and Render falls back to empty cells.
            string? cells = stoichiometry is null && state is null
                ? string.Concat(units.Select(static item => item.ToBrailleCells())) + chargeCells
                : null;
            return new ChemicalPart(string.Join(", ", values), cells);
        }

        /// <summary>
        /// Reads element symbols and bracket groups until the closing character, the end, or any
        /// other character. Each unit picks up its own trailing subscript.
        /// </summary>
        private List<ChemicalUnit> Units(int nesting, char closing)
        {
            if (nesting > MaximumNesting)
            {
                throw Error("troppe parentesi annidate");
            }
            var result = new List<ChemicalUnit>();
            while (!AtEnd && Current != closing)
            {
                // At top level a state marker such as "(aq)" ends the formula, so it is not parsed
                // as a bracket group. State only peeks, so nothing is consumed here.
                if (nesting == 0 && State() is not null)
                {
                    break;
                }
                var c = Current;
                // A lowercase letter, digit or other character ends the list. The caller then
                // reports an empty formula, or Render reports leftover text.
                if (!char.IsAsciiLetterUpper(c) && c is not ('(' or '['))
                {
                    break;
                }
                if (++_parts > MaximumParts)
                {
                    throw Error("la formula supera 256 componenti");
                }
                if (char.IsAsciiLetterUpper(c))
                {
                    // A symbol is one uppercase letter plus at most one lowercase letter, so
                    // three-letter symbols never match the table.
                    var start = _position++;
                    if (char.IsAsciiLetterLower(Current))
                    {
                        _position++;
                    }
                    var symbol = source[start.._position];
                    if (!Elements.TryGetValue(symbol, out var name))
                    {
                        throw Error("simbolo di elemento sconosciuto «" + symbol + "»");
                    }
                    // The same prefix cell goes before every symbol, followed by one letter cell
                    // per character of the symbol, lowercased for indexing.
                    var cells = "⠨" + string.Concat(symbol.Select(static letter => LetterCells[char.ToLowerInvariant(letter) - 'a']));
                    result.Add(new ChemicalUnit(name, cells, VariableNumber(out var explicitIndex), explicitIndex));
                    continue;
                }

                // Consumes the opening bracket and recurses with the matching closer. The group's
                // own subscript is read after Expect consumes the closer.
                _position++;
                var expected = c == '(' ? ')' : ']';
                var group = Units(nesting + 1, expected);
                if (group.Count == 0)
                {
                    throw Error("gruppo chimico vuoto");
                }
                Expect(expected);
                var noun = c == '(' ? "tonda" : "quadra";
                var reading = "apri parentesi " + noun + ", " + string.Join(", ",
                    group.Select(item => item.DescribeReading())) + ", chiudi parentesi " + noun;
                var body = string.Concat(group.Select(item => item.ToBrailleCells()));
                // Round and square brackets use different opening and closing cell pairs around
                // the concatenated unit cells.
                var groupCells = c == '(' ? "⠢" + body + "⠔" : "⠷" + body + "⠾";
                result.Add(new ChemicalUnit(reading, groupCells, VariableNumber(out var groupIndexIsExplicit), groupIndexIsExplicit));
            }
            return result;
        }

        /// <summary>
        /// Reads an optional subscript. Unicode subscript digits or a '_' mark it explicit; bare
        /// digits right after a symbol count as implicit, which ChargeAfter uses to reject
        /// ambiguous forms.
        /// </summary>
        private string? VariableNumber(out bool isExplicit)
        {
            // Only the first ten characters, the subscript digits 0–9, are tested. The rest of the
            // string is not used.
            if ("₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑₕᵢⱼₖₗₘₙₒₚᵣₛₜᵤᵥₓᵦᵧᵨᵩᵪ".AsSpan(0, 10).Contains(Current))
            {
                isExplicit = true;
                return ScriptNumber(false);
            }
            isExplicit = Accept('_');
            if (!isExplicit)
            {
                return PlainNumber(true);
            }
            SkipSpaces();
            // With braces, several digits are allowed ("C_{12}"). Without braces PlainNumber takes
            // exactly one digit.
            var wrapped = Accept('{');
            var number = PlainNumber(wrapped);
            if (number is null)
            {
                throw Error("il pedice deve essere un numero intero positivo");
            }
            if (wrapped)
            {
                Expect('}');
                return number;
            }
            // "C_12" stops after '1' and lands here, because only one unbraced digit is taken.
            if (char.IsAsciiDigit(Current))
            {
                throw Error("usa le graffe per un pedice di più cifre");
            }
            return number;
        }

        /// <summary>
        /// Accepts three charge spellings: superscript characters, a caret form, or a sign attached
        /// to the formula. The attached form only counts when ChargeContext confirms that a
        /// separator, state, closing brace or the end follows.
        /// </summary>
        private ChemicalCharge? ChargeAfter(IReadOnlyList<ChemicalUnit>? units)
        {
            // Tests the first twelve characters: the superscript digits and the two superscript
            // signs checked below. A lone "⁻" therefore yields a charge with no magnitude.
            if ("⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ᵃᵇᶜᵈᵉᶠᵍʰⁱʲᵏˡᵐⁿᵒᵖʳˢᵗᵘᵛʷˣʸᶻᴬᴮᴰᴱᴳᴴᴵᴶᴷᴸᴹᴺᴼᴾᴿᵀᵁⱽᵂ".AsSpan(0, 12).Contains(Current))
            {
                var magnitude = ScriptNumber(true);
                var sign = Current;
                if (sign is not ('⁺' or '⁻'))
                {
                    throw Error("la carica in apice deve terminare con il segno più o meno");
                }
                return new ChemicalCharge(magnitude, source[_position++] == '⁺' ? '+' : '-');
            }
            if (Accept('^'))
            {
                SkipSpaces();
                var wrapped = Accept('{');
                SkipSpaces();
                // The magnitude is optional, so "^+" and "^{2-}" are both accepted. The sign is
                // required.
                var magnitude = PlainNumber(true);
                var sign = Current;
                if (sign is not ('+' or '-'))
                {
                    throw Error("la carica deve indicare il segno più o meno");
                }
                var result = source[_position++];
                if (wrapped)
                {
                    SkipSpaces();
                    Expect('}');
                }
                return new ChemicalCharge(magnitude, result);
            }
            var attached = Current;
            // Accept(string) only peeks. A '-' that begins "->" is left for ArrowAt instead of
            // being taken as a charge.
            if (attached is not ('+' or '-') || Accept("->") || !ChargeContext())
            {
                return null;
            }
            // Matches a formula of exactly one unit whose subscript came from bare digits. "Fe3+"
            // could mean three iron atoms or a 3+ charge, so it is rejected and the message shows
            // the explicit spellings.
            if (units is { Count: 1 } and [{ Index: not null } ambiguous] && !ambiguous.ExplicitIndex)
            {
                throw Error("pedice e carica ambigui. Usa una carica esplicita come Fe^{3+} oppure O2^-");
            }
            // A bare sign leaves Magnitude null, which Describe reads as 1.
            return new ChemicalCharge(null, source[_position++]);
        }

        /// <summary>
        /// Lookahead for an attached sign. The sign counts as a charge if the end, a closing brace,
        /// a state marker, or (after at least one space) another plus or an arrow follows it. The
        /// cursor is restored before returning.
        /// </summary>
        private bool ChargeContext()
        {
            var start = _position++;
            var after = _position;
            SkipSpaces();
            var next = Current;
            var result = AtEnd || (usesMhchem && next == '}') || State() is not null ||
                _position > after && (next == '+' || StartsArrow());
            _position = start;
            return result;
        }

        /// <summary>
        /// Peeks only, because Accept(string) does not advance. StateReading moves the cursor past
        /// the matched text itself.
        /// </summary>
        private string? State()
        {
            if (Accept("(aq)"))
            {
                return "(aq)";
            }
            if (Accept("(s)"))
            {
                return "(s)";
            }
            if (Accept("(l)"))
            {
                return "(l)";
            }
            return Accept("(g)") ? "(g)" : null;
        }

        private string? StateReading()
        {
            var state = State();
            if (state is null)
            {
                return null;
            }
            _position += state.Length;
            return state switch
            {
                "(aq)" => "in soluzione acquosa",
                "(s)" => "stato solido",
                "(l)" => "stato liquido",
                _ => "stato gassoso"
            };
        }

        private bool StartsArrow()
        {
            return Arrows.Any(arrow => Accept(arrow.Text));
        }

        /// <summary>
        /// Tries the arrow spellings in table order and advances past the first match.
        /// </summary>
        private ChemicalPart? ArrowAt()
        {
            foreach (var (text, result) in Arrows)
            {
                if (Accept(text))
                {
                    _position += text.Length;
                    return result;
                }
            }
            return null;
        }

        private string? ScriptNumber(bool superscript)
        {
            var scriptDigits = (superscript
                ? "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ᵃᵇᶜᵈᵉᶠᵍʰⁱʲᵏˡᵐⁿᵒᵖʳˢᵗᵘᵛʷˣʸᶻᴬᴮᴰᴱᴳᴴᴵᴶᴷᴸᴹᴺᴼᴾᴿᵀᵁⱽᵂ"
                : "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑₕᵢⱼₖₗₘₙₒₚᵣₛₜᵤᵥₓᵦᵧᵨᵩᵪ").AsSpan(0, 10);
            var start = _position;
            var digits = new StringBuilder();
            int index;
            while ((index = scriptDigits.IndexOf(Current)) >= 0)
            {
                // The character's position in the ten-character span equals its digit value, so
                // each superscript or subscript digit maps back to ASCII.
                digits.Append((char)('0' + index));
                _position++;
            }
            if (_position == start)
            {
                return null;
            }
            // Caps numbers at six digits and forbids a leading zero, which also rejects a lone
            // zero.
            if (digits.Length > 6 || digits[0] == '0')
            {
                throw Error("indice o carica fuori dal profilo chimico");
            }
            return digits.ToString();
        }

        /// <summary>
        /// With multipleDigits false the loop stops after one digit. The same six-digit,
        /// no-leading-zero rule as ScriptNumber applies.
        /// </summary>
        private string? PlainNumber(bool multipleDigits = true)
        {
            var input = source;
            var start = _position;
            while (char.IsAsciiDigit(Current))
            {
                _position++;
                if (!multipleDigits)
                {
                    break;
                }
            }
            if (start == _position)
            {
                return null;
            }
            if (_position - start > 6 || input[start] == '0')
            {
                throw Error("usa numeri interi positivi con al massimo sei cifre e senza zeri iniziali");
            }
            return input[start.._position];
        }

        /// <summary>
        /// Peek only: it tests the text at the cursor without consuming it, unlike the char
        /// overload below.
        /// </summary>
        private bool Accept(string text) =>
            source.AsSpan(_position).StartsWith(text, StringComparison.Ordinal);

        private bool Accept(char character)
        {
            if (AtEnd || source[_position] != character)
            {
                return false;
            }
            _position++;
            return true;
        }

        private void SkipSpaces()
        {
            while (_position < source.Length && char.IsWhiteSpace(source[_position]))
            {
                _position++;
            }
        }

        private void Expect(char character)
        {
            if (!Accept(character))
            {
                throw Error("atteso «" + character + "»");
            }
        }

        /// <summary>
        /// Reports the 1-based cursor position at the moment of failure.
        /// </summary>
        private BraillePreparationException Error(string reason) =>
            new($"Notazione chimica, posizione {_position + 1}. {reason}.");

        /// <summary>
        /// Text and Unicode spellings for three arrows, each mapped to its reading and cells. The
        /// equilibrium forms share one entry value.
        /// </summary>
        private static readonly (string Text, ChemicalPart Result)[] Arrows =
        [
            ("<=>", new ChemicalPart("freccia di equilibrio", "⠪⠒⠕")),
            ("⇌", new ChemicalPart("freccia di equilibrio", "⠪⠒⠕")),
            ("⇄", new ChemicalPart("freccia di equilibrio", "⠪⠒⠕")),
            ("->", new ChemicalPart("freccia verso destra", "⠒⠕")),
            ("→", new ChemicalPart("freccia verso destra", "⠒⠕")),
            ("<-", new ChemicalPart("freccia verso sinistra", "⠪⠒")),
            ("←", new ChemicalPart("freccia verso sinistra", "⠪⠒"))
        ];

        /// <summary>
        /// Cells is null when the part has no Braille form.
        /// </summary>
        private sealed record ChemicalPart(string Reading, string? Cells);

        private sealed record ChemicalCharge(string? Magnitude, char Sign)
        {
            internal string Describe() => "carica " + (Sign == '+' ? "positiva " : "negativa ") + (Magnitude ?? "1");
            internal string ToBrailleCells() => "⠠⠢" + (Magnitude is null ? "" : EncodeNumber(Magnitude)) +
                (Sign == '+' ? "⠖" : "⠤") + "⠔";
        }

        /// <summary>
        /// ExplicitIndex is true when the subscript came from '_' or from Unicode subscript digits.
        /// </summary>
        private sealed record ChemicalUnit(string Reading, string SymbolCells, string? Index, bool ExplicitIndex)
        {
            internal string DescribeReading() => Index is null ? Reading : Reading + ", pedice " + Index;
            internal string ToBrailleCells() => SymbolCells + (Index is null ? "" : "⠐" + EncodeNumber(Index));
        }
    }

    /// <summary>
    /// Wrapped is true only for the \ce form. For \mathrm input, Value holds the rewritten bare
    /// formula.
    /// </summary>
    private readonly record struct ChemicalSyntax(string Value, bool Wrapped);

    private static readonly Dictionary<string, string> Elements = CreateElements();

    /// <summary>
    /// Splits on any whitespace, including the embedded newlines, then on the first colon. Keys are
    /// compared ordinally, so the symbol case matters. A duplicate symbol would make ToDictionary
    /// throw during type initialization.
    /// </summary>
    private static Dictionary<string, string> CreateElements() =>
        ("H:idrogeno He:elio Li:litio Be:berillio B:boro C:carbonio N:azoto O:ossigeno F:fluoro Ne:neon" +
        "\nNa:sodio Mg:magnesio Al:alluminio Si:silicio P:fosforo S:zolfo Cl:cloro Ar:argon K:potassio Ca:calcio" +
        "\nSc:scandio Ti:titanio V:vanadio Cr:cromo Mn:manganese Fe:ferro Co:cobalto Ni:nichel Cu:rame Zn:zinco" +
        "\nGa:gallio Ge:germanio As:arsenico Se:selenio Br:bromo Kr:kripton Rb:rubidio Sr:stronzio Y:ittrio Zr:zirconio" +
        "\nNb:niobio Mo:molibdeno Tc:tecnezio Ru:rutenio Rh:rodio Pd:palladio Ag:argento Cd:cadmio In:indio Sn:stagno" +
        "\nSb:antimonio Te:tellurio I:iodio Xe:xeno Cs:cesio Ba:bario La:lantanio Ce:cerio Pr:praseodimio Nd:neodimio" +
        "\nPm:promezio Sm:samario Eu:europio Gd:gadolinio Tb:terbio Dy:disprosio Ho:olmio Er:erbio Tm:tulio Yb:itterbio" +
        "\nLu:lutezio Hf:afnio Ta:tantalio W:tungsteno Re:renio Os:osmio Ir:iridio Pt:platino Au:oro Hg:mercurio" +
        "\nTl:tallio Pb:piombo Bi:bismuto Po:polonio At:astato Rn:radon Fr:francio Ra:radio Ac:attinio Th:torio" +
        "\nPa:protoattinio U:uranio Np:nettunio Pu:plutonio Am:americio Cm:curio Bk:berkelio Cf:californio Es:einsteinio Fm:fermio" +
        "\nMd:mendelevio No:nobelio Lr:laurenzio Rf:rutherfordio Db:dubnio Sg:seaborgio Bh:bohrio Hs:hassio Mt:meitnerio Ds:darmstadtio" +
        "\nRg:roentgenio Cn:copernicio Nh:nihonium Fl:flerovio Mc:moscovium Lv:livermorio Ts:tennessine Og:oganesson")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(static item => item.Split(':', 2))
            .ToDictionary(static entry => entry[0], static entry => entry[1], StringComparer.Ordinal);

    /// <summary>
    /// Returns null when the text is neither \ce nor convertible \mathrm. Syntax errors from Render
    /// propagate as exceptions.
    /// </summary>
    internal static string? DescribeFormula(string text)
    {
        var parsed = Parse(text);
        if (parsed is null)
        {
            return null;
        }
        var (notation, _) = new ChemicalParser(parsed.Value.Value, parsed.Value.Wrapped).Render();
        // A reading derived from \mathrm input is prefixed with a note that it may not be
        // chemistry.
        return parsed.Value.Wrapped ? notation : "Possibile lettura chimica. Verifica il contesto. " + notation;
    }

    /// <summary>Prepara una notazione chimica per il flusso Braille comune di Syvolor.</summary>
    public static ChemicalBrailleResult Translate(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Length > MaximumLength)
        {
            throw new BraillePreparationException("La notazione chimica supera il limite di 4.096 caratteri.");
        }
        var parsed = Parse(source);
        // Only the \mathrm-derived form is refused here. Text that Parse does not recognize falls
        // through to the bare-formula path below.
        if (parsed is { Wrapped: false })
        {
            throw new BraillePreparationException(
                "Per il Braille chimico usa una formula esplicita con \\ce{…}.");
        }
        // When Parse returns null, the trimmed source is read as a bare formula without \ce.
        var (notation, cells) = new ChemicalParser(parsed?.Value ?? source.Trim(), parsed?.Wrapped ?? false).Render();
        return new ChemicalBrailleResult(source, notation, cells,
        [
            "Profilo chimico a sei punti sperimentale, basato sul Codice Braille italiano 2009, paragrafi 309–313 e 327.",
            cells.Length > 0
                ? "La formula conserva maiuscole, pedici e segni presenti nel sorgente. Verifica la trascrizione prima della stampa."
                : "Coefficienti stechiometrici e simboli di stato restano disponibili nella lettura italiana. La formula non produce celle Braille."
        ]);
    }

    public static PaginatedBraille Paginate(ChemicalBrailleResult result, BrailleLayoutOptions layout)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Re-derives everything from the stored source instead of reusing the result's cells.
        return PaginateSource(result.Source, layout);
    }

    internal static PaginatedBraille PaginateSource(string source, BrailleLayoutOptions layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Headers and page numbers are refused before any translation work starts.
        if (layout.PageNumbers || layout.Header.Length > 0)
        {
            throw new BraillePreparationException(
                "Per questa formula disattiva intestazione e numerazione automatica.");
        }
        var chemical = Translate(source);
        if (chemical.BrailleUnavailableReason is { } reason)
        {
            throw new BraillePreparationException(reason);
        }
        // Reads and hashes the whole assembly file with SHA-256 on every call and records it as
        // uppercase hex.
        var implementationDigest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(typeof(ItalianChemicalNotation).Assembly.Location)));
        var report = new BrailleReport("Syvolor chimica gestita 0.1", 0, implementationDigest,
            ProfileId, Array.Empty<BrailleTableEvidence>(), 1, chemical.UnicodeCells.Length, chemical.Warnings);
        var paginated = BraillePaginator.Paginate(new BraillePreview(chemical.UnicodeCells, report), layout);
        // Copies the paginated result, merging its warnings with the chemistry warnings and
        // removing duplicates.
        return paginated with
        {
            Warnings = paginated.Warnings.Concat(chemical.Warnings).Distinct().ToArray()
        };
    }

    /// <summary>
    /// Classifies the input. It first strips one delimiter pair, then accepts a "\ce" command
    /// as-is, or converts a "\mathrm" sequence.
    /// </summary>
    private static ChemicalSyntax? Parse(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var value = source.Trim();
        // "$$" is tried before "$" so that a double-dollar block is not read as single dollars.
        foreach (var (opening, closing) in new[] { ("$$", "$$"), ("$", "$"), (@"\(", @"\)"), (@"\[", @"\]") })
        {
            if (!value.StartsWith(opening, StringComparison.Ordinal))
            {
                continue;
            }

            // Unbalanced delimiters or an empty body such as "$$$$" give null.
            if (!value.EndsWith(closing, StringComparison.Ordinal) || value.Length <= opening.Length + closing.Length)
            {
                return null;
            }
            value = value[opening.Length..^closing.Length].Trim();

            break;
        }

        // The static Accept also requires that no ASCII letter follows, so "\cex" is not taken as
        // \ce.
        if (Accept(value, 0, @"\ce"))
        {
            return new ChemicalSyntax(value, true);
        }
        if (value.Length <= MaximumLength && Accept(value, 0, @"\mathrm") &&
            NormalizeMathematicalChemistry(value) is { } normalized)
        {
            return new ChemicalSyntax(normalized, false);
        }
        return null;
    }

    /// <summary>
    /// Rewrites, for example, "\mathrm{H}_2\mathrm{O}" to "H_{2}O", or "\mathrm{SO}_{4}^{2-}" to
    /// "SO_{4}^{2-}". Anything it cannot consume fully yields null.
    /// </summary>
    private static string? NormalizeMathematicalChemistry(string value)
    {
        var index = 0;
        var atomGroups = 0;
        var indices = 0;
        var hasSubscript = false;
        var result = new StringBuilder();

        // Each group must contain only element symbols, so a subscript inside the braces, as in
        // "\mathrm{H_2O}", fails at the closing-brace check.
        while (Accept(value, index, @"\mathrm"))
        {
            atomGroups++;
            index += @"\mathrm".Length;
            SkipSpaces(value, ref index);
            if (!Accept(value, ref index, '{'))
            {
                return null;
            }

            var atomStart = index;
            while (index < value.Length && char.IsAsciiLetterUpper(value[index]))
            {
                var elementStart = index++;
                if (index < value.Length && char.IsAsciiLetterLower(value[index]))
                {
                    index++;
                }
                if (!Elements.ContainsKey(value[elementStart..index]))
                {
                    return null;
                }
                // Counts element symbols across all groups for the minimum-of-two test at the end.
                indices++;
            }
            if (index == atomStart || !Accept(value, ref index, '}'))
            {
                return null;
            }
            // The cursor is already past '}', so one is subtracted to copy the symbols without the
            // brace.
            result.Append(value.AsSpan(atomStart, index - atomStart - 1));

            SkipSpaces(value, ref index);
            if (Accept(value, ref index, '_'))
            {
                SkipSpaces(value, ref index);
                var wrapped = Accept(value, ref index, '{');
                var start = index;
                // Unbraced, only one digit is taken; braced, any run of digits is taken.
                while (index < value.Length && char.IsAsciiDigit(value[index]))
                {
                    index++;
                    if (!wrapped)
                    {
                        break;
                    }
                }
                if (index == start)
                {
                    return null;
                }
                // The subscript is always written in braces, so the parser's explicit-subscript
                // path accepts multi-digit values.
                result.Append("_{").Append(value.AsSpan(start, index - start)).Append('}');
                if (wrapped && !Accept(value, ref index, '}'))
                {
                    return null;
                }
                hasSubscript = true;
            }

            SkipSpaces(value, ref index);
        }

        var hasCharge = Accept(value, ref index, '^');
        if (hasCharge)
        {
            SkipSpaces(value, ref index);
            var wrapped = Accept(value, ref index, '{');
            var magnitudeStart = index;
            // A magnitude is read only inside braces. An unbraced caret must be followed directly
            // by the sign.
            while (wrapped && index < value.Length && char.IsAsciiDigit(value[index]))
            {
                index++;
            }
            if (index == value.Length || value[index] is not ('+' or '-'))
            {
                return null;
            }
            // The pre-increment includes the sign in the copied span.
            result.Append("^{").Append(value.AsSpan(magnitudeStart, ++index - magnitudeStart)).Append('}');
            if (wrapped && !Accept(value, ref index, '}'))
            {
                return null;
            }
            SkipSpaces(value, ref index);
        }
        // Accepts only input that is consumed completely and has at least two symbols and one
        // subscript. It must also have either two or more groups or a charge, so "\mathrm{H}_2"
        // alone is rejected.
        if (index != value.Length || indices < 2 || !hasSubscript || (atomGroups < 2 && !hasCharge))
        {
            return null;
        }
        return result.ToString();
    }

    /// <summary>
    /// Expects ASCII digits only, as produced by PlainNumber or ScriptNumber, and puts a prefix
    /// cell before the digit cells.
    /// </summary>
    private static string EncodeNumber(string digits) =>
        "⠼" + string.Concat(digits.Select(static digit => DigitCells[digit - '0']));

    /// <summary>
    /// Peeks for a command name and requires a non-letter or the end after it, so a longer command
    /// name sharing the prefix does not match.
    /// </summary>
    private static bool Accept(string source, int index, string text)
    {
        if (!source.AsSpan(index).StartsWith(text, StringComparison.Ordinal))
        {
            return false;
        }
        var next = index + text.Length;
        return next == source.Length || !char.IsAsciiLetter(source[next]);
    }

    /// <summary>
    /// Consumes the character only on a match; at the end of the string it returns false.
    /// </summary>
    private static bool Accept(string source, ref int index, char character)
    {
        if (index == source.Length || source[index] != character)
        {
            return false;
        }
        index++;
        return true;
    }

    private static void SkipSpaces(string source, ref int index)
    {
        while (index < source.Length && char.IsWhiteSpace(source[index]))
        {
            index++;
        }
    }
}
