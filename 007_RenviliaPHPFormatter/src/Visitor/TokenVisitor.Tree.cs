/*
 * Rebuilds the token stream of PHP code from its syntax tree alone, for trees that have no source
 * tokens. VisitElement reaches these overrides when no token provider is set, or when an element's
 * span is not valid. Each override writes its keywords and punctuation through ConsumeToken, in
 * PHP source order, and reaches its child elements through VisitElement, which returns at once for
 * a null child. Span arguments only give the composer a position for each token. While children
 * are written, ScopeHelper pushes the same helper nodes that PrintSource and InsideNode push when
 * printing from source: block insides, declaration headers, match arms and arrow-function bodies.
 */
using System.Collections.Generic;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter.Visitor;

/// <summary>
/// Writing the tokens out of the tree, for a tree that has no source (no token provider).
/// </summary>
partial class TokenVisitor
{
    /// <summary>
    /// Passes no opening token to VisitItemList. A null item writes nothing but still gets its
    /// separators, so a skipped list item leaves an empty place between two commas.
    /// </summary>
    void VisitList<T>(IEnumerable<T> items, Tokens separator, Span span) where T : ILangElement
        => VisitItemList(items, separator, null, span);

    /// <summary>
    /// Writes a plain identifier as one T_STRING token with the given text.
    /// </summary>
    void ConsumeName(string name, Span span) => ConsumeToken(Tokens.T_STRING, name, span);

    /// <summary>
    /// Prefixes the name with VariableName.DollarSign, so a variable named a is written as the
    /// single token $a.
    /// </summary>
    void ConsumeVariable(string name, Span span) => ConsumeToken(Tokens.T_VARIABLE, VariableName.DollarSign + name, span);

    /// <summary>
    /// Writes the call's arguments as '(a, b)'. When the signature has no parameters, only the two
    /// parentheses are written.
    /// </summary>
    void ConsumeArguments(CallSignature signature, Span span)
    {
        ConsumeToken(Tokens.T_LPAREN, span);
        VisitList(signature.Parameters, Tokens.T_COMMA, span);
        ConsumeToken(Tokens.T_RPAREN, span);
    }

    /// <summary>
    /// Same parenthesised, comma-separated shape as ConsumeArguments, but for declared parameters
    /// or closure use variables.
    /// </summary>
    void ConsumeParameters(IEnumerable<FormalParam> parameters, Span span)
    {
        ConsumeToken(Tokens.T_LPAREN, span);
        VisitList(parameters, Tokens.T_COMMA, span);
        ConsumeToken(Tokens.T_RPAREN, span);
    }

    /// <summary>
    /// A null type writes nothing, not even the ':', so a declaration with no return type ends at
    /// its parameter list.
    /// </summary>
    void ConsumeReturnType(TypeRef type, Span span)
    {
        if (type != null)
        {
            ConsumeToken(Tokens.T_COLON, span);
            VisitElement(type);
        }
    }

    /// <summary>The object or class an element is a member of, with its operator.</summary>
    void ConsumeMemberOf(VarLikeConstructUse x)
    {
        // A null IsMemberOf means a plain use with nothing in front of it. Otherwise the target
        // comes first, followed by '?->' for a null-safe access or '->' for any other.
        if (x.IsMemberOf != null)
        {
            VisitElement(x.IsMemberOf);
            ConsumeToken(x.IsNullSafeObjectOperation ? Tokens.T_NULLSAFE_OBJECT_OPERATOR : Tokens.T_OBJECT_OPERATOR, x.Span);
        }
    }

    /// <summary>A statement, with a block's braces or a single statement.</summary>
    void ConsumeBody(Statement body) => VisitElement(body);

    #region Statements

    /// <summary>
    /// Global code has no tokens of its own; its statements follow one another with no separator
    /// between them.
    /// </summary>
    public override void VisitGlobalCode(GlobalCode x)
    {
        foreach (var statement in x.Statements)
        {
            VisitElement(statement);
        }
    }

    /// <summary>
    /// An anonymous namespace ('namespace { ... }') writes no name. Namespace names pass
    /// isNamespace as true, so they never get a leading separator.
    /// </summary>
    public override void VisitNamespaceDecl(NamespaceDecl x)
    {
        ConsumeToken(Tokens.T_NAMESPACE, x.Span);
        if (!x.IsAnonymous)
        {
            VisitQualifiedName(x.QualifiedName.QualifiedName, x.QualifiedName.Span, true);
        }

        // The simple syntax ('namespace A;') writes the ';' and then the body's statements
        // directly, with no braces. The braced syntax visits the body, and the block writes its
        // own braces.
        if (x.IsSimpleSyntax)
        {
            ConsumeToken(Tokens.T_SEMI, x.Span);
            if (x.Body != null) VisitList(x.Body.Statements);
        }
        else
        {
            VisitElement(x.Body);
        }
    }

