/*
 * Parses small Twig sources into a TwigTemplate whose body, blocks and macros are PHP syntax
 * trees, then checks them through compact string renderings. The Parse helpers send lexer and
 * parser errors to one collecting sink, Body drops null statements, and Printed and Show turn echo
 * statements and expressions into short strings such as "(Add 1 2)". The tests cover statement
 * shapes, template inheritance, error recovery, warnings, operator precedence, loops, macros,
 * whitespace control, and the raw token stream from TwigLexer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser;
using Xunit;

namespace Renvilia.Tests.Twig
{
    public class TwigParserTests
    {
        /// <summary>
        /// Records every reported error along with its message formatted at the time of the report,
        /// so tests can match exact text.
        /// </summary>
        sealed class Sink : IErrorSink<Span>
        {
            public readonly List<(Span Span, ErrorInfo Info, string Message)> Errors = new List<(Span, ErrorInfo, string)>();

            public void Error(Span span, ErrorInfo info, params string[] argsOpt) => Errors.Add((span, info, info.ToString(argsOpt)));
        }

        static TwigTemplate Parse(string source, out Sink sink)
        {
            // The one sink goes to both the lexer and Parse, so lexical and syntax errors end up
            // in a single list in the order they were reported.
            sink = new Sink();
            var lexer = new CompliantTwigLexer(new TwigLexer(new StringReader(source), sink));
            var template = new TwigTemplate("index", null, "page.twig", lexer, LineBreaks.Create(source), null);
            template.Parse(new TwigNodesFactory(), sink);
            return template;
        }

        static TwigTemplate Parse(string source)
        {
            // This overload is for sources that must be valid: any reported error fails the test
            // here.
            var template = Parse(source, out var sink);
            Assert.Empty(sink.Errors);
            return template;
        }

        /// <summary>
        /// The statement list can hold null entries, so they are filtered out first to keep indices
        /// such as body[3] counting only real statements.
        /// </summary>
        static List<Statement> Body(TwigTemplate template) => template.Body.Statements.Where(s => s != null).ToList();

        /// <summary>The expression a <c>{{ }}</c> prints, without the escaping call around it.</summary>
        static string Printed(Statement statement)
        {
            // A {{ }} compiles to twig_escape_filter($this->env, X, "html", null, true), so
            // argument index 1 is the printed value X. An unescaped echo (autoescape off, macro
            // output) is shown as it stands.
            var value = Assert.IsType<EchoStmt>(statement).Parameters.Single();
            if (value is DirectFcnCall call && call.FullName.Name.QualifiedName.Name.Value == "twig_escape_filter")
            {
                value = call.CallSignature.Parameters[1].Expression;
            }
            return Show(value);
        }

        static string Printed(string source) => Printed(Body(Parse(source)).Single());

        /// <summary>Compact form of a compiled expression: operators as (Op left right), template variables by name.</summary>
        static string Show(LangElement element)
        {
            // Case order matters. "X ?? null" and $context["name"] are matched before the general
            // BinaryEx and ItemUse cases, so a template variable read as ($context["count"] ??
            // null) shows as just count.
            switch (element)
            {
                case EncapsedExpression encapsed:
                    return Show(encapsed.Expression);
                case BinaryEx coalesce when coalesce.Operation == Operations.Coalesce && coalesce.RightExpr is NullLiteral:
                    return Show(coalesce.LeftExpr);
                case BinaryEx binary:
                    return $"({binary.Operation} {Show(binary.LeftExpr)} {Show(binary.RightExpr)})";
                case ValueAssignEx assign:
                    return $"(AssignValue {Show(assign.LValue)} {Show(assign.RValue)})";
                case UnaryEx unary:
                    return $"({unary.Operation} {Show(unary.Expr)})";
                case ConditionalEx conditional:
                    return $"(? {Show(conditional.CondExpr)} {Show(conditional.TrueExpr)} {Show(conditional.FalseExpr)})";
                case ItemUse item when item.Array is DirectVarUse v && v.VarName.Value == "context" && item.Index is StringLiteral name:
                    return name.Value;
                case ItemUse item:
                    return $"{Show(item.Array)}[{Show(item.Index)}]";
                case StringLiteral text:
                    return "'" + text.Value + "'";
                // Literals other than strings print their source text, for example 2, false or
                // null.
                case Literal literal:
                    return literal.SourceText;
                // A property read such as $this->parent shows its owner first, then "->" and the
                // name.
                case DirectVarUse variable when variable.IsMemberOf != null:
                    return Show(variable.IsMemberOf) + "->" + variable.VarName.Value;
                case DirectVarUse variable:
                    return "$" + variable.VarName.Value;
                case DirectFcnCall call when call.FullName.Name.QualifiedName.Name.Value == "twig_get_attribute":
                    var attribute = call.CallSignature.Parameters[3].Expression;
                    // The object is argument 2 and the attribute is argument 3. A string attribute
                    // prints bare, so twig_get_attribute(..., $context["user"], "name", array())
                    // shows as user.name and a[0] as a.b.0 in the chained case.
                    return Show(call.CallSignature.Parameters[2].Expression) + "." + (attribute is StringLiteral attributeName ? attributeName.Value : Show(attribute));
                case DirectFcnCall call:
                    return call.FullName.Name.QualifiedName.Name.Value + "(" + string.Join(", ", call.CallSignature.Parameters.Select(p => Show(p.Expression))) + ")";
                default:
                    // Any node type not handled above shows by its type name, which makes an
                    // unexpected shape visible in the failure message.
                    return element?.GetType().Name ?? "null";
            }
        }

        /// <summary>
        /// Plain template text compiles to an echo of a single string literal; the cast fails the
        /// test if it does not.
        /// </summary>
        static string Text(Statement statement) => ((StringLiteral)Assert.IsType<EchoStmt>(statement).Parameters.Single()).Value;

        [Fact]
        public void TemplateCompilesToPhpStatementsAndClass()
        {
            var template = Parse(
                "{# greeting #}<h1>{{ title|upper }}</h1>\n" +
                "{% set count = 2 %}\n" +
                "{% if count > 1 %}many{% else %}one{% endif %}\n" +
                "{% for user in users %}<li>{{ user.name }}</li>{% endfor %}\n" +
                "{% block footer %}(c) {{ year }}{% endblock %}\n" +
                "{% include 'footer.twig' %}");
            // The {# #} comment leaves no statement, so body[0] is the "<h1>" text.
            var body = Body(template);

            // the comment is dropped, text is echoed as it is, {{ }} is escaped
            Assert.Equal("<h1>", Text(body[0]));
            var escape = (DirectFcnCall)((EchoStmt)body[1]).Parameters.Single();
            Assert.Equal("twig_escape_filter", escape.FullName.Name.QualifiedName.Name.Value);
            Assert.Equal("'html'", Show(escape.CallSignature.Parameters[2].Expression));
            Assert.Equal("twig_upper_filter($this->env, title)", Printed(body[1]));
            Assert.Equal("</h1>\n", Text(body[2]));

            // set: $context["count"] = 2; the newline after a block tag is dropped
            Assert.Equal("(AssignValue count 2)", Show(((ExpressionStmt)body[3]).Expression));

            // body[3] is the set. body[4] is the if because the newline after {% set %} produces
            // no text echo.
            var ifStmt = Assert.IsType<IfStmt>(body[4]);
            Assert.Equal(2, ifStmt.Conditions.Count);
            Assert.Equal("(GreaterThan count 1)", Show(ifStmt.Conditions[0].Condition));
            // The else branch is stored as a second condition whose condition is null.
            Assert.Null(ifStmt.Conditions[1].Condition);
            Assert.Equal("one", Text(((BlockStmt)ifStmt.Conditions[1].Statement).Statements.Single()));

            // for: $context['_seq'] = twig_ensure_traversable(users); foreach ($context['_seq'] as $context["_key"] => $context["user"])
            Assert.Equal("(AssignValue _seq twig_ensure_traversable(users))", Show(((ExpressionStmt)body[6]).Expression));
            var loop = body.OfType<ForeachStmt>().Single();
            Assert.Equal("_seq", Show(loop.Enumeree));
            Assert.Equal("_key", Show(loop.KeyVariable.Target));
            Assert.Equal("user", Show(loop.ValueVariable.Target));
            // Index 0 of the loop body is the "<li>" text echo, so index 1 is the printed
            // attribute.
            Assert.Equal("user.name", Printed(((BlockStmt)loop.Body).Statements[1]));

            // the block goes to a method and is displayed where it stands
            var block = template.Blocks.Single();
            Assert.Equal("block_footer", block.Name.Name.Value);
            Assert.Equal("(c) ", Text(block.Body.Statements[0]));
            // The block body goes into its own method, and the main body calls displayBlock where
            // the tag stood.
            Assert.Contains(body, s => s is ExpressionStmt e && Show(e.Expression) == "displayBlock('footer', $context, $blocks)");

            // include: $this->loadTemplate('footer.twig', "index", 6)->display($context)
            var include = (DirectFcnCall)((ExpressionStmt)body.Last()).Expression;
            Assert.Equal("display", include.FullName.Name.QualifiedName.Name.Value);
            // The third loadTemplate argument is the template line of the include tag, 6 here.
            Assert.Equal("loadTemplate('footer.twig', 'index', 6)", Show(include.IsMemberOf));

            // all of it as the class of the template
            var type = Assert.IsType<NamedTypeDecl>(template.AggregateAST.Statements.Single());
            Assert.StartsWith("__TwigTemplate_", type.Name.Name.Value);
            // The class members come in this order: constructor, main body, one method per block,
            // then the name getter.
            Assert.Equal(
                new[] { "__construct", "doDisplay", "block_footer", "getTemplateName" },
                type.Members.OfType<MethodDecl>().Select(m => m.Name.Name.Value));
        }

        [Fact]
        public void ExtendsDisplaysTheParentWithTheChildBlocks()
        {
            var template = Parse("{% extends \"base.twig\" %}\n{% block title %}Hi {{ name }}{% endblock %}");

            // The parent is loaded with the line of the extends tag, 1.
            Assert.Equal("loadTemplate('base.twig', 'index', 1)", Show(template.LoadParent));
            Assert.Equal("block_title", template.Blocks.Single().Name.Name.Value);
            var display = (DirectFcnCall)((ExpressionStmt)Body(template).Single()).Expression;
            // The child's blocks are merged over the template's own before the parent is
            // displayed, so the child's block_title is the one the parent renders.
            Assert.Equal("display($context, array_merge($this->blocks, $blocks))", Show(display));
            Assert.Equal("$this->parent", Show(display.IsMemberOf));
        }

        [Fact]
        public void SyntaxErrorIsReportedAtItsTokenAndParsingGoesOn()
        {
            // The "+" has no right operand, so the parser fails on the closing "}}" token.
            const string source = "A{{ 1 + }}B{% if x %}C{% endif %}";
            var template = Parse(source, out var sink);

            var error = Assert.Single(sink.Errors);
            Assert.Same(Renvilia.Twig.Parser.Errors.Errors.SyntaxError, error.Info);
            Assert.Equal("}}", source.Substring(error.Span.Start, error.Span.Length));
            Assert.StartsWith("Syntax error, unexpected '}}', expecting ", error.Message);
            // The message lists the tokens that could have come next, including a name.
            Assert.Contains("NAME_TYPE", error.Message);

            var body = Body(template);
            // Recovery drops only the broken {{ }}: the text before and after it and the following
            // if are all kept.
            Assert.Equal(new[] { "A", "B" }, body.OfType<EchoStmt>().Select(e => Text(e)));
            var ifStmt = Assert.IsType<IfStmt>(body.Last());
            Assert.Equal("C", Text(((BlockStmt)ifStmt.Conditions[0].Statement).Statements.Single()));
        }

        [Fact]
        public void TagLeftOpenAtTheEndKeepsTheStatementsBeforeIt()
        {
            // The for tag is never closed, so the error comes at end of input.
            const string source = "A{{ x }}{% for i in items %}B";
            var template = Parse(source, out var sink);

            var error = Assert.Single(sink.Errors);
            // End-of-file errors get a zero-length span placed at the end of the source.
            Assert.Equal(new Span(source.Length, 0), error.Span);
            Assert.StartsWith("Syntax error, unexpected end of file", error.Message);
            var body = Body(template);
            // The unclosed loop and the "B" inside it are discarded, leaving only the statements
            // parsed before the tag.
            Assert.Equal(2, body.Count);
            Assert.Equal("A", Text(body[0]));
            Assert.Equal("x", Printed(body[1]));
        }

        [Fact]
        public void UnknownFilterIsAWarningWithItsName()
        {
            Parse("{{ x|frobnicate }}", out var sink);

            var warning = Assert.Single(sink.Errors);
            // An unknown filter is reported as a warning, not an error, and the message names the
            // filter.
            Assert.Equal(ErrorSeverity.Warning, warning.Info.Severity);
            Assert.Equal("Unknown function or filter 'frobnicate'.", warning.Message);
        }

        /// <summary>
        /// Each case pins a precedence or rewrite rule. ** is right-associative and applies to the
        /// unary minus, so -2 ** 2 is (-2)**2. Subtraction and ?: group left and right
        /// respectively. "is even" becomes a % 2 == 0, "divisible by" puts 0 on the left, "defined"
        /// checks the context array, ".." becomes range, [1:2] becomes twig_slice, "#{}"
        /// interpolation becomes concatenation, and a literal $ is escaped for PHP.
        /// </summary>
        [Theory]
        [InlineData("1 + 2 * 3", "(Add 1 (Mul 2 3))")]
        [InlineData("(1 + 2) * 3", "(Mul (Add 1 2) 3)")]
        [InlineData("a - b - c", "(Sub (Sub a b) c)")]
        [InlineData("2 ** 3 ** 2", "(Pow 2 (Pow 3 2))")]
        [InlineData("-2 ** 2", "(Pow (Minus 2) 2)")]
        [InlineData("a or b and c", "(Or a (And b c))")]
        [InlineData("not a and b", "(And (LogicNegation a) b)")]
        [InlineData("a == b + 1", "(Equal a (Add b 1))")]
        [InlineData("a ~ b|upper", "(Concat a twig_upper_filter($this->env, b))")]
        [InlineData("a ? b : c ? d : e", "(? a b (? c d e))")]
        [InlineData("a.b[0]", "a.b.0")]
        [InlineData("a is even", "(Equal (Mod a 2) 0)")]
        [InlineData("a is not null", "(LogicNegation (Identical null a))")]
        [InlineData("a is divisible by(3)", "(Equal 0 (Mod a 3))")]
        [InlineData("a is defined", "array_key_exists('a', $context)")]
        [InlineData("1..3", "range(1, 3)")]
        [InlineData("a[1:2]", "twig_slice($this->env, a, 1, 2)")]
        [InlineData("\"n=#{n + 1}!\"", "(Concat (Concat 'n=' (Add n 1)) '!')")]
        [InlineData("'a$b'", "'a\\$b'")]
        public void ExpressionsFollowTwigPrecedence(string expression, string expected)
        {
            // Each expression is wrapped in {{ }} so that it compiles to a single printed echo.
            Assert.Equal(expected, Printed("{{ " + expression + " }}"));
        }

        [Fact]
        public void ForElseRecordsWhetherTheLoopRanAndScopesItsVariables()
        {
            var body = Body(Parse("{% for k, v in pairs %}{{ k }}{% else %}none{% endfor %}{{ k }}"));

            // _iterated is set to false before the loop, so the else branch can tell afterwards
            // whether any item was seen.
            Assert.Equal("(AssignValue _iterated false)", Show(((ExpressionStmt)body[2]).Expression));
            var loop = body.OfType<ForeachStmt>().Single();
            Assert.Equal("k", Show(loop.KeyVariable.Target));
            Assert.Equal("v", Show(loop.ValueVariable.Target));

            // inside the loop k is the loop's own variable, read straight from the context;
            // the body also sets _iterated
            var inner = ((BlockStmt)loop.Body).Statements;
            var echoed = (DirectFcnCall)((EchoStmt)inner[0]).Parameters.Single();
            // Inside the loop, k is read straight from the context as a bare item use, with no "??
            // null" fallback.
            Assert.IsType<ItemUse>(echoed.CallSignature.Parameters[1].Expression);
            Assert.Equal("(AssignValue _iterated true)", Show(((ExpressionStmt)inner.Last()).Expression));

            // else: if (!$context['_iterated']) { echo "none"; }
            var orElse = body.OfType<IfStmt>().Single();
            Assert.Equal("(LogicNegation _iterated)", Show(orElse.Conditions[0].Condition));
            Assert.Equal("none", Text(((BlockStmt)orElse.Conditions[0].Statement).Statements.Single()));

            // after the loop k is a template variable again: ($context["k"] ?? null)
            var after = (DirectFcnCall)((EchoStmt)body.Last()).Parameters.Single();
            // After the loop, k is a normal template variable again, read through the
            // parenthesized "?? null" form.
            Assert.IsType<EncapsedExpression.ParenthesisExpression>(after.CallSignature.Parameters[1].Expression);
        }

        [Fact]
        public void MacrosBecomeMethodsCalledThroughTheirImport()
        {
            var template = Parse(
                "{% macro field(name, type = 'text') %}<input name=\"{{ name }}\">{% endmacro %}" +
                "{% import _self as forms %}{{ forms.field('user') }}");

            var macro = template.Macros.Single();
            Assert.Equal("macro_field", macro.Name.Name.Value);
            // Macro parameters are renamed with double underscores, and a trailing __varargs__ is
            // added. The default 'text' stays as the parameter's initial value.
            Assert.Equal(new[] { "__name__", "__type__", "__varargs__" }, macro.Signature.FormalParams.Select(p => p.Name.Name.Value));
            Assert.Equal("'text'", Show(macro.Signature.FormalParams[1].InitValue));

            var body = Body(template);
            // Importing _self stores $this in the context under the alias, so forms.field calls
            // macro_field on the template itself.
            Assert.Equal("(AssignValue forms $this)", Show(((ExpressionStmt)body[0]).Expression));
            // the macro's output is markup: not escaped
            Assert.Equal("macro_field('user')", Show(((EchoStmt)body[1]).Parameters.Single()));
        }

        [Fact]
        public void WhitespaceControlAndAutoescapeChangeTheOutput()
        {
            // A "-" trims whitespace on its side of the tag: "A " becomes "A" and "  B  " becomes
            // "B". The newline after endif is dropped, autoescape false prints v without escaping,
            // and verbatim gives its contents back as plain text.
            var body = Body(Parse("A {%- if x -%}  B  {%- endif %}\nC{% autoescape false %}{{ v }}{% endautoescape %}{% verbatim %}{{ raw }}{% endverbatim %}"));

            Assert.Equal("A", Text(body[0]));
            Assert.Equal("B", Text(((BlockStmt)((IfStmt)body[1]).Conditions[0].Statement).Statements.Single()));
            Assert.Equal("C", Text(body[2]));
            Assert.Equal("v", Show(((EchoStmt)body[3]).Parameters.Single()));
            Assert.Equal("{{ raw }}", Text(body[4]));
        }

        [Fact]
        public void LexerGivesTagsNamesAndOperatorsWithTheirText()
        {
            // After "." and "|", the words "if" and "e" are lexed as names, and "not in" comes
            // through as one operator token.
            const string source = "x{{ a.if|e not in [1] }}";
            var lexer = new TwigLexer(new StringReader(source));
            var tokens = new List<(TwigTokens, string)>();
            int token;
            // GetNextToken returns 0 at end of input. Whitespace tokens are skipped so that only
            // meaningful tokens are compared.
            while ((token = lexer.GetNextToken()) != 0)
            {
                if ((TwigTokens)token != TwigTokens.WHITESPACE_TYPE)
                {
                    tokens.Add(((TwigTokens)token, lexer.TokenText));
                }
            }

            Assert.Equal(new List<(TwigTokens, string)>
            {
                (TwigTokens.TEXT_TYPE, "x"), (TwigTokens.VAR_START_TYPE, "{{"),
                (TwigTokens.NAME_TYPE, "a"), (TwigTokens.T_DOT, "."), (TwigTokens.NAME_TYPE, "if"),
                (TwigTokens.T_PIPE, "|"), (TwigTokens.NAME_TYPE, "e"), (TwigTokens.NOT_IN_TYPE, "not in"),
                (TwigTokens.T_LBRACKET, "["), (TwigTokens.NUMBER_TYPE, "1"), (TwigTokens.T_RBRACKET, "]"),
                (TwigTokens.VAR_END_TYPE, "}}"),
            }, tokens);
        }
    }
}
