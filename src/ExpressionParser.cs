/*
 * Parses expression text with ExpressionGrammar and evaluates the resulting tree recursively. Each
 * call to the public Evaluate builds a fresh grammar and parser, then walks the tree by switching
 * on each node's term name. Identifiers are resolved through the caller's ValueFetcher, and
 * literals yield their token values. Operators check their operand types at run time. Function
 * calls go to the given ExpressionFunctionExecutor after their arguments are evaluated left to
 * right. Mismatched operand types raise FormatException, NotSupportedException or
 * ArgumentException instead of being converted, so arithmetic never mixes int with double.
 */
using Irony.Parsing;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace UserScript.ExpressionParsing
{
    internal static class ExpressionParser
    {

        /// <summary>
        /// Only a Parsed tree is evaluated; on a syntax error the first parser message becomes the
        /// FormatException text.
        /// </summary>
        internal static object Evaluate(string expression, Func<string, object> ValueFetcher, ExpressionFunctionExecutor FunctionExecutor)
        {
            var ParseResult = ParseExpression(expression);
            if (ParseResult.Status == ParseTreeStatus.Parsed)
                return Evaluate(ParseResult.Root, ValueFetcher, FunctionExecutor);
            else if (ParseResult.Status == ParseTreeStatus.Error)
                throw new FormatException(ParseResult.ParserMessages[0].Message);
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// Both operands of every binary operator, LIKE and NOTLIKE are evaluated before the
        /// operator is examined, so &amp;&amp; and || do not short-circuit: an error in the right
        /// operand is raised even when the left operand alone would decide the result.
        /// </summary>
        private static object Evaluate(ParseTreeNode node, Func<string, object> ValueFetcher, ExpressionFunctionExecutor FunctionExecutor)
        {
            switch (node.Term.Name)
            {
                case "id_simple":
                    var result = node.Token.Value;
                    // A token whose text starts and ends with a double quote is returned as its
                    // own value; any other identifier name goes to ValueFetcher, and whatever that
                    // returns, null included, becomes the value.
                    if (result is string && node.Token.Text[0] == '"' && node.Token.Text[node.Token.Text.Length - 1] == '"')
                        return result;
                    return ValueFetcher(result.ToString());
                case "number":
                case "string":
                    // Literals evaluate to the values their terminals already converted, so no
                    // parsing happens here.
                    return node.Token.Value;
                case "LIKE":
                    {
                        // The LIKE keyword token stays in the tree as child 1, so the operands sit
                        // at children 0 and 2; a non-string operand, null included, raises
                        // FormatException.
                        var arg1 = Evaluate(node.ChildNodes[0], ValueFetcher, FunctionExecutor);
                        var arg2 = Evaluate(node.ChildNodes[2], ValueFetcher, FunctionExecutor);
                        if (arg1 is string && arg2 is string)
                        {
                            return like((string)arg1, (string)arg2);
                        }
                        else
                            throw new FormatException("The LIKE operator can only be performed between two strings!");
                    }
                case "NOTLIKE":
                    {
                        var arg1 = Evaluate(node.ChildNodes[0], ValueFetcher, FunctionExecutor);
                        var arg2 = Evaluate(node.ChildNodes[2], ValueFetcher, FunctionExecutor);
                        if (arg1 is string && arg2 is string)
                        {
                            // Same operand rules as LIKE, with the match result negated.
                            return !like((string)arg1, (string)arg2);
                        }
                        else
                            throw new FormatException("The LIKE operator can only be performed between two strings!");
                    }
                case "NULL":
                    {
                        return null;
                    }
                case "unExpr":
                    {
                        // The operator text is the token under the unOp node; ! is the only
                        // operator handled, and it needs a bool, so !NULL raises FormatException.
                        var op = node.ChildNodes[0].ChildNodes[0].Token.Text;
                        var arg1 = Evaluate(node.ChildNodes[1], ValueFetcher, FunctionExecutor);
                        switch (op.ToUpper())
                        {
                            case "!":
                                if (arg1 is bool)
                                    return !(bool)arg1;
                                else
                                    throw new FormatException("The ! operator can only be performed on booleans!");
                            default:
                                throw new NotSupportedException();
                        }
                    }
                case "binExpr":
                    {
                        var arg1 = Evaluate(node.ChildNodes[0], ValueFetcher, FunctionExecutor);
                        var arg2 = Evaluate(node.ChildNodes[2], ValueFetcher, FunctionExecutor);
                        // a1 or a2 is null when its operand is null or does not implement
                        // IComparable; the ordering operators below reject both cases.
                        var a1 = arg1 as IComparable;
                        var a2 = arg2 as IComparable;
                        // binOp's single child carries the operator token, for example ">=".
                        var op = node.ChildNodes[1].ChildNodes[0].Token.Text;

                        switch (op.ToUpper())
                        {
                            // For example, 1 = 1.0 with an int and a double operand gives false,
                            // because the types differ and Object.Equals between an int and a
                            // double is false.
                            case "=":
                                // Equality holds when CompareTo reports zero on two values of one
                                // type or Object.Equals agrees, so two nulls are equal and a null
                                // or a value of another type never equals a non-null value.
                                return (((a1 != null) && (a2 != null)) && a1.GetType() == a2.GetType() && (a1.CompareTo(a2) == 0)) || Object.Equals(arg1, arg2);
                            case "<>":
                            case "!=":
                                // Inequality holds when CompareTo reports nonzero on two values of
                                // one type or Object.Equals disagrees, so two nulls are not unequal.
                                return (((a1 != null) && (a2 != null)) && a1.GetType() == a2.GetType() && (a1.CompareTo(a2) != 0)) || !Object.Equals(arg1, arg2);
                            case "&&":
                                // Both operands must be bool; NULL or a number on either side
                                // raises FormatException.
                                if ((arg1 is bool) && (arg2 is bool))
                                    return ((bool)arg1) && ((bool)arg2);
                                else
                                    throw new FormatException("The && operator can only be performed between two booleans!");
                            case "||":
                                if ((arg1 is bool) && (arg2 is bool))
                                    return ((bool)arg1) || ((bool)arg2);
                                else
                                    throw new FormatException("The || operator can only be performed between two booleans!");
                            // The result comes from the left operand's CompareTo, so operands of
                            // different types depend on that implementation; an int given a double
                            // throws ArgumentException instead of comparing.
                            case ">":
                                if (a1 == null || a2 == null)
                                    throw new ArgumentException("Cannot perform binary operation on null or uncomparable operands!");
                                return a1.CompareTo(a2) > 0;
                            case ">=":
                                if (a1 == null || a2 == null)
                                    throw new ArgumentException("Cannot perform binary operation on null or uncomparable operands!");
                                return a1.CompareTo(a2) >= 0;
                            case "<":
                                if (a1 == null || a2 == null)
                                    throw new ArgumentException("Cannot perform binary operation on null or uncomparable operands!");
                                return a1.CompareTo(a2) < 0;
                            case "<=":
                                if (a1 == null || a2 == null)
                                    throw new ArgumentException("Cannot perform binary operation on null or uncomparable operands!");
                                return a1.CompareTo(a2) <= 0;
                            // Numeric addition needs two ints or two doubles; 1 + 2.5 mixes them
                            // and raises NotSupportedException.
                            case "+":
                                // A string on either side turns + into concatenation, with
                                // Convert.ToString on both sides, so "a" + 1 gives "a1" and "a" +
                                // NULL gives "a".
                                if (arg1 is string || arg2 is string)
                                    return Convert.ToString(arg1) + Convert.ToString(arg2);
                                else if ((arg1 is int) && (arg2 is int))
                                    return ((int)arg1) + ((int)arg2);
                                else if ((arg1 is double) && (arg2 is double))
                                    return ((double)arg1) + ((double)arg2);
                                else
                                    throw new NotSupportedException();
                            // Uses the same int-or-double pairing as +; any other pair, null
                            // included, raises NotSupportedException.
                            case "-":
                                if ((arg1 is int) && (arg2 is int))
                                    return ((int)arg1) - ((int)arg2);
                                else if ((arg1 is double) && (arg2 is double))
                                    return ((double)arg1) - ((double)arg2);
                                else
                                    throw new NotSupportedException();
                            case "*":
                                if ((arg1 is int) && (arg2 is int))
                                    return ((int)arg1) * ((int)arg2);
                                else if ((arg1 is double) && (arg2 is double))
                                    return ((double)arg1) * ((double)arg2);
                                else
                                    throw new NotSupportedException();
                            // Int division truncates, so 7 / 2 gives 3, and an int divisor of zero
                            // throws DivideByZeroException; double division by zero gives infinity
                            // or NaN.
                            case "/":
                                if ((arg1 is int) && (arg2 is int))
                                    return ((int)arg1) / ((int)arg2);
                                else if ((arg1 is double) && (arg2 is double))
                                    return ((double)arg1) / ((double)arg2);
                                else
                                    throw new NotSupportedException();
                            case "%":
                                // The double branch keeps fractions, so 7.5 % 2.0 gives 1.5.
                                if ((arg1 is int) && (arg2 is int))
                                    return ((int)arg1) % ((int)arg2);
                                else if ((arg1 is double) && (arg2 is double))
                                    return ((double)arg1) % ((double)arg2);
                                else
                                    throw new NotSupportedException();
                            default:
                                throw new FormatException("Unknown operator!");
                        }
                        
                    }
                case "funCall":
                    {
                        // Punctuation is gone from the tree, so child 0 is the function name and
                        // child 1 the funArgs node, whose children are the argument expressions.
                        var functionName = (string)node.ChildNodes[0].Token.Value;
                        var arguments = node.ChildNodes[1].ChildNodes.Select((c) => Evaluate(c, ValueFetcher, FunctionExecutor)).ToArray();
                        // The executor chooses the overload from the runtime types of these
                        // already evaluated arguments.
                        return FunctionExecutor.ExecuteFunction(functionName, arguments);
                    }
                default:
                    throw new NotSupportedException();
            }
        }

        private static int compare(object a, object b)
        {
            var A = a as IComparable;
            var B = b as IComparable;
            if (A == null || B == null)
                throw new FormatException("At least one operand was null");
            return A.CompareTo(B);
        }

        /// <summary>
        /// SQL's LIKE: in the pattern "%" matches any run of characters and "_" exactly one; every
        /// other character matches only itself, and the pattern must match the whole text.
        /// </summary>
        private static bool like(string text, string pattern)
        {
            // Regex.Escape runs before the wildcard replacement, so regex metacharacters in the
            // pattern stay literal, while % and _ pass through Escape unchanged and become .* and
            // .; pattern "a_c%" becomes \Aa.c.*\z and matches "abcdef".
            var regex = "\\A" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "\\z";
            // Singleline lets the wildcards match across line breaks; matching stays
            // case-sensitive, unlike the grammar's keywords.
            return Regex.IsMatch(text, regex, RegexOptions.Singleline);
        }

        /// <summary>
        /// A new grammar and parser are built on every call, so no parser state carries over
        /// between evaluations.
        /// </summary>
        private static ParseTree ParseExpression(string expression)
        {
            var grammar = new ExpressionGrammar();

            //Create parser with this grammar
            var parser = new Parser(grammar);

            // The text is parsed only when Irony reports the grammar's language as parsable; the
            // tree is then read from the parser context after Parse.
            if (parser.Language.CanParse())
            {
                parser.Parse(expression);
                return parser.Context.CurrentParseTree;
            }
            else
                return null;
        }


    }
}