    /// <summary>
    /// Writes 'use', plus 'function' or 'const' for those alias kinds, then the comma-separated
    /// uses and a closing ';'.
    /// </summary>
    public override void VisitUseStatement(UseStatement x)
    {
        ConsumeToken(Tokens.T_USE, x.Span);
        if (x.Kind == AliasKind.Function) ConsumeToken(Tokens.T_FUNCTION, x.Span);
        else if (x.Kind == AliasKind.Constant) ConsumeToken(Tokens.T_CONST, x.Span);

        for (int i = 0; i < x.Uses.Length; i++)
        {
            if (i != 0) ConsumeToken(Tokens.T_COMMA, x.Span);
            ConsumeUse(x.Uses[i]);
        }

        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    /// <summary>
    /// Recursive, because a group use holds further uses. Example: prefix A with uses B and C
    /// aliased to D gives 'A \ { B , C as D }'. The alias is written only when HasSeparateAlias is
    /// set, and a use of any other kind writes nothing.
    /// </summary>
    void ConsumeUse(UseBase use)
    {
        switch (use)
        {
            case SimpleUse simple:
                VisitQualifiedName(simple.QualifiedName.QualifiedName, simple.NameSpan, true);
                if (simple.HasSeparateAlias)
                {
                    ConsumeToken(Tokens.T_AS, simple.Span);
                    ConsumeName(simple.Alias.Name.Value, simple.AliasSpan);
                }
                break;
            case GroupUse group:
                VisitQualifiedName(group.Prefix.QualifiedName, group.Prefix.Span, true);
                ConsumeToken(Tokens.T_NS_SEPARATOR, group.Span);
                ConsumeToken(Tokens.T_LBRACE, group.Span);
                for (int i = 0; i < group.Uses.Length; i++)
                {
                    if (i != 0) ConsumeToken(Tokens.T_COMMA, group.Span);
                    ConsumeUse(group.Uses[i]);
                }
                ConsumeToken(Tokens.T_RBRACE, group.Span);
                break;
        }
    }

    /// <summary>
    /// Writes the statements between the block's own opening and closing tokens, under a
    /// DummyInsideBlockStmt that marks them as the inside of this block.
    /// </summary>
    public override void VisitBlockStmt(BlockStmt x)
    {
        ConsumeToken(x.OpeningToken, x.Span);
        using (new ScopeHelper(this, new DummyInsideBlockStmt(x)))
        {
            VisitList(x.Statements);
        }
        ConsumeToken(x.ClosingToken, x.Span);
        // The alternative syntax opens its block with ':' (as in 'while (x): ... endwhile;'), and
        // its closing keyword then needs a ';'.
        if (x.OpeningToken == Tokens.T_COLON)
        {
            ConsumeToken(Tokens.T_SEMI, x.Span);
        }
    }

    public override void VisitExpressionStmt(ExpressionStmt x)
    {
        VisitElement(x.Expression);
        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    public override void VisitEmptyStmt(EmptyStmt x) => ConsumeToken(Tokens.T_SEMI, x.Span);

    /// <summary>
    /// An inline HTML echo closes PHP with '?&gt;', writes each string-literal parameter as raw
    /// HTML, and reopens with '&lt;?php '. Parameters that are not string literals write nothing in
    /// this case.
    /// </summary>
    public override void VisitEchoStmt(EchoStmt x)
    {
        if (x.IsHtmlCode)
        {
            ConsumeToken(Tokens.T_CLOSE_TAG, "?>", x.Span);
            foreach (var p in x.Parameters)
            {
                if (p is StringLiteral html) ConsumeToken(Tokens.T_INLINE_HTML, html.Value, p.Span);
            }
            ConsumeToken(Tokens.T_OPEN_TAG, "<?php ", x.Span);
            return;
        }

        // A plain echo writes its comma-separated expressions and ends with ';'.
        ConsumeToken(Tokens.T_ECHO, x.Span);
        VisitList(x.Parameters, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    public override void VisitIfStmt(IfStmt x)
    {
        // The first condition writes 'if'. Each later one writes 'elseif' when it has a condition
        // and 'else' when it has none. Example: conditions [a, b, null] give 'if (a) … elseif (b)
        // … else …'.
        for (int i = 0; i < x.Conditions.Count; i++)
        {
            var cond = x.Conditions[i];
            ConsumeToken(i == 0 ? Tokens.T_IF : cond.Condition != null ? Tokens.T_ELSEIF : Tokens.T_ELSE, cond.Span);
            if (cond.Condition != null)
            {
                ConsumeToken(Tokens.T_LPAREN, cond.Span);
                VisitElement(cond.Condition);
                ConsumeToken(Tokens.T_RPAREN, cond.Span);
            }

            // Each branch's statement is written with its conditional statement on the scope
            // stack.
            using (new ScopeHelper(this, cond))
            {
                ConsumeBody(cond.Statement);
            }
        }
    }

    public override void VisitWhileStmt(WhileStmt x)
    {
        // A do-while writes its body before the condition and ends with ';'. A plain while writes
        // the condition first and needs no ';' of its own.
        if (x.LoopType == WhileStmt.Type.Do)
        {
            ConsumeToken(Tokens.T_DO, x.Span);
            ConsumeBody(x.Body);
            ConsumeToken(Tokens.T_WHILE, x.Span);
            ConsumeToken(Tokens.T_LPAREN, x.Span);
            VisitElement(x.CondExpr);
            ConsumeToken(Tokens.T_RPAREN, x.Span);
            ConsumeToken(Tokens.T_SEMI, x.Span);
        }
        else
        {
            ConsumeToken(Tokens.T_WHILE, x.Span);
            ConsumeToken(Tokens.T_LPAREN, x.Span);
            VisitElement(x.CondExpr);
            ConsumeToken(Tokens.T_RPAREN, x.Span);
            ConsumeBody(x.Body);
        }
    }

    /// <summary>
    /// Each of the three expression lists may be empty. The two ';' are always written, so an empty
    /// header still comes out as 'for (;;)'.
    /// </summary>
    public override void VisitForStmt(ForStmt x)
    {
        ConsumeToken(Tokens.T_FOR, x.Span);
        ConsumeToken(Tokens.T_LPAREN, x.Span);
        VisitList(x.InitExList, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_SEMI, x.Span);
        VisitList(x.CondExList, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_SEMI, x.Span);
        VisitList(x.ActionExList, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_RPAREN, x.Span);
        ConsumeBody(x.Body);
    }

    public override void VisitForeachStmt(ForeachStmt x)
    {
        ConsumeToken(Tokens.T_FOREACH, x.Span);
        ConsumeToken(Tokens.T_LPAREN, x.Span);
        VisitElement(x.Enumeree);
        ConsumeToken(Tokens.T_AS, x.Span);
        // The key and its '=>' are written only when a key variable exists: 'foreach ($a as $k =>
        // $v)' or 'foreach ($a as $v)'.
        if (x.KeyVariable != null)
        {
            VisitElement(x.KeyVariable);
            ConsumeToken(Tokens.T_DOUBLE_ARROW, x.Span);
        }
        VisitElement(x.ValueVariable);
        ConsumeToken(Tokens.T_RPAREN, x.Span);
        ConsumeBody(x.Body);
    }

    public override void VisitForeachVar(ForeachVar x)
    {
        // A by-reference foreach variable gets an '&' in front of its target.
        if (x.Alias) ConsumeToken(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG, "&", x.Span);
        VisitElement(x.Target);
    }

    public override void VisitSwitchStmt(SwitchStmt x)
    {
        ConsumeToken(Tokens.T_SWITCH, x.Span);
        ConsumeToken(Tokens.T_LPAREN, x.Span);
        VisitElement(x.SwitchValue);
        ConsumeToken(Tokens.T_RPAREN, x.Span);
        ConsumeToken(Tokens.T_LBRACE, x.Span);
        // Each item is written under its own DummyInsideBlockStmt for the switch, inside the
        // braces.
        foreach (var item in x.SwitchItems)
        {
            using (new ScopeHelper(this, new DummyInsideBlockStmt(x)))
            {
                VisitElement(item);
            }
        }
        ConsumeToken(Tokens.T_RBRACE, x.Span);
    }

    public override void VisitCaseItem(CaseItem x)
    {
        ConsumeToken(Tokens.T_CASE, x.Span);
        VisitElement(x.CaseVal);
        ConsumeSwitchItemStatements(x);
    }

    public override void VisitDefaultItem(DefaultItem x)
    {
        ConsumeToken(Tokens.T_DEFAULT, x.Span);
        ConsumeSwitchItemStatements(x);
    }

    /// <summary>
    /// Shared by case and default items. Each statement after the ':' gets its own
    /// DummyInsideBlockStmt for the item.
    /// </summary>
    void ConsumeSwitchItemStatements(SwitchItem x)
    {
        ConsumeToken(Tokens.T_COLON, x.Span);
        foreach (var statement in x.Statements)
        {
            using (new ScopeHelper(this, new DummyInsideBlockStmt(x)))
            {
                VisitElement(statement);
            }
        }
    }

    public override void VisitJumpStmt(JumpStmt x)
    {
        // Return and Break have their own keywords; any other jump type writes 'continue'. A null
        // expression writes nothing, which leaves a bare 'return;'.
        ConsumeToken(x.Type == JumpStmt.Types.Return ? Tokens.T_RETURN : x.Type == JumpStmt.Types.Break ? Tokens.T_BREAK : Tokens.T_CONTINUE, x.Span);
        VisitElement(x.Expression);
        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    public override void VisitGlobalStmt(GlobalStmt x)
    {
        ConsumeToken(Tokens.T_GLOBAL, x.Span);
        VisitList(x.VarList, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    public override void VisitStaticStmt(StaticStmt x)
    {
        ConsumeToken(Tokens.T_STATIC, x.Span);
        VisitList(x.StVarList, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    /// <summary>
    /// Writes the static variable as '$name', followed by its initializer if it has one.
    /// </summary>
    public override void VisitStaticVarDecl(StaticVarDecl x)
    {
        ConsumeVariable(x.Variable.Name.Value, x.NameSpan);
        ConsumeInitializer(x.Initializer, x.Span);
    }

    /// <summary>
    /// A null initializer writes nothing, not even the '='. Static variables, parameters, fields
    /// and constants all share this step.
    /// </summary>
    void ConsumeInitializer(Expression initializer, Span span)
    {
        if (initializer != null)
        {
            ConsumeToken(Tokens.T_EQ, span);
            VisitElement(initializer);
        }
    }

    public override void VisitUnsetStmt(UnsetStmt x)
    {
        ConsumeToken(Tokens.T_UNSET, x.Span);
        ConsumeToken(Tokens.T_LPAREN, x.Span);
        VisitList(x.VarList, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_RPAREN, x.Span);
        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    /// <summary>
    /// Catches follow the try body in tree order. A null FinallyItem writes nothing, because
    /// VisitElement returns on null.
    /// </summary>
    public override void VisitTryStmt(TryStmt x)
    {
        ConsumeToken(Tokens.T_TRY, x.Span);
        VisitElement(x.Body);
        foreach (var c in x.Catches) VisitElement(c);
        VisitElement(x.FinallyItem);
    }

    public override void VisitCatchItem(CatchItem x)
    {
        ConsumeToken(Tokens.T_CATCH, x.Span);
        ConsumeToken(Tokens.T_LPAREN, x.Span);
        VisitElement(x.TargetType);
        // The catch variable is optional, so 'catch (T)' without a variable is also written.
        if (x.Variable != null) VisitElement(x.Variable);
        ConsumeToken(Tokens.T_RPAREN, x.Span);
        VisitElement(x.Body);
    }

    public override void VisitFinallyItem(FinallyItem x)
    {
        ConsumeToken(Tokens.T_FINALLY, x.Span);
        VisitElement(x.Body);
    }

    public override void VisitThrowStmt(ThrowStmt x)
    {
        ConsumeToken(Tokens.T_THROW, x.Span);
        VisitElement(x.Expression);
        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    #endregion

    #region Declarations

    /// <summary>
    /// The keyword, '&amp;', name, parameters and return type are written under a
    /// DummyFunctionDeclHeader. The body is visited after that scope ends, so it is not part of the
    /// header.
    /// </summary>
    public override void VisitFunctionDecl(FunctionDecl x)
    {
        using (new ScopeHelper(this, new DummyFunctionDeclHeader(x, x.HeadingSpan)))
        {
            ConsumeToken(Tokens.T_FUNCTION, x.Span);
            if (x.Signature.AliasReturn) ConsumeToken(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG, "&", x.Span);
            ConsumeName(x.Name.Name.Value, x.NameSpan);
            ConsumeParameters(x.Parameters, x.ParametersSpan);
            ConsumeReturnType(x.ReturnType, x.Span);
        }
        VisitElement(x.Body);
    }

    public override void VisitMethodDecl(MethodDecl x)
    {
        using (new ScopeHelper(this, new DummyMethodDeclHeader(x, x.HeadingSpan)))
        {
            ConsumeModifiers(x, x.Modifiers, null, x.Span);
            ConsumeToken(Tokens.T_FUNCTION, x.Span);
            if (x.Signature.AliasReturn) ConsumeToken(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG, "&", x.Span);
            ConsumeName(x.Name.Name.Value, x.NameSpan);
            ConsumeParameters(x.Parameters, x.ParametersSpan);
            ConsumeReturnType(x.ReturnType, x.Span);
        }

        // A method without a body, such as an abstract or interface method, ends with ';' in place
        // of a block.
        if (x.Body != null) VisitElement(x.Body);
        else ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    public override void VisitFormalParam(FormalParam x)
    {
        // For a constructor-promoted property, its modifiers come first. The order after that is
        // type, '&', '...', '$name' and then the default value.
        if (x.IsConstructorProperty)
        {
            ConsumeModifiers(x, x.ConstructorPropertyFlags, null, x.Span);
        }
        VisitElement(x.TypeHint);
        if (x.PassedByRef) ConsumeToken(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG, "&", x.Span);
        if (x.IsVariadic) ConsumeToken(Tokens.T_ELLIPSIS, x.Span);
        ConsumeVariable(x.Name.Name.Value, x.NameSpan);
        ConsumeInitializer(x.InitValue, x.Span);
    }

    /// <summary>
    /// The whole header goes under a DummyTypeDeclHeader; the braces and members come after it.
    /// </summary>
    public override void VisitTypeDecl(TypeDecl x)
    {
        var attrs = x.MemberAttributes;
        using (new ScopeHelper(this, new DummyTypeDeclHeader(x, x.HeadingSpan)))
        {
            // An anonymous class writes no modifiers, kind keyword or name, because 'new class'
            // was already written by VisitNewEx.
            if (x is not AnonymousTypeDecl)
            {
                if ((attrs & PhpMemberAttributes.Abstract) != 0) ConsumeToken(Tokens.T_ABSTRACT, x.Span);
                if ((attrs & PhpMemberAttributes.Final) != 0) ConsumeToken(Tokens.T_FINAL, x.Span);
                if ((attrs & PhpMemberAttributes.ReadOnly) != 0) ConsumeToken(Tokens.T_READONLY, x.Span);
                // The kind keyword is chosen by the first matching flag, in the order interface,
                // trait, enum. A type with none of these flags is written as 'class'.
                ConsumeToken((attrs & PhpMemberAttributes.Interface) != 0 ? Tokens.T_INTERFACE
                    : (attrs & PhpMemberAttributes.Trait) != 0 ? Tokens.T_TRAIT
                    : (attrs & PhpMemberAttributes.Enum) != 0 ? Tokens.T_ENUM
                    : Tokens.T_CLASS, x.Span);
                ConsumeName(x.Name.Name.Value, x.NameSpan);
            }

            if (x.BaseClass != null)
            {
                ConsumeToken(Tokens.T_EXTENDS, x.Span);
                VisitElement(x.BaseClass);
            }

            if (x.ImplementsList.Length != 0)
            {
                // An interface lists its parents after 'extends'; any other type lists them after
                // 'implements'.
                ConsumeToken((attrs & PhpMemberAttributes.Interface) != 0 ? Tokens.T_EXTENDS : Tokens.T_IMPLEMENTS, x.Span);
                for (int i = 0; i < x.ImplementsList.Length; i++)
                {
                    if (i != 0) ConsumeToken(Tokens.T_COMMA, x.Span);
                    VisitElement(x.ImplementsList[i]);
                }
            }
        }

        ConsumeToken(Tokens.T_LBRACE, x.Span);
        // Each member is written under its own DummyInsideBlockStmt for the type, between the
        // braces.
        foreach (var member in x.Members)
        {
            using (new ScopeHelper(this, new DummyInsideBlockStmt(x)))
            {
                VisitElement(member);
            }
        }
        ConsumeToken(Tokens.T_RBRACE, x.Span);
    }

    /// <summary>
    /// Writes the modifiers, then the optional type, then the comma-separated fields and a ';'.
    /// Example: 'private int $a = 1, $b;'.
    /// </summary>
    public override void VisitFieldDeclList(FieldDeclList x)
    {
        ConsumeModifiers(x, x.Modifiers, null, x.Span);
        VisitElement(x.Type);
        VisitList(x.Fields, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    public override void VisitFieldDecl(FieldDecl x)
    {
        ConsumeVariable(x.Name.Value, x.NameSpan);
        ConsumeInitializer(x.Initializer, x.Span);
    }

    public override void VisitConstDeclList(ConstDeclList x)
    {
        ConsumeModifiers(x, x.Modifiers, null, x.Span);
        ConsumeToken(Tokens.T_CONST, x.Span);
        VisitElement(x.Type);
        VisitList(x.Constants, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    public override void VisitGlobalConstDeclList(GlobalConstDeclList x)
    {
        ConsumeToken(Tokens.T_CONST, x.Span);
        VisitList(x.Constants, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_SEMI, x.Span);
    }

    public override void VisitConstantDecl(ConstantDecl x)
    {
        ConsumeName(x.Name.Name.Value, x.NameSpan);
        ConsumeInitializer(x.Initializer, x.Span);
    }

    #endregion

    #region Expressions

    /// <summary>
    /// A property reached through an object is written without '$' ('$o-&gt;name'); a plain
    /// variable is written with it ('$name').
    /// </summary>
    public override void VisitDirectVarUse(DirectVarUse x)
    {
        ConsumeMemberOf(x);
        if (x.IsMemberOf != null) ConsumeName(x.VarName.Value, x.Span);
        else ConsumeVariable(x.VarName.Value, x.Span);
    }

    /// <summary>
    /// Writes '${expr}' for a plain variable-variable and '$o-&gt;{expr}' for a member. The '$' is
    /// left out when there is a target object.
    /// </summary>
    public override void VisitIndirectVarUse(IndirectVarUse x)
    {
        ConsumeMemberOf(x);
        if (x.IsMemberOf == null) ConsumeToken(Tokens.T_DOLLAR, x.Span);
        ConsumeToken(Tokens.T_LBRACE, x.Span);
        VisitElement(x.VarNameEx);
        ConsumeToken(Tokens.T_RBRACE, x.Span);
    }

    public override void VisitItemUse(ItemUse x)
    {
        ConsumeMemberOf(x);
        VisitElement(x.Array);
        // IsBraces picks the '{…}' index form over '[…]'. The same choice is made for the opening
        // and the closing token.
        ConsumeToken(x.IsBraces ? Tokens.T_LBRACE : Tokens.T_LBRACKET, x.Span);
        VisitElement(x.Index);
        ConsumeToken(x.IsBraces ? Tokens.T_RBRACE : Tokens.T_RBRACKET, x.Span);
    }

    public override void VisitDirectStFldUse(DirectStFldUse x)
    {
        VisitElement(x.TargetType);
        ConsumeToken(Tokens.T_DOUBLE_COLON, x.Span);
        ConsumeVariable(x.PropertyName.Value, x.NameSpan);
    }

    /// <summary>
    /// A method call writes only its simple name after the '-&gt;'. A function call writes its full
    /// original name through VisitQualifiedName, so the call keeps the name as it was written.
    /// </summary>
    public override void VisitDirectFcnCall(DirectFcnCall x)
    {
        ConsumeMemberOf(x);
        if (x.IsMemberOf != null) ConsumeName(x.SimpleName.Value, x.NameSpan);
        else VisitQualifiedName(x.FullName.OriginalName, x.NameSpan);
        ConsumeArguments(x.CallSignature, x.Span);
    }

    public override void VisitIndirectFcnCall(IndirectFcnCall x)
    {
        ConsumeMemberOf(x);
        VisitElement(x.NameExpr);
        ConsumeArguments(x.CallSignature, x.Span);
    }

    public override void VisitDirectStMtdCall(DirectStMtdCall x)
    {
        VisitElement(x.TargetType);
        ConsumeToken(Tokens.T_DOUBLE_COLON, x.Span);
        ConsumeName(x.MethodName.Name.Value, x.NameSpan);
        ConsumeArguments(x.CallSignature, x.Span);
    }

    public override void VisitIndirectStMtdCall(IndirectStMtdCall x)
    {
        VisitElement(x.TargetType);
        ConsumeToken(Tokens.T_DOUBLE_COLON, x.Span);
        VisitElement(x.MethodNameExpression);
        ConsumeArguments(x.CallSignature, x.Span);
    }

    /// <summary>
    /// A named argument is written as 'name: expr' before its value.
    /// </summary>
    public override void VisitActualParam(ActualParam x)
    {
        if (x.IsNamedArgument)
        {
            ConsumeName(x.Name.Value.Name.Value, x.Span);
            ConsumeToken(Tokens.T_COLON, x.Span);
        }
        VisitElement(x.Expression);
    }

    public override void VisitGlobalConstUse(GlobalConstUse x) => VisitQualifiedName(x.FullName.OriginalName, x.Span);

    public override void VisitDirectClassConstUse(DirectClassConstUse x)
    {
        VisitElement(x.TargetType);
        ConsumeToken(Tokens.T_DOUBLE_COLON, x.Span);
        ConsumeName(x.Name.Name.Value, x.NameSpan);
    }

    /// <summary>
    /// Writes 'T::class', with the class keyword in place of a constant name.
    /// </summary>
    public override void VisitPseudoClassConstUse(PseudoClassConstUse x)
    {
        VisitElement(x.TargetType);
        ConsumeToken(Tokens.T_DOUBLE_COLON, x.Span);
        ConsumeToken(Tokens.T_CLASS, x.Span);
    }

    public override void VisitLiteral(Literal x) => ConsumeLiteral(x);

    public override void VisitArrayEx(ArrayEx x)
    {
        if (x.IsShortSyntax)
        {
            ConsumeToken(Tokens.T_LBRACKET, x.Span);
            VisitList(x.Items, Tokens.T_COMMA, x.Span);
            ConsumeToken(Tokens.T_RBRACKET, x.Span);
        }
        else
        {
            ConsumeToken(x.Operation == Operations.List ? Tokens.T_LIST : Tokens.T_ARRAY, x.Span);
            ConsumeToken(Tokens.T_LPAREN, x.Span);
            VisitList(x.Items, Tokens.T_COMMA, x.Span);
            ConsumeToken(Tokens.T_RPAREN, x.Span);
        }
    }

    /// <summary>
    /// The order is '...', then 'key =&gt;', then '&amp;', then the value, and each part is present
    /// only when its condition holds. Example: '"k" =&gt; &amp;$v'.
    /// </summary>
    public override void VisitArrayItem(ArrayItem x)
    {
        if (x.IsSpreadItem) ConsumeToken(Tokens.T_ELLIPSIS, x.Span);
        if (x.Index != null)
        {
            VisitElement(x.Index);
            ConsumeToken(Tokens.T_DOUBLE_ARROW, x.Span);
        }
        if (x.IsByRef) ConsumeToken(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG, "&", x.Span);
        VisitElement(x.Value);
    }

    /// <summary>
    /// GetOperationToken maps the tree's operation to its operator token, which is written between
    /// the two operands.
    /// </summary>
    public override void VisitBinaryEx(BinaryEx x)
    {
        VisitElement(x.LeftExpr);
        ConsumeToken(x.Operation.GetOperationToken(), x.Span);
        VisitElement(x.RightExpr);
    }

    public override void VisitUnaryEx(UnaryEx x)
    {
        ConsumeToken(x.Operation.GetOperationToken(), x.Span);
        VisitElement(x.Expr);
    }

    /// <summary>
    /// A prefix operator is written before the variable and a postfix one after it, so '++$i' and
    /// '$i--' come out in their source order.
    /// </summary>
    public override void VisitIncDecEx(IncDecEx x)
    {
        if (!x.Post) ConsumeToken(x.Inc ? Tokens.T_INC : Tokens.T_DEC, x.Span);
        VisitElement(x.Variable);
        if (x.Post) ConsumeToken(x.Inc ? Tokens.T_INC : Tokens.T_DEC, x.Span);
    }

    public override void VisitValueAssignEx(ValueAssignEx x)
    {
        VisitElement(x.LValue);
        ConsumeToken(x.Operation.GetOperationToken(), x.Span);
        VisitElement(x.RValue);
    }

    /// <summary>
    /// A reference assignment writes '=' and then '&amp;' as two separate tokens before the
    /// right-hand side.
    /// </summary>
    public override void VisitRefAssignEx(RefAssignEx x)
    {
        VisitElement(x.LValue);
        ConsumeToken(Tokens.T_EQ, x.Span);
        ConsumeToken(Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG, "&", x.Span);
        VisitElement(x.RValue);
    }

    public override void VisitConcatEx(ConcatEx x)
    {
        // Inside an interpolated string, the literal parts are written as raw
        // T_ENCAPSED_AND_WHITESPACE, with their source text if kept and their value otherwise. The
        // other parts are visited with no '.' between them. Outside such a string, the parts are
        // joined with '.'.
        if (x.ContainingElement is EncapsedExpression.StringEncapsedExpression)
        {
            // the parts of an interpolated string
            foreach (var part in x.Expressions)
            {
                if (part is StringLiteral s) ConsumeToken(Tokens.T_ENCAPSED_AND_WHITESPACE, s.SourceText ?? s.Value, s.Span);
                else VisitElement(part);
            }
            return;
        }

        VisitList(x.Expressions, Tokens.T_DOT, x.Span);
    }

    public override void VisitConditionalEx(ConditionalEx x)
    {
        VisitElement(x.CondExpr);
        ConsumeToken(Tokens.T_QUESTION, x.Span);
        VisitElement(x.TrueExpr);
        ConsumeToken(Tokens.T_COLON, x.Span);
        VisitElement(x.FalseExpr);
    }

    /// <summary>
    /// Writes whatever open and close tokens the encapsed expression holds around its inner
    /// expression.
    /// </summary>
    public override void VisitEncapsedExpression(EncapsedExpression x)
    {
        ConsumeToken(x.OpenToken, x.Span);
        VisitElement(x.Expression);
        ConsumeToken(x.CloseToken, x.Span);
    }

    public override void VisitNewEx(NewEx x)
    {
        ConsumeToken(Tokens.T_NEW, x.Span);
        // An anonymous class writes '(…)' only when it has arguments. It then calls VisitTypeDecl
        // directly, not through VisitElement, so 'extends', 'implements' and the body follow at
        // once: 'new class(1) extends B { … }'.
        if (x.ClassNameRef is AnonymousTypeRef anonymous)
        {
            ConsumeToken(Tokens.T_CLASS, x.Span);
            if (x.CallSignature.Parameters.Length != 0) ConsumeArguments(x.CallSignature, x.Span);
            VisitTypeDecl(anonymous.TypeDeclaration);
            return;
        }

        VisitElement(x.ClassNameRef);
        ConsumeArguments(x.CallSignature, x.Span);
    }

    public override void VisitInstanceOfEx(InstanceOfEx x)
    {
        VisitElement(x.Expression);
        ConsumeToken(Tokens.T_INSTANCEOF, x.Span);
        VisitElement(x.ClassNameRef);
    }

    public override void VisitIssetEx(IssetEx x)
    {
        ConsumeToken(Tokens.T_ISSET, x.Span);
        ConsumeToken(Tokens.T_LPAREN, x.Span);
        VisitList(x.VarList, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_RPAREN, x.Span);
    }

    public override void VisitEmptyEx(EmptyEx x)
    {
        ConsumeToken(Tokens.T_EMPTY, x.Span);
        ConsumeToken(Tokens.T_LPAREN, x.Span);
        VisitElement(x.Expression);
        ConsumeToken(Tokens.T_RPAREN, x.Span);
    }

    /// <summary>
    /// The parentheses are always written, so an exit with a null expression comes out as 'exit()'.
    /// </summary>
    public override void VisitExitEx(ExitEx x)
    {
        ConsumeToken(Tokens.T_EXIT, x.Span);
        ConsumeToken(Tokens.T_LPAREN, x.Span);
        VisitElement(x.ResulExpr);
        ConsumeToken(Tokens.T_RPAREN, x.Span);
    }

    public override void VisitIncludingEx(IncludingEx x)
    {
        ConsumeToken(x.Operation.GetOperationToken(), x.Span);
        VisitElement(x.Target);
    }

    public override void VisitThrowEx(ThrowEx x)
    {
        ConsumeToken(Tokens.T_THROW, x.Span);
        VisitElement(x.Expression);
    }

    public override void VisitYieldEx(YieldEx x)
    {
        // The key and its '=>' are written only when KeyExpr is not null: 'yield $k => $v' or
        // 'yield $v'.
        ConsumeToken(Tokens.T_YIELD, x.Span);
        if (x.KeyExpr != null)
        {
            VisitElement(x.KeyExpr);
            ConsumeToken(Tokens.T_DOUBLE_ARROW, x.Span);
        }
        VisitElement(x.ValueExpr);
    }

    public override void VisitYieldFromEx(YieldFromEx x)
    {
        ConsumeToken(Tokens.T_YIELD_FROM, x.Span);
        VisitElement(x.ValueExpr);
    }

    public override void VisitMatchEx(MatchEx x)
    {
        ConsumeToken(Tokens.T_MATCH, x.Span);
        ConsumeToken(Tokens.T_LPAREN, x.Span);
        VisitElement(x.MatchValue);
        ConsumeToken(Tokens.T_RPAREN, x.Span);
        ConsumeToken(Tokens.T_LBRACE, x.Span);
        // A ',' is written after every arm, the last one included, and each arm goes under its own
        // DummyInsideBlockStmt for the match.
        foreach (var arm in x.MatchItems)
        {
            using (new ScopeHelper(this, new DummyInsideBlockStmt(x)))
            {
                VisitElement(arm);
            }
            ConsumeToken(Tokens.T_COMMA, x.Span);
        }
        ConsumeToken(Tokens.T_RBRACE, x.Span);
    }

    public override void VisitMatchItem(MatchArm x)
    {
        // A default arm writes 'default'; any other arm writes its comma-separated conditions. The
        // arm's result then goes under DummyInsideMatchArm, the same node InsideNode pushes for
        // this child when printing from source.
        if (x.IsDefault) ConsumeToken(Tokens.T_DEFAULT, x.Span);
        else VisitList(x.ConditionList, Tokens.T_COMMA, x.Span);
        ConsumeToken(Tokens.T_DOUBLE_ARROW, x.Span);
        using (new ScopeHelper(this, new DummyInsideMatchArm(x)))
        {
            VisitElement(x.Expression);
        }
    }

    public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
    {
        using (new ScopeHelper(this, new DummyFunctionDeclHeader(x, x.HeadingSpan)))
        {
            // An arrow function writes 'fn' and any other lambda writes 'function'. The 'use (…)'
            // list is written only when it is non-null and non-empty, and '=>' is written only for
            // an arrow function, still inside the header scope.
            if (x.IsStatic) ConsumeToken(Tokens.T_STATIC, x.Span);
            ConsumeToken(x is ArrowFunctionExpr ? Tokens.T_FN : Tokens.T_FUNCTION, x.Span);
            if (x.Signature.AliasReturn) ConsumeToken(Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG, "&", x.Span);
            ConsumeParameters(x.Signature.FormalParams, x.ParametersSpan);
            if (x.UseParams != null && x.UseParams.Count != 0)
            {
                ConsumeToken(Tokens.T_USE, x.Span);
                ConsumeParameters(x.UseParams, x.Span);
            }
            ConsumeReturnType(x.ReturnType, x.Span);
            if (x is ArrowFunctionExpr) ConsumeToken(Tokens.T_DOUBLE_ARROW, x.Span);
        }

        // An arrow function's body expression goes under DummyInsideArrowFunction, matching
        // InsideNode; other lambdas visit their block body.
        if (x is ArrowFunctionExpr)
        {
            using (new ScopeHelper(this, new DummyInsideArrowFunction(x.Expression.Span)))
            {
                VisitElement(x.Expression);
            }
        }
        else
        {
            VisitElement(x.Body);
        }
    }

    #endregion

    #region Types

    public override void VisitTypeRef(TypeRef x)
    {
        // A type reference without a qualified name writes nothing here.
        if (x.QualifiedName.HasValue) VisitQualifiedName(x.QualifiedName.Value, x.Span);
    }

    /// <summary>
    /// A nullable type is written as '?' followed by its target type.
    /// </summary>
    public override void VisitNullableTypeRef(NullableTypeRef x)
    {
        ConsumeToken(Tokens.T_QUESTION, x.Span);
        VisitElement(x.TargetType);
    }

    /// <summary>
    /// A union type writes its member types separated by '|'.
    /// </summary>
    public override void VisitMultipleTypeRef(MultipleTypeRef x) => VisitList(x.MultipleTypes, Tokens.T_PIPE, x.Span);

    public override void VisitIndirectTypeRef(IndirectTypeRef x) => VisitElement(x.ClassNameVar);

    /// <summary>Consumes a name, with its leading backslash when fully qualified.</summary>
    public virtual void VisitQualifiedName(QualifiedName qname, Span span, bool isNamespace = false)
    {
        // The whole name goes out as one T_STRING token. A fully qualified name gets
        // QualifiedName.Separator prepended, but not when isNamespace is set (namespace and use
        // names) and not when its text is empty.
        var text = qname.ToString();
        if (qname.IsFullyQualifiedName && !isNamespace && text.Length != 0)
        {
            text = QualifiedName.Separator + text;
        }

        ConsumeToken(Tokens.T_STRING, text, span);
    }

    #endregion
}
