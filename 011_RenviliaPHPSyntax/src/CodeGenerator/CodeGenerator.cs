/*
 * Turns a PHP syntax tree back into source text by overriding the TreeVisitor visit methods, each
 * writing its node as tokens. Every token goes through Token, which remembers the last token and
 * the last character. From these it inserts a space where two tokens would otherwise run together,
 * and it calls the OutputBetween hook before each write. Subclasses supply only Output, which
 * receives every piece of text, and may override OutputBetween to add spacing. A flag records
 * whether output is inside PHP tags, so inline HTML closes the tag and the next PHP statement
 * reopens it. Interpolated strings and heredocs are built as a single token text, with embedded
 * expressions produced by a nested StringBuilderGenerator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Syntax.CodeGenerator
{
    /// <summary>
    /// Walks a syntax tree and writes it back as PHP code, token by token, through <see cref="Output"/>.
    /// Statements are separated by line breaks; doc comments are not written.
    /// </summary>
    public abstract class CodeGenerator : TreeVisitor
    {
        /// <summary>The last token written, <c>0</c> before the first one.</summary>
        Tokens _lastToken;

        /// <summary>The last character written.</summary>
        char _lastChar;

        /// <summary>Whether the output is inside the PHP tags; a file (<see cref="GlobalCode"/>) starts outside.</summary>
        bool _inPhp = true;

        /// <summary>Writes a token.</summary>
        protected abstract void Output(Tokens token, string value);

        /// <summary>Called between two tokens, before <paramref name="t2"/> is written.</summary>
        protected virtual void OutputBetween(Tokens t1, Tokens t2)
        {
        }

        #region Writing

        /// <summary>Writes a token; <paramref name="value"/> defaults to the token's text.</summary>
        protected void Token(Tokens token, string value = null)
        {
            // Tokens with variable text, such as names, literals and variables, must pass value.
            // Keywords and punctuation take their fixed text from SyntaxFacts.
            value ??= SyntaxFacts.GetTokenText(token);
            if (string.IsNullOrEmpty(value))
            {
                // An empty value writes nothing and leaves the last token and last character
                // unchanged, so the spacing check still refers to the last visible output.
                return;
            }

            // "+" followed by "+1" (or "-" by "-1") would read as an increment, and two words would run together
            if (((_lastChar == '+' || _lastChar == '-') && value[0] == _lastChar) || (IsWordChar(_lastChar) && IsWordChar(value[0])))
            {
                // The space goes through Whitespace, which sets the last token to 0, so
                // OutputBetween then sees no previous token. For example, "new" followed by the
                // name "Foo" becomes "new Foo" instead of "newFoo".
                Whitespace(" ");
            }

            // The subclass hook receives the previous token, or 0 after whitespace, together with
            // the token about to be written, before any of its text goes out.
            OutputBetween(_lastToken, token);

            Output(token, value);
            _lastToken = token;
            // Only the final character of a token matters for the next check; for "$a" that
            // character is 'a', so a following word would get a space.
            _lastChar = value[value.Length - 1];
        }

        /// <summary>
        /// Letters, digits and underscores join into a single identifier or number.
        /// char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        static bool IsWordChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_';

        /// <summary>Writes a token; <paramref name="value"/> defaults to the token's text.</summary>
        public void ProcessToken(Tokens token, string value = null) => Token(token, value);

        /// <summary>Writes whitespace; the next token then follows no token directly (<see cref="OutputBetween"/> gets <c>0</c>).</summary>
        protected void Whitespace(string value)
        {
            // value must not be empty, because its last character is read below. Whitespace is
            // passed to Output as T_WHITESPACE.
            Output(Tokens.T_WHITESPACE, value);
            // After whitespace OutputBetween receives 0 as the previous token, which tells a
            // subclass that the separator has already been written.
            _lastToken = 0;
            _lastChar = value[value.Length - 1];
        }

        void Space() => Whitespace(" ");

        /// <summary>
        /// Line breaks are always a single "\n", whatever the platform.
        /// </summary>
        void NewLine() => Whitespace("\n");

        /// <summary>
        /// Identifiers, qualified names and keyword-like literals such as true and null are all
        /// written as T_STRING tokens.
        /// </summary>
        void Name(string name) => Token(Tokens.T_STRING, name);

        /// <summary>
        /// Callers pass the name without its sigil, and the "$" is added here: "x" is written as
        /// "$x".
        /// </summary>
        void Variable(string name) => Token(Tokens.T_VARIABLE, "$" + name);

        void Comma()
        {
            // Every comma is followed by one space, so lists read "a, b, c".
            Token(Tokens.T_COMMA);
            Space();
        }

        void Semicolon() => Token(Tokens.T_SEMI);

        /// <summary>Writes the items separated by commas.</summary>
        void CommaList<T>(IEnumerable<T> items, Action<T> write = null)
        {
            if (items == null)
            {
                // A null list writes nothing at all, not even separators.
                return;
            }

            bool first = true;
            foreach (var item in items)
            {
                // Commas go only between items, so three items give "a, b, c".
                if (!first) Comma();
                first = false;

                // Without a writer, an item is visited as an ILangElement. Items of any other type
                // produce no text, but commas are still written around their positions.
                if (write != null) write(item);
                else if (item is ILangElement element) VisitElement(element);
            }
        }

        /// <summary>Writes statements, each on its own line.</summary>
        void Statements(IEnumerable<Statement> statements)
        {
            bool first = true;
            foreach (var stmt in statements)
            {
                // Null statements and doc comment statements are skipped before the first flag
                // changes, so they never cause a line break.
                if (stmt == null || stmt is PHPDocStmt)
                {
                    continue;
                }

                // An inline HTML echo gets neither a line break nor an opening tag here;
                // VisitEchoStmt closes PHP itself and writes its text directly.
                if (!(stmt is EchoStmt echo && echo.IsHtmlCode))
                {
                    if (!_inPhp)
                    {
                        // At the start of a file, or after inline HTML, "<?php" and a line break
                        // come before the next PHP statement.
                        Token(Tokens.T_OPEN_TAG);
                        NewLine();
                        _inPhp = true;
                    }
                    else if (!first)
                    {
                        // Statements after the first are separated by a line break; the caller
                        // decides what comes before the first one.
                        NewLine();
                    }
                }

                VisitElement(stmt);
                first = false;
            }
        }

        /// <summary>Writes a body: a block as it is, another statement on its own.</summary>
        void Body(Statement body)
        {
            // A space always comes before a body: "if ($a) {", "else {", and "while ($x) ;" when
            // there is no body.
            Space();
            if (body == null)
            {
                // A missing body becomes an empty statement, ";".
                Semicolon();
            }
            else if (body is BlockStmt)
            {
                // A block is written by VisitBlockStmt, which supplies its own braces and line
                // breaks.
                VisitElement(body);
            }
            else
            {
                // a single statement is written in braces, which does not change its meaning
                Token(Tokens.T_LBRACE);
                NewLine();
                VisitElement(body);
                NewLine();
                Token(Tokens.T_RBRACE);
            }
        }

        /// <summary>
        /// Parentheses are always written, whatever the precedence of the inner element.
        /// </summary>
        void Parenthesized(ILangElement element)
        {
            Token(Tokens.T_LPAREN);
            VisitElement(element);
            Token(Tokens.T_RPAREN);
        }

        void Attributes(ILangElement element)
        {
            // Each attribute group is followed by a space, so two groups give "#[A] #[B] function
            // f()".
            var attrs = element.GetAttributes();
            for (int i = 0; i < attrs.Count; i++)
            {
                VisitElement(attrs[i]);
                Space();
            }
        }

        /// <summary>
        /// Writes modifiers in a fixed order, whatever their order in the source: visibility if
        /// requested, set-visibility, abstract, final, static, readonly, each followed by a space.
        /// Protected, Static and ReadOnly with visibility on give "protected static readonly ".
        /// </summary>
        void Modifiers(PhpMemberAttributes attrs, bool visibility)
        {
            if (visibility)
            {
                switch (attrs & PhpMemberAttributes.VisibilityMask)
                {
                    case PhpMemberAttributes.Private: Token(Tokens.T_PRIVATE); break;
                    case PhpMemberAttributes.Protected: Token(Tokens.T_PROTECTED); break;
                    // The default case also covers attributes with no visibility bits, so a member
                    // declared without a visibility is written as "public".
                    default: Token(Tokens.T_PUBLIC); break;
                }

                Space();
            }

            // Set-visibility comes after the main visibility, as in "public private(set) ".
            if ((attrs & PhpMemberAttributes.Private2) != 0) { Token(Tokens.T_PRIVATE_SET); Space(); }
            if ((attrs & PhpMemberAttributes.Protected2) != 0) { Token(Tokens.T_PROTECTED_SET); Space(); }
            if ((attrs & PhpMemberAttributes.Public2) != 0) { Token(Tokens.T_PUBLIC_SET); Space(); }
            if ((attrs & PhpMemberAttributes.Abstract) != 0) { Token(Tokens.T_ABSTRACT); Space(); }
            if ((attrs & PhpMemberAttributes.Final) != 0) { Token(Tokens.T_FINAL); Space(); }
            if ((attrs & PhpMemberAttributes.Static) != 0) { Token(Tokens.T_STATIC); Space(); }
            if ((attrs & PhpMemberAttributes.ReadOnly) != 0) { Token(Tokens.T_READONLY); Space(); }
        }

        /// <summary>
        /// Writes a declaration's parameters in parentheses, "(int $a, $b = 1)"; an empty list
        /// gives "()".
        /// </summary>
        void Signature(Signature signature)
        {
            Token(Tokens.T_LPAREN);
            CommaList(signature.FormalParams);
            Token(Tokens.T_RPAREN);
        }

        void ReturnType(TypeRef returnType)
        {
            // When there is no return type nothing is written. Otherwise the result looks like "):
            // ?int".
            if (returnType != null)
            {
                Token(Tokens.T_COLON);
                Space();
                VisitElement(returnType);
            }
        }

        void CallSignature(CallSignature signature)
        {
            Token(Tokens.T_LPAREN);
            // A first-class callable writes only the ellipsis, "strlen(...)", and ignores the
            // parameter list.
            if (signature.IsCallableConvert)
            {
                Token(Tokens.T_ELLIPSIS);
            }
            else
            {
                CommaList(signature.Parameters);
            }
            Token(Tokens.T_RPAREN);
        }

        /// <summary>Writes <c>-&gt;</c> or <c>?-&gt;</c> after the object a member is accessed on.</summary>
        void MemberOf(VarLikeConstructUse x)
        {
            // The object expression comes first, then "->", or "?->" for null-safe access, as in
            // "$a?->".
            VisitElement(x.IsMemberOf);
            Token(x.IsNullSafeObjectOperation ? Tokens.T_NULLSAFE_OBJECT_OPERATOR : Tokens.T_OBJECT_OPERATOR);
        }

        /// <summary>Writes a member name given by an expression: <c>$name</c> or <c>{expr}</c>.</summary>
        void IndirectName(Expression nameExpr)
        {
            // A plain variable name is written as is, giving "$obj->$name". Any other expression
            // is put in braces, giving "$obj->{$a . 'b'}".
            if (nameExpr is DirectVarUse v && v.IsMemberOf == null)
            {
                VisitElement(v);
            }
            else
            {
                Token(Tokens.T_LBRACE);
                VisitElement(nameExpr);
                Token(Tokens.T_RBRACE);
            }
        }

        void ClassMember(TypeRef targetType)
        {
            // Produces the "Type::" prefix shared by static property access, static method calls
            // and class constant access.
            VisitElement(targetType);
            Token(Tokens.T_DOUBLE_COLON);
        }

        #endregion

        #region Names

        /// <summary>Writes a qualified name, with a leading <c>\</c> when fully qualified.</summary>
        public virtual void VisitQualifiedName(QualifiedName qname)
        {
            // A leading "\" is added only when the name is fully qualified and neither
            // IsReservedClassName nor IsPrimitiveTypeName holds. A fully qualified Foo\Bar becomes
            // "\Foo\Bar", while int stays "int".
            var text = qname.ToString();
            // An empty name is not prefixed, so it never turns into a lone "\".
            if (qname.IsFullyQualifiedName && !qname.IsReservedClassName && !qname.IsPrimitiveTypeName && text.Length != 0)
            {
                text = QualifiedName.Separator + text;
            }

            // The whole qualified name is written as one T_STRING token.
            Name(text);
        }

        #endregion

        #region Declarations

        public override void VisitGlobalCode(GlobalCode x)
        {
            // A file starts outside PHP, so its first PHP statement gets "<?php" in front. Leading
            // inline HTML is written as raw text without a tag.
            _inPhp = false;
            Statements(x.Statements);
        }

        public override void VisitNamespaceDecl(NamespaceDecl x)
        {
            Token(Tokens.T_NAMESPACE);
            // The anonymous form, "namespace { ... }", has no name.
            if (!x.IsAnonymous)
            {
                Space();
                Name(x.QualifiedName.QualifiedName.NamespacePhpName);
            }

            if (x.IsSimpleSyntax)
            {
                // The simple form is "namespace A;", with the body's statements on the following
                // lines. The braced form goes through VisitBlockStmt.
                Semicolon();
                if (x.Body != null && x.Body.Statements.Length != 0)
                {
                    NewLine();
                    Statements(x.Body.Statements);
                }
            }
            else
            {
                Space();
                VisitElement(x.Body);
            }
        }

        /// <summary>
        /// Doc comments produce no output; Statements also skips them before they reach this
        /// method.
        /// </summary>
        public override void VisitPHPDocStmt(PHPDocStmt x)
        {
        }

        public override void VisitAttributeGroup(AttributeGroup x)
        {
            // T_ATTRIBUTE opens the group and a bracket closes it, giving "#[A, B(1)]".
            Token(Tokens.T_ATTRIBUTE);
            CommaList(x.Attributes);
            Token(Tokens.T_RBRACKET);
        }

        public override void VisitAttribute(AttributeElement x)
        {
            VisitElement(x.ClassRef);
            // An attribute without arguments gets no parentheses: "#[Override]" rather than
            // "#[Override()]".
            if (!x.CallSignature.IsEmpty)
            {
                CallSignature(x.CallSignature);
            }
        }

        /// <summary>Writes the heading and the body of a type.</summary>
        void TypeDeclaration(TypeDecl x)
        {
            // Each member goes on its own line, and the closing brace gets a line of its own; an
            // empty class gives "class A {" followed by a line with "}".
            VisitTypeDeclHeader(x, null);
            Space();
            Token(Tokens.T_LBRACE);
            foreach (var member in x.Members)
            {
                NewLine();
                VisitElement(member);
            }
            NewLine();
            Token(Tokens.T_RBRACE);
        }

        /// <summary>
        /// Writes the heading of a type, up to its opening brace: attributes, modifiers, keyword, name (<paramref name="nameOpt"/>,
        /// by default the type's own; none for an anonymous class), base class and interfaces.
        /// </summary>
        public void VisitTypeDeclHeader(TypeDecl x, string nameOpt)
        {
            var attrs = x.MemberAttributes;
            // For anonymous classes only extends and implements are written here. VisitNewEx
            // writes their attributes, readonly and class keyword beforehand.
            if (!(x is AnonymousTypeDecl))
            {
                Attributes(x);
                // Visibility is turned off, and only abstract, final and readonly can appear
                // before the keyword: "final readonly class A".
                Modifiers(attrs & (PhpMemberAttributes.Abstract | PhpMemberAttributes.Final | PhpMemberAttributes.ReadOnly), false);

                // The first flag that matches picks the keyword, checked in this order: interface,
                // trait, enum. Without any of these flags the type is a class.
                Token((attrs & PhpMemberAttributes.Interface) != 0 ? Tokens.T_INTERFACE
                    : (attrs & PhpMemberAttributes.Trait) != 0 ? Tokens.T_TRAIT
                    : (attrs & PhpMemberAttributes.Enum) != 0 ? Tokens.T_ENUM
                    : Tokens.T_CLASS);
                Space();
                // nameOpt, when given, replaces the type's own name in the output.
                Name(nameOpt ?? x.Name.Name.Value);

                var backingType = x.GetEnumBackingType();
                // For a backed enum the backing type follows the name: "enum Suit: string".
                if (backingType != null)
                {
                    Token(Tokens.T_COLON);
                    Space();
                    VisitElement(backingType);
                }
            }

            if (x.BaseClass != null)
            {
                Space();
                Token(Tokens.T_EXTENDS);
                Space();
                VisitElement(x.BaseClass);
            }

            if (x.ImplementsList.Length != 0)
            {
                Space();
                // an interface extends the interfaces of its list
                Token((attrs & PhpMemberAttributes.Interface) != 0 ? Tokens.T_EXTENDS : Tokens.T_IMPLEMENTS);
                Space();
                // The list is written with commas: "implements A, B".
                CommaList(x.ImplementsList);
            }
        }

        /// <summary>
        /// Named and anonymous type declarations both end up in TypeDeclaration.
        /// </summary>
        public override void VisitTypeDecl(TypeDecl x) => TypeDeclaration(x);

        public override void VisitNamedTypeDecl(NamedTypeDecl x) => VisitTypeDecl(x);

        public override void VisitAnonymousTypeDecl(AnonymousTypeDecl x) => VisitTypeDecl(x);

        /// <summary>
        /// Functions are given no modifiers, so only their attributes, name, signature, return type
        /// and body are written.
        /// </summary>
        public override void VisitFunctionDecl(FunctionDecl x) => VisitRoutineDecl(x, x.Signature, x.Body, x.Name, x.ReturnType);

        public override void VisitMethodDecl(MethodDecl x)
        {
            // A method with no containing type is written as a class method, and keeps its
            // abstract modifier.
            var inInterface = x.ContainingType != null && (x.ContainingType.MemberAttributes & PhpMemberAttributes.Interface) != 0;
            // interface methods are abstract without saying so
            VisitRoutineDecl(x, x.Signature, x.Body, x.Name, x.ReturnType, inInterface ? x.Modifiers & ~PhpMemberAttributes.Abstract : x.Modifiers);
        }

        /// <summary>
        /// Writes a function, a method (<paramref name="element"/> is a <see cref="MethodDecl"/>: its visibility is written) or a closure
        /// (no <paramref name="nameOpt"/>; an arrow function's <paramref name="body"/> is its expression). A <c>null</c> body writes a semicolon
        /// after the signature.
        /// </summary>
        protected virtual void VisitRoutineDecl(LangElement element, Signature signature, LangElement body, NameRef nameOpt = default(NameRef),
            TypeRef returnTypeOpt = null, PhpMemberAttributes modifiers = default(PhpMemberAttributes), IList<FormalParam> useParams = null)
        {
            Attributes(element);
            // Methods get their full modifiers, visibility included. Functions and closures can
            // only get "static", as in "static fn() => 1".
            if (element is MethodDecl)
            {
                Modifiers(modifiers, true);
            }
            else if ((modifiers & PhpMemberAttributes.Static) != 0)
            {
                Token(Tokens.T_STATIC);
                Space();
            }

            bool arrow = element is ArrowFunctionExpr;
            bool named = !string.IsNullOrEmpty(nameOpt.Value);
            Token(arrow ? Tokens.T_FN : Tokens.T_FUNCTION);
            // A space comes before "&" or the name. A closure with neither is written "function(".
            if (named || signature.AliasReturn) Space();
            // A by-reference return puts the ampersand right before the name: "function &get(".
            if (signature.AliasReturn) Token(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG);
            if (named) Name(nameOpt.Value);
            Signature(signature);

            // The closure's use list is written only when it is non-empty: "function() use ($a,
            // &$b)".
            if (useParams != null && useParams.Count != 0)
            {
                Space();
                Token(Tokens.T_USE);
                Space();
                Token(Tokens.T_LPAREN);
                CommaList(useParams);
                Token(Tokens.T_RPAREN);
            }

            ReturnType(returnTypeOpt);

            if (body == null)
            {
                // With no body the declaration ends in ";" right after the signature and return
                // type.
                Semicolon();
            }
            else if (arrow)
            {
                // An arrow function's body is its expression: "fn($x) => $x * 2".
                Space();
                Token(Tokens.T_DOUBLE_ARROW);
                Space();
                VisitElement(body);
            }
            else
            {
                // Any other body is cast to Statement, so a non-statement body here throws
                // InvalidCastException.
                Body((Statement)body);
            }
        }

        public override void VisitFormalParam(FormalParam x)
        {
            Attributes(x);
            if (x.IsConstructorProperty)
            {
                // For a promoted parameter, visibility is written when a visibility bit is set, or
                // when readonly is absent. Readonly alone gives "readonly int $x"; no flags at all
                // gives "public int $x".
                Modifiers(x.ConstructorPropertyFlags, (x.ConstructorPropertyFlags & PhpMemberAttributes.VisibilityMask) != 0 || (x.ConstructorPropertyFlags & PhpMemberAttributes.ReadOnly) == 0);
            }

            if (x.TypeHint != null)
            {
                VisitElement(x.TypeHint);
                Space();
            }

            // The ampersand comes before the ellipsis, and both come right before the variable:
            // "int &...$rest".
            if (x.PassedByRef) Token(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG);
            if (x.IsVariadic) Token(Tokens.T_ELLIPSIS);
            Variable(x.Name.Name.Value);

            if (x.InitValue != null)
            {
                Space();
                Token(Tokens.T_EQ);
                Space();
                VisitElement(x.InitValue);
            }

            // Property hooks on a promoted parameter follow its default value.
            PropertyHooks(x.PropertyHooks);
        }

        void PropertyHooks(IList<PropertyHookDecl> hooks)
        {
            // All hooks are written on one line between braces: "{ get => $this->x; set { ... }
            // }".
            if (hooks != null && hooks.Count != 0)
            {
                Space();
                Token(Tokens.T_LBRACE);
                foreach (var hook in hooks)
                {
                    Space();
                    VisitElement(hook);
                }
                Space();
                Token(Tokens.T_RBRACE);
            }
        }

        public override void VisitFieldDeclList(FieldDeclList x)
        {
            // A whole field list becomes one statement, for example "private static ?int $a = 1,
            // $b;".
            Attributes(x);
            Modifiers(x.Modifiers, true);
            if (x.Type != null)
            {
                VisitElement(x.Type);
                Space();
            }

            CommaList(x.Fields);
            Semicolon();
        }

        public override void VisitFieldDecl(FieldDecl x)
        {
            // Writes a single field, "$a" or "$a = 1"; its modifiers and type come from the list.
            Variable(x.Name.Value);
            if (x.Initializer != null)
            {
                Space();
                Token(Tokens.T_EQ);
                Space();
                VisitElement(x.Initializer);
            }
        }

        public override void VisitPropertyDecl(PropertyDecl x)
        {
            Attributes(x);
            // A property is written like a field but with hooks, for example "public string $name
            // { get; }".
            Modifiers(x.Modifiers, true);
            if (x.Type != null)
            {
                VisitElement(x.Type);
                Space();
            }

            Variable(x.Name.Name.Value);
            if (x.InitialValue != null)
            {
                Space();
                Token(Tokens.T_EQ);
                Space();
                VisitElement(x.InitialValue);
            }

            PropertyHooks(x.PropertyHooks);
        }

        public override void VisitPropertyHookDecl(PropertyHookDecl x)
        {
            Attributes(x);
            // Hooks are given no visibility, only other modifiers such as final. The hook name is
            // get or set.
            Modifiers(x.Modifiers, false);
            if (x.ByRef) Token(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG);
            Name(x.Name.Name.Value);
            // A parameter list appears only when the hook declares parameters: "set(string $v)".
            if (x.Signature.FormalParams.Length != 0)
            {
                Signature(x.Signature);
            }

            // A block body gives "set { ... }" and an expression body gives "get => expr;". Any
            // other body gives "get;".
            if (x.Body is BlockStmt)
            {
                Space();
                VisitElement(x.Body);
            }
            else if (x.Body is ExpressionStmt expr)
            {
                Space();
                Token(Tokens.T_DOUBLE_ARROW);
                Space();
                VisitElement(expr.Expression);
                Semicolon();
            }
            else
            {
                Semicolon();
            }
        }

        public override void VisitConstDeclList(ConstDeclList x)
        {
            Attributes(x);
            // The Static bit is removed, so a class constant never has static in front of it.
            Modifiers(x.Modifiers & ~PhpMemberAttributes.Static, true);
            Token(Tokens.T_CONST);
            Space();
            if (x.Type != null)
            {
                VisitElement(x.Type);
                Space();
            }

            CommaList(x.Constants);
            Semicolon();
        }

        public override void VisitConstantDecl(ConstantDecl x)
        {
            // Each constant is written as "NAME = value"; the list adds "const" and the modifiers.
            Name(x.Name.Name.Value);
            Space();
            Token(Tokens.T_EQ);
            Space();
            VisitElement(x.Initializer);
        }

        public override void VisitGlobalConstDeclList(GlobalConstDeclList x)
        {
            // Global constants have no modifiers: "const A = 1, B = 2;".
            Attributes(x);
            Token(Tokens.T_CONST);
            Space();
            CommaList(x.Constants);
            Semicolon();
        }

        public override void VisitEnumCaseDecl(EnumCaseDecl x)
        {
            Attributes(x);
            // "case Hearts;", or for a backed case "case Hearts = 'H';".
            Token(Tokens.T_CASE);
            Space();
            Name(x.Name.Name.Value);
            if (x.Expression != null)
            {
                Space();
                Token(Tokens.T_EQ);
                Space();
                VisitElement(x.Expression);
            }
            Semicolon();
        }

        public override void VisitTraitsUse(TraitsUse x)
        {
            Token(Tokens.T_USE);
            Space();
            CommaList(x.TraitsList);
            // With an adaptation block the statement ends at the closing brace; without one it
            // ends in ";": "use A, B;".
            if (x.TraitAdaptationBlock != null)
            {
                Space();
                VisitElement(x.TraitAdaptationBlock);
            }
            else
            {
                Semicolon();
            }
        }

        public override void VisitTraitAdaptationBlock(TraitAdaptationBlock x)
        {
            // Each adaptation goes on its own line between the braces.
            Token(Tokens.T_LBRACE);
            foreach (var adaptation in x.Adaptations)
            {
                NewLine();
                VisitElement(adaptation);
            }
            NewLine();
            Token(Tokens.T_RBRACE);
        }

        void TraitMemberName(Tuple<TypeRef, NameRef> member)
        {
            // The trait qualifier is optional: "A::foo" or just "foo".
            if (member.Item1 != null)
            {
                ClassMember(member.Item1);
            }

            Name(member.Item2.Name.Value);
        }

        public override void VisitTraitAdaptationPrecedence(TraitsUse.TraitAdaptationPrecedence x)
        {
            // For example, "A::foo insteadof B;".
            TraitMemberName(x.TraitMemberName);
            Space();
            Token(Tokens.T_INSTEADOF);
            Space();
            CommaList(x.IgnoredTypes);
            Semicolon();
        }

        public override void VisitTraitAdaptationAlias(TraitsUse.TraitAdaptationAlias x)
        {
            TraitMemberName(x.TraitMemberName);
            Space();
            Token(Tokens.T_AS);
            if (x.NewModifier.HasValue)
            {
                Space();
                Modifiers(x.NewModifier.Value, true);
            }

            if (x.NewName.HasValue)
            {
                // When there is no new modifier, "as" needs a space before the new name. Modifiers
                // already ends its output with a space.
                if (!x.NewModifier.HasValue) Space();
                Name(x.NewName.Name.Value);
            }

            Semicolon();
        }

        public override void VisitUseStatement(UseStatement x)
        {
            Token(Tokens.T_USE);
            Space();
            // "use function " or "use const " for statements of those kinds; plain class imports
            // add no keyword.
            UseKind(x.Kind);
            CommaList(x.Uses, use =>
            {
                if (use is SimpleUse simple)
                {
                    SimpleUse(simple, simple.QualifiedName.QualifiedName.NamespacePhpName, x.Kind);
                }
                else if (use is GroupUse group)
                {
                    // A group is written as its prefix plus the separator as one name, then
                    // braces: "use App\{Models\User, Http}".
                    var prefix = group.Prefix.QualifiedName.NamespacePhpName;
                    Name(prefix + QualifiedName.Separator);
                    Token(Tokens.T_LBRACE);
                    CommaList(group.Uses, u =>
                    {
                        // the names of a group carry the prefix
                        var full = u.QualifiedName.QualifiedName.NamespacePhpName;
                        // Names inside a group carry the full path. The prefix is removed ignoring
                        // case: with prefix "App\Models", "App\Models\User" becomes "User". A name
                        // without the prefix is written in full.
                        SimpleUse(u, full.StartsWith(prefix + QualifiedName.Separator, StringComparison.OrdinalIgnoreCase) ? full.Substring(prefix.Length + 1) : full, x.Kind);
                    });
                    Token(Tokens.T_RBRACE);
                }
            });
            Semicolon();
        }

        void UseKind(AliasKind kind)
        {
            if (kind == AliasKind.Function) { Token(Tokens.T_FUNCTION); Space(); }
            else if (kind == AliasKind.Constant) { Token(Tokens.T_CONST); Space(); }
        }

        void SimpleUse(SimpleUse use, string name, AliasKind statementKind)
        {
            // In a mixed group, an entry whose kind differs from the statement's gets its own
            // keyword: "use A\{B, function c}".
            if (use.Kind != statementKind)
            {
                UseKind(use.Kind);
            }

            Name(name);
            // An alias is written only when it is separate from the name: "use A\B as C".
            if (use.HasSeparateAlias)
            {
                Space();
                Token(Tokens.T_AS);
                Space();
                Name(use.Alias.Name.Value);
            }
        }

        #endregion

        #region Statements

        public override void VisitBlockStmt(BlockStmt x)
        {
            Token(Tokens.T_LBRACE);
            // An empty block gives "{}" on one line. Otherwise the statements go between brace
            // lines.
            if (x.Statements.Length != 0)
            {
                NewLine();
                Statements(x.Statements);
                NewLine();
            }
            Token(Tokens.T_RBRACE);
        }

        public override void VisitExpressionStmt(ExpressionStmt x)
        {
            VisitElement(x.Expression);
            // An expression followed by ";". This is the only place where expressions get their
            // semicolon.
            Semicolon();
        }

        public override void VisitEmptyStmt(EmptyStmt x) => Semicolon();

        public override void VisitEchoStmt(EchoStmt x)
        {
            if (x.IsHtmlCode)
            {
                if (_inPhp)
                {
                    // "?>" is written once for each run of inline HTML. Clearing the flag makes
                    // Statements reopen with "<?php" for the next PHP statement.
                    Token(Tokens.T_CLOSE_TAG);
                    _inPhp = false;
                }

                foreach (var p in x.Parameters)
                {
                    // Only string literal parameters produce output, and their text is written
                    // verbatim as T_INLINE_HTML.
                    if (p is StringLiteral html) Token(Tokens.T_INLINE_HTML, html.Value);
                }
            }
            else
            {
                // A PHP echo is written like "echo $a, $b;".
                Token(Tokens.T_ECHO);
                Space();
                CommaList(x.Parameters);
                Semicolon();
            }
        }

        public override void VisitIfStmt(IfStmt x)
        {
            // Conditions are written in order. The first is "if"; later ones with a condition are
            // "elseif"; one without a condition is "else". Example: "if ($a) {...} elseif ($b)
            // {...} else {...}".
            for (int i = 0; i < x.Conditions.Count; i++)
            {
                var cond = x.Conditions[i];
                if (i != 0)
                {
                    Space();
                }

                if (cond.Condition != null)
                {
                    Token(i == 0 ? Tokens.T_IF : Tokens.T_ELSEIF);
                    Space();
                    Parenthesized(cond.Condition);
                }
                else
                {
                    Token(Tokens.T_ELSE);
                }

                Body(cond.Statement);
            }
        }

        public override void VisitConditionalStmt(ConditionalStmt x)
        {
            // Without a condition only the body is written.
            if (x.Condition != null)
            {
                Token(Tokens.T_IF);
                Space();
                Parenthesized(x.Condition);
            }

            Body(x.Statement);
        }

        public override void VisitWhileStmt(WhileStmt x)
        {
            if (x.LoopType == WhileStmt.Type.Do)
            {
                // The do form ends in a semicolon after the condition: "do {...} while ($x);".
                Token(Tokens.T_DO);
                Body(x.Body);
                Space();
                Token(Tokens.T_WHILE);
                Space();
                Parenthesized(x.CondExpr);
                Semicolon();
            }
            else
            {
                Token(Tokens.T_WHILE);
                Space();
                Parenthesized(x.CondExpr);
                Body(x.Body);
            }
        }

        public override void VisitForStmt(ForStmt x)
        {
            Token(Tokens.T_FOR);
            Space();
            // The header is "for ($i = 0; $i < $n; $i++)". Empty sections give "for (;;)".
            Token(Tokens.T_LPAREN);
            CommaList(x.InitExList);
            Semicolon();
            // A space follows a semicolon only when its section has expressions, so empty sections
            // stay tight.
            if (x.CondExList != null && x.CondExList.Count != 0) Space();
            CommaList(x.CondExList);
            Semicolon();
            if (x.ActionExList != null && x.ActionExList.Count != 0) Space();
            CommaList(x.ActionExList);
            Token(Tokens.T_RPAREN);
            Body(x.Body);
        }

        public override void VisitForeachStmt(ForeachStmt x)
        {
            Token(Tokens.T_FOREACH);
            Space();
            Token(Tokens.T_LPAREN);
            // For example, "foreach ($items as $k => &$v)"; the key part is written only when
            // there is a key.
            VisitElement(x.Enumeree);
            Space();
            Token(Tokens.T_AS);
            Space();
            if (x.KeyVariable != null)
            {
                VisitElement(x.KeyVariable);
                Space();
                Token(Tokens.T_DOUBLE_ARROW);
                Space();
            }
            VisitElement(x.ValueVariable);
            Token(Tokens.T_RPAREN);
            Body(x.Body);
        }

        public override void VisitForeachVar(ForeachVar x)
        {
            // A by-reference loop variable gets "&" directly in front.
            if (x.Alias) Token(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG);
            VisitElement(x.Target);
        }

        public override void VisitSwitchStmt(SwitchStmt x)
        {
            Token(Tokens.T_SWITCH);
            Space();
            Parenthesized(x.SwitchValue);
            Space();
            Token(Tokens.T_LBRACE);
            // Each case and default item starts on a new line inside the braces.
            foreach (var item in x.SwitchItems)
            {
                NewLine();
                VisitElement(item);
            }
            NewLine();
            Token(Tokens.T_RBRACE);
        }

        public override void VisitCaseItem(CaseItem x)
        {
            Token(Tokens.T_CASE);
            Space();
            VisitElement(x.CaseVal);
            // The colon comes right after the value, "case 1:", and the item's statements go on
            // the following lines.
            Token(Tokens.T_COLON);
            SwitchItemStatements(x);
        }

        public override void VisitDefaultItem(DefaultItem x)
        {
            // The colon follows with no space: "default:".
            Token(Tokens.T_DEFAULT);
            Token(Tokens.T_COLON);
            SwitchItemStatements(x);
        }

        void SwitchItemStatements(SwitchItem x)
        {
            if (x.Statements.Length != 0)
            {
                NewLine();
                Statements(x.Statements);
            }
        }

        public override void VisitJumpStmt(JumpStmt x)
        {
            // Any jump type other than return or break is written as continue. A level or value
            // follows after a space: "break 2;".
            Token(x.Type == JumpStmt.Types.Return ? Tokens.T_RETURN : x.Type == JumpStmt.Types.Break ? Tokens.T_BREAK : Tokens.T_CONTINUE);
            if (x.Expression != null)
            {
                Space();
                VisitElement(x.Expression);
            }
            Semicolon();
        }

        public override void VisitGlobalStmt(GlobalStmt x)
        {
            // For example, "global $a, $b;".
            Token(Tokens.T_GLOBAL);
            Space();
            CommaList(x.VarList);
            Semicolon();
        }

        public override void VisitStaticStmt(StaticStmt x)
        {
            // For example, "static $count = 0, $cache;".
            Token(Tokens.T_STATIC);
            Space();
            CommaList(x.StVarList);
            Semicolon();
        }

        public override void VisitStaticVarDecl(StaticVarDecl x)
        {
            Variable(x.Variable.Name.Value);
            if (x.Initializer != null)
            {
                Space();
                Token(Tokens.T_EQ);
                Space();
                VisitElement(x.Initializer);
            }
        }

        public override void VisitUnsetStmt(UnsetStmt x)
        {
            // No space before the parenthesis: "unset($a, $b);".
            Token(Tokens.T_UNSET);
            Token(Tokens.T_LPAREN);
            CommaList(x.VarList);
            Token(Tokens.T_RPAREN);
            Semicolon();
        }

        public override void VisitTryStmt(TryStmt x)
        {
            // Catches and finally follow the try body on the same line: "try {...} catch (E $e)
            // {...} finally {...}".
            Token(Tokens.T_TRY);
            Body(x.Body);
            foreach (var c in x.Catches)
            {
                Space();
                VisitElement(c);
            }

            if (x.FinallyItem != null)
            {
                Space();
                VisitElement(x.FinallyItem);
            }
        }

        public override void VisitCatchItem(CatchItem x)
        {
            Token(Tokens.T_CATCH);
            Space();
            Token(Tokens.T_LPAREN);
            VisitElement(x.TargetType);
            // The variable is optional, allowing "catch (E)". A union target comes from
            // VisitMultipleTypeRef: "catch (A|B $e)".
            if (x.Variable != null)
            {
                Space();
                VisitElement(x.Variable);
            }
            Token(Tokens.T_RPAREN);
            Body(x.Body);
        }

        public override void VisitFinallyItem(FinallyItem x)
        {
            Token(Tokens.T_FINALLY);
            Body(x.Body);
        }

        public override void VisitThrowStmt(ThrowStmt x)
        {
            Token(Tokens.T_THROW);
            Space();
            VisitElement(x.Expression);
            Semicolon();
        }

        public override void VisitDeclareStmt(DeclareStmt x)
        {
            Token(Tokens.T_DECLARE);
            Token(Tokens.T_LPAREN);
            // Directives are written without spaces: "declare(strict_types=1)".
            CommaList(x.Decls, d =>
            {
                Name(d.Name.Name.Value);
                Token(Tokens.T_EQ);
                VisitElement(d.Initializer);
            });
            Token(Tokens.T_RPAREN);

            // A missing or empty statement ends the directive with ";". Otherwise the statement
            // becomes its body.
            if (x.Statement == null || x.Statement is EmptyStmt)
            {
                Semicolon();
            }
            else
            {
                Body(x.Statement);
            }
        }

        public override void VisitGotoStmt(GotoStmt x)
        {
            // For example, "goto end;".
            Token(Tokens.T_GOTO);
            Space();
            Name(x.LabelName.Name.Value);
            Semicolon();
        }

        public override void VisitLabelStmt(LabelStmt x)
        {
            // For example, "end:" with no semicolon.
            Name(x.Label);
            Token(Tokens.T_COLON);
        }

        #endregion

        #region Expressions

        public override void VisitDirectVarUse(DirectVarUse x)
        {
            // Property access drops the "$", giving "$a->b"; a plain variable gives "$b".
            if (x.IsMemberOf != null)
            {
                MemberOf(x);
                Name(x.VarName.Value);
            }
            else
            {
                Variable(x.VarName.Value);
            }
        }

        public override void VisitIndirectVarUse(IndirectVarUse x)
        {
            // A property with a dynamic name is written "$a->$b" or "$a->{expr}".
            if (x.IsMemberOf != null)
            {
                MemberOf(x);
                IndirectName(x.VarNameEx);
            }
            else if (x.VarNameEx is DirectVarUse || x.VarNameEx is IndirectVarUse)
            {
                // $$x
                Token(Tokens.T_DOLLAR);
                VisitElement(x.VarNameEx);
            }
            else
            {
                // Any other name expression is put in braces: "${'a' . $b}".
                Token(Tokens.T_DOLLAR);
                Token(Tokens.T_LBRACE);
                VisitElement(x.VarNameEx);
                Token(Tokens.T_RBRACE);
            }
        }

        public override void VisitItemUse(ItemUse x)
        {
            // Written as "$a[0]"; the index is visited as is.
            VisitElement(x.Array);
            Token(Tokens.T_LBRACKET);
            VisitElement(x.Index);
            Token(Tokens.T_RBRACKET);
        }

        public override void VisitDirectStFldUse(DirectStFldUse x)
        {
            // For example, "A::$b".
            ClassMember(x.TargetType);
            Variable(x.PropertyName.Value);
        }

        public override void VisitIndirectStFldUse(IndirectStFldUse x)
        {
            ClassMember(x.TargetType);
            // With a plain variable name this gives "A::$$b"; otherwise "A::${expr}".
            Token(Tokens.T_DOLLAR);
            IndirectName(x.FieldNameExpr);
        }

        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            // A method call is written "$a->foo(...)". A function call uses the name as written in
            // the source (OriginalName), keeping its qualification.
            if (x.IsMemberOf != null)
            {
                MemberOf(x);
                Name(x.SimpleName.Value);
            }
            else
            {
                VisitQualifiedName(x.FullName.OriginalName);
            }

            CallSignature(x.CallSignature);
        }

        public override void VisitIndirectFcnCall(IndirectFcnCall x)
        {
            // A call through an expression: "$a->$m()", "$a->{expr}()", or "$f()" for a plain
            // callable.
            if (x.IsMemberOf != null)
            {
                MemberOf(x);
                IndirectName(x.NameExpr);
            }
            else
            {
                VisitElement(x.NameExpr);
            }

            CallSignature(x.CallSignature);
        }

        public override void VisitDirectStMtdCall(DirectStMtdCall x)
        {
            // For example, "A::foo($x)".
            ClassMember(x.TargetType);
            Name(x.MethodName.Name.Value);
            CallSignature(x.CallSignature);
        }

        public override void VisitIndirectStMtdCall(IndirectStMtdCall x)
        {
            // For example, "A::$m()" or "A::{expr}()".
            ClassMember(x.TargetType);
            IndirectName(x.MethodNameExpression);
            CallSignature(x.CallSignature);
        }

        public override void VisitActualParam(ActualParam x)
        {
            // A named argument comes first, "name: $v". A by-reference marker or spread follows,
            // as in "...$args".
            if (x.Name.HasValue)
            {
                Name(x.Name.Value.Name.Value);
                Token(Tokens.T_COLON);
                Space();
            }

            if (x.Ampersand) Token(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG);
            if (x.IsUnpack || x.IsCallableConvert) Token(Tokens.T_ELLIPSIS);
            VisitElement(x.Expression);
        }

        /// <summary>
        /// A constant keeps its original spelling and qualification.
        /// </summary>
        public override void VisitGlobalConstUse(GlobalConstUse x) => VisitQualifiedName(x.FullName.OriginalName);

        public override void VisitDirectClassConstUse(DirectClassConstUse x)
        {
            // For example, "A::B".
            ClassMember(x.TargetType);
            Name(x.Name.Name.Value);
        }

        public override void VisitIndirectClassConstUse(IndirectClassConstUse x)
        {
            // A dynamic class constant access: "A::{$name}".
            ClassMember(x.TargetType);
            Token(Tokens.T_LBRACE);
            VisitElement(x.NameExpression);
            Token(Tokens.T_RBRACE);
        }

        public override void VisitPseudoClassConstUse(PseudoClassConstUse x)
        {
            // For example, "Foo::class".
            ClassMember(x.TargetType);
            Token(Tokens.T_CLASS);
        }

        public override void VisitPseudoConstUse(PseudoConstUse x)
        {
            // Each magic constant is written with its fixed text. A type outside the listed ones
            // writes nothing.
            switch (x.Type)
            {
                case PseudoConstUse.Types.Line: Token(Tokens.T_LINE, "__LINE__"); break;
                case PseudoConstUse.Types.File: Token(Tokens.T_FILE, "__FILE__"); break;
                case PseudoConstUse.Types.Class: Token(Tokens.T_CLASS_C, "__CLASS__"); break;
                case PseudoConstUse.Types.Trait: Token(Tokens.T_TRAIT_C, "__TRAIT__"); break;
                case PseudoConstUse.Types.Function: Token(Tokens.T_FUNC_C, "__FUNCTION__"); break;
                case PseudoConstUse.Types.Method: Token(Tokens.T_METHOD_C, "__METHOD__"); break;
                case PseudoConstUse.Types.Namespace: Token(Tokens.T_NS_C, "__NAMESPACE__"); break;
                case PseudoConstUse.Types.Dir: Token(Tokens.T_DIR, "__DIR__"); break;
                case PseudoConstUse.Types.Property: Token(Tokens.T_PROPERTY_C, "__PROPERTY__"); break;
            }
        }

        /// <summary>
        /// Source text is preferred, which keeps hex or underscored spellings. Without it the value
        /// is written in invariant decimal.
        /// </summary>
        public override void VisitLongIntLiteral(LongIntLiteral x) => Token(Tokens.T_LNUMBER, x.SourceText ?? x.Value.ToString(CultureInfo.InvariantCulture));

        public override void VisitDoubleLiteral(DoubleLiteral x)
        {
            var text = x.SourceText;
            if (text == null)
            {
                // Without source text, NaN becomes "NAN" and the infinities become "INF" or
                // "-INF", each as a single token.
                if (double.IsNaN(x.Value)) text = "NAN";
                else if (double.IsInfinity(x.Value)) text = x.Value > 0 ? "INF" : "-INF";
                else
                {
                    // "R" round-trips the value. A result without a point or exponent gets ".0",
                    // so 1 becomes "1.0", while "1E+20" stays as is.
                    text = x.Value.ToString("R", CultureInfo.InvariantCulture);
                    // keep it a float: 1.0 rather than 1
                    if (text.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) text += ".0";
                }
            }

            Token(Tokens.T_DNUMBER, text);
        }

        public override void VisitStringLiteral(StringLiteral x)
        {
            var text = x.SourceText;
            // The source text is used only when it ends in a quote character. Otherwise the value
            // is written again as a single-quoted literal.
            if (text == null || text.Length < 2 || (text[text.Length - 1] != '\'' && text[text.Length - 1] != '"'))
            {
                // no quoted text as written
                text = StringGenerator.EscapeAsSingleQuotedString(x.Value);
            }

            Token(Tokens.T_CONSTANT_ENCAPSED_STRING, text);
        }

        public override void VisitBinaryStringLiteral(BinaryStringLiteral x)
        {
            var sb = new StringBuilder("b\"");
            foreach (var b in x.Value ?? Array.Empty<byte>())
            {
                // Printable ASCII bytes other than the double quote, backslash and "$" are written
                // as themselves. All other bytes become \xHH: bytes "a$" give b"a\x24".
                if (b >= ' ' && b < 127 && b != '"' && b != '\\' && b != '$') sb.Append((char)b);
                else sb.Append("\\x").Append(b.ToString("X2"));
            }
            sb.Append('"');
            Token(Tokens.T_CONSTANT_ENCAPSED_STRING, sb.ToString());
        }

        /// <summary>
        /// The source spelling is kept, such as "TRUE". Without it the literal is written in lower
        /// case.
        /// </summary>
        public override void VisitBoolLiteral(BoolLiteral x) => Token(Tokens.T_STRING, x.SourceText ?? (x.Value ? "true" : "false"));

        public override void VisitNullLiteral(NullLiteral x) => Token(Tokens.T_STRING, x.SourceText ?? "null");

        public override void VisitArrayEx(ArrayEx x) => ArrayOrList(x, Tokens.T_ARRAY);

        public override void VisitListEx(ArrayEx x) => ArrayOrList(x, Tokens.T_LIST);

        void ArrayOrList(ArrayEx x, Tokens keyword)
        {
            // The long form gives "array(1, 2)" or "list($a, $b)"; the short form gives "[1, 2]".
            if (!x.IsShortSyntax)
            {
                Token(keyword);
            }

            Token(x.IsShortSyntax ? Tokens.T_LBRACKET : Tokens.T_LPAREN);
            for (int i = 0; i < x.Items.Length; i++)
            {
                if (i != 0)
                {
                    Token(Tokens.T_COMMA);
                    // Skipped slots are null items; the comma after one has no space. [$a, null,
                    // $b] gives "[$a,, $b]".
                    if (x.Items[i] != null) Space();
                }

                VisitElement(x.Items[i]);
            }
            Token(x.IsShortSyntax ? Tokens.T_RBRACKET : Tokens.T_RPAREN);
        }

        public override void VisitArrayItem(ArrayItem x)
        {
            // A key comes first with "=>", then any "&" or spread: "'k' => &$v", "...$rest".
            if (x.Index != null)
            {
                VisitElement(x.Index);
                Space();
                Token(Tokens.T_DOUBLE_ARROW);
                Space();
            }

            if (x.IsByRef) Token(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG);
            if (x.IsSpreadItem) Token(Tokens.T_ELLIPSIS);
            VisitElement(x.Value);
        }

        public override void VisitBinaryEx(BinaryEx x)
        {
            // Operands are written with one space on each side of the operator. No parentheses are
            // added here; explicit grouping comes from EncapsedExpression nodes.
            VisitElement(x.LeftExpr);
            Space();
            switch (x.Operation)
            {
                // "and", "or" bind looser than assignments; the symbols do not
                case Operations.And: Token(x.LeftExpr is AssignEx || x.RightExpr is AssignEx ? Tokens.T_LOGICAL_AND : Tokens.T_BOOLEAN_AND); break;
                // An assignment operand forces the word form, keeping "$a = f() or die()" with its
                // lower precedence.
                case Operations.Or: Token(x.LeftExpr is AssignEx || x.RightExpr is AssignEx ? Tokens.T_LOGICAL_OR : Tokens.T_BOOLEAN_OR); break;
                // Xor only has the word form, "xor".
                case Operations.Xor: Token(Tokens.T_LOGICAL_XOR); break;
                case Operations.BitOr: Token(Tokens.T_PIPE); break;
                case Operations.BitXor: Token(Tokens.T_CARET); break;
                case Operations.BitAnd: Token(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG); break;
                case Operations.Equal: Token(Tokens.T_IS_EQUAL); break;
                case Operations.NotEqual: Token(Tokens.T_IS_NOT_EQUAL); break;
                case Operations.Identical: Token(Tokens.T_IS_IDENTICAL); break;
                case Operations.NotIdentical: Token(Tokens.T_IS_NOT_IDENTICAL); break;
                case Operations.LessThan: Token(Tokens.T_LT); break;
                case Operations.GreaterThan: Token(Tokens.T_GT); break;
                case Operations.LessThanOrEqual: Token(Tokens.T_IS_SMALLER_OR_EQUAL); break;
                case Operations.GreaterThanOrEqual: Token(Tokens.T_IS_GREATER_OR_EQUAL); break;
                case Operations.ShiftLeft: Token(Tokens.T_SL); break;
                case Operations.ShiftRight: Token(Tokens.T_SR); break;
                case Operations.Add: Token(Tokens.T_PLUS); break;
                case Operations.Sub: Token(Tokens.T_MINUS); break;
                case Operations.Mul: Token(Tokens.T_MUL); break;
                case Operations.Pow: Token(Tokens.T_POW); break;
                case Operations.Div: Token(Tokens.T_SLASH); break;
                case Operations.Mod: Token(Tokens.T_PERCENT); break;
                case Operations.Concat: Token(Tokens.T_DOT); break;
                case Operations.Coalesce: Token(Tokens.T_COALESCE); break;
                case Operations.Spaceship: Token(Tokens.T_SPACESHIP); break;
                // The pipe operator shares the T_PIPE token kind but passes its own text, "|>".
                case Operations.Pipe: Token(Tokens.T_PIPE, "|>"); break;
                // An operation that is not listed throws ArgumentException with the operation's
                // name.
                default: throw new ArgumentException(x.Operation.ToString());
            }
            Space();
            VisitElement(x.RightExpr);
        }

        public override void VisitUnaryEx(UnaryEx x)
        {
            // Symbol operators are written directly against their operand, as in "!$a" or "-$x".
            // Token adds a space in "- -1".
            switch (x.Operation)
            {
                case Operations.Plus: Token(Tokens.T_PLUS); break;
                case Operations.Minus: Token(Tokens.T_MINUS); break;
                case Operations.LogicNegation: Token(Tokens.T_EXCLAM); break;
                case Operations.BitNegation: Token(Tokens.T_TILDE); break;
                case Operations.AtSign: Token(Tokens.T_AT); break;
                // print and clone are words and get a space: "clone $obj".
                case Operations.Print: Token(Tokens.T_PRINT); Space(); break;
                case Operations.Clone: Token(Tokens.T_CLONE); Space(); break;
                case Operations.BoolCast: Token(Tokens.T_BOOL_CAST); break;
                case Operations.Int8Cast:
                case Operations.Int16Cast:
                case Operations.Int32Cast:
                case Operations.Int64Cast:
                case Operations.UInt8Cast:
                case Operations.UInt16Cast:
                case Operations.UInt32Cast:
                // All the integer width casts share the single integer cast token.
                case Operations.UInt64Cast: Token(Tokens.T_INT_CAST); break;
                case Operations.DoubleCast:
                case Operations.FloatCast:
                case Operations.DecimalCast: Token(Tokens.T_DOUBLE_CAST); break;
                case Operations.StringCast:
                case Operations.UnicodeCast: Token(Tokens.T_STRING_CAST); break;
                // The binary cast uses the string cast token kind but writes "(binary)".
                case Operations.BinaryCast: Token(Tokens.T_STRING_CAST, "(binary)"); break;
                case Operations.ObjectCast: Token(Tokens.T_OBJECT_CAST); break;
                case Operations.ArrayCast: Token(Tokens.T_ARRAY_CAST); break;
                case Operations.UnsetCast: Token(Tokens.T_UNSET_CAST); break;
                default: throw new ArgumentException(x.Operation.ToString());
            }

            VisitElement(x.Expr);
        }

        public override void VisitIncDecEx(IncDecEx x)
        {
            var token = x.Inc ? Tokens.T_INC : Tokens.T_DEC;
            // The operator goes before or after the variable: "++$i", "$i++".
            if (!x.Post) Token(token);
            VisitElement(x.Variable);
            if (x.Post) Token(token);
        }

        public override void VisitValueAssignEx(ValueAssignEx x)
        {
            VisitElement(x.LValue);
            Space();
            switch (x.Operation)
            {
                // Every compound assignment has spaces around its operator: "$a .= $b", "$a ??=
                // []".
                case Operations.AssignValue: Token(Tokens.T_EQ); break;
                case Operations.AssignAdd: Token(Tokens.T_PLUS_EQUAL); break;
                case Operations.AssignSub: Token(Tokens.T_MINUS_EQUAL); break;
                case Operations.AssignMul: Token(Tokens.T_MUL_EQUAL); break;
                case Operations.AssignPow: Token(Tokens.T_POW_EQUAL); break;
                case Operations.AssignDiv: Token(Tokens.T_DIV_EQUAL); break;
                case Operations.AssignMod: Token(Tokens.T_MOD_EQUAL); break;
                case Operations.AssignAnd: Token(Tokens.T_AND_EQUAL); break;
                case Operations.AssignOr: Token(Tokens.T_OR_EQUAL); break;
                case Operations.AssignXor: Token(Tokens.T_XOR_EQUAL); break;
                case Operations.AssignShiftLeft: Token(Tokens.T_SL_EQUAL); break;
                case Operations.AssignShiftRight: Token(Tokens.T_SR_EQUAL); break;
                case Operations.AssignAppend: Token(Tokens.T_CONCAT_EQUAL); break;
                case Operations.AssignCoalesce: Token(Tokens.T_COALESCEEQUAL); break;
                default: throw new ArgumentException(x.Operation.ToString());
            }
            Space();
            VisitElement(x.RValue);
        }

        public override void VisitRefAssignEx(RefAssignEx x)
        {
            VisitElement(x.LValue);
            Space();
            Token(Tokens.T_EQ);
            Space();
            // "&" is written with no space before the right side: "$a = &$b".
            Token(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG);
            VisitElement(x.RValue);
        }

        public override void VisitConcatEx(ConcatEx x)
        {
            // outside a string: the pieces joined by "."
            for (int i = 0; i < x.Expressions.Length; i++)
            {
                // The pieces are joined with spaced dots, so three pieces give "$a . $b . $c".
                if (i != 0)
                {
                    Space();
                    Token(Tokens.T_DOT);
                    Space();
                }

                VisitElement(x.Expressions[i]);
            }
        }

        public override void VisitConditionalEx(ConditionalEx x)
        {
            VisitElement(x.CondExpr);
            Space();
            Token(Tokens.T_QUESTION);
            // Without a true branch "?" and ":" stay together, giving "$a ?: $b".
            if (x.TrueExpr != null)
            {
                Space();
                VisitElement(x.TrueExpr);
                Space();
            }
            Token(Tokens.T_COLON);
            Space();
            VisitElement(x.FalseExpr);
        }

        public override void VisitEncapsedExpression(EncapsedExpression x)
        {
            switch (x)
            {
                case EncapsedExpression.StringEncapsedExpression str:
                    // Interpolated strings, commands and heredocs are written as one token by
                    // InterpolatedString.
                    InterpolatedString(str);
                    break;
                case EncapsedExpression.BracesExpression braces when braces.OpenToken == Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                    // "${name}", "${name[index]}", "${expr}"
                    Token(braces.OpenToken);
                    // A plain variable inside "${" is written as a bare name: "${name}".
                    if (x.Expression is DirectVarUse v && v.IsMemberOf == null) Name(v.VarName.Value);
                    else if (x.Expression is ItemUse item && item.Array is DirectVarUse a && a.IsMemberOf == null)
                    {
                        // An array element of a plain variable gives "${name[index]}".
                        Name(a.VarName.Value);
                        Token(Tokens.T_LBRACKET);
                        VisitElement(item.Index);
                        Token(Tokens.T_RBRACKET);
                    }
                    else if (x.Expression is IndirectVarUse indirect && indirect.IsMemberOf == null) VisitElement(indirect.VarNameEx);
                    else VisitElement(x.Expression);
                    // Each branch ends the "${" form with a closing brace.
                    Token(Tokens.T_RBRACE);
                    break;
                case EncapsedExpression.BracesExpression braces:
                    // Other brace openings, such as "{$", wrap the expression as is: "{$a->b}".
                    Token(braces.OpenToken);
                    VisitElement(x.Expression);
                    Token(Tokens.T_RBRACE);
                    break;
                default:
                    // Any other encapsed expression is an explicit parenthesized group.
                    Parenthesized(x.Expression);
                    break;
            }
        }

        /// <summary>Writes a double-quoted string, a backquoted command or a heredoc with its parts.</summary>
        void InterpolatedString(EncapsedExpression.StringEncapsedExpression x)
        {
            bool heredoc = x is EncapsedExpression.HereDocExpression;
            // A heredoc whose opening label contains a single quote, such as "<<<'EOT'", is a
            // nowdoc. Its text is not escaped.
            bool nowdoc = heredoc && x.OpenLabel != null && x.OpenLabel.IndexOf('\'') >= 0;
            // Backquoted commands use "`" as the delimiter; all other strings use the double
            // quote.
            char quote = x.OpenToken == Tokens.T_BACKQUOTE ? '`' : '"';

            var sb = new StringBuilder();
            // A heredoc starts with its stored label plus a line break, or "<<<EOT" if there is
            // none. It ends with a line break and the closing label, or "EOT".
            sb.Append(heredoc ? (x.OpenLabel ?? "<<<EOT") + "\n" : quote.ToString());

            // A heredoc passes '\0' as the quote, so quote characters in its text are not escaped.
            AppendParts(sb, x.Expression, nowdoc, heredoc ? '\0' : quote);

            sb.Append(heredoc ? "\n" + (x.CloseLabel ?? "EOT") : quote.ToString());
            // The whole string goes out as a single token. A heredoc is labeled T_START_HEREDOC;
            // other strings keep their opening token.
            Token(heredoc ? Tokens.T_START_HEREDOC : x.OpenToken, sb.ToString());
        }

        /// <summary>Appends the text and the interpolated parts of a string; <paramref name="quote"/> is <c>'\0'</c> in a heredoc.</summary>
        static void AppendParts(StringBuilder sb, Expression content, bool nowdoc, char quote)
        {
            // A ConcatEx gives one part per piece; any other content is a single part.
            var parts = content is ConcatEx concat ? concat.Expressions : new[] { content };
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                if (part is StringLiteral str)
                {
                    if (nowdoc)
                    {
                        // Nowdoc text is appended raw, since nowdocs have no escapes.
                        sb.Append(str.Value);
                    }
                    else
                    {
                        // Other text is escaped for the delimiter by AppendStringContent.
                        AppendStringContent(sb, str.Value, quote);
                    }
                }
                else
                {
                    // The literal text right after this part, if any, decides whether braces can
                    // be left out.
                    var next = i + 1 < parts.Length ? (parts[i + 1] as StringLiteral)?.Value : null;
                    // Brace expressions already carry their braces. They are produced by a
                    // separate generator instance.
                    if (part is EncapsedExpression.BracesExpression) sb.Append(GenerateInner(part));
                    else if (IsSimpleInterpolation(part, next)) sb.Append(GenerateSimpleInterpolation(part));
                    // other expressions are written in braces, which reads the same in any context
                    else sb.Append('{').Append(GenerateInner(part)).Append('}');
                }
            }
        }

        /// <summary>
        /// Whether a part of a string can be written without braces (<c>$a</c>, <c>$a[0]</c>, <c>$a[key]</c>, <c>$a[$i]</c>, <c>$a-&gt;b</c>)
        /// and reads the same followed by the text <paramref name="next"/>.
        /// </summary>
        static bool IsSimpleInterpolation(Expression part, string next)
        {
            // Only a variable that is not a property access counts as simple.
            static bool IsSimpleVar(Expression e) => e is DirectVarUse v && v.IsMemberOf == null;
            // Non-ASCII characters count as name characters, as they can in PHP identifiers.
            static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c >= 0x80;

            // Text starting with a name character would extend the name: "$a" followed by "bc"
            // reads as "$abc".
            bool nameFollows = !string.IsNullOrEmpty(next) && IsNameChar(next[0]);

            if (IsSimpleVar(part))
            {
                // "$a" followed by a name, "[" or "->" would take them in
                return !nameFollows && !(next != null && (next.StartsWith("[") || next.StartsWith("->") || next.StartsWith("?->")));
            }

            // A property of a simple variable, "$a->b", is written without braces unless a name
            // character follows.
            if (part is DirectVarUse field && IsSimpleVar(field.IsMemberOf))
            {
                return !nameFollows;
            }

            if (part is ItemUse item && IsSimpleVar(item.Array))
            {
                // Index forms allowed without braces: a non-negative integer "$a[0]", a simple
                // variable "$a[$i]", or a key made of name characters that does not start with a
                // digit, "$a[key]". "$a[-1]" or key "my-key" get braces.
                return item.Index is LongIntLiteral l && l.Value >= 0
                    || IsSimpleVar(item.Index)
                    || item.Index is StringLiteral key && key.Value.Length != 0 && !char.IsDigit(key.Value[0]) && key.Value.All(IsNameChar);
            }

            // All other expressions are written in braces.
            return false;
        }

        /// <summary>Code of a part written without braces; an item's key is unquoted in a string.</summary>
        static string GenerateSimpleInterpolation(Expression part)
            => part is ItemUse item && item.Index is StringLiteral key ? GenerateInner(item.Array) + "[" + key.Value + "]" : GenerateInner(part);

        /// <summary>Escapes the text of a string part; <paramref name="quote"/> is <c>'\0'</c> in a heredoc, where quotes stay as they are.</summary>
        static void AppendStringContent(StringBuilder sb, string value, char quote)
        {
            if (quote == '"')
            {
                // Inside double quotes, escaping is done by StringGenerator.
                StringGenerator.AppendAsPhpDoubleQuotedString(sb, value);
                return;
            }

            // In heredocs and commands each character is handled alone. A quote is escaped only
            // when it matches the delimiter; in a command "`" becomes "\`" while '"' stays.
            foreach (var c in value ?? string.Empty)
            {
                if (c == '"' || c == '`') sb.Append(c == quote ? "\\" + c : c.ToString());
                else StringGenerator.AppendAsPhpDoubleQuotedString(sb, c.ToString());
            }
        }

        /// <summary>Code of an element written by a generator of its own.</summary>
        static string GenerateInner(ILangElement element)
        {
            // A fresh generator has its own last-token state. The returned text is added to the
            // enclosing string token and never goes through this generator's Output.
            var sb = new StringBuilder();
            new StringBuilderGenerator(sb).VisitElement(element);
            return sb.ToString();
        }

        /// <summary>
        /// The smallest possible subclass: every token, whitespace included, is appended to the
        /// builder.
        /// </summary>
        sealed class StringBuilderGenerator : CodeGenerator
        {
            readonly StringBuilder _sb;

            public StringBuilderGenerator(StringBuilder sb)
            {
                _sb = sb;
            }

            protected override void Output(Tokens token, string value) => _sb.Append(value);
        }

        public override void VisitNewEx(NewEx x)
        {
            Token(Tokens.T_NEW);
            Space();
            // An anonymous class is written as "new #[A] readonly class(1) extends B {...}".
            // Arguments appear only when present, so there is no "new class() {".
            if (x.ClassNameRef is AnonymousTypeRef anonymous)
            {
                Attributes(anonymous.TypeDeclaration);
                Modifiers(anonymous.TypeDeclaration.MemberAttributes & PhpMemberAttributes.ReadOnly, false);
                Token(Tokens.T_CLASS);
                if (!x.CallSignature.IsEmpty) CallSignature(x.CallSignature);
                VisitElement(anonymous.TypeDeclaration);
            }
            else
            {
                VisitElement(x.ClassNameRef);
                // A named class always gets parentheses, even without arguments: "new Foo()".
                CallSignature(x.CallSignature);
            }
        }

        public override void VisitInstanceOfEx(InstanceOfEx x)
        {
            VisitElement(x.Expression);
            Space();
            // For example, "$a instanceof Foo".
            Token(Tokens.T_INSTANCEOF);
            Space();
            VisitElement(x.ClassNameRef);
        }

        public override void VisitIssetEx(IssetEx x)
        {
            Token(Tokens.T_ISSET);
            Token(Tokens.T_LPAREN);
            // No space before the parenthesis: "isset($a, $b)".
            CommaList(x.VarList);
            Token(Tokens.T_RPAREN);
        }

        public override void VisitEmptyEx(EmptyEx x)
        {
            Token(Tokens.T_EMPTY);
            // For example, "empty($a)".
            Parenthesized(x.Expression);
        }

        public override void VisitExitEx(ExitEx x)
        {
            Token(Tokens.T_EXIT);
            // A bare "exit" is written when there is no expression; otherwise "exit($code)".
            if (x.ResulExpr != null)
            {
                Parenthesized(x.ResulExpr);
            }
        }

        public override void VisitEvalEx(EvalEx x)
        {
            Token(Tokens.T_EVAL);
            Parenthesized(x.Code);
        }

        public override void VisitIncludingEx(IncludingEx x)
        {
            switch (x.InclusionType)
            {
                case InclusionTypes.Include: Token(Tokens.T_INCLUDE); break;
                case InclusionTypes.IncludeOnce: Token(Tokens.T_INCLUDE_ONCE); break;
                case InclusionTypes.Require: Token(Tokens.T_REQUIRE); break;
                // Any inclusion type other than the three listed becomes require_once.
                default: Token(Tokens.T_REQUIRE_ONCE); break;
            }

            Space();
            VisitElement(x.Target);
        }

        public override void VisitShellEx(ShellEx x)
        {
            // A command that is an interpolated string takes the string path. Otherwise a
            // backquoted token is built from its parts with "`" as the delimiter.
            if (x.Command is EncapsedExpression.StringEncapsedExpression str)
            {
                InterpolatedString(str);
            }
            else
            {
                // the command as text and parts
                var sb = new StringBuilder("`");
                AppendParts(sb, x.Command, false, '`');
                Token(Tokens.T_BACKQUOTE, sb.Append('`').ToString());
            }
        }

        public override void VisitYieldEx(YieldEx x)
        {
            Token(Tokens.T_YIELD);
            // Possible results: "yield", "yield $v", or "yield $k => $v".
            if (x.KeyExpr != null)
            {
                Space();
                VisitElement(x.KeyExpr);
                Space();
                Token(Tokens.T_DOUBLE_ARROW);
            }

            if (x.ValueExpr != null)
            {
                Space();
                VisitElement(x.ValueExpr);
            }
        }

        public override void VisitYieldFromEx(YieldFromEx x)
        {
            // For example, "yield from gen()".
            Token(Tokens.T_YIELD_FROM);
            Space();
            VisitElement(x.ValueExpr);
        }

        public override void VisitThrowEx(ThrowEx x)
        {
            // A throw expression has no semicolon, unlike the throw statement.
            Token(Tokens.T_THROW);
            Space();
            VisitElement(x.Expression);
        }

        public override void VisitMatchEx(MatchEx x)
        {
            Token(Tokens.T_MATCH);
            Space();
            Parenthesized(x.MatchValue);
            Space();
            Token(Tokens.T_LBRACE);
            // Each arm goes on its own line followed by a comma, the last one included: "match
            // ($x) {", then "1, 2 => 'a',", then "default => 'b',", then "}".
            for (int i = 0; i < x.MatchItems.Length; i++)
            {
                NewLine();
                VisitElement(x.MatchItems[i]);
                Token(Tokens.T_COMMA);
            }
            NewLine();
            Token(Tokens.T_RBRACE);
        }

        public override void VisitMatchItem(MatchArm x)
        {
            if (x.IsDefault)
            {
                Token(Tokens.T_DEFAULT);
            }
            else
            {
                // Arm conditions are separated by commas, and a default arm writes "default"
                // instead.
                CommaList(x.ConditionList);
            }

            Space();
            Token(Tokens.T_DOUBLE_ARROW);
            Space();
            VisitElement(x.Expression);
        }

        /// <summary>
        /// Arrow functions pass their expression as the body, and only their Static bit is kept.
        /// UseParams supply the closure's use list.
        /// </summary>
        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x) =>
            VisitRoutineDecl(x, x.Signature, x is ArrowFunctionExpr ? (LangElement)x.Expression : x.Body, default(NameRef), x.ReturnType, x.Modifiers & PhpMemberAttributes.Static, x.UseParams);

        #endregion

        #region Type references

        /// <summary>
        /// Class types are written as qualified names, with a leading "\" when fully qualified.
        /// </summary>
        public override void VisitClassTypeRef(ClassTypeRef x) => VisitQualifiedName(x.ClassName);

        /// <summary>
        /// The name of the primitive type is written as a bare identifier.
        /// </summary>
        public override void VisitPrimitiveTypeRef(PrimitiveTypeRef x) => Name(x.PrimitiveTypeName.ToString());

        public override void VisitReservedTypeRef(ReservedTypeRef x)
        {
            // static uses its keyword token; other reserved types are written by their enum name.
            if (x.Type == ReservedTypeRef.ReservedType.@static) Token(Tokens.T_STATIC);
            else Name(x.Type.ToString());
        }

        public override void VisitNullableTypeRef(NullableTypeRef x)
        {
            // For example, "?int".
            Token(Tokens.T_QUESTION);
            VisitElement(x.TargetType);
        }

        public override void VisitMultipleTypeRef(MultipleTypeRef x)
        {
            for (int i = 0; i < x.MultipleTypes.Count; i++)
            {
                // Union members are joined with "|" and no spaces: "A|B|null".
                if (i != 0) Token(Tokens.T_PIPE);

                // an intersection in a union is parenthesized: (A&B)|null
                if (x.MultipleTypes[i] is IntersectionTypeRef) Parenthesized(x.MultipleTypes[i]);
                else VisitElement(x.MultipleTypes[i]);
            }
        }

        /// <summary>
        /// Intersection members are joined with "&amp;": "A&amp;B". Inside a union they are
        /// parenthesized, as in "(A&amp;B)|null".
        /// </summary>
        public override void VisitIntersectionTypeRef(IntersectionTypeRef x)
        {
            for (int i = 0; i < x.MultipleTypes.Count; i++)
            {
                if (i != 0) Token(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG);
                VisitElement(x.MultipleTypes[i]);
            }
        }

        public override void VisitTranslatedTypeRef(TranslatedTypeRef x) => VisitQualifiedName(x.ClassName);

        /// <summary>
        /// Generic parameters are listed with commas inside angle brackets: "Collection&lt;int,
        /// User&gt;".
        /// </summary>
        public override void VisitGenericTypeRef(GenericTypeRef x)
        {
            VisitElement(x.TargetType);
            Token(Tokens.T_LT);
            CommaList(x.GenericParams);
            Token(Tokens.T_GT);
        }

        /// <summary>
        /// The class keyword, then the declaration's extends and implements parts and body.
        /// </summary>
        public override void VisitAnonymousTypeRef(AnonymousTypeRef x)
        {
            Token(Tokens.T_CLASS);
            VisitElement(x.TypeDeclaration);
        }

        /// <summary>
        /// An indirect type, as in "new $class", is written through its variable.
        /// </summary>
        public override void VisitIndirectTypeRef(IndirectTypeRef x) => VisitElement(x.ClassNameVar);

        #endregion
    }
}
