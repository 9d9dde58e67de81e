/*
 * Reads the signature of a @method tag into a method name, an optional return type, a static flag
 * and FormalParam values; the text after the signature becomes the description. Parse first tries
 * a bare "name(". If that fails, it reads an optional static word and a type, then tries the name
 * again. Each attempt saves parser.State and restores it when it fails, so a failed attempt
 * consumes nothing. ReadParameters then calls ReadParameter for each parameter up to ')', and
 * ReadInitValue parses each default value as a PHP expression.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Magic method <c>@method [static] [ReturnType] name([Type] [&amp;][...]$param [= default], ...) [description]</c>.
    /// </summary>
    [DocEntryTag("method", "@method ${1:mixed} ${2:name}($3)")]
    [DocEntryTag("psalm-method")]
    [DocEntryTag("phpstan-method")]
    public sealed class MethodTag : CommonTag
    {
        /// <summary>
        /// Stays Invalid until a return type is read.
        /// </summary>
        Span _typeNameSpan = Span.Invalid;

        /// <summary>The method name, <c>null</c> if there is none.</summary>
        public string MethodName { get; private set; }

        /// <summary>Position of <see cref="MethodName"/> in the document.</summary>
        public Span MethodNameSpan { get; private set; } = Span.Invalid;

        /// <summary>The return type as it is written, <c>null</c> if there is none.</summary>
        public string TypeName { get; private set; }

        /// <summary>Position of <see cref="TypeName"/> in the document.</summary>
        public Span TypeNameSpan => _typeNameSpan;

        /// <summary>The method is static.</summary>
        public bool IsStatic { get; private set; }

        /// <summary>The method returns <c>static</c> (or <c>$this</c>).</summary>
        public bool ReturnsStatic => string.Equals(TypeName, "static", StringComparison.OrdinalIgnoreCase) || TypeName == "$this";

        /// <summary>The parameters; their type hints and default values are positioned in the document.</summary>
        public FormalParam[] Parameters { get; private set; } = EmptyArray<FormalParam>.Instance;

        /// <summary>The description after the signature.</summary>
        public string Description => Text;

        internal override void Parse(DocParser parser)
        {
            // The tag start, restored when no signature or type can be read.
            var state = parser.State;

            if (!TryReadSignatureName(parser))
            {
                parser.State = state;

                // "static" is either the return type or a modifier; it is the return type when a
                // name and '(' follow it directly.
                if (parser.TryReadWord("static"))
                {
                    var afterStatic = parser.State;
                    if (TryReadSignatureName(parser))
                    {
                        // "@method static name()": static is the return type
                        TypeName = "static";
                        // The span comes from the token current after "static" was read, which is
                        // that word.
                        _typeNameSpan = parser.GetSpan(afterStatic.CurrentToken);
                        ReadParameters(parser);
                        return;
                    }

                    // Otherwise static is a modifier and a return type has to follow, as in
                    // "@method static Foo bar()".
                    parser.State = afterStatic;
                    IsStatic = true;
                }

                if (!parser.TryReadTypeName(true, out var type))
                {
                    // Neither a name nor a type: the parser goes back to the tag start, and the
                    // name and parameters keep their defaults.
                    parser.State = state;
                    return;
                }

                TypeName = parser.Intern(parser.GetSource(type));
                _typeNameSpan = parser.GetSpan(type);

                if (!TryReadSignatureName(parser))
                {
                    // no signature, the rest is the text
                    return;
                }
            }

            // Reached after the first attempt or after a type; in both cases the '(' has already
            // been consumed.
            ReadParameters(parser);
        }

        /// <summary>
        /// Reads <c>name(</c>, or <c>name&lt;T&gt;(</c>.
        /// </summary>
        bool TryReadSignatureName(DocParser parser)
        {
            var state = parser.State;
            if (parser.TryReadIdentifier(out var name, out var span))
            {
                var nameState = parser.State;

                // template arguments of the method are skipped
                if (parser.Consume('<'))
                {
                    parser.Consume((c, _) => c != '>' && c != '(', out _, out _);
                    if (!parser.Consume('>'))
                    {
                        parser.State = nameState;
                    }
                }

                // Only a '(' after the name, or after its template arguments, makes a signature;
                // MethodName and its span are set only in that case.
                if (parser.Consume('('))
                {
                    MethodName = parser.Intern(name);
                    MethodNameSpan = span;
                    return true;
                }
            }

            // On failure the parser is back where it was before the name.
            parser.State = state;
            return false;
        }

        /// <summary>
        /// Reads the parameters after <c>(</c>, up to <c>)</c>.
        /// </summary>
        void ReadParameters(DocParser parser)
        {
            var parameters = new List<FormalParam>();

            for (; ; )
            {
                parser.ConsumeWhitespace();

                // "()" ends here with no parameters.
                if (parser.Consume(')'))
                {
                    break;
                }

                var p = ReadParameter(parser);
                if (p == null)
                {
                    break;
                }

                parameters.Add(p);

                parser.ConsumeWhitespace();
                // Without a comma the list ends; a ')' is consumed if present, so "(int $a" still
                // gives one parameter.
                if (!parser.Consume(','))
                {
                    parser.ConsumeWhitespace();
                    parser.Consume(')');
                    break;
                }
            }

            Parameters = parameters.ToArray();
        }

        FormalParam ReadParameter(DocParser parser)
        {
            parser.ConsumeWhitespace();
            // The parameter span runs from the end of the parser's current token here to the end
            // of the current token after the default value.
            var start = parser.GetSpan(parser.State.CurrentToken).End;

            TypeRef typeHint = null;
            // The type is optional, so "$a" alone gives a parameter without a type hint.
            if (parser.TryReadTypeName(true, out var type))
            {
                typeHint = TypeRefFactory.FromToken(parser, type);
                parser.ConsumeWhitespace();
            }

            var flags = FormalParam.Flags.Default;
            // '&' is checked before '...', so the order read is "int &...$rest".
            if (parser.Consume('&'))
            {
                flags |= FormalParam.Flags.IsReference;
            }

            if (parser.TryConsume("...".AsSpan()))
            {
                flags |= FormalParam.Flags.IsVariadic;
            }

            // A parameter with only a type, as in "(int, string)", keeps an empty name and an
            // invalid name span.
            string name = string.Empty;
            var nameSpan = Span.Invalid;
            if (parser.TryReadVariable(out var varname, out nameSpan))
            {
                name = parser.Intern(varname);
            }
            else if (typeHint == null)
            {
                // neither a type nor a name
                return null;
            }

            Expression initValue = null;
            parser.ConsumeWhitespace();
            if (parser.Consume('='))
            {
                parser.ConsumeWhitespace();
                initValue = ReadInitValue(parser);
            }

            var end = parser.GetSpan(parser.State.CurrentToken).End;
            return new FormalParam(Span.FromBounds(start, end), name, nameSpan, typeHint, flags, initValue);
        }

        /// <summary>
        /// Reads the default value up to <c>,</c> or <c>)</c> outside brackets and quotes, as a PHP expression.
        /// </summary>
        static Expression ReadInitValue(DocParser parser)
        {
            // The predicate below is called once per character and keeps this state between calls:
            // the open quote, a pending backslash escape and the bracket depth.
            int depth = 0;
            char quote = '\0';
            bool escaped = false;

            // Quoted text is always taken in; a comma or closing bracket at depth 0 stops reading,
            // so "[1, 2], $b" stops before ", $b" and "null)" stops before ')'.
            if (!parser.Consume((c, i) =>
            {
                if (quote != '\0')
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == quote) quote = '\0';
                    return true;
                }

                switch (c)
                {
                    case '\'':
                    case '"': quote = c; return true;
                    case '(':
                    case '[':
                    case '{': depth++; return true;
                    case ')':
                    case ']':
                    case '}': return depth-- > 0;
                    case ',': return depth > 0;
                    default: return true;
                }
            }, out var text, out var span))
            {
                // When Consume reports failure, the parameter gets no default value.
                return null;
            }

            // The added ';' lets the text parse as an expression statement in scripting state;
            // passing span.Start as the offset makes the expression's positions point into the
            // document.
            var code = CodeSourceUnit.ParseCode(text.ToString().TrimEnd() + ";", "_",
                null, null, LanguageFeatures.Php80, Lexer.LexicalStates.ST_IN_SCRIPTING, span.Start);

            // Only a tree holding exactly one expression statement is used; anything else gives
            // null.
            if (code.Ast != null && code.Ast.Statements.Length == 1 && code.Ast.Statements[0] is ExpressionStmt exprStmt)
            {
                var expression = exprStmt.Expression;
                // Clears ContainingElement so the expression does not point back into the
                // temporary unit it was parsed in.
                expression.ContainingElement = null;
                return expression;
            }

            return null;
        }
    }
}
