/*
 * Turns a formula string in x into an immutable expression tree and evaluates it either at one x
 * or over a whole range of x. Parse runs the recursive-descent Parser, which limits length, node
 * count and nesting, and folds constant subtrees as it builds Node objects. Node.Evaluate computes
 * a point value, yielding NaN or a non-finite value for domain errors, while Node.EvaluateInterval
 * carries an Interval bound through the same tree, widening each computed bound outward by one
 * ulp. An interval result is Valid when it encloses the values, Uncertain when no bound could be
 * found, and Undefined when the operation certainly has no value.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Talbelix.Documenti.Core.Tactile;

public sealed class TactileFormula
{
    private readonly Node _root;
    private TactileFormula(Node root) => _root = root;
    /// <summary>
    /// Succeeds only for a finite result of magnitude at most 1e300. A non-finite x skips
    /// evaluation and yields NaN, so the call returns false. For example, ln(x) at x = 0 gives
    /// negative infinity and returns false.
    /// </summary>
    public bool TryEvaluate(double x, out double value) { value = double.IsFinite(x) ? _root.Evaluate(x) : double.NaN; return double.IsFinite(value) && Math.Abs(value) <= 1e300; }
    /// <summary>
    /// low and high are the range of x passed down to every X leaf of the tree.
    /// </summary>
    internal Interval EvaluateInterval(double low, double high) => _root.EvaluateInterval(low, high);
    /// <summary>
    /// Throws ArgumentException with a positioned message for empty, over-long or malformed input.
    /// </summary>
    public static TactileFormula Parse(string expression) => new(new Parser(expression).ParseToEnd());

    /// <summary>
    /// Bound pair with a kind and value equality. The default value is Valid [0, 0], which
    /// EvaluateInterval uses as the unused right operand of unary nodes so that its kind checks
    /// pass.
    /// </summary>
    internal readonly struct Interval : IEquatable<Interval>
    {
        private readonly double low; private readonly double high; private readonly IntervalKind state;
        public Interval(double low, double high, IntervalKind state = IntervalKind.Valid) { this.low = low; this.high = high; this.state = state; }
        public double Low { get => low; init => low = value; }
        public double High { get => high; init => high = value; }
        public IntervalKind Kind { get => state; init => state = value; }
        internal static Interval Uncertain => new(0, 0, IntervalKind.Uncertain);
        internal static Interval Undefined => new(0, 0, IntervalKind.Undefined);
        /// <summary>
        /// Widens [low, high] outward by one representable double on each side, so rounding in the
        /// producing operation cannot leave a true value outside. Non-finite or inverted bounds, or
        /// widening that overflows, give Uncertain. allowZeroFloor keeps the lower bound at 0 for
        /// results known to be nonnegative. For example, sqrt over [0, 4] stays at 0 instead of
        /// dipping to a tiny negative that would make a later sqrt Uncertain.
        /// </summary>
        internal static Interval Create(double low, double high, bool allowZeroFloor = false)
        {
            if (!double.IsFinite(low) || !double.IsFinite(high) || low > high) return Uncertain;
            double outwardLow = allowZeroFloor ? Math.Max(0, Math.BitDecrement(low)) : Math.BitDecrement(low), outwardHigh = Math.BitIncrement(high);
            if (!double.IsFinite(outwardLow) || !double.IsFinite(outwardHigh)) return Uncertain;
            return new(outwardLow, outwardHigh, IntervalKind.Valid);
        }

        /// <summary>
        /// Produces text like Interval { Low = 1, High = 2, Kind = Valid }, with doubles formatted
        /// in the current culture.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("Interval");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Low = ");
            builder.Append(Low.ToString());
            builder.Append(", High = ");
            builder.Append(High.ToString());
            builder.Append(", Kind = ");
            builder.Append(Kind.ToString());
            return true;
        }

        public static bool operator !=(Interval left, Interval right)
        {
            return !(left == right);
        }

        public static bool operator ==(Interval left, Interval right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Combines the same three fields that Equals compares, so equal intervals hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            return (((EqualityComparer<double>.Default.GetHashCode(low) * -1521134295) + EqualityComparer<double>.Default.GetHashCode(high)) * -1521134295) + EqualityComparer<IntervalKind>.Default.GetHashCode(state);
        }

        public override bool Equals(object? obj)
        {
            return obj is Interval other && Equals(other);
        }

        /// <summary>
        /// Bounds and kind must all match; EqualityComparer&lt;double&gt; treats NaN as equal to
        /// NaN.
        /// </summary>
        public bool Equals(Interval other)
        {
            return EqualityComparer<double>.Default.Equals(low, other.low) && EqualityComparer<double>.Default.Equals(high, other.high) && EqualityComparer<IntervalKind>.Default.Equals(state, other.state);
        }

        public void Deconstruct(out double Low, out double High, out IntervalKind Kind)
        {
            Low = this.Low;
            High = this.High;
            Kind = this.Kind;
        }
    }

    /// <summary>
    /// Immutable tree node. Number uses the constant, X stands for the variable, unary kinds use
    /// only Left, and binary kinds use Left and Right. Equality is structural over the whole
    /// subtree.
    /// </summary>
    private sealed class Node : IEquatable<Node>
    {
        private readonly NodeKind nodeKind; private readonly double constant; private readonly Node? left; private readonly Node? right;
        public Node(NodeKind nodeKind, double constant = 0, Node? left = null, Node? right = null) { this.nodeKind = nodeKind; this.constant = constant; this.left = left; this.right = right; }
        private Type EqualityContract => typeof(Node);
        public NodeKind Kind { get => nodeKind; init => nodeKind = value; }
        public double Value { get => constant; init => constant = value; }
        public Node? Left { get => left; init => left = value; }
        public Node? Right { get => right; init => right = value; }
        /// <summary>
        /// Evaluates children first; a unary node's missing Right counts as 0 and is ignored. A
        /// non-finite operand short-circuits to NaN. Division by zero, 0 raised to a nonpositive
        /// power, and tan where |cos| is below 1e-14 also give NaN. Math supplies NaN or infinities
        /// for the rest, such as sqrt(-1) or ln(0).
        /// </summary>
        internal double Evaluate(double x)
        {
            if (Kind == NodeKind.Number) return constant;
            if (Kind == NodeKind.X) return x;
            double a = Left!.Evaluate(x), b = Right?.Evaluate(x) ?? 0; if (!double.IsFinite(a) || !double.IsFinite(b)) return double.NaN;
            double result = Kind switch { NodeKind.Add => a + b, NodeKind.Subtract => a - b, NodeKind.Multiply => a * b, NodeKind.Divide => b == 0 ? double.NaN : a / b, NodeKind.Power => a == 0 && b <= 0 ? double.NaN : Math.Pow(a, b), NodeKind.Negate => -a, NodeKind.Sin => Math.Sin(a), NodeKind.Cos => Math.Cos(a), NodeKind.Tan => Math.Abs(Math.Cos(a)) < 1e-14 ? double.NaN : Math.Tan(a), NodeKind.Sqrt => Math.Sqrt(a), NodeKind.Abs => Math.Abs(a), NodeKind.Exp => Math.Exp(a), NodeKind.Ln => Math.Log(a), NodeKind.Log10 => Math.Log10(a), _ => double.NaN };
            return result;
        }
        /// <summary>
        /// True when some point start + k·period with integer k lies in [low, high]; the 1e-12
        /// slack also counts points on an endpoint. Example: low 1, high 2, start π/2, period 2π
        /// gives ceil(-0.091) = 0 and floor(0.068) = 0, so k = 0 is inside.
        /// </summary>
        private static bool Crosses(double low, double high, double start, double period)
        {
            return Math.Ceiling((low - start) / period - 1e-12) <= Math.Floor((high - start) / period + 1e-12);
        }
        /// <summary>
        /// A span of at least 2π, or endpoints beyond 1e12, is bounded by the full [-1, 1].
        /// Otherwise the endpoint values bound the result unless a peak or trough lies inside. Sine
        /// peaks at π/2 + 2kπ and bottoms at -π/2 + 2kπ; cosine peaks at 2kπ and bottoms at π +
        /// 2kπ. The one-ulp widening is clamped to [-1, 1].
        /// </summary>
        private static Interval Trig(Interval input, bool cosine)
        {
            if (input.High - input.Low >= Math.PI * 2 || Math.Max(Math.Abs(input.Low), Math.Abs(input.High)) > 1e12) return new(-1, 1);
            double sinLow = cosine ? Math.Cos(input.Low) : Math.Sin(input.Low), sinHigh = cosine ? Math.Cos(input.High) : Math.Sin(input.High), low = Math.Min(sinLow, sinHigh), high = Math.Max(sinLow, sinHigh);
            if (Crosses(input.Low, input.High, cosine ? 0 : Math.PI / 2, Math.PI * 2)) high = 1;
            if (Crosses(input.Low, input.High, cosine ? Math.PI : -Math.PI / 2, Math.PI * 2)) low = -1;
            return new(Math.Max(-1, Math.BitDecrement(low)), Math.Min(1, Math.BitIncrement(high)));
        }
        /// <summary>
        /// Bounds this node for x in [low, high] by combining child bounds. An Undefined child
        /// makes the node Undefined even if the other child is Uncertain; otherwise any non-Valid
        /// child gives Uncertain. Number and X return exact, unwidened bounds.
        /// </summary>
        internal Interval EvaluateInterval(double low, double high)
        {
            if (Kind == NodeKind.Number) return new(constant, constant);
            if (Kind == NodeKind.X) return new(low, high);
            var a = Left!.EvaluateInterval(low, high); var b = Right?.EvaluateInterval(low, high) ?? new Interval(); if (a.Kind == IntervalKind.Undefined || b.Kind == IntervalKind.Undefined) return Interval.Undefined;
            if (a.Kind != IntervalKind.Valid || b.Kind != IntervalKind.Valid) return Interval.Uncertain;
            switch (Kind)
            {
                case NodeKind.Add: return Interval.Create(a.Low + b.Low, a.High + b.High);
                case NodeKind.Subtract: return Interval.Create(a.Low - b.High, a.High - b.Low);
                case NodeKind.Multiply: return MultiplyIntervals(a, b);
                case NodeKind.Divide:
                    // An exactly zero divisor is undefined everywhere. A divisor range merely
                    // containing zero could make the quotient unbounded, so no bound is given.
                    if (b.Low == 0 && b.High == 0) return Interval.Undefined;
                    if (b.Low <= 0 && b.High >= 0) return Interval.Uncertain;
                    // With the divisor strictly on one side of zero, the extremes are among the
                    // four endpoint ratios. For example, [1, 2]/[4, 8] gives [0.125, 0.5] before
                    // widening.
                    var q = new[] { a.Low / b.Low, a.Low / b.High, a.High / b.Low, a.High / b.High }; return Interval.Create(q.Min(), q.Max());
                // Negation is exact, so no widening is applied.
                case NodeKind.Negate: return new(-a.High, -a.Low);
                case NodeKind.Sin: return Trig(a, false);
                case NodeKind.Cos: return Trig(a, true);
                case NodeKind.Tan:
                    // Only a single-point input at a pole is Undefined. A range containing a pole
                    // π/2 + kπ is Uncertain. Otherwise tan increases across the range, so its
                    // endpoint values bound it.
                    if (a.Low == a.High && Math.Abs(Math.Cos(a.Low)) < 1e-14) return Interval.Undefined;
                    if (Math.Max(Math.Abs(a.Low), Math.Abs(a.High)) > 1e12 || Crosses(a.Low, a.High, Math.PI / 2, Math.PI)) return Interval.Uncertain;
                    return Interval.Create(Math.Tan(a.Low), Math.Tan(a.High));
                // Input that is wholly negative is Undefined and partly negative is Uncertain;
                // sqrt is increasing, so the endpoints bound it.
                case NodeKind.Sqrt: if (a.High < 0) return Interval.Undefined; if (a.Low < 0) return Interval.Uncertain; return Interval.Create(Math.Sqrt(a.Low), Math.Sqrt(a.High), true);
                // The minimum is 0 when the input straddles zero, otherwise the endpoint nearer
                // zero. For example, [-3, 2] gives [0, 3] and [-5, -2] gives [2, 5].
                case NodeKind.Abs: return Interval.Create(a.Low <= 0 && a.High >= 0 ? 0 : Math.Min(Math.Abs(a.Low), Math.Abs(a.High)), Math.Max(Math.Abs(a.Low), Math.Abs(a.High)), true);
                // exp is increasing; the zero floor keeps the widened lower bound nonnegative when
                // exp underflows to 0.
                case NodeKind.Exp: return Interval.Create(Math.Exp(a.Low), Math.Exp(a.High), true);
                case NodeKind.Ln:
                case NodeKind.Log10:
                    // A range wholly at or below 0 is Undefined; one reaching 0 or below is
                    // Uncertain; above 0 both logarithms increase.
                    if (a.High <= 0) return Interval.Undefined; if (a.Low <= 0) return Interval.Uncertain;
                    if (Kind == NodeKind.Ln) return Interval.Create(Math.Log(a.Low), Math.Log(a.High)); return Interval.Create(Math.Log10(a.Low), Math.Log10(a.High));
                case NodeKind.Power:
                    // This path handles a constant integer exponent of magnitude up to 1e9.
                    if (b.Low == b.High && b.Low == Math.Truncate(b.Low) && Math.Abs(b.Low) <= 1_000_000_000)
                    {
                        // A zero or negative exponent over a base containing 0 meets 0^0 or
                        // division by zero. An exact [0, 0] base is Undefined, any wider base is
                        // Uncertain.
                        double exponent = b.Low; if (exponent <= 0 && a.Low <= 0 && a.High >= 0) return a.Low == 0 && a.High == 0 ? Interval.Undefined : Interval.Uncertain;
                        if (exponent == 0) return new(1, 1);
                        // A positive even exponent over a base straddling zero reaches its minimum
                        // 0 at the base 0. For example, [-2, 3]^2 has endpoint powers 4 and 9 and
                        // gives [0, 9]. Even exponents floor the widened bound at 0; otherwise the
                        // endpoint powers bound the result.
                        double lowPower = Math.Pow(a.Low, exponent), highPower = Math.Pow(a.High, exponent); return Interval.Create(exponent > 0 && exponent % 2 == 0 && a.Low <= 0 && a.High >= 0 ? 0 : Math.Min(lowPower, highPower), Math.Max(lowPower, highPower), exponent % 2 == 0);
                    }
                    // A negative base with a constant non-integer exponent has no real value. Any
                    // other base reaching 0 or below is Uncertain.
                    if (a.High < 0 && b.Low == b.High && b.Low != Math.Truncate(b.Low)) return Interval.Undefined; if (a.Low <= 0) return Interval.Uncertain;
                    // Computes x^y as exp(y·ln x) using interval multiplication. For example, base
                    // [e, e²] with exponent 0.5 gives ln range [1, 2], product [0.5, 1] and a
                    // result of about [1.65, 2.72].
                    var power = MultiplyIntervals(Interval.Create(Math.Log(a.Low), Math.Log(a.High)), b); if (power.Kind != IntervalKind.Valid) return Interval.Uncertain; return Interval.Create(Math.Exp(power.Low), Math.Exp(power.High), true);
                default: return Interval.Uncertain;
            }
        }
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("Node");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Printing recurses through Left and Right, so a deeply nested tree throws
            // InsufficientExecutionStackException here rather than overflowing the stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Kind = ");
            builder.Append(Kind.ToString());
            builder.Append(", Value = ");
            builder.Append(Value.ToString());
            builder.Append(", A = ");
            // Append(object) prints the child via its ToString; a null child appends nothing.
            builder.Append(Left);
            builder.Append(", B = ");
            builder.Append(Right);
            return true;
        }

        public static bool operator !=(Node? left, Node? right)
        {
            return !(left == right);
        }

        public static bool operator ==(Node? left, Node? right)
        {
            // Reference equality short-circuits first, including both null; otherwise Equals
            // compares the whole subtree.
            return (object?)left == right || ((object?)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            // Hashing recurses through every child, matching the structural Equals.
            return (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<NodeKind>.Default.GetHashCode(nodeKind)) * -1521134295) + EqualityComparer<double>.Default.GetHashCode(constant)) * -1521134295 + EqualityComparer<Node?>.Default.GetHashCode(left)) * -1521134295 + EqualityComparer<Node?>.Default.GetHashCode(right);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as Node);
        }

        public bool Equals(Node? other)
        {
            // Children are compared through EqualityComparer<Node?>, which calls back into this
            // method, so the comparison walks both trees.
            return (object?)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<NodeKind>.Default.Equals(nodeKind, other.nodeKind) && EqualityComparer<double>.Default.Equals(constant, other.constant) && EqualityComparer<Node?>.Default.Equals(left, other.left) && EqualityComparer<Node?>.Default.Equals(right, other.right));
        }

        /// <summary>
        /// Shallow copy: the fields are copied and the child nodes are shared.
        /// </summary>
        public Node Clone()
        {
            return new Node(this);
        }

        private Node(Node original)
        {
            nodeKind = original.nodeKind;
            constant = original.constant;
            left = original.left;
            right = original.right;
        }

        public void Deconstruct(out NodeKind Kind, out double Value, out Node? Left, out Node? Right)
        {
            Kind = this.Kind;
            Value = this.Value;
            Left = this.Left;
            Right = this.Right;
        }

        /// <summary>
        /// Also used by the general Power case. Without an exact zero factor, the extremes are
        /// among the four endpoint products; for example, [-1, 2]·[3, 4] gives [-4, 8].
        /// </summary>
        internal static Interval MultiplyIntervals(Interval a, Interval b)
        {
            if (a.Kind != IntervalKind.Valid || b.Kind != IntervalKind.Valid) return Interval.Uncertain;
            // An exact zero factor gives an exact [0, 0] with no widening.
            if ((a.Low == 0 && a.High == 0) || (b.Low == 0 && b.High == 0)) return new(0, 0);
            var products = new[] { a.Low * b.Low, a.Low * b.High, a.High * b.Low, a.High * b.High }; return Interval.Create(products.Min(), products.Max());
        }
    }

    /// <summary>
    /// Recursive descent over the normalized text with one cursor _at. Precedence from loosest to
    /// tightest: Add (+, -), Term (*, / and implicit multiplication), Signed (unary signs and ^),
    /// and Primary (numbers, parentheses, x, constants, functions).
    /// </summary>
    private sealed class Parser
    {
        /// <summary>
        /// _nodes counts nodes built so far; _depth is the current Signed nesting.
        /// </summary>
        private readonly string _text; private int _at, _nodes, _depth;
        internal Parser(string expression)
        {
            // The 512-character limit is checked on the raw input, before trimming.
            if (string.IsNullOrWhiteSpace(expression) || expression.Length > 512) throw new ArgumentException("Inserire una formula fino a 512 caratteri.");

            // Lower-casing makes names case-insensitive; the Unicode minus, times and division
            // signs become ASCII operators, and π becomes the name pi.
            _text = expression.Trim().ToLowerInvariant().Replace('−', '-').Replace('×', '*').Replace('÷', '/').Replace("π", "pi");

            // A leading y must be followed by = (spaces allowed), and parsing starts after it; "Y
            // = 2x" parses as 2x.
            if (_text.StartsWith('y')) { _at = 1; Skip(); if (!Take('=')) throw Error("È ammesso solo il prefisso y= seguito dalla formula"); }
        }
        /// <summary>
        /// Reports a 1-based position in the normalized text.
        /// </summary>
        private ArgumentException Error(string message) => new($"{message}. Posizione {_at + 1} nella formula.");
        private void Skip()
        {
            while (_at < _text.Length && char.IsWhiteSpace(_text[_at])) _at++;
        }
        /// <summary>
        /// Skips whitespace before peeking; '\0' marks the end of the text.
        /// </summary>
        private char Next { get { Skip(); return _at < _text.Length ? _text[_at] : '\0'; } }
        private bool Take(char value) { if (Next != value) return false; _at++; return true; }
        /// <summary>
        /// Every created node counts toward the 256 limit. When the operands are all Number nodes,
        /// evaluates at x = 0, which no X can affect, and folds to a Number; 2*3 becomes 6. A
        /// non-finite result such as 1/0 keeps the unfolded node, which then evaluates to NaN.
        /// </summary>
        private Node Formula(NodeKind kind, double constant = 0, Node? left = null, Node? right = null) { if (++_nodes > 256) throw Error("Formula oltre il limite di 256 elementi"); var node = new Node(kind, constant, left, right); if (left?.Kind == NodeKind.Number && (right is null || right.Kind == NodeKind.Number)) { var value = node.Evaluate(0); if (double.IsFinite(value)) return new Node(NodeKind.Number, value); } return node; }
        /// <summary>
        /// Leftover text is an error, e.g. "2 3", because implicit multiplication only starts at
        /// '(' or a letter.
        /// </summary>
        internal Node ParseToEnd() { var node = Add(); if (Next != '\0') throw Error("Simbolo inatteso; usare operatori espliciti fra numeri"); return node; }
        private Node Add()
        {
            var value = Term();
            while (true)
            {
                // Loops so operators associate left: 1-2-3 is (1-2)-3.
                if (Take('+')) value = Formula(NodeKind.Add, 0, value, Term());
                else if (Take('-')) value = Formula(NodeKind.Subtract, 0, value, Term());
                else return value;
            }
        }
        private Node Term()
        {
            var value = Signed();
            while (true)
            {
                // An opening parenthesis or a letter right after a factor means multiplication, as
                // in 2x, 3(x+1) or x sin(x). It binds like *, so 1/2x is (1/2)·x.
                if (Take('*')) value = Formula(NodeKind.Multiply, 0, value, Signed());
                else if (Take('/')) value = Formula(NodeKind.Divide, 0, value, Signed());
                else if (Next == '(' || char.IsAsciiLetter(Next)) value = Formula(NodeKind.Multiply, 0, value, Signed());
                else return value;
            }
        }
        private Node Signed()
        {
            // Every Signed call counts, including each nested parenthesis level, and finally
            // restores the count even when an error is thrown.
            if (++_depth > 64) throw Error("Formula troppo annidata, massimo 64 livelli");
            try
            {
                if (Take('+')) return Signed();
                // The sign applies to the whole power: -x^2 is -(x^2).
                if (Take('-')) return Formula(NodeKind.Negate, 0, Signed());
                // The exponent is parsed by Signed, so ^ is right-associative and accepts a sign:
                // 2^3^2 is 2^9 and 2^-1 is allowed.
                var value = Primary(); return Take('^') ? Formula(NodeKind.Power, 0, value, Signed()) : value;
            }
            finally { _depth--; }
        }
        private Node Primary()
        {
            // Decided before Take('(') consumes input. NextRaw is used below so that whitespace
            // ends a number.
            var number = Next is >= '0' and <= '9' || Next is ',' or '.';
            if (Take('(')) { var value = Add(); if (!Take(')')) throw Error("Manca una parentesi chiusa"); return value; }
            if (number)
            {
                int start = _at, digits = 0;
                while (NextRaw is >= '0' and <= '9') { _at++; digits++; }
                // Either ',' or '.' is a decimal separator; digits counts both sides, so ".5" is
                // valid and "." alone is rejected.
                if (NextRaw is ',' or '.') { _at++; while (NextRaw is >= '0' and <= '9') { _at++; digits++; } }
                if (digits == 0) throw Error("Numero non valido");
                // The exponent is consumed only when 'e' is followed by an optional sign and a
                // digit; otherwise 'e' is left for implicit multiplication. So 2e3 is 2000,
                // 2exp(x) is 2·exp(x) and 2e is 2 times the constant e.
                if (NextRaw == 'e')
                {
                    int exponentStart = _at + 1;
                    if (exponentStart < _text.Length && _text[exponentStart] is '+' or '-') exponentStart++;
                    if (exponentStart < _text.Length && char.IsAsciiDigit(_text[exponentStart]))
                    {
                        _at = exponentStart + 1;
                        while (NextRaw is >= '0' and <= '9') _at++;
                    }
                }
                // TryParse can succeed with infinity for input like 1e400, hence the finiteness
                // check.
                if (!double.TryParse(_text[start.._at].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)) throw Error("Numero oltre il limite numerico");
                return Formula(NodeKind.Number, value);
            }
            // A name runs over letters and digits, so log10 is one name and x2 is unknown. Each
            // function needs parentheses around a single full expression.
            if (char.IsAsciiLetter(Next)) { int start = _at; while (char.IsAsciiLetterOrDigit(NextRaw)) _at++; string name = _text[start.._at]; if (name == "x") return Formula(NodeKind.X); if (name == "pi") return Formula(NodeKind.Number, Math.PI); if (name == "e") return Formula(NodeKind.Number, Math.E); NodeKind kind = name switch { "sin" => NodeKind.Sin, "cos" => NodeKind.Cos, "tan" => NodeKind.Tan, "sqrt" => NodeKind.Sqrt, "abs" => NodeKind.Abs, "exp" => NodeKind.Exp, "ln" => NodeKind.Ln, "log10" => NodeKind.Log10, _ => throw Error("Nome sconosciuto: " + name) }; if (!Take('(')) throw Error("La funzione richiede parentesi"); var argument = Add(); if (!Take(')')) throw Error("Manca una parentesi della funzione"); return Formula(kind, 0, argument); }
            throw Error("Inserire un numero, x, una costante o una funzione ammessa");
        }
        private char NextRaw => _at >= _text.Length ? '\0' : _text[_at];
    }
    internal enum NodeKind { Number, X, Add, Subtract, Multiply, Divide, Power, Negate, Sin, Cos, Tan, Sqrt, Abs, Exp, Ln, Log10 }
    /// <summary>
    /// Undefined outranks Uncertain when EvaluateInterval combines child results.
    /// </summary>
    internal enum IntervalKind { Valid, Uncertain, Undefined }
}
