/*
 * Holds the setup, error reporting and tree-building helpers of a shift-reduce parser that turns
 * Twig templates into PHP syntax trees built through an injected node factory. Parse resets all
 * per-run state with Init, stores the line map, filter info, error sink and token source, pushes
 * the given template and then runs the table-driven base parse. The helpers rewrite Twig
 * constructs as PHP expressions, such as context lookups, auto-escaping through
 * twig_escape_filter, the ?? default, and attribute calls padded to eight arguments. Stacks of
 * templates, escape languages and variable scopes are shared by these helpers, and the parse run
 * keeps them in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.Twig.Parser.Errors;
using Renvilia.PHP.Text;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Twig.Parser.FilterInterface;

namespace Renvilia.Twig.Parser
{
    public partial class TwigParser : ShiftReduceParser<SemanticValueType, Span>
    {
        /// <summary>
        /// A terminal with a named enum member prints its name; otherwise the enum's ToString
        /// equals the plain number, so the value is shown as the character with that code, e.g. 40
        /// prints as '('.
        /// </summary>
        protected override string TerminalToString(int terminal) => ((TwigTokens)terminal).ToString() != terminal.ToString() ? ((TwigTokens)terminal).ToString() : CharToString((char)terminal);
        protected override int ErrorToken => 257;
        protected override int EofToken => 0;
        protected override Span InvalidPosition => Span.Invalid;
        private T Identity<T>(T t) => t;
        private int Zero<T>(T t) => 0;
        private Dictionary<AttributeType, string> AttributeText = new Dictionary<AttributeType, string>
        {
            { AttributeType.method, "method" },
            { AttributeType.array, "array" },
            { AttributeType.any, "any" },
            { AttributeType.none, "" }
        };

        /// <summary>
        /// Stack of variable scopes; only the innermost one is consulted, and each entry counts how
        /// many times Name resolved that variable.
        /// </summary>
        private List<Dictionary<string, int>> _variables = new List<Dictionary<string, int>>();
        private List<bool> _blockReferences = new List<bool> { false };

        private Dictionary<string, string> _aliases = new Dictionary<string, string>();

        /// <summary>
        /// Stack of escape languages whose bottom entry is the default; _escapeLanguage always
        /// mirrors the last entry after AddEscape, RemoveEscape or Init.
        /// </summary>
        private List<string> _escapeLanguages = new List<string> { _defaultEscapeLanguage };
        private string _escapeLanguage = _defaultEscapeLanguage;

        /// <summary>
        /// Only the innermost scope is searched, so a name declared in an enclosing scope counts as
        /// not local.
        /// </summary>
        private bool LocalVariable(string name) => _variables.Count > 0 && _variables.Last().ContainsKey(name);
        private int LocalVariableCount(string name) => _variables.Count > 0 && _variables.Last().ContainsKey(name) ? _variables.Last()[name] : 0;

        private Stack<int> _nestedBlockPosition = new Stack<int>();

        /// <summary>
        /// Combines both spans when both are valid, otherwise returns whichever one is valid; when
        /// neither is valid the invalid first span is returned.
        /// </summary>
        protected override Span CombinePositions(Span first, Span last) =>
            last.IsValid
                ? first.IsValid
                    ? Span.Combine(first, last)
                    : last
                : first;

        public TwigParser(INodesFactory<LangElement, Span> factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Reports the terminals the current state's table accepts as the expected tokens. If the
        /// state is out of range or has no table, it reports a fixed list of tokens instead.
        /// Returning false leaves the recovery to the base parser, which resumes at the end of the
        /// broken tag.
        /// </summary>
        protected override bool ErrorRecovery(int token, int state)
        {
            // Guards the table lookup so that an out-of-range or table-less state falls back to
            // the fixed token list below.
            if (state >= 0 && state < states.Length && states[state].parser_table != null)
            {
                Scanner.ReportError(states[state].parser_table.Keys.Select(TerminalToString).ToArray());
            }
            else
            {
                Scanner.ReportError(new[]
                {
                    Tokens.T_T,
                    Tokens.T_TEXT,
                    Tokens.T_COMMENT_END,
                    Tokens.T_PRINT_END,
                    Tokens.T_BLOCK_END,
                    Tokens.T_VERBATIM,
                    Tokens.T_STRING,
                    Tokens.START_INLINE_BLOCK
                }.Select(x => x.ToString()).ToArray());

            }
            return false;
        }

        /// <summary>
        /// Resets every piece of per-run state so one parser instance can parse several templates
        /// in turn without leftovers from the previous run.
        /// </summary>
        private void Init()
        {
            _variables = new List<Dictionary<string, int>>();
            _blockReferences = new List<bool> { false };
            _parentStack = 0;
            _aliases = new Dictionary<string, string>();
            _templates = new List<TwigTemplate>();
            _template = null;
            // The escape stack is cleared and then reseeded with the default, so the first
            // RemoveEscape after a matching AddEscape never leaves it empty.
            _escapeLanguages.Clear();
            _escapeLanguage = _defaultEscapeLanguage;
            _escapeLanguages.Add(_escapeLanguage);
            _nestedBlockPosition.Clear();
        }

        /// <summary>
        /// Pushes the template and makes it the current one in a single step.
        /// </summary>
        private void AddTemplate(TwigTemplate template)
        {
            _templates.Add(_template = template);
        }

        /// <summary>
        /// Pops the current template and makes the one below it current; at least two templates
        /// must be stacked, because Last throws on an empty list.
        /// </summary>
        private TwigTemplate RemoveTemplate()
        {
            var template = _templates.Last();
            _templates.Remove(template);
            _template = _templates.Last();
            return template;
        }

        private void AddEscape(string language)
        {
            _escapeLanguage = language;
            _escapeLanguages.Add(_escapeLanguage);
        }

        /// <summary>
        /// Must pair with an earlier AddEscape; it drops the top language and restores the previous
        /// one as current.
        /// </summary>
        private void RemoveEscape()
        {
            _escapeLanguages.RemoveAt(_escapeLanguages.Count - 1);
            _escapeLanguage = _escapeLanguages.Last();
        }

        public TwigTemplate Parse(
            ITokenProvider<SemanticValueType, Span> lexer,
            IErrorSink<Span> errors,
            TwigTemplate template,
            ILineBreaks lines,
            IFilterInterface filterInfo = null)
        {
            // Init runs before AddTemplate because Init replaces the template list, which would
            // drop a template pushed earlier.
            Init();
            this._lines = lines;
            this._filters = filterInfo ?? new BuiltInFilterInterface();
            AddTemplate(template);
            // The parent-loading flag starts as the literal false and keeps that value unless
            // parsing replaces it.
            _template.LoadParent = Literal(Span.Invalid, false, "false");
            _errors = errors;
            // The scanner is assigned last, right before the base Parse reads tokens from it; the
            // result is whichever template is current once parsing ends.
            Scanner = lexer;
            Parse();
            return _template;
        }

        #region AST building blocks

        /// <summary>
        /// Appends to the given list and returns that same list, so calls can be nested inside
        /// larger expressions.
        /// </summary>
        private List<T> AddToList<T>(List<T> list, params T[] items)
        {
            list.AddRange(items);
            return list;
        }

        private List<T> AddToList<T>(List<T> list, IEnumerable<T> items)
        {
            list.AddRange(items);
            return list;
        }

        /// <summary>
        /// Stores the line of the element's start position, plus one, as a property on the element;
        /// a null element is ignored.
        /// </summary>
        private void AddDebugInfo(LangElement element)
        {
            if (element != null)
            {
                element.Properties.SetProperty(GetLine(element.Span) + 1);
            }
        }

        private void AddDebugInfo(LangElement element, Span position)
        {
            if (element != null)
            {
                element.Properties.SetProperty(GetLine(position) + 1);
            }
        }

        /// <summary>
        /// The factory receives an empty source span, and SourceText is then set so the generated
        /// PHP shows the given text; for example Literal(pos, false, "false") prints as false.
        /// </summary>
        private Expression Literal(Span position, object value, string original)
        {
            var result = (Literal)_factory.Literal(position, value, default(ReadOnlySpan<char>));
            result.SourceText = original;
            return result;
        }

        /// <summary>
        /// Both the stored value and the source text use the escaped form, so the input a"b$
        /// becomes the value a\"b\$ with the source "a\"b\$".
        /// </summary>
        private Expression StringLiteral(Span position, string value)
        {
            var escaped = EscapeString(value);
            var original = "\"" + escaped + "\"";
            return Literal(position, escaped, original);
        }

        private Expression Variable(Span position, string name, LangElement parent = null)
        {
            return (Expression)_factory.Variable(position, name, parent, true);
        }

        private Expression ThisVariable(Span position)
        {
            return Variable(position, "this");
        }

        private Expression ContextVariable(Span position)
        {
            return Variable(position, "context");
        }

        /// <summary>
        /// Builds the env member of $this, the $this-&gt;env that many generated runtime calls take
        /// as their first argument.
        /// </summary>
        private Expression EnvVariable(Span position)
        {
            return Variable(position, "env", ThisVariable(position));
        }

        private ActualParam Param(Span position, LangElement value)
        {
            return _factory.ActualParameter(position, value, ActualParam.Flags.Default, null);
        }

        private FormalParam FormalParam(Span position, string name, TypeRef type = null, Expression initial = null)
        {
            return _factory.Parameter(position, new VariableNameRef(position, name), type, global::Renvilia.PHP.Syntax.Ast.FormalParam.Flags.Default, initial, PhpMemberAttributes.Public, null);
        }

        private Expression Call(Span position, string name, LangElement parent = null, params ActualParam[] parameters)
        {
            return (Expression)_factory.Call(position, new TranslatedQualifiedName(new QualifiedName(new Name(name)), position), new CallSignature(parameters.ToList(), Span.Invalid), parent);
        }

        private Expression New(Span position, string name, params ActualParam[] parameters)
        {
            return (Expression)_factory.New(position, _factory.TypeReference(position, new QualifiedName(new Name(name))), parameters, position);
        }

        private Expression StaticCall(Span position, string name, TypeRef parent, params ActualParam[] parameters)
        {
            return (Expression)_factory.Call(position, new Name(name), position, new CallSignature(parameters.ToList(), Span.Invalid), parent);
        }

        /// <summary>
        /// Escapes the raw text for a double-quoted PHP string: a double quote, a dollar sign or a
        /// backslash gets a leading backslash, and a tab becomes \t; e.g. a&lt;TAB&gt;$x becomes
        /// a\t\$x.
        /// </summary>
        private Statement InlineHtml(Span position, string text)
        {
            var escapedBuilder = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                switch (text[i])
                {
                    case '"':
                    case '$':
                    case '\\':
                        escapedBuilder.Append("\\");
                        escapedBuilder.Append(text[i]);
                        break;
                    case '\t':
                        escapedBuilder.Append("\\t");
                        break;
                    default:
                        escapedBuilder.Append(text[i]);
                        break;
                }
            }
            var statement = (EchoStmt)_factory.InlineHtml(position, escapedBuilder.ToString());
            // Flags the echo statement by setting a true property on it through NotEscape.
            NotEscape(statement);
            return statement;
        }

        private string EscapeString(string text)
        {
            // Backslashes are doubled first so the backslashes added for quotes and dollars are
            // not doubled again; e.g. \" becomes \\\".
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$");
        }

        #region Twig additional methods

        private string GenerateHash()
        {
            // Yields 32 hexadecimal characters from a fresh GUID, so each call returns a different
            // value.
            return Guid.NewGuid().ToString().Replace("-", "");
        }

        /// <summary>
        /// Parses the variable <c>_self</c>, <c>_context</c> or <c>_charset</c>.
        /// </summary>
        private Expression ReservedName(Span position, string identifier)
        {
            switch (identifier)
            {
                case "_self":
                    return Call(position, "getTemplateName", ThisVariable(position));
                case "_context":
                    return Variable(position, "context");
                case "_charset":
                    return Call(position, "getCharset", EnvVariable(position));
                default:
                    // An unknown reserved name is reported and then parsed as an ordinary
                    // variable, so the parse still goes on.
                    _errors.Error(position, Errors.Errors.UnknownReservedName, identifier);
                    return Name(position, identifier);
            }
        }

        private Expression VariableName(Span position, string identifier)
        {
            // Turns foo into the array access $context["foo"].
            return ArrayItem(position, ContextVariable(position), Literal(position, identifier, "\"" + identifier + "\""));
        }

        /// <summary>
        /// A variable local to the innermost scope has its use count raised and is read directly;
        /// any other name becomes ($context["x"] ?? null), so a missing key yields null.
        /// </summary>
        private Expression Name(Span position, string identifier)
        {
            var result = VariableName(position, identifier);
            if (LocalVariable(identifier))
            {
                _variables.Last()[identifier]++;
                return result;
            }
            return BinaryOperation(position, Operations.Coalesce, result, Literal(position, null, "null"));
        }

        #endregion

        private void NotEscape(LangElement node)
        {
            node.SetProperty(true);
        }

        private Statement EscapedExpression(Span position, Expression expression)
        {
            // A displayBlock or displayParentBlock call becomes a plain expression statement
            // instead of being echoed.
            if (expression.IsCall("displayParentBlock") || expression.IsCall("displayBlock"))
            {
                return ExprStatement(position, EscapeExpression(position, expression));
            }
            return Echo(position, EscapeExpression(position, expression));
        }

        /// <summary>
        /// Returns the expression unchanged when it is a block display call, a simple expression, a
        /// twig_escape_filter call whose third argument already names the current language
        /// (ignoring case), a non-JS escape, a twig_source call, a macro_ call, or when no escape
        /// language is set.
        /// </summary>
        private Expression EscapeExpression(Span position, Expression expression)
        {
            if (expression.IsCall("displayParentBlock") || expression.IsCall("displayBlock"))
            {
                return expression;
            }
            if (expression.IsSimple()
                || (expression.IsCall("twig_escape_filter")
                    && ((DirectFcnCall)expression).CallSignature.Parameters.Length > 2
                    && ((DirectFcnCall)expression).CallSignature.Parameters[2].Expression is StringLiteral literal
                    && literal.Value.EqualsOrdinalIgnoreCase(_escapeLanguage)))
            {
                return expression;
            }
            if ((expression.IsEscape() && !expression.IsJsEscape())
                || expression.IsCall("twig_source")
                || expression.IsCallStartsWith("macro_"))
            {
                return expression;
            }
            if (_escapeLanguage == null)
            {
                return expression;
            }
            // Otherwise wraps the value; with the current language html the result is
            // twig_escape_filter($this->env, expr, "html", null, true).
            return Call(position, "twig_escape_filter", null,

                    Param(position, EnvVariable(position)),
                    Param(position, expression),
                    Param(position, Literal(position, _escapeLanguage, "\"" + _escapeLanguage + "\"")),
                    Param(position, Literal(position, null, "null")),
                    Param(position, Literal(position, true, "true")));
        }

        private int GetLine(Span span) => _lines.GetLineFromPosition(span.Start);

        private Expression UnaryOperation(Span position, Operations operation, Expression expression)
        {
            // Strips at most one redundant pair of parentheses from the operand before building
            // the unary node.
            return (Expression)_factory.UnaryOperation(position, operation, (LangElement)RemoveParentheses(expression));
        }

        private Expression Negation(Span position, Expression expression)
        {
            return UnaryOperation(position, Operations.LogicNegation, expression);
        }

        private Expression RemoveParentheses(Expression expr)
        {
            // Unwraps a single layer only when the inner node is itself parenthesized, unary, a
            // string literal or a direct call; (!x) becomes !x, but (a + b) keeps its parentheses.
            return expr is EncapsedExpression && (((EncapsedExpression)expr).Expression is EncapsedExpression
                || ((EncapsedExpression)expr).Expression is UnaryEx
                || ((EncapsedExpression)expr).Expression is global::Renvilia.PHP.Syntax.Ast.StringLiteral
                || ((EncapsedExpression)expr).Expression is DirectFcnCall) ? ((EncapsedExpression)expr).Expression : expr;
        }

        private EncapsedExpression BinaryOperation(Span position, Operations operation, Expression left, Expression right)
        {
            // Every binary result is wrapped in parentheses, which keeps precedence explicit in
            // the generated PHP; ?? operands keep their own parentheses, while other operands are
            // unwrapped.
            return (EncapsedExpression)_factory.EncapsedExpression(position,
                (Expression)_factory.BinaryOperation(position,
                    operation,
                    operation == Operations.Coalesce ? left : RemoveParentheses(left),
                    operation == Operations.Coalesce ? right : RemoveParentheses(right)),
                Tokens.T_LPAREN);
        }

        private Expression RoundDivOperation(Span position, Expression left, Expression right)
        {
            // Floor division as (int)floor(a / b); 7 and 2 give floor(3.5) = 3, and -7 and 2 give
            // -4.
            return UnaryOperation(position, Operations.Int64Cast,
                Call(position, "floor", null, Param(position, BinaryOperation(position, Operations.Div, left, right))));
        }

        private Expression RangeOperation(Span position, Expression left, Expression right)
        {
            // The two bounds become range(left, right); 1..3 yields the array [1, 2, 3].
            return Call(position, "range", null, Param(position, left), Param(position, right));
        }

        private void ExtendSubscriptRecursive(Expression subscript)
        {
            // Follows the chain of attribute calls through the third argument, the object being
            // accessed, and pads each inner call in place with defined false and ignore true,
            // innermost first.
            if (subscript.IsMember(out string name))
            {
                ExtendSubscriptRecursive(((DirectFcnCall)subscript).CallSignature.Parameters[2].Expression);
                ExtendAttribute(subscript.Span, (DirectFcnCall)subscript, false, true);
            }
        }

        private Expression ExtendSubscript(Expression subscript)
        {
            if (!subscript.IsMember(out string name))
            {
                return subscript;
            }
            ExtendSubscriptRecursive(((DirectFcnCall)subscript).CallSignature.Parameters[2].Expression);
            // Only the outer call is copied before it is extended with defined true; the inner
            // calls were changed in place and are shared with the original expression.
            return ExtendAttribute(subscript.Span, (DirectFcnCall)CopySubscript(subscript), true, true);
        }

        private Expression CoalesceOperation(Span position, Expression left, Expression right)
        {
            // When the left side is already a parenthesized ?? expression, as Name builds for
            // non-local variables, its left operand is reused; ($context["x"] ?? null) with the
            // default "d" becomes ($context["x"]) ?? ("d").
            if (left is EncapsedExpression enc && enc.Expression is BinaryEx binEx && binEx.Operation == Operations.Coalesce)
            {
                return BinaryOperation(position, Operations.Coalesce,
                    (Expression)_factory.EncapsedExpression(position, binEx.LeftExpr, Tokens.T_LPAREN),
                    (Expression)_factory.EncapsedExpression(position, right, Tokens.T_LPAREN));
            }
            // Otherwise builds ((test || !(null === left)) ? (left) : (right)), where test is the
            // padded attribute check, or just true for a literal left side, which then always
            // picks left.
            return (Expression)_factory.EncapsedExpression(position,
                (Expression)_factory.ConditionalEx(position,
                    (Expression)_factory.EncapsedExpression(position,
                        BinaryOperation(position, Operations.Or,
                            left is global::Renvilia.PHP.Syntax.Ast.Literal ? Literal(position, true, "true")
                                : ExtendSubscript(left),
                            Negation(position,
                                BinaryOperation(position, Operations.Identical, Literal(position, null, "null"), left))),
                        Tokens.T_LPAREN),
                    (Expression)_factory.EncapsedExpression(position, left, Tokens.T_LPAREN),
                    (Expression)_factory.EncapsedExpression(position, right, Tokens.T_LPAREN)),
                Tokens.T_LPAREN);
        }

        private Expression OddEven(Span position, Expression expression, bool odd)
        {
            // Builds x % 2 == 1 for odd and x % 2 == 0 for even, with the inner modulo unwrapped;
            // for 5 the value 5 % 2 = 1 passes the odd test.
            return BinaryOperation(position, Operations.Equal, BinaryOperation(position, Operations.Mod, expression, Literal(position, 2, "2")).Expression, Literal(position, odd ? 1 : 0, odd ? "1" : "0"));
        }

        private Expression DivisibleBy(Span position, Expression left, Expression right)
        {
            // Builds 0 == left % right; 9 and 3 give 9 % 3 = 0, so the test holds.
            return BinaryOperation(position, Operations.Equal, Literal(position, 0, "0"), BinaryOperation(position, Operations.Mod, left, right).Expression);
        }

        private void AddParameters(Span position, ActualParam param)
        {
            // Depth first: the member's own arguments are padded before the member itself, each
            // with defined false and ignore true.
            if (param.Expression.IsMember(out string name))
            {
                DirectFcnCall member = (DirectFcnCall)param.Expression;
                foreach (var item in member.CallSignature.Parameters)
                {
                    AddParameters(position, item);
                }
                ExtendAttribute(position, member, false, true);
            }
        }

        /// <summary>
        /// Pads a twig_get_attribute call to eight arguments. Each check sees the count left by the
        /// one before it, so a four-argument call gains an empty array, "any", defined and ignore,
        /// while a six-argument call gains only defined and ignore. Calls that already have eight
        /// arguments, or fewer than four, keep their arguments. The call is changed in place and
        /// also returned.
        /// </summary>
        private DirectFcnCall ExtendAttribute(Span position, DirectFcnCall call, bool defined, bool ignore)
        {
            // twig_get_attribute($this->env, $this->source, $foo, Array(), 'method', $defined, $ignore)
            var parameters = new List<ActualParam>(call.CallSignature.Parameters);
            if (parameters.Count == 4)
            {
                parameters.Add(Param(position, (Array(position, new ArrayItem[0]))));
            }
            if (parameters.Count == 5)
            {
                parameters.Add(Param(position, Literal(position, "any", "\"any\"")));
            }
            if (parameters.Count == 6)
            {
                parameters.Add(Param(position, Literal(position, defined, defined ? "true" : "false")));
            }
            if (parameters.Count == 7)
            {
                parameters.Add(Param(position, Literal(position, ignore, ignore ? "true" : "false")));
            }
            call.CallSignature = new CallSignature(parameters, Span.Invalid);
            return call;
        }

        private Expression Defined(Span position, Expression expression)
        {
            // Literals and array expressions always count as defined.
            if (expression is global::Renvilia.PHP.Syntax.Ast.Literal || expression is ArrayEx)
            {
                return Literal(position, true, "true");
            }
            if (expression.IsMember(out string name))
            {
                foreach (var param in ((DirectFcnCall)expression).CallSignature.Parameters)
                {
                    AddParameters(position, param);
                }
                // Attribute access becomes the padded call with defined true, after its nested
                // members were padded with defined false.
                return ExtendAttribute(position, (DirectFcnCall)expression, true, true);
            }
            if (expression is DirectFcnCall call)
            {
                if (call.FullName.OriginalName.Name.Value.EqualsOrdinalIgnoreCase("twig_constant"))
                {
                    // A constant check reuses the original call's arguments unchanged under
                    // twig_constant_is_defined.
                    return Call(position, "twig_constant_is_defined", null, ((DirectFcnCall)expression).CallSignature.Parameters);
                }
            }
            // Any other expression that is not a plain name falls back to this fixed key in the
            // lookup below.
            string argument = "a_variable";
            if (expression.IsName(out string variable))
            {
                argument = variable;
            }
            // A name x becomes array_key_exists("x", $context), which holds even when the stored
            // value is null.
            var result = Call(position, "array_key_exists", null,
                    Param(position, Literal(position, argument, "\"" + argument + "\"")),
                    Param(position, ContextVariable(position)));
            AddDebugInfo(result);
            return result;
        }

        private Expression InFilter(Span position, Expression left, Expression right)
        {
            return Call(position, "twig_in_filter", null, Param(position, left), Param(position, right));
        }

        /// <summary>
        /// The operands are swapped so the pattern, the right side, becomes the first argument to
        /// preg_match.
        /// </summary>
        private Expression Matches(Span position, Expression left, Expression right)
        {
            // preg_match($regexp, $expr)
            return Call(position, "preg_match", null, Param(position, right), Param(position, left));
        }

        private Expression Empty(Span position, Expression expr)
        {
            return Call(position, "twig_test_empty", null, Param(position, expr));
        }
        private Expression Iterable(Span position, Expression expr)
        {
            return Call(position, "twig_test_iterable", null, Param(position, expr));
        }

        #endregion
    }
}
