/*
 * Defines, with the Irony parser library, the case-insensitive grammar of the expression language:
 * literals, identifiers, NULL, function calls, the unary !, binary arithmetic, comparison and
 * logical operators, and LIKE and NOTLIKE. Registered precedences, punctuation and transient marks
 * shape the parse tree, so that ExpressionParser can walk it by node name alone.
 */
using Irony.Parsing;

namespace UserScript.ExpressionParsing
{
    internal class ExpressionGrammar : Grammar
    {
        internal ExpressionGrammar() : base(caseSensitive: false)
        {
            // The names given to these terminals and nonterminals are the node names
            // ExpressionParser switches on, so renaming one here needs the same change there.
            var number = new NumberLiteral("number");
            var str = TerminalFactory.CreateCSharpString("string");
            var identifier = TerminalFactory.CreateCSharpIdentifier("id_simple");
            var COMMA = ToTerm(",");
            var NULL = ToTerm("NULL");

            var expression = new NonTerminal("expression");
            var term = new NonTerminal("term");
            var binExpr = new NonTerminal("binExpr");
            var binOp = new NonTerminal("binOp");
            var funCall = new NonTerminal("funCall");
            var funArgs = new NonTerminal("funArgs");
            var unExpr = new NonTerminal("unExpr");
            var unOp = new NonTerminal("unOp");
            var LIKE = new NonTerminal("LIKE");
            var NOTLIKE = new NonTerminal("NOTLIKE");

            /*BNF*/
            Root = expression;
            expression.Rule = term | binExpr | unExpr | LIKE | NOTLIKE;
            term.Rule = str | identifier | number | funCall | NULL;
            // This rule is ambiguous on its own; the precedences registered below resolve it, so a
            // + b * c groups as a + (b * c).
            binExpr.Rule = expression + binOp + expression;
            binOp.Rule = ToTerm("+") | "-" | "*" | "/" | "%" | "=" | ">" | "<" | ">=" | "<=" | "<>" | "!=" | "&&" | "||";
            unExpr.Rule = unOp + expression;
            unOp.Rule = ToTerm("!");
            // LIKE and NOTLIKE accept a term (a literal, an identifier, a function call or NULL) on
            // each side, not general expressions.
            LIKE.Rule = term + "LIKE" + term;
            NOTLIKE.Rule = term + "NOTLIKE" + term;

            funCall.Rule = identifier + "(" + funArgs + ")";
            // One or more comma-separated expressions with no empty alternative, so a call without
            // arguments, such as f(), does not parse.
            funArgs.Rule = MakePlusRule(funArgs, COMMA, expression);
            /*BNF*/

            RegisterOperators(10, "*", "/", "%");
            // Higher numbers bind tighter: *, / and % over + and -, those over comparisons,
            // comparisons over &&, and && over ||.
            RegisterOperators(9, "+", "-");
            RegisterOperators(8, "=", "!=", "<>", ">", "<", ">=", "<=");
            RegisterOperators(7, "&&");
            RegisterOperators(6, "||");

            AddTermsReportGroup("constant", number, str);
            // Dropping punctuation leaves a funCall node with just two children, the identifier
            // and funArgs.
            MarkPunctuation(",", "(", ")");
            // Transient nodes are replaced by their single child, so the evaluator meets
            // id_simple, number, binExpr and the rest directly rather than term or expression
            // wrappers.
            MarkTransient(term, expression);
            // binOp takes the precedence of the operator token it wraps; without this flag the
            // registered precedences would not apply through the nonterminal.
            binOp.SetFlag(TermFlags.InheritPrecedence);
        }
    }
}
