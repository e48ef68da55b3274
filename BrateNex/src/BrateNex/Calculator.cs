/*
 * Evaluates a typed arithmetic expression and returns its value as text. Evaluate hands the input
 * to a recursive-descent parser whose methods call one another from lowest to highest precedence:
 * sums, products, powers, signs, then numbers and parentheses. All of them share a single cursor
 * into the text. Each level consumes its part and leaves the cursor just past it. Evaluate then
 * requires that nothing is left over and that the result is finite.
 */
namespace BrateNex;

/// <summary>An arithmetic expression as a user writes one into a field: the four operations, parentheses, `^`, and a decimal comma for a Czech one.</summary>
public static class Calculator {
                /// <summary>The value of the expression, formatted with an invariant decimal point; whole numbers are written without a fractional part. Throws `FormatException` where the expression is malformed and `ArithmeticException` where it is not a finite number.</summary>
                public static string Evaluate(string expression) {
                                // Every comma becomes a decimal point, so "1,5" is 1.5 and "1,000"
                                // is 1, not a thousand.
                                var parser = new Parser(expression.Replace(',', '.'));
                                double value = parser.Sum();
                                // take skips whitespace only before a symbol, so trailing spaces
                                // would otherwise leave Done false and be reported as unexpected.
                                parser.Skip();
                                if (!parser.Done) throw new FormatException("Unexpected '" + parser.Rest + "' in the expression.");
                                // 1/0 and 10^400 give infinity, and 0/0 or 7%0 give NaN, so all of
                                // these end here instead of being printed.
                                if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArithmeticException("The result is not a finite number.");
                                // Results within 1e-9 of a whole number print as that integer, so
                                // 2.0000000001 gives "2". Anything else uses 15 significant
                                // digits, so 0.1+0.2 gives "0.3".
                                return Math.Abs(value - Math.Round(value)) < 1e-9 && Math.Abs(value) < 1e15 ? Math.Round(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : value.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
                }

                /// <summary>
                /// input and index are the only state. index only moves forward, except when a
                /// trial exponent is backed out.
                /// </summary>
                private sealed class Parser {
                                private string input;
                                private int index;

                                public Parser(string text) {
                                                input = text;
                                }

                                public bool Done => index >= input.Length;
                                public string Rest => input[index..];

                                /// <summary>
                                /// Moves index past whitespace and reports nothing.
                                /// </summary>
                                public void Skip() {
                                                while (index < input.Length && char.IsWhiteSpace(input[index])) index++;
                                }

                                /// <summary>
                                /// Consumes symbol only on a match. On a mismatch index stays past
                                /// any whitespace, which is harmless because every caller skips it
                                /// anyway.
                                /// </summary>
                                private bool take(char symbol) {
                                                Skip();
                                                if (index >= input.Length || input[index] != symbol) return false;
                                                index++;
                                                return true;
                                }

                                /// <summary>
                                /// Left-associative, because each operand is folded into value in
                                /// turn: 10-2-3 is (10-2)-3 = 5.
                                /// </summary>
                                public double Sum() {
                                                double value = Product();
                                                while (true) {
                                                                if (take('+')) value += Product();
                                                                else if (take('-')) value -= Product();
                                                                else return value;
                                                }
                                }

                                /// <summary>
                                /// Binds tighter than Sum. % is the double remainder, whose sign
                                /// follows the left operand, so -7%3 is -1.
                                /// </summary>
                                private double Product() {
                                                double value = Power();
                                                while (true) {
                                                                if (take('*') || take('×')) value *= Power();
                                                                else if (take('/') || take('÷')) value /= Power();
                                                                else if (take('%')) value %= Power();
                                                                else return value;
                                                }
                                }

                                private double Power() {
                                                double value = Unary();
                                                return take('^') ? Math.Pow(value, Power()) : value; // Right-associative: 2^3^2 is 2^9.
                                }

                                /// <summary>
                                /// Signs bind tighter than ^, so -2^2 is (-2)^2 = 4. An exponent
                                /// goes through Power, then Unary, so 2^-1 is 0.5. Repeated signs
                                /// nest: --3 is 3.
                                /// </summary>
                                private double Unary() {
                                                if (take('-')) return -Unary();
                                                if (take('+')) return Unary();
                                                return Atom();
                                }

                                /// <summary>
                                /// Either a parenthesised Sum or a run of digits and points with an
                                /// optional exponent.
                                /// </summary>
                                private double Atom() {
                                                if (take('(')) {
                                                                double value = Sum();
                                                                if (!take(')')) throw new FormatException("Missing closing parenthesis.");
                                                                return value;
                                                }
                                                Skip();
                                                int start = index;
                                                while (index < input.Length && (char.IsAsciiDigit(input[index]) || input[index] == '.')) index++;
                                                // An exponent only where its digits follow; without any, the `e` is not part of this number — the expression then fails at the letter rather than quietly counting 1e16 of something.
                                                if (index < input.Length && input[index] is 'e' or 'E' && start < index) {
                                                                // Remembers where the e stood, so the scan can back
                                                                // up to it when no digits follow.
                                                                int exponent = index++;
                                                                if (index < input.Length && input[index] is '+' or '-') index++;
                                                                if (index < input.Length && char.IsAsciiDigit(input[index])) while (index < input.Length && char.IsAsciiDigit(input[index])) index++;
                                                                else index = exponent;
                                                }
                                                // Nothing was consumed. An empty expression or "2+"
                                                // ends too early, while "()" or "*3" fails at the
                                                // character found.
                                                if (start == index) throw new FormatException(Done ? "The expression ends too early." : $"Unexpected '{input[index]}' in the expression.");
                                                // The scan accepts any mix of digits and points, so
                                                // "1.2.3" or a lone "." fails here with
                                                // FormatException.
                                                return double.Parse(input[start..index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                }
                }
}
