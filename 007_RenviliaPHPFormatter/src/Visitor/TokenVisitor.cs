using System;
using System.Collections.Generic;
using System.Globalization;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter.Visitor;

/// <summary>
/// Prints the tree as tokens, in source order, into an <see cref="ITokenComposer"/>.
/// <para/>
/// With a token provider (the formatter), every token of the source is passed on with its text and span, whitespace
/// and comments included, while the scope stack holds the elements the token belongs to. Without one (code generated
/// from a tree that has no source), the tokens are written out of the tree by the Visit methods.
/// </summary>
public partial class TokenVisitor : TreeContextVisitor
{
    readonly ITokenComposer _composer;
    readonly ISourceTokenProvider _tokenProvider;

    /// <summary>Source tokens of the printed text and the index of the next one to pass on.</summary>
    ISourceToken[] _tokens;
    int _next;

    public TokenVisitor(TreeContext initialContext, ITokenComposer composer, ISourceTokenProvider tokenProvider = null)
        : base(initialContext)
    {
        _composer = composer ?? throw new ArgumentNullException(nameof(composer));
        _tokenProvider = tokenProvider;
    }

    #region Consuming

    protected void ConsumeToken(Tokens token, string text, Span position) => _composer.ConsumeToken(token, text, position);

    /// <summary>Consumes a token with its fixed text.</summary>
    protected void ConsumeToken(Tokens token, Span position) => ConsumeToken(token, token.GetTokenText(), position);

    protected virtual void ConsumeModifiers(LangElement element, PhpMemberAttributes modifiers, ISourceToken[] tokens, Span span)
    {
        if (element is TypeMemberDecl)
        {
            switch (modifiers & PhpMemberAttributes.VisibilityMask)
            {
                case PhpMemberAttributes.Private: ConsumeToken(Tokens.T_PRIVATE, span); break;
                case PhpMemberAttributes.Protected: ConsumeToken(Tokens.T_PROTECTED, span); break;
                default: ConsumeToken(Tokens.T_PUBLIC, span); break;
            }
        }

        if ((modifiers & PhpMemberAttributes.Abstract) != 0) ConsumeToken(Tokens.T_ABSTRACT, span);
        if ((modifiers & PhpMemberAttributes.Final) != 0) ConsumeToken(Tokens.T_FINAL, span);
        if ((modifiers & PhpMemberAttributes.Static) != 0) ConsumeToken(Tokens.T_STATIC, span);
        if ((modifiers & PhpMemberAttributes.ReadOnly) != 0) ConsumeToken(Tokens.T_READONLY, span);
    }

    /// <summary>Consumes a literal, with its source text where the parser kept it.</summary>
    protected void ConsumeLiteral(Literal x)
    {
        string text = x.SourceText;
        Tokens token;
        switch (x)
        {
            case StringLiteral s:
                token = Tokens.T_CONSTANT_ENCAPSED_STRING;
                text ??= "'" + s.Value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                break;
            case LongIntLiteral l:
                token = Tokens.T_LNUMBER;
                text ??= l.Value.ToString(CultureInfo.InvariantCulture);
                break;
            case DoubleLiteral d:
                token = Tokens.T_DNUMBER;
                text ??= d.Value.ToString("R", CultureInfo.InvariantCulture);
                break;
            case BoolLiteral b:
                token = Tokens.T_STRING;
                text ??= b.Value ? "true" : "false";
                break;
            case NullLiteral:
                token = Tokens.T_STRING;
                text ??= "null";
                break;
            case BinaryStringLiteral bs:
                token = Tokens.T_CONSTANT_ENCAPSED_STRING;
                text ??= "'" + System.Text.Encoding.UTF8.GetString(bs.Value).Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                break;
            default:
                token = Tokens.T_STRING;
                text ??= string.Empty;
                break;
        }

        ConsumeToken(token, text, x.Span);
    }

    /// <summary>
    /// Consumes the items separated by <paramref name="separator"/>; <c>null</c> items (skipped list items) leave an empty place.
    /// <paramref name="openToken"/> is the token that opens the list.
    /// </summary>
    protected void VisitItemList<T>(IEnumerable<T> items, Tokens separator, ISourceToken openToken, Span span) where T : ILangElement
    {
        if (items == null) return;
        bool first = true;
        foreach (var item in items)
        {
            if (!first)
            {
                ConsumeToken(separator, span);
            }

            first = false;
            VisitElement(item);
        }
    }

    #endregion

    #region Printing the source

    /// <summary>Elements the visit of an element enters, in the order the tree walker gives them.</summary>
    sealed class ChildCollector : TreeVisitor
    {
        public readonly List<ILangElement> Children = new List<ILangElement>();
        public override void VisitElement(ILangElement element)
        {
            if (element != null) Children.Add(element);
        }
    }

    bool IsSourceMode => _tokenProvider != null;

