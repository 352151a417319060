/*
 * Evaluates arithmetic text with a recursive-descent parser and returns a finite double.
 * Expression handles + and −, Term handles *, / and %, Factor handles unary signs and ^, and
 * Primary handles parentheses, pi, e, named functions and numbers. All of them share one cursor,
 * index, that moves forward only. Take skips whitespace, consumes one expected character and
 * counts it toward an operation limit. Every intermediate result passes through Finite, so NaN or
 * infinity stops evaluation at once.
 */
using System.Globalization;

namespace Talbelix.Documenti.Core;

/// <summary>Calcolatrice aritmetica sicura: nessuna esecuzione di codice o variabile d'ambiente.</summary>
public static class ArithmeticCalculator
{
    /// <summary>Valuta una semplice espressione scientifica.</summary>
    /// <exception cref="ArgumentException">Espressione non valida, troppo lunga o troppo complessa.</exception>
    /// <exception cref="DivideByZeroException">Divisione per zero.</exception>
    /// <remarks>Supporta le quattro operazioni, parentesi, resto, potenza e alcune funzioni matematiche.</remarks>
    public static double Evaluate(string expression) =>
        new ExpressionParser(expression).ParseExpression();
    private sealed class ExpressionParser
    {
        private readonly string text;
        private int index;
        private int depth;
        /// <summary>
        /// Counts characters consumed by Take, such as operators and parentheses; digits of numbers
        /// are not counted.
        /// </summary>
        private int operations;
        public ExpressionParser(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression) || expression.Length > 4096)
                throw new ArgumentException("Espressione vuota o troppo lunga.");
            // Commas become dots before parsing, so "1,5*2" evaluates to 3.
            text = expression.Replace(',', '.');
        }
        public double ParseExpression()
        {
            var value = Expression();
            Space();
            // Trailing input that no rule consumed, as in "2 3", is rejected instead of being
            // ignored.
            if (index != text.Length) throw Invalid();
            return Finite(value);
        }
        private double Expression()
        {
            var value = Term();
            for (;;)
            {
                if (Take('+')) value = Finite(value + Term());
                else if (Take('-')) value = Finite(value - Term());
                else return value;
            }
        }
        private double Term()
        {
            var value = Factor();
            for (;;)
            {
                if (Take('*')) value = Finite(value * Factor());
                else if (Take('/')) { var d = Factor(); if (d == 0) throw new DivideByZeroException(); value = Finite(value / d); }
                else if (Take('%')) { var d = Factor(); if (d == 0) throw new DivideByZeroException(); value = Finite(value % d); }
                else return value;
            }
        }
        private double Factor()
        {
            // Each parenthesis level passes through Factor again, so this limit bounds nesting as
            // well as chains of unary signs.
            if (++depth > 64) throw new ArgumentException("Espressione troppo annidata.");
            try
            {
                if (Take('+')) return Factor();
                // Unary minus applies to the whole power: "-2^2" parses as -(2^2) and gives -4.
                if (Take('-')) return -Factor();
                var value = Primary();
                // The exponent is parsed by Factor, which makes ^ right-associative: "2^3^2" is
                // 2^9 = 512.
                if (Take('^')) value = Finite(Math.Pow(value, Factor()));
                return value;
            }
            finally { depth--; }
        }
        private double Primary()
        {
            if (Take('('))
            {
                var value = Expression();
                if (!Take(')')) throw Invalid();
                return value;
            }
            Space();
            var start = index;
            if (index < text.Length && char.IsLetter(text[index]))
            {
                while (index < text.Length && char.IsLetter(text[index])) index++;
                // Names are matched case-insensitively, so "PI" and "Sqrt" work. Only letters are
                // read, so "log10(x)" stops after "log" and fails on the missing parenthesis.
                var name = text[start..index].ToLowerInvariant();
                if (name is "pi") return Math.PI;
                if (name is "e") return Math.E;
                if (!Take('(')) throw Invalid();
                var argument = Expression();
                if (!Take(')')) throw Invalid();
                double result = name switch
                {
                    "sqrt" => Math.Sqrt(argument),
                    "abs" => Math.Abs(argument),
                    "sin" => Math.Sin(argument),
                    "cos" => Math.Cos(argument),
                    "tan" => Math.Tan(argument),
                    "ln" => Math.Log(argument),
                    "log" => Math.Log10(argument),
                    "exp" => Math.Exp(argument),
                    _ => throw new ArgumentException("Funzione non supportata: " + name)
                };
                // Domain errors surface here as non-finite values: sqrt(-1) gives NaN and ln(0)
                // gives negative infinity, and both raise ArithmeticException.
                return Finite(result);
            }
            while (index < text.Length && (char.IsAsciiDigit(text[index]) || text[index] == '.')) index++;
            // Only digits and dots are scanned, with no exponent or sign, so "1.2.3" is scanned
            // whole and then rejected by TryParse.
            if (index == start || !double.TryParse(text[start..index],
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed))
                throw Invalid();
            return Finite(parsed);
        }
        private bool Take(char expected)
        {
            Space();
            if (index >= text.Length || text[index] != expected) return false;
            index++;
            if (++operations > 1000) throw new ArgumentException("Troppe operazioni.");
            return true;
        }
        private void Space() { while (index < text.Length && char.IsWhiteSpace(text[index])) index++; }
        private static double Finite(double value)
        {
            if (!double.IsFinite(value)) throw new ArithmeticException("Risultato non finito o fuori dominio.");
            return value;
        }
        private ArgumentException Invalid() =>
            new("Espressione non valida alla posizione " + (index + 1) + ".");
    }
}
