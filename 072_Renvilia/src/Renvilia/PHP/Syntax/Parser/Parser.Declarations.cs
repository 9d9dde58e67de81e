/*
 * Parses PHP declarations by recursive descent: attribute groups, types, functions, parameters,
 * classes, interfaces, traits and enums, their members, property hooks, trait use blocks and
 * anonymous classes. Each method reads from the current token through Kind, Current, Peek, Accept,
 * Expect and Next, and builds its nodes through _factory. Doc comments and attributes are attached
 * to each node after it is built. _conditionalDepth is shared state: it rises around every
 * function, method and hook body, is reset to 0 inside a type body, and marks a function or type
 * as conditional when it is nonzero. ParseTypeBody catches a SyntaxErrorException for each member
 * and calls Recover from the member's start position, so one bad member does not end the class.
 */
using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    partial class Parser
    {
        #region Attributes

        /// <summary><c>#[A, B(args)] #[C]</c></summary>
        List<LangElement> ParseAttributes()
        {
            // Stays empty if the current token is not #[. Callers test for T_ATTRIBUTE first and
            // pass null rather than an empty list when there are no attributes.
            var groups = new List<LangElement>();
            while (Kind == Tokens.T_ATTRIBUTE)
            {
                // Next consumes the #[ and returns it; the group's span starts at that token.
                var start = Next().Span.Start;
                var attributes = new List<LangElement>();
                // A trailing comma, as in #[A, B,], simply ends at the ] check. #[] gives a group
                // with no attributes.
                while (Kind != Tokens.T_RBRACKET)
                {
                    var attrStart = Current.Span.Start;
                    var name = ClassTypeReference(ExpectName());
                    // An attribute written without parentheses gets an empty argument list whose
                    // span is Span.Invalid.
                    var signature = Kind == Tokens.T_LPAREN ? ParseArguments() : new CallSignature(EmptyArray<ActualParam>.Instance, Span.Invalid);
                    attributes.Add(_factory.Attribute(SpanFrom(attrStart), name, signature));
                    // Without a comma the group must end here, so the ] check below handles any
                    // other token.
                    if (!Accept(Tokens.T_COMMA))
                    {
                        break;
                    }
                }

                Expect(Tokens.T_RBRACKET, "']'");
                groups.Add(_factory.AttributeGroup(SpanFrom(start), attributes));
            }

            return groups;
        }

        /// <summary>
        /// Does nothing when the list is null or empty, or when element is null. Each group is cast
        /// to IAttributeGroup before it is attached.
        /// </summary>
        static void SetAttributes(LangElement element, List<LangElement> attributes)
        {
            if (attributes != null && attributes.Count != 0 && element != null)
            {
                element.SetAttributes(attributes.ConvertAll(a => (IAttributeGroup)a));
            }
        }

        #endregion

        #region Types

        /// <summary>
        /// A type: <c>?T</c>, <c>A|B</c>, <c>A&amp;B</c>, <c>(A&amp;B)|null</c>.
        /// </summary>
        TypeRef ParseType()
        {
            // A leading ? wraps exactly one single type and returns at once. The union and
            // intersection checks below do not apply to it.
            var start = Current.Span.Start;
            if (Accept(Tokens.T_QUESTION))
            {
                var t = ParseSingleType();
                return _factory.NullableTypeReference(SpanFrom(start), t);
            }

            var first = ParseSingleType();
            // Union types collect every |-separated single type into one list. A|(B&C)|null gives
            // three entries, the middle one being the parenthesised intersection.
            if (Kind == Tokens.T_PIPE)
            {
                var types = new List<TypeRef> { first };
                while (Accept(Tokens.T_PIPE))
                {
                    types.Add(ParseSingleType());
                }

                return _factory.TypeReference(SpanFrom(start), types);
            }

            // An & counts as an intersection only when it is followed by neither ... nor a
            // variable. In a parameter, A&B $x reads as an intersection, but A &$x and A &...$x
            // return A and leave the & to ParseParameter as the by-reference mark.
            if (Kind == Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG && Peek() != Tokens.T_ELLIPSIS && Peek() != Tokens.T_VARIABLE)
            {
                var types = new List<TypeRef> { first };
                while (Kind == Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG && Peek() != Tokens.T_ELLIPSIS && Peek() != Tokens.T_VARIABLE)
                {
                    Next();
                    types.Add(ParseSingleType());
                }

                return _factory.IntersectionTypeReference(SpanFrom(start), types);
            }

            return first;
        }

        TypeRef ParseSingleType()
        {
            var start = Current.Span.Start;
            // A parenthesised DNF group such as (A&B) accepts either ampersand token between its
            // parts. It becomes one IntersectionTypeReference whose span includes the parentheses.
            if (Accept(Tokens.T_LPAREN))
            {
                // DNF: (A&B)
                var types = new List<TypeRef> { ParseSingleType() };
                while (Kind == Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG || Kind == Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG)
                {
                    Next();
                    types.Add(ParseSingleType());
                }

                Expect(Tokens.T_RPAREN, "')'");
                return _factory.IntersectionTypeReference(SpanFrom(start), types);
            }

            // null, true and false are accepted as types only when IsIdentifier agrees for the
            // current token. Any other start throws the exception that Unexpected returns.
            if (IsName(Kind) || Kind == Tokens.T_ARRAY || Kind == Tokens.T_CALLABLE || Kind == Tokens.T_STATIC || IsIdentifier(Current) && (Kind == Tokens.T_NULL || Kind == Tokens.T_TRUE || Kind == Tokens.T_FALSE))
            {
                return TypeHintReference(Next());
            }

            throw Unexpected("type");
        }

        /// <summary>Whether the current token starts a type.</summary>
        bool IsTypeStart => IsName(Kind) || Kind == Tokens.T_ARRAY || Kind == Tokens.T_CALLABLE || Kind == Tokens.T_STATIC || Kind == Tokens.T_QUESTION || Kind == Tokens.T_LPAREN
            || Kind == Tokens.T_NULL || Kind == Tokens.T_TRUE || Kind == Tokens.T_FALSE;

        #endregion

        #region Functions

        /// <summary>
        /// start comes from the caller, so the function's span covers any attributes and doc
        /// comment before the function keyword.
        /// </summary>
        Statement ParseFunctionDecl(int start, IDocBlock doc, List<LangElement> attributes)
        {
            Next(); // function
            // Either ampersand token marks a function that returns by reference.
            bool byRef = Accept(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG) || Accept(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG);
            var name = ExpectIdentifier();
            var (parameters, paramsSpan) = ParseParameters(false);
            var returnType = ParseReturnType();

            // Raising the depth around the body makes any function or class declared inside it
            // conditional. The finally block restores the depth even when parsing the body throws.
            _conditionalDepth++;
            BlockStmt body;
            try
            {
                body = ParseBlock();
            }
            finally
            {
                _conditionalDepth--;
            }

            // The conditional flag is computed after the depth has been restored, so it reflects
            // the enclosing context. At top level the depth is 0 and the flag is false; for a
            // function declared in another function's body it is 1 and the flag is true.
            var fn = (FunctionDecl)_factory.Function(SpanFrom(start), _conditionalDepth != 0, byRef, PhpMemberAttributes.Public | PhpMemberAttributes.Static, returnType, new Name(name.Text), name.Span, null, parameters, paramsSpan, body);
            SetDocComment(fn, doc);
            SetAttributes(fn, attributes);
            // Every function declaration, nested or not, is also recorded in _namespaceMembers.
            _namespaceMembers.Add(fn);
            return fn;
        }

        /// <summary>
        /// Returns null when there is no ':' after the parameter list.
        /// </summary>
        TypeRef ParseReturnType()
        {
            if (Accept(Tokens.T_COLON))
            {
                return ParseType();
            }

            return null;
        }

        /// <summary><c>(params)</c></summary>
        (FormalParam[], Span) ParseParameters(bool constructor)
        {
            // The span runs from ( through ). A trailing comma, as in (a, ), ends the loop at the
            // ) check, the same way attribute lists do.
            var start = Expect(Tokens.T_LPAREN, "'('").Span.Start;
            var list = new List<FormalParam>();
            while (Kind != Tokens.T_RPAREN)
            {
                list.Add(ParseParameter());
                if (!Accept(Tokens.T_COMMA))
                {
                    break;
                }
            }

            Expect(Tokens.T_RPAREN, "')'");
            return (list.ToArray(), SpanFrom(start));
        }

        /// <summary>
        /// The span starts at the first token of the parameter, before any attributes.
        /// </summary>
        FormalParam ParseParameter()
        {
            var start = Current.Span.Start;
            // A doc comment is looked up first before the attributes. If none is found there and
            // there are attributes, it is looked up again after them, so a comment between #[...]
            // and the parameter is also found.
            var doc = TakeDocComment(_pos);
            var attributes = Kind == Tokens.T_ATTRIBUTE ? ParseAttributes() : null;
            if (doc == null && attributes != null)
            {
                doc = TakeDocComment(_pos);
            }

            // Visibility or readonly before a parameter makes it a promoted constructor property.
            // hasModifiers drives the IsConstructorProperty flag set further down.
            var promotion = ParseModifiers(out bool hasModifiers);
            TypeRef type = null;
            if (IsTypeStart)
            {
                type = ParseType();
            }

            var flags = FormalParam.Flags.Default;
            // The by-reference mark must come before the variadic mark, so &...$args sets both
            // flags.
            if (Accept(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG) || Accept(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG))
            {
                flags |= FormalParam.Flags.IsReference;
            }

            if (Accept(Tokens.T_ELLIPSIS))
            {
                flags |= FormalParam.Flags.IsVariadic;
            }

            var v = Expect(Tokens.T_VARIABLE, "variable");
            LangElement init = null;
            if (Accept(Tokens.T_EQ))
            {
                init = ParseExpression();
            }

            List<PropertyHookDecl> hooks = null;
            // Property hooks on a promoted parameter come after its default value.
            if (Kind == Tokens.T_LBRACE)
            {
                hooks = ParsePropertyHooks();
            }

            if (hasModifiers)
            {
                flags |= FormalParam.Flags.IsConstructorProperty;
            }

            var p = _factory.Parameter(SpanFrom(start), new VariableNameRef(v.Span, VarName(v)), type, flags, init, promotion, hooks);
            SetDocComment(p, doc);
            SetAttributes(p, attributes);
            return p;
        }

        #endregion

        #region Types declarations

        /// <summary>Modifiers of a member, a class, or a promoted parameter.</summary>
        PhpMemberAttributes ParseModifiers(out bool any)
        {
            // Collects modifier tokens until the first token that is not a modifier, and leaves
            // that token unconsumed. any reports whether at least one modifier was consumed.
            var attrs = PhpMemberAttributes.None;
            any = false;
            bool visibility = false;
            for (; ; )
            {
                // A second visibility keyword is reported, but it still replaces the first one
                // through the mask. For public private, the result is Private plus an error.
                if ((Kind == Tokens.T_PUBLIC || Kind == Tokens.T_PROTECTED || Kind == Tokens.T_PRIVATE) && visibility)
                {
                    ReportError(Current.Span, Errors.Errors.MultipleVisibilityModifiers);
                }

                switch (Kind)
                {
                    case Tokens.T_PUBLIC: attrs = (attrs & ~PhpMemberAttributes.VisibilityMask) | PhpMemberAttributes.Public; visibility = true; break;
                    case Tokens.T_PROTECTED: attrs = (attrs & ~PhpMemberAttributes.VisibilityMask) | PhpMemberAttributes.Protected; visibility = true; break;
                    case Tokens.T_PRIVATE: attrs = (attrs & ~PhpMemberAttributes.VisibilityMask) | PhpMemberAttributes.Private; visibility = true; break;
                    case Tokens.T_STATIC: attrs |= PhpMemberAttributes.Static; break;
                    case Tokens.T_ABSTRACT: attrs |= PhpMemberAttributes.Abstract; break;
                    case Tokens.T_FINAL: attrs |= PhpMemberAttributes.Final; break;
                    case Tokens.T_READONLY: attrs |= PhpMemberAttributes.ReadOnly; break;
                    // var is consumed and sets any, but adds no flag.
                    case Tokens.T_VAR: break;
                    // The write-visibility tokens are consumed and set any, but are not recorded
                    // in the returned flags.
                    case Tokens.T_PUBLIC_SET:
                    case Tokens.T_PROTECTED_SET:
                    case Tokens.T_PRIVATE_SET:
                        // asymmetric visibility of writes, the read visibility stays
                        break;
                    default:
                        return attrs;
                }

                if (Kind == Tokens.T_STATIC && (Peek() == Tokens.T_DOUBLE_COLON || Peek() == Tokens.T_FUNCTION || Peek() == Tokens.T_FN) && !any)
                {
                    return attrs;
                }

                // any is set only once a token has actually been consumed.
                any = true;
                Next();

                // private(set) written as tokens
                if (Kind == Tokens.T_LPAREN && IsContextual("set", 1) && Peek(2) == Tokens.T_RPAREN)
                {
                    // Skips the (, set and ) that follow a visibility keyword when private(set)
                    // comes through as separate tokens.
                    Next(); Next(); Next();
                }
            }
        }

        /// <summary>
        /// start covers the attributes and doc comment. The heading span, taken from headingStart,
        /// begins at the first modifier and ends after the implements list.
        /// </summary>
        Statement ParseTypeDecl(int start, IDocBlock doc, List<LangElement> attributes)
        {
            // the heading starts at the first modifier, after the attributes
            var headingStart = Current.Span.Start;
            var modifiers = ParseModifiers(out _);

            PhpMemberAttributes kind;
            // class adds no kind flag. interface, trait and enum each add their flag, which is
            // combined with the modifiers when the node is built.
            if (Accept(Tokens.T_CLASS)) kind = PhpMemberAttributes.None;
            else if (Accept(Tokens.T_INTERFACE)) kind = PhpMemberAttributes.Interface;
            else if (Accept(Tokens.T_TRAIT)) kind = PhpMemberAttributes.Trait;
            else if (Accept(Tokens.T_ENUM) || IsContextual("enum") && Next().Kind == Tokens.T_STRING) kind = PhpMemberAttributes.Enum;
            else throw Unexpected("'class'");

            // The declared name must be an identifier.
            var name = ExpectIdentifier();

            TypeRef backingType = null;
            // Only an enum may have a backing type, written after a colon, as in enum Suit:
            // string.
            if (kind == PhpMemberAttributes.Enum && Accept(Tokens.T_COLON))
            {
                backingType = ParseType();
            }

            // For an interface, the names after extends go into the implements list.
            var (baseClass, implements) = ParseTypeHeading(kind == PhpMemberAttributes.Interface);
            var headingSpan = SpanFrom(headingStart);

            var (members, bodySpan) = ParseTypeBody();

            // As with functions, the type is conditional when it is declared inside a function
            // body, and it is also recorded in _namespaceMembers.
            var type = (TypeDecl)_factory.Type(SpanFrom(start), headingSpan, _conditionalDepth != 0, modifiers | kind, new Name(name.Text), name.Span, null, baseClass, implements, members, bodySpan);
            SetDocComment(type, doc);
            SetAttributes(type, attributes);
            // The backing type is set after the node is built; it stays null for anything that is
            // not an enum.
            type.SetEnumBackingType(backingType);
            _namespaceMembers.Add(type);
            return type;
        }

        (INamedTypeRef, INamedTypeRef[]) ParseTypeHeading(bool isInterface)
        {
            // A class takes at most one base class. An interface's extends takes a comma-separated
            // list. Both may then have an implements list; with no names, an empty array is
            // returned.
            INamedTypeRef baseClass = null;
            var implements = new List<INamedTypeRef>();
            if (Accept(Tokens.T_EXTENDS))
            {
                if (isInterface)
                {
                    do
                    {
                        implements.Add(NamedType(ClassTypeReference(ExpectName())));
                    }
                    while (Accept(Tokens.T_COMMA));
                }
                else
                {
                    baseClass = NamedType(ClassTypeReference(ExpectName()));
                }
            }

            if (Accept(Tokens.T_IMPLEMENTS))
            {
                do
                {
                    implements.Add(NamedType(ClassTypeReference(ExpectName())));
                }
                while (Accept(Tokens.T_COMMA));
            }

            return (baseClass, implements.ToArray());
        }

        /// <summary>
        /// self, parent or static give a TypeRef that is not an INamedTypeRef. An error is reported
        /// and a ClassTypeRef named after the type's string form is put in its place, so parsing
        /// can go on.
        /// </summary>
        INamedTypeRef NamedType(TypeRef t)
        {
            if (t is INamedTypeRef named)
            {
                return named;
            }

            // self/parent/static cannot be extended or implemented
            ReportError(t.Span, $"cannot use '{t}' as class name as it is reserved");
            return new ClassTypeRef(t.Span, new QualifiedName(new Name(t.ToString())));
        }

        (List<LangElement>, Span) ParseTypeBody()
        {
            // The depth is reset to 0 while members are parsed, so conditionality inside the class
            // starts again from member bodies. The finally block puts the outer depth back even
            // when the body throws.
            var bodyStart = Expect(Tokens.T_LBRACE, "'{'").Span.Start;
            var members = new List<LangElement>();
            var outerDepth = _conditionalDepth;
            _conditionalDepth = 0;
            try
            {
                // The loop also stops at EOF, so an unclosed class ends at the end of the text.
                while (Kind != Tokens.T_RBRACE && Kind != Tokens.EOF)
                {
                    // The position before each member is saved so that, after a syntax error in
                    // that member, Recover can resume from it and the loop can try the next
                    // member.
                    var startPos = _pos;
                    try
                    {
                        var member = ParseMember();
                        if (member != null)
                        {
                            members.Add(member);
                        }
                    }
                    catch (SyntaxErrorException)
                    {
                        Recover(startPos);
                    }
                }
            }
            finally
            {
                _conditionalDepth = outerDepth;
            }

            ExpectClosingBrace();
            return (members, SpanFrom(bodyStart));
        }

        /// <summary>
        /// Doc comments and attributes are looked up in the same order as for parameters, and both
        /// are attached to whatever member is built.
        /// </summary>
        LangElement ParseMember()
        {
            var start = Current.Span.Start;
            var doc = TakeDocComment(_pos);
            var attributes = Kind == Tokens.T_ATTRIBUTE ? ParseAttributes() : null;
            if (doc == null && attributes != null)
            {
                doc = TakeDocComment(_pos);
            }

            LangElement member;

            // use inside a type body declares trait use, not a namespace import.
            if (Kind == Tokens.T_USE)
            {
                member = ParseTraitsUse();
            }
            else if (Kind == Tokens.T_CASE)
            {
                // An enum case name has no $, but it is stored in a VariableNameRef built from the
                // name's text, with an optional value after '='.
                Next();
                var name = ExpectIdentifier();
                LangElement value = null;
                if (Accept(Tokens.T_EQ))
                {
                    value = ParseExpression();
                }

                ExpectSemicolon();
                member = _factory.EnumCase(SpanFrom(start), new VariableNameRef(name.Span, name.Text), value);
            }
            else
            {
                var modifiers = ParseModifiers(out _);
                if (Accept(Tokens.T_CONST))
                {
                    TypeRef type = null;
                    // A constant type is parsed only when the tokens do not read NAME '='. In
                    // const int X = 1, int is the type; in const X = 1, X is followed by '=' and
                    // is taken as the name.
                    if (IsTypeStart && !(IsIdentifier(Current) && Peek() == Tokens.T_EQ))
                    {
                        type = ParseType();
                    }

                    var decls = new List<LangElement>();
                    do
                    {
                        var name = ExpectIdentifier();
                        Expect(Tokens.T_EQ, "'='");
                        var value = ParseExpression();
                        // Each constant's span starts at its own name. The list's span, given on
                        // DeclList, starts at the member's start.
                        decls.Add(_factory.ClassConstDecl(SpanFrom(name.Span.Start), new VariableNameRef(name.Span, name.Text), value));
                    }
                    while (Accept(Tokens.T_COMMA));
                    ExpectSemicolon();
                    // The Const flag is added to the modifiers so the list is marked as constants.
                    member = _factory.DeclList(SpanFrom(start), modifiers | PhpMemberAttributes.Const, decls, type);
                }
                else if (Accept(Tokens.T_FUNCTION))
                {
                    bool byRef = Accept(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG) || Accept(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG);
                    var name = ExpectIdentifier();
                    var (parameters, paramsSpan) = ParseParameters(true);
                    var returnType = ParseReturnType();
                    LangElement body = null;
                    // A body is parsed only after '{'. Otherwise a ';' must follow, as for
                    // abstract or interface methods, and the body stays null.
                    if (Kind == Tokens.T_LBRACE)
                    {
                        _conditionalDepth++;
                        try
                        {
                            body = ParseBlock();
                        }
                        finally
                        {
                            _conditionalDepth--;
                        }
                    }
                    else
                    {
                        ExpectSemicolon();
                    }

                    // When there is no return type, its span is Span.Invalid.
                    member = _factory.Method(SpanFrom(start), byRef, modifiers, returnType, returnType?.Span ?? Span.Invalid, name.Text, name.Span, null, parameters, paramsSpan, null, body);
                }
                else
                {
                    // properties
                    TypeRef type = null;
                    // Any token other than a variable is taken as the start of the property's
                    // type.
                    if (Kind != Tokens.T_VARIABLE)
                    {
                        type = ParseType();
                    }

                    var first = Expect(Tokens.T_VARIABLE, "variable");
                    LangElement init = null;
                    if (Accept(Tokens.T_EQ))
                    {
                        init = ParseExpression();
                    }

                    // Hooks after the first variable make a single PropertyDecl, with no further
                    // comma-separated variables.
                    if (Kind == Tokens.T_LBRACE)
                    {
                        var hooks = ParsePropertyHooks();
                        member = _factory.PropertyDecl(SpanFrom(start), modifiers, new VariableNameRef(first.Span, VarName(first)), type, init, hooks);
                    }
                    else
                    {
                        // Without hooks, comma-separated properties each get their own FieldDecl
                        // and optional initialiser, all sharing one DeclList, modifiers and type.
                        // public int $a = 1, $b; gives two FieldDecls.
                        var fields = new List<LangElement> { _factory.FieldDecl(SpanFrom(first.Span.Start), new VariableNameRef(first.Span, VarName(first)), init) };
                        while (Accept(Tokens.T_COMMA))
                        {
                            var v = Expect(Tokens.T_VARIABLE, "variable");
                            LangElement vinit = null;
                            if (Accept(Tokens.T_EQ))
                            {
                                vinit = ParseExpression();
                            }

                            fields.Add(_factory.FieldDecl(SpanFrom(v.Span.Start), new VariableNameRef(v.Span, VarName(v)), vinit));
                        }

                        ExpectSemicolon();
                        member = _factory.DeclList(SpanFrom(start), modifiers, fields, type);
                    }
                }
            }

            SetDocComment(member, doc);
            SetAttributes(member, attributes);
            return member;
        }

        /// <summary><c>{ get { } set(T $value) =&gt; expr; }</c></summary>
        List<PropertyHookDecl> ParsePropertyHooks()
        {
            // Each hook reads, in order: a doc comment, attributes, modifiers, an optional &, a
            // name such as get or set, and optional parameters.
            Expect(Tokens.T_LBRACE, "'{'");
            var hooks = new List<PropertyHookDecl>();
            while (Kind != Tokens.T_RBRACE && Kind != Tokens.EOF)
            {
                var start = Current.Span.Start;
                var doc = TakeDocComment(_pos);
                var attributes = Kind == Tokens.T_ATTRIBUTE ? ParseAttributes() : null;
                var modifiers = ParseModifiers(out _);
                bool byRef = Accept(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG) || Accept(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG);
                var name = ExpectIdentifier();
                FormalParam[] parameters = EmptyArray<FormalParam>.Instance;
                Span paramsSpan = Span.Invalid;
                // Parameters are parsed only after '(', as in set(T $value). Without them the
                // array is empty and the span is Span.Invalid.
                if (Kind == Tokens.T_LPAREN)
                {
                    (parameters, paramsSpan) = ParseParameters(false);
                }

                LangElement body = null;
                // The depth is raised around the hook body for the same reason as in function
                // bodies, and restored by the finally block.
                _conditionalDepth++;
                try
                {
                    if (Kind == Tokens.T_LBRACE)
                    {
                        body = ParseBlock();
                    }
                    else if (Kind == Tokens.T_DOUBLE_ARROW)
                    {
                        // The => form wraps the expression in an ExpressionStmt whose span covers
                        // only the expression, and a ';' must follow it.
                        Next();
                        var exprStart = Current.Span.Start;
                        var expr = ParseExpression();
                        body = _factory.ExpressionStmt(SpanFrom(exprStart), expr);
                        ExpectSemicolon();
                    }
                    else
                    {
                        // A hook without a body, as in get;, keeps a null body.
                        ExpectSemicolon();
                    }
                }
                finally
                {
                    _conditionalDepth--;
                }

                var hook = _factory.PropertyHook(SpanFrom(start), modifiers, new NameRef(name.Span, name.Text), byRef, parameters, paramsSpan, body);
                SetDocComment(hook, doc);
                SetAttributes(hook, attributes);
                hooks.Add(hook);
            }

            Expect(Tokens.T_RBRACE, "'}'");
            return hooks;
        }

        /// <summary><c>use A, B { A::foo insteadof B; B::foo as protected bar; }</c></summary>
        LangElement ParseTraitsUse()
        {
            // Next consumes use; its start begins the TraitUse span.
            var start = Next().Span.Start; // use
            var traits = new List<TypeRef>();
            do
            {
                traits.Add(ClassTypeReference(ExpectName()));
            }
            while (Accept(Tokens.T_COMMA));

            LangElement block = null;
            // The adaptation block is optional; without it the statement ends with ';'.
            if (Kind == Tokens.T_LBRACE)
            {
                var blockStart = Next().Span.Start;
                var adaptations = new List<LangElement>();
                while (Kind != Tokens.T_RBRACE && Kind != Tokens.EOF)
                {
                    var aStart = Current.Span.Start;
                    TypeRef trait = null;
                    Token member;
                    // A name followed by :: names the trait, as in A::foo. A bare method name
                    // leaves the trait null.
                    if (IsName(Kind) && Peek() == Tokens.T_DOUBLE_COLON)
                    {
                        trait = ClassTypeReference(Next());
                        Next();
                        member = ExpectIdentifier();
                    }
                    else
                    {
                        member = ExpectIdentifier();
                    }

                    // Each adaptation refers to its member as a pair of the trait, which may be
                    // null, and the method name.
                    var memberName = System.Tuple.Create(trait, new NameRef(member.Span, member.Text));
                    // insteadof takes a comma-separated list of traits whose member is excluded.
                    if (Accept(Tokens.T_INSTEADOF))
                    {
                        var ignored = new List<TypeRef>();
                        do
                        {
                            ignored.Add(ClassTypeReference(ExpectName()));
                        }
                        while (Accept(Tokens.T_COMMA));
                        adaptations.Add(_factory.TraitAdaptationPrecedence(SpanFrom(aStart), memberName, ignored));
                    }
                    else
                    {
                        // After as come optional modifiers and an optional new name. In B::foo as
                        // protected bar; the visibility is Protected and the new name is bar. The
                        // visibility stays null when no modifier is written.
                        Expect(Tokens.T_AS, "'as' or 'insteadof'");
                        PhpMemberAttributes? visibility = null;
                        var modifiers = ParseModifiers(out bool any);
                        if (any)
                        {
                            visibility = modifiers;
                        }

                        NameRef newName = default;
                        // The new name is read only when the current token can be an identifier
                        // and is not ';'. Otherwise newName keeps its default value.
                        if (IsIdentifier(Current) && Kind != Tokens.T_SEMI)
                        {
                            var n = Next();
                            newName = new NameRef(n.Span, n.Text);
                        }

                        adaptations.Add(_factory.TraitAdaptationAlias(SpanFrom(aStart), memberName, newName, visibility));
                    }

                    // Both forms of adaptation must end with ';'.
                    ExpectSemicolon();
                }

                Expect(Tokens.T_RBRACE, "'}'");
                block = _factory.TraitAdaptationBlock(SpanFrom(blockStart), adaptations);
            }
            else
            {
                ExpectSemicolon();
            }

            return _factory.TraitUse(SpanFrom(start), traits, block);
        }

        /// <summary><c>class (args) extends A implements B { }</c> after <c>new</c>.</summary>
        TypeRef ParseAnonymousClass(int start, List<LangElement> attributes, out CallSignature signature)
        {
            // Modifiers such as readonly may come before class. Constructor arguments come after
            // class, before the extends and implements clauses.
            var modifiers = ParseModifiers(out _);
            var headingStart = Current.Span.Start;
            Expect(Tokens.T_CLASS, "'class'");
            signature = Kind == Tokens.T_LPAREN ? ParseArguments() : new CallSignature(EmptyArray<ActualParam>.Instance, Span.Invalid);
            var (baseClass, implements) = ParseTypeHeading(false);
            var headingSpan = SpanFrom(headingStart);
            var (members, bodySpan) = ParseTypeBody();
            // The anonymous type is built with a null name, and its span starts at headingStart
            // rather than at start.
            var tref = _factory.AnonymousTypeReference(SpanFrom(headingStart), headingSpan, _conditionalDepth != 0, modifiers, null, baseClass, implements, members, bodySpan);
            // Attributes are attached to the type declaration only when the factory returns an
            // AnonymousTypeRef.
            if (tref is AnonymousTypeRef anonymous)
            {
                SetAttributes(anonymous.TypeDeclaration, attributes);
            }

            return tref;
        }

        #endregion
    }
}