    public override void VisitElement(ILangElement element)
    {
        if (element == null)
        {
            return;
        }

        if (!IsSourceMode || !element.Span.IsValid)
        {
            base.VisitElement(element);
            return;
        }

        if (_tokens == null)
        {
            // The first visited element fixes the printed text: the whole document for the global code.
            var span = element is GlobalCode ? new Span(0, int.MaxValue / 2) : element.Span;
            _tokens = new List<ISourceToken>(_tokenProvider.GetTokens(span)).ToArray();
            _next = 0;
            while (_next < _tokens.Length && _tokens[_next].Span.End <= element.Span.Start && !(element is GlobalCode)) _next++;
        }

        // No scope of their own: an anonymous class reference (its class is printed inline, below) and an empty statement
        // (the ';' of 'declare(...);' or 'while (...);', printed with the statement it ends).
        if (element is AnonymousTypeRef || element is EmptyStmt)
        {
            PrintSource(element);
            return;
        }

        // An anonymous class is printed inline: its header and '{' with the 'new' expression on top, the rest in the class.
        if (element is AnonymousTypeDecl anonymous && anonymous.BodySpan.IsValid)
        {
            PrintSourceTo(anonymous.BodySpan.Start + 1);
            using (new ScopeHelper(this, element))
            {
                PrintSource(element, anonymous.BodySpan.End - 1);
            }
            PrintSourceTo(element.Span.End);
            return;
        }

        using var _ = new ScopeHelper(this, element);
        // the statements of the global code are a statement list that adds no indentation
        using var list = element is GlobalCode ? new ScopeHelper(this, new DummyInsideBlockStmt()) : default;
        PrintSource(element);

        if (element is GlobalCode)
        {
            PrintSourceTo(int.MaxValue);
            ConsumeToken(Tokens.EOF, string.Empty, _tokens.Length != 0 ? new Span(_tokens[_tokens.Length - 1].Span.End, 0) : new Span(0, 0));
        }
    }

    /// <summary>Passes on the source tokens that start before <paramref name="end"/>.</summary>
    void PrintSourceTo(int end)
    {
        while (_next < _tokens.Length && _tokens[_next].Span.Start < end)
        {
            var t = _tokens[_next++];
            if (t.Token == Tokens.EOF) continue;
            var text = _tokenProvider.GetTokenText(t, string.Empty);
            var span = t.Span;

            // The lexer gives a block comment line by line; the composers get it whole.
            if ((t.Token == Tokens.T_COMMENT || t.Token == Tokens.T_DOC_COMMENT) && text.StartsWith("/*", StringComparison.Ordinal))
            {
                while (!text.EndsWith("*/", StringComparison.Ordinal) && _next < _tokens.Length && _tokens[_next].Token == t.Token && _tokens[_next].Span.Start == span.End)
                {
                    text += _tokenProvider.GetTokenText(_tokens[_next], string.Empty);
                    span = Span.FromBounds(span.Start, _tokens[_next++].Span.End);
                }
            }

            ConsumeToken(t.Token, text, span);
        }
    }

    int NextTokenStart => _next < _tokens.Length ? _tokens[_next].Span.Start : int.MaxValue;

    /// <summary>First not yet printed token of kind <paramref name="token"/> within the span, or <c>null</c>.</summary>
    ISourceToken FindToken(Span span, Tokens token)
    {
        for (int i = _next; i < _tokens.Length && _tokens[i].Span.Start < span.End; i++)
        {
            if (_tokens[i].Span.Start >= span.Start && _tokens[i].Token == token) return _tokens[i];
        }

        return null;
    }

