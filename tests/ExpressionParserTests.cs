/*
 * Checks the expression evaluator end to end through one helper that supplies two identifier
 * values and records every name the evaluator asks for. The tests cover literals, identifier
 * lookup, comparison, boolean, arithmetic and LIKE operators, built-in and caller-added functions,
 * a caller's format provider and the exception type each kind of failure raises. Expected values
 * pin down typing rules, such as integer division on two ints, a NotSupportedException when an int
 * meets a double, and null treated as empty in string concatenation.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace UserScript.ExpressionParsing.Tests
{
    public class ExpressionParserTests
    {
        /// <summary>
        /// xUnit builds a fresh test-class instance for each test, so this list holds only the
        /// lookups made by the current test, in the order they were made.
        /// </summary>
        private readonly List<string> Asked = new List<string>();

        /// <summary>
        /// Passing null for the executor falls back to ExpressionFunctionExecutor.Default, so only
        /// tests of caller-added functions pass their own.
        /// </summary>
        private object Evaluate(string expression, ExpressionFunctionExecutor executor = null)
        {
            var Values = new Dictionary<string, object> { { "a", 5 }, { "name", "Alice" } };
            // The fetcher returns null for any name not in the dictionary, which is what makes an
            // unknown identifier evaluate to null.
            return ExpressionParser.Evaluate(expression, (name) =>
            {
                Asked.Add(name);
                return Values.GetValueOrDefault(name);
            }, executor ?? ExpressionFunctionExecutor.Default);
        }

        [Theory]
        [InlineData("42", 42)]
        [InlineData("1.5", 1.5)]
        [InlineData("\"hi\"", "hi")]
        [InlineData("NULL", null)]
        [InlineData("null", null)]
        [InlineData("Null", null)]
        public void Literals(string expression, object expected)
        {
            Assert.Equal(expected, Evaluate(expression));
        }

        [Fact]
        public void IdentifiersAreAnsweredByTheFetcherUnderTheirWrittenName()
        {
            Assert.Equal("Alice", Evaluate("name"));
            Assert.Null(Evaluate("Nobody"));
            // The recorded names keep their written case, so "Nobody" reaches the fetcher as typed
            // and is not folded or cached.
            Assert.Equal(new[] { "name", "Nobody" }, Asked);
        }

        [Theory]
        [InlineData("a = 5", true)]
        [InlineData("a != 5", false)]
        [InlineData("a > 4", true)]
        [InlineData("a >= 6", false)]
        [InlineData("a < 5", false)]
        [InlineData("a <= 5", true)]
        [InlineData("NULL = NULL", true)]
        [InlineData("NULL != NULL", false)]
        [InlineData("a = NULL", false)]
        [InlineData("name != NULL", true)]
        [InlineData("a = 5.5", false)]
        [InlineData("name != 5", true)]
        public void Comparisons(string expression, bool expected)
        {
            Assert.Equal(expected, Evaluate(expression));
        }

        [Fact]
        public void OrderingOnNullThrows()
        {
            // Equality with NULL succeeds in Comparisons above, but ordering does not: "NULL > 1"
            // must raise an ArgumentException.
            Assert.Throws<ArgumentException>(() => Evaluate("NULL > 1"));
        }

        [Theory]
        [InlineData("a = 5 && a > 6", false)]
        [InlineData("a = 1 || a = 5", true)]
        [InlineData("!isBlank(name)", true)]
        public void BooleanOperators(string expression, bool expected)
        {
            Assert.Equal(expected, Evaluate(expression));
        }

        [Theory]
        [InlineData("a && a = 5", "&&")]
        [InlineData("a = 5 || a", "||")]
        [InlineData("!a", "!")]
        public void BooleanOperatorsRejectNonBooleans(string expression, string op)
        {
            var error = Assert.Throws<FormatException>(() => Evaluate(expression));
            // The message has to name the operator, for example "The && operator" for the first
            // case, where the int a stands as the left operand.
            Assert.Contains("The " + op + " operator", error.Message);
        }

        [Theory]
        [InlineData("name + \" \" + a", "Alice 5")]
        [InlineData("1 + \"x\"", "1x")]
        [InlineData("\"a\" + NULL", "a")]
        [InlineData("2 + 3", 5)]
        [InlineData("1.5 + 2.25", 3.75)]
        public void Plus(string expression, object expected)
        {
            Assert.Equal(expected, Evaluate(expression));
        }

        /// <summary>
        /// Both operands are ints in the first four cases, so "10 / 4" truncates to 2 and stays an
        /// int.
        /// </summary>
        [Theory]
        [InlineData("1 + 2 * 3", 7)]
        [InlineData("10 - 2 - 3", 5)]
        [InlineData("10 / 4", 2)]
        [InlineData("7 % 4", 3)]
        [InlineData("7.5 - 2.5", 5.0)]
        [InlineData("1.5 * 2.0", 3.0)]
        [InlineData("7.5 / 2.5", 3.0)]
        [InlineData("7.5 % 2.0", 1.5)]
        public void Arithmetic(string expression, object expected)
        {
            Assert.Equal(expected, Evaluate(expression));
        }

        /// <summary>
        /// Each expression mixes one double with one int; only Plus accepts a mix, and only when a
        /// string is involved.
        /// </summary>
        [Theory]
        [InlineData("1.5 - 1")]
        [InlineData("1.5 * 2")]
        [InlineData("1 / 0.5")]
        [InlineData("1.5 % 1")]
        public void ArithmeticOnAnIntAndADoubleIsNotSupported(string expression)
        {
            Assert.Throws<NotSupportedException>(() => Evaluate(expression));
        }

        [Theory]
        [InlineData("if(a = 5, \"y\", \"n\")", "y")]
        [InlineData("if(a = 1, \"y\", \"n\")", "n")]
        [InlineData("if(a = 1, \"y\")", null)]
        [InlineData("len(name)", 5)]
        [InlineData("isBlank(\" \")", true)]
        [InlineData("format(a, \"000\")", "005")]
        [InlineData("format(NULL, \"000\")", null)]
        [InlineData("padleft(name, 7)", "  Alice")]
        [InlineData("padRight(name, 7)", "Alice  ")]
        [InlineData("pow(2, 10)", 1024.0)]
        [InlineData("pow(1.5, 2.0)", 2.25)]
        public void BuiltInFunctions(string expression, object expected)
        {
            Assert.Equal(expected, Evaluate(expression));
        }

        private class BracketFormatter : IFormatProvider, ICustomFormatter
        {
            public object GetFormat(Type formatType)
            {
                return this;
            }

            /// <summary>
            /// Wraps the format string and the value, so format 'x' with value 5 becomes "[x:5]".
            /// </summary>
            public string Format(string format, object arg, IFormatProvider formatProvider)
            {
                return "[" + format + ":" + arg + "]";
            }
        }

        /// <summary>
        /// TWICE in the test below calls the method twice, showing that function names match
        /// without regard to case.
        /// </summary>
        private class CallerFunctions : ExpressionFunctionExecutor
        {
            public string twice(string arg)
            {
                return arg + arg;
            }

            public override IFormatProvider FormatProvider
            {
                get { return new BracketFormatter(); }
            }
        }

        [Fact]
        public void CallerSubclassAddsFunctionsAndFormatProvider()
        {
            Assert.Equal("AliceAlice", Evaluate("TWICE(name)", new CallerFunctions()));
            // format(a, "x") gives "[x:5]", proving that format hands the overridden provider both
            // the format string and the value.
            Assert.Equal("[x:5]", Evaluate("format(a, \"x\")", new CallerFunctions()));
        }

        [Fact]
        public void SyntaxErrorGivesFormatExceptionWithTheParserMessage()
        {
            var error = Assert.Throws<FormatException>(() => Evaluate("len("));
            Assert.StartsWith("Syntax error", error.Message);
        }

        [Theory]
        [InlineData("nope(1)", "nope")]
        [InlineData("len(name, 1)", "len")]
        [InlineData("len(1)", "len")]
        public void FunctionThatDoesNotFitThrowsFunctionNotFound(string expression, string functionName)
        {
            var error = Assert.Throws<FunctionNotFoundException>(() => Evaluate(expression));
            Assert.Equal(functionName, error.FunctionName);
            // Each case ends with the int 1 among its arguments: nope has no method at all,
            // len(name, 1) has too many arguments, and len(1) has an int where a string is needed.
            Assert.Equal(1, error.Arguments[error.Arguments.Length - 1]);
        }

        [Theory]
        [InlineData("name LIKE \"A%\"", true)]
        [InlineData("name LIKE \"Alice%\"", true)]
        [InlineData("name LIKE \"A_ice\"", true)]
        [InlineData("name LIKE \"A.ice\"", false)]
        [InlineData("\"A.ice\" LIKE \"A.ice\"", true)]
        [InlineData("name LIKE \"B%\"", false)]
        [InlineData("name NOTLIKE \"A%\"", false)]
        [InlineData("name notlike \"B%\"", true)]
        public void Like(string expression, bool expected)
        {
            Assert.Equal(expected, Evaluate(expression));
        }

        /// <summary>
        /// An int left side or a NULL pattern are both rejected with a FormatException rather than
        /// converted to text.
        /// </summary>
        [Theory]
        [InlineData("a LIKE \"5\"")]
        [InlineData("name NOTLIKE NULL")]
        public void LikeRejectsNonStrings(string expression)
        {
            Assert.Throws<FormatException>(() => Evaluate(expression));
        }

        [Fact]
        public void AngleInequalityBindsBeforeAnd()
        {
            // With a = 5 the result is true only if "a <> 1" and "a = 5" are each compared first
            // and then joined by &&.
            Assert.Equal(true, Evaluate("a <> 1 && a = 5"));
        }
    }
}
