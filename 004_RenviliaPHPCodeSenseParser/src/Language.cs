/*
 * Builds a PHP grammar for code completion and caret lookup at one position. Each rule is a
 * nonterminal name paired with a BaseRule. Helper nonterminals such as expression, isMemberOf,
 * isStaticMemberOf and QualifiedName build partial AST nodes, and AstNodeText attaches readable
 * text to them. The RootRule entries turn a matched token sequence into an ICodeSenseNodeInfo that
 * says what name is being typed and which kinds of symbol it may be. The constructor only stores
 * the context, position and mode. Rules re-runs the RulesEnumeration iterator on every read, so
 * the rule set follows the CodeSenseContext, and each rule delegate reads _position and _mode when
 * it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.CodeSense.Parser.Rules;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.CodeSense.Parser.Implementation;
using Renvilia.PHP.Text;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Syntax.Query;

namespace Renvilia.PHP.CodeSense.Parser
{
    /// <summary>
    /// Gramatika pro pozici v kodu.
    /// Umoznuje doplnovani cele rozpracovanych vyrazu.
    /// </summary>
    /// <seealso cref="BaseRule"/>
    internal sealed class Language
    {
        /// <summary>
        /// Zacatek ruzy.
        /// </summary>
        public const string RootRule = "NodeInfo";

        /// <summary>
        /// Nonterminal for the tokens after which a type member can begin. Its own rules are
        /// yielded only inside a type declaration, and the RootRule that offers member keywords
        /// consumes it.
        /// </summary>
        public const string BeforeTypeMemberStart = "BeforeTypeMemberStart";

        /// <summary>
        /// Zero-length span at the caret. Rules use it as the name position when nothing has been
        /// typed yet, so the result is still anchored at the caret.
        /// </summary>
        private Span PositionSpan => new Span(_position, 0);

        /// <summary>
        /// Builds a fresh context on each read. TypeDecl is cleared and the NamingContext has no
        /// current namespace, so names in top-level use statements are not resolved relative to the
        /// enclosing namespace or type. All other fields are copied from _ctx.
        /// </summary>
        private CodeSenseContext CtxWithoutNs => new CodeSenseContext()
        {
            File = _ctx.File,
            Position = _ctx.Position,
            Routine = _ctx.Routine,
            TypeDecl = null,
            Naming = new Syntax.NamingContext(new QualifiedName?()),
            Tokens = _ctx.Tokens,
            TokensPosition = _ctx.TokensPosition,
        };

        /// <summary>
        /// Gets rules that makes this language.
        /// </summary>
        public ILookup<string, BaseRule> Rules => RulesEnumeration.ToLookup(static pair => pair.Key, static pair => pair.Value);

        /// <summary>
        /// Gets enumeration of all rules at <see cref="RulesEnumeration"/>.
        /// If rule left nonterminal symbol is the same, the order of the rule matters! Order by priority.
        /// </summary>
        IEnumerable<KeyValuePair<string, BaseRule>> RulesEnumeration
        {
            // Iterator that yields the rules in priority order. ToLookup keeps insertion order
            // within each key, so an earlier rule for a nonterminal comes before a later one. The
            // if blocks decide which rules exist at all for the current context.
            get
            {
                #region Predefined rules
                // Two alternatives for QualifiedName: the general QualifiedNameRule, then a
                // single-part name taken from self, parent or static. A symbol ending in @ gives
                // the delegate an extra Span argument, and here that span is used as both the name
                // span and the whole span.
                yield return new KeyValuePair<string, BaseRule>("QualifiedName", new QualifiedNameRule());
                yield return new KeyValuePair<string, BaseRule>("QualifiedName", new SymbolsRule("T_SELF|T_PARENT|T_STATIC@", (Func<string, Span, QualifiedNameInfo>)((text, span) => new QualifiedNameInfo(new QualifiedName(new Name(text)), span, span))));
                // Bracketed groups that patterns refer to as (), [] and {}. Delegates that consume
                // () or [] receive their content as a List<ActualParam>.
                yield return new KeyValuePair<string, BaseRule>("()", new ParenthesisRule(Tokens.T_LPAREN, Tokens.T_RPAREN));
                yield return new KeyValuePair<string, BaseRule>("[]", new ParenthesisRule(Tokens.T_LBRACKET, Tokens.T_RBRACKET));
                yield return new KeyValuePair<string, BaseRule>("{}", new ParenthesisRule(Tokens.T_LBRACE, Tokens.T_RBRACE));

                // Named terminals that patterns use in place of token names. The arrow accepts
                // both -> and the nullsafe ?-> token, so every member-access rule covers both
                // forms.
                yield return new KeyValuePair<string, BaseRule>("->", new TerminalSymbolRule(Tokens.T_OBJECT_OPERATOR, Tokens.T_NULLSAFE_OBJECT_OPERATOR));
                yield return new KeyValuePair<string, BaseRule>("::", new TerminalSymbolRule(Tokens.T_DOUBLE_COLON));
                yield return new KeyValuePair<string, BaseRule>(":", new TerminalSymbolRule(Tokens.T_COLON));
                yield return new KeyValuePair<string, BaseRule>(",", new TerminalSymbolRule(Tokens.T_COMMA));
                yield return new KeyValuePair<string, BaseRule>(";", new TerminalSymbolRule(Tokens.T_SEMI));
                yield return new KeyValuePair<string, BaseRule>("{", new TerminalSymbolRule(Tokens.T_LBRACE));
                yield return new KeyValuePair<string, BaseRule>("}", new TerminalSymbolRule(Tokens.T_RBRACE));
                yield return new KeyValuePair<string, BaseRule>("(", new TerminalSymbolRule(Tokens.T_LPAREN));
                yield return new KeyValuePair<string, BaseRule>("[", new TerminalSymbolRule(Tokens.T_LBRACKET));
                // Both ampersand token variants count as &. A pattern such as T_FUNCTION &? then
                // matches whether or not a variable follows the ampersand.
                yield return new KeyValuePair<string, BaseRule>("&", new TerminalSymbolRule(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG, Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG));
                yield return new KeyValuePair<string, BaseRule>("as", new TerminalSymbolRule(Tokens.T_AS));
                yield return new KeyValuePair<string, BaseRule>("=", new TerminalSymbolRule(Tokens.T_EQ));
                yield return new KeyValuePair<string, BaseRule>("=>", new TerminalSymbolRule(Tokens.T_DOUBLE_ARROW));
                yield return new KeyValuePair<string, BaseRule>("insteadof", new TerminalSymbolRule(Tokens.T_INSTEADOF));
                // First identifier alternative: a plain T_STRING.
                yield return new KeyValuePair<string, BaseRule>("identifier", new TerminalSymbolRule(Tokens.T_STRING));
                // Second identifier alternative: a list of keyword-like tokens that are also
                // accepted wherever a pattern asks for an identifier, for example a method name
                // after :: or ->.
                yield return new KeyValuePair<string, BaseRule>("identifier", new TerminalSymbolRule(Tokens.T_STRING_VARNAME, Tokens.T_EVAL, Tokens.T_PRINT, Tokens.T_EXIT, Tokens.T_EMPTY, Tokens.T_FOR,
                    Tokens.T_CLONE, Tokens.T_NEW, Tokens.T_ECHO, Tokens.T_FOREACH, Tokens.T_DEFAULT, Tokens.T_REQUIRE, Tokens.T_REQUIRE_ONCE, Tokens.T_INCLUDE, Tokens.T_INCLUDE_ONCE,
                    Tokens.T_ISSET, Tokens.T_HALT_COMPILER, Tokens.T_CLASS_C, Tokens.T_LINE, Tokens.T_METHOD_C, Tokens.T_FUNC_C, Tokens.T_NS_C, Tokens.T_FILE, Tokens.T_DIR,
                    Tokens.T_ARRAY, Tokens.T_LIST, Tokens.T_CALLABLE));
                // An identifier or bare whitespace. Rules built on it fire both when a partial
                // word is typed and when the caret follows a space. Their delegates then use
                // WsToNull or IsNullOrWhiteSpace to turn whitespace into an empty or null name.
                yield return new KeyValuePair<string, BaseRule>("identifierOrWs", new SymbolsRule("identifier", (Func<string, string>)(str => str)));
                yield return new KeyValuePair<string, BaseRule>("identifierOrWs", new TerminalSymbolRule(Tokens.T_WHITESPACE));
                // Left-recursive list of $variables, each followed by a comma. Only its shape
                // matters; the value is an empty string. The closure use-list rule consumes it.
                yield return new KeyValuePair<string, BaseRule>("VariableList", new SymbolsRule("VariableList? T_VARIABLE ,", objs => string.Empty));
                // The token after a name. Its string is compared by IsAfterFunctionCall,
                // IsAfterVarUse, IsAfterTypeUse, IsAfterLabel and GuessNodeType to narrow the kind
                // of symbol.
                yield return new KeyValuePair<string, BaseRule>("lookup", new LookupTokenRule());
                // T_STATIC redefined as a T_STRING whose text is exactly "static". Any other text
                // gives null.
                yield return new KeyValuePair<string, BaseRule>("T_STATIC", new SymbolsRule("T_STRING", (Func<string, string>)(str => str == "static" ? str : null)));
                // A real qualified name, passed through unchanged.
                yield return new KeyValuePair<string, BaseRule>("QualifiedNameOrWs", new SymbolsRule("QualifiedName", (Func<QualifiedNameInfo, QualifiedNameInfo>)(q => q)));
                // The whitespace alternative gives an empty QualifiedNameInfo at the earlier of
                // the caret and the whitespace end. Example: whitespace 10..14 with the caret at
                // 12 gives position 12.
                yield return new KeyValuePair<string, BaseRule>("QualifiedNameOrWs", new SymbolsRule("T_WHITESPACE@", (Func<string, Span, QualifiedNameInfo>)((text, span) => new QualifiedNameInfo(Math.Min(_position, span.End)))));
                // Comma-separated names, left-recursive, with whitespace as the base case. Only
                // its shape matters. Rules place it before the QualifiedNameOrWs being typed, so
                // the last name in a list is the one completed.
                yield return new KeyValuePair<string, BaseRule>("QualifiedNamesOrWs", new SymbolsRule("QualifiedNamesOrWs QualifiedName ,", objs => string.Empty));
                yield return new KeyValuePair<string, BaseRule>("QualifiedNamesOrWs", new SymbolsRule("T_WHITESPACE", objs => string.Empty));
                // Left-recursive chain of types, each followed by | or &. The type after the last
                // separator is not part of it, so the rule that uses it can complete that final
                // type. Example: "int|array|" matches as a whole.
                yield return new KeyValuePair<string, BaseRule>("UnionType", new SymbolsRule("UnionType? T_ARRAY|QualifiedName T_PIPE|&", objs => string.Empty));
                yield return new KeyValuePair<string, BaseRule>("global", new GlobalUseRule());
                // extends yields the parent name (objs[1]); implements yields objs[0].
                yield return new KeyValuePair<string, BaseRule>("extends", new SymbolsRule("T_EXTENDS QualifiedName", objs => objs[1]));
                yield return new KeyValuePair<string, BaseRule>("implements", new SymbolsRule("T_IMPLEMENTS QualifiedNamesOrWs", objs => objs[0]));
                yield return new KeyValuePair<string, BaseRule>("fnparam", new FnParamRule());
                // Single-quoted or double-quoted literal without interpolation, returned as its
                // string text. The array-index rule uses it as a key.
                yield return new KeyValuePair<string, BaseRule>("''", new SymbolsRule("T_CONSTANT_ENCAPSED_STRING", objs => objs[0] as string));
                // Reserved words treated as keywords. Rules that complete a keyword match these,
                // and the name rule matches identifier instead.
                yield return new KeyValuePair<string, BaseRule>("keyword", new TerminalSymbolRule(Tokens.T_CLASS, Tokens.T_INTERFACE, Tokens.T_TRAIT, Tokens.T_ENUM, Tokens.T_FUNCTION, Tokens.T_BREAK, Tokens.T_NEW,
                    Tokens.T_YIELD, Tokens.T_TRY, Tokens.T_CONST, Tokens.T_THROW, Tokens.T_FINALLY, Tokens.T_NAMESPACE, Tokens.T_PRIVATE, Tokens.T_PROTECTED, Tokens.T_VAR,
                    Tokens.T_CONTINUE, Tokens.T_STATIC, Tokens.T_UNSET, Tokens.T_FINAL, Tokens.T_USE, Tokens.T_READONLY, Tokens.T_GLOBAL, Tokens.T_CATCH, Tokens.T_AS,
                    Tokens.T_GOTO, Tokens.T_FOREACH, Tokens.T_ENDWHILE, Tokens.T_ECHO, Tokens.T_ENDFOR, Tokens.T_DO, Tokens.T_WHILE, Tokens.T_ENDFOREACH, Tokens.T_MATCH,
                    Tokens.T_DECLARE, Tokens.T_CASE, Tokens.T_IMPLEMENTS, Tokens.T_EXTENDS, Tokens.T_SWITCH, Tokens.T_ENDSWITCH, Tokens.T_DEFAULT,
                    Tokens.T_LOGICAL_AND, Tokens.T_LOGICAL_OR, Tokens.T_LOGICAL_XOR, Tokens.T_ELSE, Tokens.T_ELSEIF, Tokens.T_IF, Tokens.T_INSTANCEOF,
                    Tokens.T_INSTEADOF, Tokens.T_RETURN, Tokens.T_CLONE));
                // Member boundaries exist only when both TypeDecl and IsInTypeDeclaration are set.
                // The boundary is a ; or }, or a full type header up to its opening brace.
                if (_ctx.TypeDecl is not null && _ctx.IsInTypeDeclaration)
                {
                    yield return new KeyValuePair<string, BaseRule>(BeforeTypeMemberStart, new TerminalSymbolRule(Tokens.T_SEMI, Tokens.T_RBRACE));

                    // The header is a type keyword, a name or a parenthesized group, optional
                    // extends and implements, then {. Only the match matters, so the delegate
                    // returns true.
                    yield return new KeyValuePair<string, BaseRule>(BeforeTypeMemberStart, new SymbolsRule("T_CLASS|T_INTERFACE|T_TRAIT|T_ENUM identifier|()? extends? implements? {", (Func<string, object, object, object, string, object>)((KeywordType, _1, _2, _3, _4) => true)));
                }
                #endregion

                #region Autocomplete

                #region Expressions
                // Object before ->: the matched expression itself, with the operator dropped.
                yield return new KeyValuePair<string, BaseRule>("isMemberOf", new SymbolsRule("expression ->", (Func<Expression, object, Expression>)((expr, objOperator) => expr)));
                // A closing brace followed by ->. No object expression is available, so this
                // builds an IndirectVarUse with Span.Invalid over an empty string literal, which
                // gives instance-member rules an expression to carry.
                yield return new KeyValuePair<string, BaseRule>("isMemberOf", new SymbolsRule("} ->", (Func<string, object, Expression>)((brace, objOperator) => new IndirectVarUse(Span.Invalid, StringLiteral.Create(Span.Invalid, string.Empty), (Expression)null))));
                // Class part before :: turned into a TypeRef. A GlobalConstUse (a bare name, as
                // the QualifiedName lookup rule produces) becomes a reserved or class TypeRef
                // through the TypeRef helper. Any other expression is wrapped in an
                // IndirectTypeRef. Example: "Foo::" gives a ClassTypeRef with the translated name
                // and the text "Foo::".
                yield return new KeyValuePair<string, BaseRule>("isStaticMemberOf", new SymbolsRule("expression ::", (Func<Expression, object, TypeRef>)((expr, opStaticSpan) =>
                {
                    // Declared outside the expression so the null test can assign and check it in
                    // one step.
                    GlobalConstUse con;
                    return (con = expr as GlobalConstUse) == null
                        ? AstNodeText.SetText<TypeRef>(new IndirectTypeRef(expr.Span, expr), AstNodeText.GetText(expr) + "::")
                        : AstNodeText.SetText<TypeRef>(TypeRef(con.Span, con.Name), string.Format("{0}::", con.Name));
                })));
                // Instance member written without parentheses, modelled as a DirectStMtdCall on an
                // IndirectTypeRef over the object, with an empty argument list. The text is the
                // object text plus the name plus "()".
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("isMemberOf identifier@", (Func<Expression, string, Span, Expression>)((expr, name, namePos) =>
                {
                    return AstNodeText.SetText(new DirectStMtdCall(Span.Combine(expr.Span, namePos),
                        new IndirectTypeRef(expr.Span, expr), new NameRef(namePos, name),
                    new CallSignature(Array.Empty<ActualParam>(), Span.Invalid)), AstNodeText.GetText(expr) + name + "()");
                })));
                // Class constant use after ::, whose name may be a keyword or an identifier. The
                // node spans from the type to the name.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("isStaticMemberOf keyword|identifier@", (TypeRef tref, string name, Span namePos) => AstNodeText.SetText(new DirectClassConstUse(Span.Combine(tref.Span, namePos), tref, namePos, name), AstNodeText.GetText(tref) + name)));
                // Static field after ::. Substring(1) drops the leading $ from the variable name,
                // and the text keeps it.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("isStaticMemberOf T_VARIABLE@", (TypeRef tref, string name, Span namePos) =>
                    AstNodeText.SetText(new DirectStFldUse(Span.Combine(tref.Span, namePos),
                        tref, new VariableName(name.Substring(1)), namePos),
                        AstNodeText.GetText(tref) + name)));
                // Static method call. The arguments from the () group become the call signature,
                // and the text ends in "()" whatever arguments were given.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("isStaticMemberOf identifier@ ()", (Func<TypeRef, string, Span, List<ActualParam>, DirectStMtdCall>)((tref, fncname, fncnamePos, ps) =>
                {
                    return AstNodeText.SetText(new DirectStMtdCall(Span.Combine(tref.Span, fncnamePos),
                        tref, new NameRef(fncnamePos, fncname),
                        new CallSignature(ps.AsArray(), Span.Invalid)),
                        AstNodeText.GetText(tref) + fncname + "()");
                })));
                // Instance method call with arguments. The node is a DirectFcnCall built from the
                // name alone; the object expression appears only in the text.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("isMemberOf identifier@ ()", (Func<Expression, string, Span, List<ActualParam>, DirectFcnCall>)((expr, name, namePos, ps) =>
                {
                    return AstNodeText.SetText(new DirectFcnCall(Span.Combine(expr.Span, namePos), new TranslatedQualifiedName(new QualifiedName(new Name(name)), namePos), new CallSignature(ps.AsArray(), Span.Invalid)), AstNodeText.GetText(expr) + name + "()");
                })));
                // Call through a variable, optionally after ->. The node spans up to the closing
                // parenthesis (psPos), and the $ is stripped for the variable name.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("isMemberOf? T_VARIABLE@ ()@", (Func<Expression, string, Span, List<ActualParam>, Span, IndirectFcnCall>)((expr, name, namePos, ps, psPos) =>
                {
                    return AstNodeText.SetText(new IndirectFcnCall(Span.Combine(expr.Span, psPos),
                        DirectVarUse.Create(namePos, new VariableName(name.Substring(1))), new CallSignature(ps.AsArray(), psPos)),
                        AstNodeText.GetText(expr) + name + "()");
                })));
                // new with a class name and optional arguments. The type goes through the TypeRef
                // helper, so self, parent and static become reserved refs. The text is wrapped in
                // parentheses and uses the namespace-translated name.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("T_NEW@ QualifiedName ()?", (Func<object, Span, QualifiedNameInfo, List<ActualParam>, NewEx>)((@new, newPos, qname, ps) =>
                {
                    return AstNodeText.SetText(new NewEx(Span.Combine(newPos, qname.Span),
                        TypeRef(qname.Span, qname.QualifiedName), ps.AsArray(), Span.Invalid),
                        "(new " + QualifiedNameString(TranslateTypeName(qname)) + ")");
                })));
                // new with a variable as the class, kept as an IndirectTypeRef over that variable.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("T_NEW@ T_VARIABLE@ ()?", (Func<object, Span, string, Span, List<ActualParam>, NewEx>)((@new, newPos, varname, varPos, ps) =>
                {
                    return AstNodeText.SetText(new NewEx(Span.Combine(newPos, varPos),
                        new IndirectTypeRef(varPos, DirectVarUse.Create(varPos, new VariableName(varname.Substring(1)))),
                        ps.AsArray(), Span.Invalid), "(new " + varname + ")");
                })));
                // Indexing: the first argument's expression becomes the index, or null for empty
                // brackets. The base is cast to VarLikeConstructUse, which gives null for other
                // expression types. The text stays the base expression's text.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("expression []@", (Func<Expression, List<ActualParam>, Span, ItemUse>)((expr, accessPs, accessPos) =>
                {
                    var list = accessPs;
                    var index = list.Count != 0 ? list[0].Expression : null;

                    return AstNodeText.SetText(new ItemUse(Span.Combine(expr.Span, accessPos), expr as VarLikeConstructUse, index), AstNodeText.GetText(expr));
                })));
                // Variable member name such as ->$name. It becomes an IndirectVarUse naming the
                // variable without its $ and holding the object expression.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("isMemberOf T_VARIABLE@", (Func<Expression, string, Span, IndirectVarUse>)((expr, name, namePos) =>
                {
                    return AstNodeText.SetText(new IndirectVarUse(Span.Combine(expr.Span, namePos),
                        StringLiteral.Create(expr.Span, name.Substring(1)), expr),
                        AstNodeText.GetText(expr) + name);
                })));
                // A plain $variable becomes a DirectVarUse. The AST name drops the $, and the text
                // keeps it.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("T_VARIABLE@", (Func<string, Span, DirectVarUse>)((name, namePos) =>
                {
                    return AstNodeText.SetText(DirectVarUse.Create(namePos, new VariableName(name.Substring(1))), name);
                })));
                // Function call by qualified name. The name is resolved with TranslateFunctionName
                // against the current NamingContext, and the node spans from the name to the
                // closing parenthesis.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("QualifiedName@ ()@", (Func<QualifiedNameInfo, Span, List<ActualParam>, Span, DirectFcnCall>)((qname, qnamePos, ps, psPos) =>
                {
                    return AstNodeText.SetText(new DirectFcnCall(Span.Combine(qnamePos, psPos), qname.QualifiedName.TranslateFunctionName(qnamePos, _ctx.Naming), new CallSignature(ps.AsArray(), psPos)), QualifiedNameString(TranslateTypeName(qname)) + "()");
                })));
                // Bare name followed by a lookup token. Pseudo-constants reported by ParserFactory
                // become PseudoConstUse. Any other name is translated according to the next token:
                // type rules for "::", function rules for "(", constant rules otherwise. It is
                // then wrapped in a GlobalConstUse, which isStaticMemberOf can later turn into a
                // TypeRef.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("QualifiedName@ lookup", (Func<QualifiedNameInfo, Span, string, Expression>)((qname, qnamePos, lookup) =>
                {
                    var pseudoType = ParserFactory.IsPseudoConstant(qname.QualifiedName);
                    if (pseudoType != null)
                        return AstNodeText.SetText(new PseudoConstUse(qnamePos, pseudoType.Value), qname.ToString());

                    var trname = lookup == "::"
                        ? new TranslatedQualifiedName(qname.QualifiedName.TranslateTypeName(_ctx.Naming), qnamePos)
                        : (lookup == "("
                            ? qname.QualifiedName.TranslateFunctionName(qnamePos, _ctx.Naming)
                            : qname.QualifiedName.TranslateConstName(qnamePos, _ctx.Naming)
                        );

                    return AstNodeText.SetText(new GlobalConstUse(qnamePos, trname), trname.Name.QualifiedName.ToString());
                })));
                // A parenthesized expression has the value of its inner expression.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("T_LPAREN expression T_RPAREN", (Func<object, Expression, object, Expression>)((_1, expr, _2) => expr)));

                // Parenthesized assignment yields its right side, so an expression like ($x = new
                // Foo) resolves to the new Foo expression.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("T_LPAREN expression T_EQ expression T_RPAREN", (Func<object, Expression, string, Expression, object, Expression>)((_, lvalue, eq, expr, _1) => expr)));
                
                // Parenthesized ternary becomes a ConditionalEx of its condition and both
                // branches.
                yield return new KeyValuePair<string, BaseRule>("expression", new SymbolsRule("T_LPAREN  expression T_QUESTION expression : expression T_RPAREN", (Func<object, Expression, string, Expression, string, Expression, object, Expression>)((_0, condExpr, questionMark, expr1, colon, expr2, _1) => new ConditionalEx(condExpr, expr1, expr2))));
                
                #endregion

                // Instance member after -> or ?->. An empty or whitespace-only name becomes an
                // empty name at the caret.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("isMemberOf identifierOrWs@? lookup", (Func<Expression, string, Span, string, ICodeSenseNodeInfo>)((expr, name, namePos, lookup) =>
                {
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = string.Empty;
                        namePos = new Span(_position, 0);
                    }
                    // CompletionMode offers both methods and properties. Otherwise a following "("
                    // means method and anything else means property. Example: outside completion
                    // mode, $a->foo( gives NodeKind.Method.
                    var gt = (_mode & MatchMode.CompletionMode) != 0 ? NodeKind.Method | NodeKind.Property : (lookup == "(" ? NodeKind.Method : NodeKind.Property);
                    return new NodeInfo(_ctx, name, namePos, gt) { IsMemberOf = expr, Usage = NodeUsage.InstanceTypeMember };
                })));
                // Static member after ::. The name can be the class keyword, another keyword, an
                // identifier or whitespace, and a blank name moves to the caret.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("isStaticMemberOf@ T_CLASS|keyword|identifierOrWs@? lookup", (Func<TypeRef, Span, string, Span, string, ICodeSenseNodeInfo>)((tref, opSpan, name, namePos, lookup) =>
                {
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = string.Empty;
                        namePos = PositionSpan;
                    }

                    // Translate name.
                    QualifiedName typeName;
                    // Type name comes from a named type ref, or from a reserved ref's
                    // QualifiedName when it has one, and otherwise stays default.
                    if (tref is INamedTypeRef ntref) typeName = ntref.ClassName;
                    else if (tref is ReservedTypeRef rtref) typeName = rtref.QualifiedName ?? default;
                    else typeName = default;

                    // Traits
                    if (_ctx.TypeDecl != null && _ctx.TypeDecl.TypeMemberAtPosition(_ctx.Position) is TraitsUse && typeName.Name.Value != null)
                    {
                        // When the caret's type member is a TraitsUse and the type name is set,
                        // the name is a trait adaptation method, not an ordinary static member.
                        return new NodeInfo(_ctx, name, namePos, NodeKind.Method) { TypeName = typeName, Usage = NodeUsage.TraitAdaptationName, NameSpan = namePos };
                    }

                    // A name that begins before the end of the matched :: part is not after the
                    // operator, so an empty None node is returned. Example: caret at 5 in "Foo::"
                    // ending at 8 gives an empty name at 5, which is less than 8.
                    if (namePos.Start < opSpan.End)
                    {
                        return new NodeInfo(_ctx, String.Empty, PositionSpan, NodeKind.None) { Usage = NodeUsage.None };
                    }
                    // "(" gives Method. "->", "[", ")", ",", "?->" or ";" give ClassConst. Any
                    // other token gives both kinds.
                    var nodeType = GuessNodeType(lookup, NodeKind.Method, NodeKind.ClassConst);
                    // IsMemberOf holds the class-name expression only for an IndirectTypeRef such
                    // as $obj::. Named and reserved refs leave it null.
                    return new NodeInfo(_ctx, name, namePos, nodeType) { TypeName = typeName, Usage = NodeUsage.StaticTypeMember, IsMemberOf = (tref as IndirectTypeRef)?.ClassNameVar };
                })));
                // Name::$var or a lone $ after ::. Substring(1) drops the $, so a lone $ gives an
                // empty field name, and the type name is namespace-translated.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("QualifiedName :: T_DOLLAR|T_VARIABLE@", (Func<QualifiedNameInfo, object, string, Span, ICodeSenseNodeInfo>)((qn, double_colon, name, namePos) =>
                {
                    return new NodeInfo(_ctx, name.Substring(1), namePos, NodeKind.Property) { TypeName = TranslateTypeName(qn), Usage = NodeUsage.StaticField };
                })));
                // Label name after goto. Whitespace becomes a null name.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_GOTO identifierOrWs@", (Func<object, string, Span, ICodeSenseNodeInfo>)((goto_, name, namePos) =>
                {
                    return new NodeInfo(_ctx, WsToNull(name), namePos, NodeKind.GotoLabel) { Usage = NodeUsage.Label };
                })));
                #region Lambda & lambda use
                // A closure's function keyword plus parameter list. Only the match matters; the
                // value is an empty string.
                yield return new KeyValuePair<string, BaseRule>("NodeLambda", new SymbolsRule("T_FUNCTION ()", (Func<string, List<ActualParam>, object>)((fn, ps) => string.Empty)));

                // Closure use keyword followed by whitespace but no opening parenthesis: an empty
                // None node is returned.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("NodeLambda T_USE T_WHITESPACE", (Func<object, string, object, ICodeSenseNodeInfo>)((lambdaNode, use, _) =>
                {
                    return new NodeInfo(_ctx, String.Empty, PositionSpan, NodeKind.None) { Usage = NodeUsage.None };
                })));
                // After the closure parameters, whitespace, a keyword or a word offers keyword
                // completion with "use" as the only expected word. A blank word moves to the
                // caret.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("NodeLambda T_WHITESPACE|keyword|identifier@", (Func<object, string, Span, ICodeSenseNodeInfo>)((lambdaNode, keyword, keywordPos) =>
                {
                    var nodeInfo = new NodeInfo(_ctx, String.IsNullOrWhiteSpace(keyword) ? string.Empty : keyword, String.IsNullOrWhiteSpace(keyword) ? PositionSpan : keywordPos, NodeKind.Keyword);
                    nodeInfo.Usage = NodeUsage.Keyword;
                    nodeInfo.Expected = new string[] { "use" };
                    return nodeInfo;
                })));
                // Variable being typed inside a closure's use(...) list.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("NodeLambda T_USE ( VariableList? T_WHITESPACE|T_DOLLAR|T_VARIABLE|identifier@?", (Func<object, object, object, object, string, Span, ICodeSenseNodeInfo>)((lambdaNode, use, bracket, _2, varname, varnamePos) =>
                {
                    var ctx = _ctx;
                    if (ctx is { Routine: ILambdaRoutine lmbRoutine })
                    {
                        var nodePos = ctx.Position;
                        // When the caret is before the closure body, the routine is replaced with
                        // the lambda's RoutineCtx. The offered variables then come from that
                        // routine instead of the closure's own scope.
                        if (nodePos < lmbRoutine.BodySpan.Start) // Is not in body -> use applied
                            ctx.Routine = lmbRoutine.RoutineCtx;  // get accessible variables at routine elsewhere (like at parent).
                    }

                    // A $ prefix is trimmed from the name, and a blank name becomes empty at the
                    // caret.
                    return new NodeInfo(ctx, String.IsNullOrWhiteSpace(varname) ? string.Empty : varname.TrimStart('$'), String.IsNullOrWhiteSpace(varname) ? PositionSpan : varnamePos, NodeKind.Variable) { Usage = NodeUsage.LocalVariable };
                })));
                #endregion

                // Trait, property-hook, enum-case and member-keyword rules are yielded only here.
                // Global use-statement rules are in the else branch, so the two sets never appear
                // together.
                if (_ctx.IsInTypeDeclaration) // Only inside a type declaration.
                {
                    #region TraitUse
                    // TraitUse is use followed by the trait names typed so far. Its value is the
                    // constant "use".
                    yield return new KeyValuePair<string, BaseRule>("TraitUse", new SymbolsRule("T_USE QualifiedNamesOrWs", (object use, object traits) => "use"));
                    // Trait name being typed after use. The name is optional and may arrive as
                    // null. QualifiedNameString then gives null, and NameSpan falls back to the
                    // caret.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("TraitUse QualifiedName@?", (Func<object, QualifiedNameInfo, Span, ICodeSenseNodeInfo>)((use, qname, qnamePos) => new NodeInfo(_ctx, QualifiedNameString(qname), qnamePos, NodeKind.Class) { Usage = NodeUsage.Use, NameSpan = qname?.NameSpan ?? PositionSpan })));
                    // TraitUseBlock opens with use Name {, then grows one TraitAdaptation at a
                    // time through left recursion. This lets the rules below match after any
                    // number of finished adaptations.
                    yield return new KeyValuePair<string, BaseRule>("TraitUseBlock", new SymbolsRule("TraitUse QualifiedName {", (Func<object, QualifiedNameInfo, object, string>)((use, qname, lb) => "use")));
                    yield return new KeyValuePair<string, BaseRule>("TraitUseBlock", new SymbolsRule("TraitUseBlock TraitAdaptation", (Func<object, object, string>)((traitUse, _2) => "use")));
                    // A trait member is either Trait::method or a bare method name, returned as
                    // text.
                    yield return new KeyValuePair<string, BaseRule>("TraitMember", new SymbolsRule("identifier :: identifier", (Func<string, object, string, object>)((qn, _1, name) => qn + "::" + name)));
                    yield return new KeyValuePair<string, BaseRule>("TraitMember", new SymbolsRule("identifier", (Func<string, object>)(name => name)));
                    // Two kinds of adaptation: as with an optional visibility and an optional
                    // alias, or insteadof another trait, each ending in ;.
                    yield return new KeyValuePair<string, BaseRule>("TraitAdaptation", new SymbolsRule("TraitMember as T_PRIVATE|T_PROTECTED|T_PUBLIC? identifier? ;", (Func<string, object, string, string, object, object>)((name, @as, visibility, alias, semi) => name + " as " + visibility + " " + alias)));
                    yield return new KeyValuePair<string, BaseRule>("TraitAdaptation", new SymbolsRule("TraitMember insteadof identifier ;", (Func<string, object, string, object, object>)((name, insteadof, identifier, semi) => name + " insteadof " + identifier)));
                    // Inside the block, an optional word being typed may name a method or a trait.
                    // An absent word uses the caret as its name span.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("TraitUseBlock identifier@?", (Func<object, string, Span, ICodeSenseNodeInfo>)((traitUses, keyword, keywordPos) => new NodeInfo(_ctx, keyword, keywordPos, NodeKind.Method | NodeKind.Class) { Usage = NodeUsage.TraitAdaptationName, NameSpan = (keyword != null ? keywordPos : PositionSpan) })));
                    // After Trait:: inside the block, the name is a method of that trait, recorded
                    // in TypeName.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("TraitUseBlock QualifiedName :: identifier@?", (Func<object, QualifiedNameInfo, object, string, Span, ICodeSenseNodeInfo>)((traitUses, qn, double_colon, keyword, keywordPos) => new NodeInfo(_ctx, keyword, keywordPos, NodeKind.Method) { Usage = NodeUsage.TraitAdaptationName, TypeName = qn.QualifiedName, NameSpan = (keyword != null ? keywordPos : PositionSpan) })));
                    // After insteadof, the name being typed is the trait being excluded, so only
                    // classes are offered.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("TraitUseBlock TraitMember insteadof identifier@?", (Func<object, string, object, string, Span, ICodeSenseNodeInfo>)((traitUses, name, insteadof, keyword, keywordPos) => new NodeInfo(_ctx, keyword, keywordPos, NodeKind.Class) { Usage = NodeUsage.TraitAdaptationName, NameSpan = (keyword != null ? keywordPos : PositionSpan) })));
                    #endregion

                    #region Properties & hooks
                    // Hook keywords are offered only under four conditions. The context must have
                    // a property. The caret must be at or after its initial value, or after its
                    // name when it has none. The caret must not be inside any hook body. The
                    // routine must be global, so the caret is not inside a method.
                    if (_ctx.Property is { } property && _ctx.Position >= (property.InitialValue?.Span.End ?? property.Name.Span.End)
                        && property.PropertyHooks.All(hook => hook.Body == null || !hook.Body.Span.Contains(_ctx.Position))
                        && _ctx.Routine.IsGlobal())
                    {
                        // A word after {, } or ; in that region is a property hook declaration
                        // keyword. Whitespace becomes a null name.
                        yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("{|}|; identifierOrWs@", (Func<object, string, Span, ICodeSenseNodeInfo>)((braceToken, keyword, keywordPos) => new NodeInfo(_ctx, WsToNull(keyword), keywordPos, NodeKind.Keyword) { Usage = NodeUsage.PropertyHookDeclaration })));
                    }
                    #endregion

                    #region Enums
                    // In an enum, a name after case is a new enum constant, with TypeName set to
                    // the enum's full name.
                    if (_ctx.TypeDecl != null && _ctx.TypeDecl.MemberAttributes.IsEnum())
                        yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_CASE identifierOrWs@", (Func<object, string, Span, ICodeSenseNodeInfo>)((case_, name, namePos) => new NodeInfo(_ctx, WsToNull(name), namePos, NodeKind.ClassConst) { TypeName = FullName(_ctx.TypeDecl), Usage = NodeUsage.ConstDeclaration })));
                    // After a member boundary, a word or whitespace completes member-start
                    // keywords from the Expected list.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("BeforeTypeMemberStart identifierOrWs@", (Func<object, string, Span, ICodeSenseNodeInfo>)((_, keyword, keywordPos) => new NodeInfo(_ctx, WsToNull(keyword), keywordPos, NodeKind.Keyword) { Expected = new string[] { "function", "case", "protected", "private", "public", "static", "const", "abstract", "final", "var", "use" }, Usage = NodeUsage.Keyword }))); 
                    #endregion
                }
                else if (_ctx.RoutineElement is GlobalCode)
                {
                    #region Global
                    // Top-level use followed by whitespace or a word offers const, function or a
                    // class name. CtxWithoutNs resolves the name from the root namespace.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_USE T_WHITESPACE|keyword|identifier@", (Func<string, string, Span, ICodeSenseNodeInfo>)((use, keyword, keywordPos) => new NodeInfo(CtxWithoutNs, String.IsNullOrWhiteSpace(keyword) ? string.Empty : keyword, String.IsNullOrWhiteSpace(keyword) ? PositionSpan : keywordPos, NodeKind.Keyword | NodeKind.Class) { Usage = NodeUsage.Use, Expected = new string[] { "const", "function" } })));
                    // A name in a top-level use list. The optional function or const keyword
                    // decides between Function, Constant and Class, and the names before the last
                    // comma are skipped.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_USE T_FUNCTION|T_CONST? QualifiedNamesOrWs QualifiedNameOrWs@", (Func<string, string, object, QualifiedNameInfo, Span, ICodeSenseNodeInfo>)((use, kind, _, qname, qnamePos) => new NodeInfo(CtxWithoutNs, QualifiedNameString(qname), qnamePos, (kind == "function") ? NodeKind.Function : ((kind == "const") ? NodeKind.Constant : NodeKind.Class)) { Usage = NodeUsage.Use, NameSpan = qname.NameSpan })));
                    #endregion
                }

                #region Type declaration header
                // After a type header's name or parenthesized group, whitespace or a word offers
                // extends and implements.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_CLASS|T_INTERFACE|T_TRAIT|T_ENUM identifier|() T_WHITESPACE|T_STRING|T_EXTENDS|T_IMPLEMENTS@", (Func<string, object, string, Span, ICodeSenseNodeInfo>)((type, name, keyword, keywordPos) =>
                {
                    var nodeInfo = new NodeInfo(_ctx, WsToNull(keyword), keywordPos, NodeKind.Keyword);
                    nodeInfo.Expected = new string[] { "extends", "implements" };
                    nodeInfo.Usage = NodeUsage.Keyword;
                    return nodeInfo;
                })));
                #endregion

                #region Function is browsed
                // Name after function (and an optional &). It is a method with the type's full
                // name when inside a type, unless the routine element is a FunctionDecl. Otherwise
                // it is a plain function with an empty TypeName.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_FUNCTION &? identifierOrWs@", (Func<object, object, string, Span, ICodeSenseNodeInfo>)((fnkw, amp, name, namePos) =>
                {
                    return new NodeInfo(_ctx, WsToNull(name), namePos, _ctx.TypeDecl != null && _ctx.RoutineElement is not FunctionDecl ? NodeKind.Method : NodeKind.Function)
                    {
                        TypeName = (_ctx.TypeDecl != null && _ctx.RoutineElement is not FunctionDecl) ? FullName(_ctx.TypeDecl) : new QualifiedName(),
                        Usage = NodeUsage.FunctionDeclaration
                    };
                })));
                // Type declaration name, made fully qualified in the current namespace. Example:
                // "class Foo" in namespace A\B gives "\A\B\Foo".
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_CLASS|T_INTERFACE|T_TRAIT|T_ENUM identifier@", (Func<object, string, Span, ICodeSenseNodeInfo>)((type, keyword, keywordPos) =>
                {
                    return new NodeInfo(_ctx, QualifiedNameString(FullName(keyword, _ctx.Naming.CurrentNamespace)), keywordPos, NodeKind.Class) { Usage = NodeUsage.TypeDeclaration };
                })));
                // Namespace name being declared. The whitespace form gives an empty name at the
                // caret.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_NAMESPACE QualifiedNameOrWs@", (Func<object, QualifiedNameInfo, Span, ICodeSenseNodeInfo>)((ns, identifier, pos) =>
                {
                    return new NodeInfo(_ctx, QualifiedNameString(identifier), pos, NodeKind.Namespace) { Usage = NodeUsage.NamespaceDeclaration, NameSpan = identifier.NameSpan };
                })));
                // Alias after as, with no symbol kind because it is a new name.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_AS identifierOrWs@", (Func<object, string, Span, ICodeSenseNodeInfo>)((as_, identifier, identifierPos) =>
                {
                    return new NodeInfo(_ctx, WsToNull(identifier), identifierPos, NodeKind.None) { Usage = NodeUsage.AsIdentifier };
                })));
                // Parameter declaration matched by FnParamRule. Its variable name and span become
                // a Variable node.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("fnparam", (Func<FnParamInfo, ICodeSenseNodeInfo>)((param) =>
                {
                    return new NodeInfo(_ctx, param.Name.Name.Value, param.Name.Span, NodeKind.Variable) { Usage = NodeUsage.ParameterDeclaration };
                })));
                #endregion

                #region Class const is browsed
                // Constant declaration with optional types, allowed inside a type or in global
                // code. It gives ClassConst when a TypeDecl exists and Constant otherwise, and
                // FullName(null) supplies an empty base name in the global case.
                if (_ctx.IsInTypeDeclaration || _ctx.RoutineElement is GlobalCode)
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_CONST UnionType? T_ARRAY|QualifiedName? identifierOrWs@", (Func<string, object, object, string, Span, ICodeSenseNodeInfo>)((nullablemark, type, unionType, name, namePos) =>
                    {
                        return new NodeInfo(_ctx, WsToNull(name), namePos, _ctx.TypeDecl != null ? NodeKind.ClassConst : NodeKind.Constant) { Usage = NodeUsage.ConstDeclaration, TypeName = FullName(_ctx.TypeDecl) };
                    })));
                #endregion

                #region Property
                // Modifier, property and member type rules need a TypeDecl.
                if (_ctx.TypeDecl != null)
                {
                    // After abstract, final or static, offers the member keywords in Expected.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_ABSTRACT|T_FINAL|T_STATIC identifierOrWs@", (Func<string, string, Span, ICodeSenseNodeInfo>)((mod, keyword, modPos) => new NodeInfo(_ctx, WsToNull(keyword), modPos, NodeKind.Keyword) { Expected = new string[] { "function", "protected", "private", "public", "static", "const" }, Usage = NodeUsage.Keyword })));
                    // After a visibility, an optional ? and union types, offers member keywords or
                    // a class name as a type. An invalid span falls back to the caret.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_PUBLIC|T_PRIVATE|T_PROTECTED T_QUESTION? UnionType? identifierOrWs@", (Func<string, object, object, string, Span, ICodeSenseNodeInfo>)((qualifier, nullable, type, keyword, keywordPos) => new NodeInfo(_ctx, WsToNull(keyword), keywordPos.IsValid ? keywordPos : PositionSpan, NodeKind.Keyword | NodeKind.Class) { Usage = NodeUsage.Local | NodeUsage.Keyword, Expected = new string[] { "function", "abstract", "final", "static", "array", "mixed", "const" } })));
                    // Property name after modifiers and an optional type. Substring(1) drops the
                    // $, so a lone $ gives an empty name, and TypeName is the declaring type's
                    // full name.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_VAR|T_PUBLIC|T_PRIVATE|T_PROTECTED|T_STATIC|T_READONLY|T_PRIVATE_SET|T_PUBLIC_SET|T_PROTECTED_SET T_QUESTION? UnionType? T_ARRAY|QualifiedNameOrWs T_VARIABLE|T_DOLLAR@", (Func<string, string, object, object, string, Span, ICodeSenseNodeInfo>)((kind, nullablemark, type, unionType, varname, varnamePos) =>
                    {
                        return new NodeInfo(_ctx, varname.Substring(1), varnamePos, NodeKind.Property) { TypeName = FullName(_ctx.TypeDecl), Usage = NodeUsage.FieldDeclaration };
                    })));

                    // Type being typed after a modifier. A simple, non-fully-qualified name may
                    // also be a keyword, so Keyword is added.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_VAR|T_PUBLIC|T_PRIVATE|T_PROTECTED|T_PRIVATE_SET|T_PUBLIC_SET|T_PROTECTED_SET|T_STATIC|T_READONLY T_QUESTION? QualifiedNameOrWs@", (Func<string, string, QualifiedNameInfo, Span, ICodeSenseNodeInfo>)((kind, questionmark, qname, qnamePos) =>
                    {
                        var nodeType = NodeKind.Class;
                        if (qname.QualifiedName.IsSimpleName && !qname.QualifiedName.IsFullyQualifiedName) nodeType |= NodeKind.Keyword;
                        return new NodeInfo(_ctx, QualifiedNameString(qname), qnamePos, nodeType) { Usage = NodeUsage.Local, NameSpan = qname.NameSpan };
                    })));
                }
                #endregion

                #region Global variables
                // Inside a function, method or closure, the global statement completes variable
                // names. A $ is trimmed, whitespace gives null, and Except holds the variables
                // already listed in that statement.
                if (_ctx.RoutineElement is FunctionDecl || _ctx.RoutineElement is MethodDecl || _ctx.RoutineElement is LambdaFunctionExpr)
                {
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("global T_VARIABLE|T_DOLLAR|identifierOrWs@", (Func<GlobalUseInfo, string, Span, ICodeSenseNodeInfo>)((global, name, namePos) =>
                    {
                        return new NodeInfo(_ctx, String.IsNullOrWhiteSpace(name) ? null : name.TrimStart('$'), namePos, NodeKind.GlobalVariable) { Usage = NodeUsage.GlobalVariable, Except = global.Variables };
                    })));
                }
                else
                {
                    // Outside routines, abstract or final followed by a word offers only "class".
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_ABSTRACT|T_FINAL identifierOrWs@", (Func<string, string, Span, ICodeSenseNodeInfo>)((mod, keyword, keywordPos) => new NodeInfo(_ctx, WsToNull(keyword), keywordPos, NodeKind.Keyword) { Expected = new string[] { "class" }, Usage = NodeUsage.Keyword })));
                }
                #endregion

                #region Parameters               
                // Return type after function or fn, an optional name, parameters, a colon and
                // optional union parts. It offers classes and the type keywords in Expected, and
                // an invalid span falls back to the caret.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_FUNCTION|T_FN &? T_STRING? () : UnionType? identifierOrWs@?", (Func<object, object, object, object, string, object, string, Span, ICodeSenseNodeInfo>)((fn, amp, fnName, ps, colon, unionType, name, namePos) =>
                {
                    return new NodeInfo(_ctx, WsToNull(name), namePos.IsValid ? namePos : PositionSpan,
                        NodeKind.Keyword | NodeKind.Class)
                    {
                        Expected = new string[] { "array", "mixed", "void", "never", "true", "false", "resource" },
                        Usage = NodeUsage.TypeHint
                    };
                })));
                // Type hint after a visibility, static or const with an optional ? and union
                // parts, with the same type-keyword list.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_PUBLIC|T_PROTECTED|T_PRIVATE|T_STATIC|T_CONST T_QUESTION? UnionType? identifierOrWs@?", (Func<object, object, object, string, Span, ICodeSenseNodeInfo>)((functionKeyword, kind, nullableType, name, namePos) =>
                {
                    return new NodeInfo(_ctx, WsToNull(name), namePos.IsValid ? namePos : PositionSpan,
                        NodeKind.Keyword | NodeKind.Class)
                    {
                        Expected = new string[] { "array", "mixed", "void", "never", "true", "false", "resource" },
                        Usage = NodeUsage.TypeHint
                    };
                })));
                #endregion

                #region Array Index 
                // Key inside [ ] after an expression, which may be a word, whitespace or a string
                // literal. An absent key gets a zero-length span just after the bracket. The array
                // expression is kept so keys can be looked up from it.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("expression [@ identifierOrWs|''@?", (Func<Expression, object, Span, string, Span, ICodeSenseNodeInfo>)((expr, _, bracketPos, identifier, identifierPos) =>
                {
                    return new NodeInfo(_ctx, identifier ?? "", identifierPos.IsValid ? identifierPos : new Span(bracketPos.End, 0), NodeKind.GlobalVariable | NodeKind.Variable | NodeKind.Path | NodeKind.Function | NodeKind.Constant | NodeKind.Keyword) { Usage = NodeUsage.ArrayIndex, ArrayExpression = expr };
                })));
                #endregion

                #region throw new
                // throw new followed by a class name. It is yielded before the plain new rule, so
                // under the priority order it comes first and tags the result as ThrowNew.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_THROW T_NEW QualifiedNameOrWs@", (Func<string, string, QualifiedNameInfo, Span, ICodeSenseNodeInfo>)((_, _, qname, qnamePos) =>
                {
                    return new NodeInfo(_ctx, QualifiedNameString(qname), qnamePos, NodeKind.Class) { Usage = NodeUsage.ThrowNew, NameSpan = qname.NameSpan };
                })));
                #endregion

                #region Php new operator
                // Class name after new.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_NEW QualifiedNameOrWs@", (Func<object, QualifiedNameInfo, Span, ICodeSenseNodeInfo>)((_, qname, qnamePos) =>
                {
                    return new NodeInfo(_ctx, QualifiedNameString(qname), qnamePos, NodeKind.Class) { Usage = NodeUsage.New, NameSpan = qname.NameSpan };
                })));
                #endregion

                #region Php attributes
                // Class name after an attribute opener, tagged both as New and as AttributeName.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_ATTRIBUTE QualifiedNameOrWs@", (Func<object, QualifiedNameInfo, Span, ICodeSenseNodeInfo>)((_, qname, pos) =>
                {
                    return new NodeInfo(_ctx, QualifiedNameString(qname), pos, NodeKind.Class) { Usage = NodeUsage.New | NodeUsage.AttributeName, NameSpan = qname.NameSpan };
                })));
                #endregion

                #region Class declared Extends / Implements
                // Name in an extends or implements list. It is an interface reference after
                // implements or when declaring an interface, and a class reference otherwise.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_CLASS|T_INTERFACE|T_TRAIT|T_ENUM identifier|()? extends? T_EXTENDS|T_IMPLEMENTS QualifiedNamesOrWs? QualifiedNameOrWs@", (Func<string, object, QualifiedNameInfo, string, object, QualifiedNameInfo, Span, ICodeSenseNodeInfo>)((type, className, extends, keyword, qnames, qname, qnamePos) =>
                {
                    return new NodeInfo(_ctx, QualifiedNameString(qname), qnamePos, NodeKind.Class) { Usage = ((keyword == "implements" || (type == "interface")) ? NodeUsage.ITypeReference : NodeUsage.TypeReference), NameSpan = qname.NameSpan };
                })));
                #endregion

                // instanceof, name-with-lookup and variable rules are yielded only outside type
                // declarations.
                if (!_ctx.IsInTypeDeclaration)
                {
                    // Class name after instanceof.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_INSTANCEOF QualifiedNameOrWs@", (Func<string, QualifiedNameInfo, Span, ICodeSenseNodeInfo>)((keyword, qname, qnamePos) =>
                    {
                        return new NodeInfo(_ctx, QualifiedNameString(qname), qnamePos, NodeKind.Class) { Usage = NodeUsage.InstanceOf, NameSpan = qname.NameSpan };
                    })));

                    #region Class Name and Constants
                    // Name followed by a lookup token. When the name follows ->, null is returned
                    // and the instance-member rules cover that case.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("->? QualifiedName lookup", (Func<string, QualifiedNameInfo, string, ICodeSenseNodeInfo>)((prefix, qname, lookup) =>
                    {
                        if (prefix == "->")
                        {
                            return null;
                        }

                        // Starts from namespace, constant, class and function. A simple
                        // unqualified name may also be a keyword, path or variable.
                        var nodeType = NodeKind.Namespace | NodeKind.Constant | NodeKind.Class | NodeKind.Function
                            | (qname.QualifiedName.IsSimpleName && !qname.QualifiedName.IsFullyQualifiedName ? NodeKind.Keyword | NodeKind.Path | NodeKind.Variable | NodeKind.GlobalVariable : NodeKind.None);

                        // Outside completion mode the kind is narrowed by what follows. "(" or a
                        // builtin gives Function; a pseudo-constant gives Constant; "->", "[",
                        // ")", "," give Constant; "::" or a $-prefixed token gives Class; ":"
                        // after a simple name gives GotoLabel.
                        if ((_mode & MatchMode.CompletionMode) == 0)
                        {
                            nodeType &= ~(NodeKind.Keyword | NodeKind.Path | NodeKind.Variable | NodeKind.GlobalVariable);
                            if (IsAfterFunctionCall(lookup) || IsBuiltinFunction(qname.QualifiedName))
                                nodeType = NodeKind.Function;
                            else if (ParserFactory.IsPseudoConstant(qname.QualifiedName) != null)
                                nodeType = NodeKind.Constant;
                            else if (IsAfterVarUse(lookup))
                                nodeType = NodeKind.Constant;
                            else if (IsAfterTypeUse(lookup))
                                nodeType = NodeKind.Class;
                            else if (IsAfterLabel(lookup) && qname.QualifiedName.IsSimpleName)
                                nodeType = NodeKind.GotoLabel;
                        }

                        return new NodeInfo(_ctx, QualifiedNameString(qname), qname.Span, nodeType) { Usage = NodeUsage.Local, NameSpan = qname.NameSpan };
                    })));
                    #endregion

                    #region Variable
                    // A $variable or lone $ outside a type declaration is a local variable.
                    yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_VARIABLE|T_DOLLAR@", (Func<string, Span, ICodeSenseNodeInfo>)((name, namePos) =>
                    {
                        // In completion mode with the caret inside the token, the name is cut at
                        // the caret. Example: "$value" spanning 10..16 with the caret at 13
                        // becomes "$va" over 10..13. A zero length gives null.
                        if ((_mode & MatchMode.CompletionMode) != 0 && namePos.Contains(_position))
                        {
                            namePos = Span.FromBounds(namePos.Start, _position);
                            if (namePos.Length <= 0) return null;
                            name = name.Substring(0, namePos.Length);
                        }
                        return new NodeInfo(_ctx, name.Substring(1), namePos, NodeKind.Variable) { Usage = NodeUsage.LocalVariable };
                    })));
                    #endregion
                }

                #region Const

                // Name plus lookup. It is a class when followed by "::", fully qualified, or
                // multi-part. An unqualified simple name gives null.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("QualifiedName lookup", (Func<QualifiedNameInfo, string, ICodeSenseNodeInfo>)((qname, lookup) =>
                {
                    if (lookup == "::" || qname.QualifiedName.IsFullyQualifiedName || !qname.QualifiedName.IsSimpleName)
                        return new NodeInfo(_ctx, QualifiedNameString(qname), qname.Span, NodeKind.Class) { Usage = NodeUsage.Local, NameSpan = qname.NameSpan };

                    // Unqualified name
                    return null;
                })));
                #endregion

                #region Keyword
                // Keyword under the caret. After an arrow it gives null. In CaretMode it may also
                // be a label, constant, class or function.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("->? keyword@", (Func<string, string, Span, ICodeSenseNodeInfo>)((objOperator, keyword, keywordPos) =>
                {
                    if (objOperator != null) return null;

                    NodeKind nodeType = ((_mode & MatchMode.CaretMode) != 0) ? NodeKind.Keyword | NodeKind.GotoLabel | NodeKind.Constant | NodeKind.Class | NodeKind.Function : NodeKind.Keyword;
                    return new NodeInfo(_ctx, keyword, keywordPos, nodeType) { Usage = NodeUsage.Local };
                })));
                #endregion

                #region Name
                // Name after (, { or , with an optional lookup. A lone \ stays Class. Otherwise
                // the kind follows the lookup outside completion mode, or is a broad set in
                // completion mode.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("T_LPAREN|T_LBRACE|T_COMMA T_NS_SEPARATOR|identifier@ lookup?", (Func<string, string, Span, string, ICodeSenseNodeInfo>)((par, name, namePos, lookup) =>
                {
                    NodeKind nodeType = NodeKind.Class;
                    if (name != "\\")
                    {
                        if ((_mode & MatchMode.CompletionMode) == 0)
                        {
                            if (IsAfterFunctionCall(lookup) || IsBuiltinFunction(name))
                                nodeType = NodeKind.Function;
                            else if (IsAfterTypeUse(lookup))
                                nodeType = NodeKind.Class;
                            else if (IsAfterVarUse(lookup))
                                nodeType = NodeKind.Constant | NodeKind.Keyword;
                            else
                                nodeType = NodeKind.Constant | NodeKind.Class | NodeKind.Function | NodeKind.Keyword;
                        }
                        else
                        {
                            nodeType = NodeKind.Class | NodeKind.Function | NodeKind.Constant | NodeKind.Variable | NodeKind.Keyword;
                        }
                    }

                    // NameSpan skips a leading backslash. Example: "\Foo" at 20..24 gives a name
                    // span of 21..24.
                    return new NodeInfo(_ctx, name, namePos, nodeType) { Usage = NodeUsage.Local, NameSpan = name[0] == '\\' ? namePos.Slice(1) : namePos };
                })));
                // Bare identifier. After an arrow it gives null. Pseudo-constants and null, true
                // or false in any case give PseudoConstant|Constant. Builtins give Function.
                // Anything else may be a constant, function or keyword.
                yield return new KeyValuePair<string, BaseRule>(RootRule, new SymbolsRule("->? identifier@", (Func<string, string, Span, ICodeSenseNodeInfo>)((objOperator, keyword, keywordPos) =>
                {
                    if (objOperator != null) return null;

                    var isPseudoConstant = ParserFactory.IsPseudoConstant(keyword) != null || keyword.Equals("null", StringComparison.OrdinalIgnoreCase) || keyword.Equals("true", StringComparison.OrdinalIgnoreCase) || keyword.Equals("false", StringComparison.OrdinalIgnoreCase);
                    var isBuiltin = IsBuiltinFunction(keyword);

                    return new NodeInfo(_ctx, keyword, keywordPos, isPseudoConstant ? NodeKind.PseudoConstant | NodeKind.Constant : (isBuiltin ? NodeKind.Function : NodeKind.Constant | NodeKind.Function | NodeKind.Keyword)) { Usage = NodeUsage.Local };
                })));
                #endregion
                #endregion


            }
        }

        /// <summary>
        /// Context the rules read: file, tokens, routine, type, property and naming.
        /// </summary>
        private readonly CodeSenseContext _ctx;

        /// <summary>
        /// Caret offset. Whitespace alternatives, blank names and completion-mode variable trimming
        /// use it.
        /// </summary>
        private readonly int _position;

        /// <summary>
        /// Match flags. CompletionMode widens or narrows node kinds, and CaretMode widens keyword
        /// kinds.
        /// </summary>
        private readonly MatchMode _mode;

        /// <summary>
        /// A type's full name from NameUtils, or an empty base name for null, so callers always get
        /// a usable QualifiedName.
        /// </summary>
        private static QualifiedName FullName(TypeDecl tdecl)
        {
            return tdecl == null
                ? new QualifiedName(Name.EmptyBaseName)
                : NameUtils.MakeQualifiedName(tdecl);
        }

        /// <summary>
        /// Builds a fully qualified name. The current namespace's parts are used only when it
        /// exists and is not empty; otherwise the name sits at the root.
        /// </summary>
        private static QualifiedName FullName(string name, QualifiedName? currentNs)
        {
            if (currentNs.HasValue && (currentNs.Value.Namespaces.Length != 0))
            {
                return new QualifiedName(new Name(name), currentNs.Value.Namespaces, true);
            }

            return new QualifiedName(new Name(name), Name.EmptyNames, true);
        }

        /// <summary>
        /// Gets string representation adding <c>'\'</c> before the name if the qualified name is fully qualified.
        /// </summary>
        /// <param name="forceNsSeparatorPrefix">Additionally forces presence of '\' prefix if <c>true</c>.</param>
        internal static string QualifiedNameString(QualifiedName qname, bool? forceNsSeparatorPrefix = null)
        {
            // Prefixes the separator when the name is fully qualified and no override is given, or
            // when the override is true. A false override suppresses it. Example: fully qualified
            // A\B gives "\A\B".
            var s = qname.ToString();
            if ((qname.IsFullyQualifiedName && forceNsSeparatorPrefix == null) ||
                (forceNsSeparatorPrefix == true))
            {
                s = QualifiedName.Separator + s;
            }
            return s;
        }

        /// <summary>
        /// Null-safe overload: an absent QualifiedNameInfo gives null, which optional-name rules
        /// depend on.
        /// </summary>
        private static string QualifiedNameString(QualifiedNameInfo qname)
        {
            return (qname == null) ? null : QualifiedNameString(qname.QualifiedName);
        }

        /// <summary>
        /// Creates reserved or class type ref.
        /// </summary>
        private TypeRef TypeRef(Span span, QualifiedName qname)
        {
            // Only a simple, non-fully-qualified reserved name becomes a ReservedTypeRef for
            // parent, self or static. Every other name, including a fully qualified one, becomes a
            // ClassTypeRef with its name translated.
            if (qname.IsSimpleName && (!qname.IsFullyQualifiedName) && (qname.IsReservedClassName))
            {
                if (qname.IsParentClassName)
                    return new ReservedTypeRef(span, ReservedTypeRef.ReservedType.parent);
                if (qname.IsSelfClassName)
                    return new ReservedTypeRef(span, ReservedTypeRef.ReservedType.self);
                if (qname.IsStaticClassName)
                    return new ReservedTypeRef(span, ReservedTypeRef.ReservedType.@static);
            }

            // Otherwise, class type.
            return new ClassTypeRef(span, TranslateTypeName(qname));
        }

        /// <summary>
        /// Translates a QualifiedNameInfo's name through the current naming context as a type name.
        /// </summary>
        private QualifiedName TranslateTypeName(QualifiedNameInfo qname)
        {
            return TranslateTypeName(qname.QualifiedName);
        }

        /// <summary>
        /// Resolves the name as a type in _ctx.Naming, the same step used for new and static-field
        /// rules.
        /// </summary>
        private QualifiedName TranslateTypeName(QualifiedName qname)
        {
            return qname.TranslateTypeName(_ctx.Naming);
        }

        /// <summary>
        /// True only when the lookup is "(".
        /// </summary>
        private static bool IsAfterFunctionCall(string lookup)
        {
            return lookup == "(";
        }

        /// <summary>
        /// Tokens treated as following a value: -&gt;, ?-&gt;, [, ) and ,.
        /// </summary>
        private static bool IsAfterVarUse(string lookup)
        {
            return lookup == "->" || lookup == "[" || lookup == ")" || lookup == "," || lookup == "?->";
        }

        /// <summary>
        /// Tokens treated as following a type: :: or any token starting with $. A null lookup gives
        /// false.
        /// </summary>
        private static bool IsAfterTypeUse(string lookup)
        {
            return lookup == "::" || (lookup != null && lookup.StartsWith("$", StringComparison.Ordinal));
        }

        /// <summary>
        /// True only for ":", which is used to detect a goto label.
        /// </summary>
        private static bool IsAfterLabel(string lookup)
        {
            return lookup == ":";
        }

        /// <summary>
        /// Chooses funcType for "(", varType for value-like tokens or ";", and both kinds for
        /// anything else, including a null lookup.
        /// </summary>
        private static NodeKind GuessNodeType(string lookup, NodeKind funcType, NodeKind varType)
        {
            if (IsAfterFunctionCall(lookup))
            {
                return funcType;
            }

            if (IsAfterVarUse(lookup))
            {
                return varType;
            }

            if (lookup == ";")
            {
                return varType;
            }

            return funcType | varType;
        }

        /// <summary>
        /// Only a simple, unqualified-form name is checked against the builtin list.
        /// </summary>
        private static bool IsBuiltinFunction(QualifiedName qname)
        {
            return qname.IsSimpleName && IsBuiltinFunction(qname.Name.Value);
        }

        /// <summary>
        /// Language constructs that read like function calls are reported as builtins so that name
        /// rules classify them as Function.
        /// </summary>
        private static bool IsBuiltinFunction(string name)
        {
            return
                name == "echo" ||
                name == "include" ||
                name == "require" ||
                name == "include_once" ||
                name == "require_once" ||
                name == "exit" ||
                name == "print" ||
                name == "die" ||
                name == "exit" ||
                name == "clone";
        }

        /// <summary>
        /// Converts whitespace-only string to <c>null</c>.
        /// </summary>
        private static string WsToNull(string str)
        {
            // Whitespace-only or null becomes null, so an empty name reaches NodeInfo as null.
            return String.IsNullOrWhiteSpace(str) ? null : str;
        }

        /// <summary>
        /// Stores only the context, position and mode; rules are built later when Rules is read.
        /// </summary>
        public Language(CodeSenseContext ctx, int position, MatchMode mode)
        {
            _ctx = ctx;
            _position = position;
            _mode = mode;
        }
    }
}