    /// <summary>
    /// Prints the element's source: its own tokens with the element on top of the scope, its children through
    /// <see cref="VisitElement"/>. Declaration headers are printed under a <see cref="DummyDeclHeader"/>, the statements
    /// of a block, the members of a type and the items of a switch under a <see cref="DummyInsideBlockStmt"/>.
    /// </summary>
    void PrintSource(ILangElement x, int end = -1)
    {
        var collector = new ChildCollector();
        x.VisitMe(collector);
        var children = collector.Children;
        children.RemoveAll(c => !c.Span.IsValid);
        children.Sort((a, b) => a.Span.Start.CompareTo(b.Span.Start));

        // header
        DummyDeclHeader header = null;
        int headerEnd = -1;
        switch (x)
        {
            case TypeDecl type when x is not AnonymousTypeDecl && type.BodySpan.IsValid:
                headerEnd = type.BodySpan.Start;
                header = new DummyTypeDeclHeader(type, type.HeadingSpan.IsValid ? type.HeadingSpan : Span.FromBounds(x.Span.Start, headerEnd));
                break;
            case MethodDecl method:
                headerEnd = method.Body != null && method.Body.Span.IsValid ? method.Body.Span.Start : x.Span.End;
                header = new DummyMethodDeclHeader(method, method.HeadingSpan.IsValid ? method.HeadingSpan : Span.FromBounds(x.Span.Start, headerEnd));
                break;
            case FunctionDecl function:
                headerEnd = function.Body != null && function.Body.Span.IsValid ? function.Body.Span.Start : x.Span.End;
                header = new DummyFunctionDeclHeader(function, function.HeadingSpan.IsValid ? function.HeadingSpan : Span.FromBounds(x.Span.Start, headerEnd));
                break;
            case LambdaFunctionExpr lambda:
                var body = (ILangElement)lambda.Body ?? lambda.Expression;
                headerEnd = body != null && body.Span.IsValid ? body.Span.Start : x.Span.End;
                header = new DummyFunctionDeclHeader(lambda, lambda.HeadingSpan.IsValid ? lambda.HeadingSpan : Span.FromBounds(x.Span.Start, headerEnd));
                break;
        }

        // where the inside starts (after '{' or ':'), and which element the inside belongs to
        int insideStart = -1;
        ILangElement insideOf = x;
        switch (x)
        {
            case BlockStmt block:
                var open = _next < _tokens.Length ? FindToken(Span.FromBounds(x.Span.Start, x.Span.Start + 1), block.OpeningToken) : null;
                if (open != null && (block.Statements.Length == 0 || open.Span.End <= block.Statements[0].Span.Start))
                {
                    insideStart = open.Span.End;
                }
                else if (block.OpeningToken == Tokens.T_COLON)
                {
                    // alternative syntax; the ':' may precede the block
                    insideStart = x.Span.Start;
                }
                else
                {
                    // statements of a simple namespace
                    insideStart = x.Span.Start;
                    insideOf = null;
                }
                break;
            case TraitAdaptationBlock:
                var adaptationsBrace = FindToken(x.Span, Tokens.T_LBRACE);
                insideStart = adaptationsBrace != null ? adaptationsBrace.Span.End : -1;
                break;
            case TypeDecl type when type.BodySpan.IsValid:
                insideStart = type.BodySpan.Start + 1;
                break;
            case SwitchStmt sw:
                var from = sw.ParenthesesSpan.IsValid ? sw.ParenthesesSpan.End : sw.SwitchValue.Span.End;
                var brace = FindToken(Span.FromBounds(from, x.Span.End), Tokens.T_LBRACE) ?? FindToken(Span.FromBounds(from, x.Span.End), Tokens.T_COLON);
                insideStart = brace != null ? brace.Span.End : from;
                break;
            case MatchEx match:
                var matchBrace = FindToken(Span.FromBounds(match.MatchValue?.Span.End ?? x.Span.Start, x.Span.End), Tokens.T_LBRACE);
                insideStart = matchBrace != null ? matchBrace.Span.End : -1;
                break;
            case SwitchItem item:
                var colonFrom = item is CaseItem ci && ci.CaseVal != null ? ci.CaseVal.Span.End : x.Span.Start;
                var colon = FindToken(Span.FromBounds(colonFrom, x.Span.End), Tokens.T_COLON) ?? FindToken(Span.FromBounds(colonFrom, x.Span.End), Tokens.T_SEMI);
                insideStart = colon != null ? colon.Span.End : colonFrom;
                break;
        }

        if (end < 0) end = x.Span.End;

        if (x is ConditionalStmt cond && cond.Statement != null && cond.Statement.Span.IsValid && Context.Scope.FirstOrDefault() == x)
        {
            // the keyword and the condition belong to the if statement, the branch to the conditional statement
            Context.LeaveScope(x);
            PrintChildren(children, cond.Statement.Span.Start, -1, null);
            Context.EnterScope(x);
        }

        if (header != null)
        {
            using (new ScopeHelper(this, header))
            {
                PrintChildren(children, headerEnd, -1, null);
            }
        }

        PrintChildren(children, end, insideStart, insideOf);
        PrintSourceTo(end);
    }

    /// <summary>Prints the tokens and the children that start before <paramref name="end"/>.</summary>
    void PrintChildren(List<ILangElement> children, int end, int insideStart, ILangElement insideOf)
    {
        while (children.Count != 0 && children[0].Span.Start < end)
        {
            var child = children[0];
            children.RemoveAt(0);

            if (child.Span.End <= NextTokenStart && child.Span.Length != 0)
            {
                // already printed (spans overlapping an earlier child)
                continue;
            }

            PrintSourceTo(child.Span.Start);

            var inside = InsideNode(child, insideStart, insideOf);
            if (inside != null)
            {
                using (new ScopeHelper(this, inside))
                {
                    VisitElement(child);
                }
            }
            else
            {
                VisitElement(child);
            }
        }

        PrintSourceTo(end);
    }

    /// <summary>The helper node a child is printed under, or <c>null</c>.</summary>
    IAstNode InsideNode(ILangElement child, int insideStart, ILangElement insideOf)
    {
        var parent = Context.Scope.FirstOrDefault();
        if (insideStart >= 0 && child.Span.Start >= insideStart && !(insideOf is CaseItem ci && child == ci.CaseVal))
        {
            // a statement list without braces adds no indentation
            return insideOf != null ? new DummyInsideBlockStmt(insideOf) : new DummyInsideBlockStmt();
        }

        switch (parent)
        {
            case ArrayItem item when item.Index != null && child == item.Value:
                return new DummyInsideArrayValueWithIndex(child.Span);
            case MatchArm arm when child == arm.Expression:
                return new DummyInsideMatchArm(arm);
            case ArrowFunctionExpr arrow when child == arrow.Expression:
                return new DummyInsideArrowFunction(child.Span);
        }

        return null;
    }

    #endregion
}
