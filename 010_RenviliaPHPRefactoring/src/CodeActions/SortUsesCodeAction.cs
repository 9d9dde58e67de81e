using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes;

namespace Renvilia.PHP.Refactoring.CodeActions;

/// <summary>
/// Refactoring sorting use statements for one or more use statements per namespace.
/// </summary>
internal class SortUsesCodeAction : ISortUsesCodeAction, ICodeAction
{
    [DebuggerDisplay("use {Keyword,nq} {Prefix} ...")]
    protected struct UseData
    {
        public string LeadingText;    // whitespace and comments for this use
        public Span Span;             // inclusive
        public QualifiedName QualifiedName;
        public Span QualifiedNameSpan;    // inclusive
        public string Keyword;        // "function" or "const" or "" or any whitespaces within which can be custom as well
        public SimpleUse[] GroupUse;  // not null if it's grouped uses
        public NameRef Alias;         // " as alias"

        public bool IsGroupUse => GroupUse != null;

        public bool IsSameSimpleUseAs(UseData other) =>
            !IsGroupUse
            && !other.IsGroupUse
            && Alias.Name == other.Alias.Name
            && QualifiedName == other.QualifiedName
            && Keyword == other.Keyword;
    }

    public SortUsesCodeAction(
        SortUsesFlags flags = SortUsesFlags.Default,
        Span[] toBeRemoved = null)
    {
        _toBeRemoved = toBeRemoved ?? EmptyArray<Span>.Instance;
        _flags = flags;
        if (toBeRemoved != null && toBeRemoved.Length != 0)
        {
            _flags |= SortUsesFlags.RemoveUnused;
        }

        Title = IsRemoveUsesAction
            ? IsSortUsesAction ? "Remove and Sort Uses" : "Remove Unused Uses"
            : IsSortUsesAction ? "Sort Uses" : "Uses Action"; /*should not appear*/
    }

    #region ICodeAction

    public string Title { get; protected set; }

    public virtual CodeActionInfo Info => IsSortUsesAction
        ? IsRemoveUsesAction
        ? KnownCodeActions.SortAndRemoveUnusedUses
            : KnownCodeActions.SortUses
        : KnownCodeActions.RemoveUnusedUses;

    public Span AppliableSpan => Span.Invalid;

    #endregion

    readonly protected SortUsesFlags _flags;

    public bool IsRemoveUsesAction => (_flags & SortUsesFlags.RemoveUnused) != 0;
    public bool IsSortUsesAction => (_flags & SortUsesFlags.IsSort) != 0;
    public bool IsSortCaseSensitive => (_flags & SortUsesFlags.CaseSensitive) != 0;

    #region Scanner

    static Tokens Preceeding(TokensBuffer tokens, int tindex)
    {
        while ((tindex -= 1) >= 0)
        {
            var t = tokens[tindex];
            if (!t.IsWhitespace && !t.IsComment) return t.Token;
        }

        return default;
    }

    static Tokens Following(TokensBuffer tokens, int tindex)
    {
        while (true)
        {
            var t = tokens[++tindex];
            if (t.Token == default) return default; // EOT
            if (!t.IsWhitespace && !t.IsComment) return t.Token;
        }
    }

    static void SkipWhiteSpaces(TokensBuffer tokens, ref int tindex)
    {
        while (tokens[tindex].IsWhitespace)
        {
            tindex++;
        }
    }

    /// <summary>
    /// Gets <see cref="Span"/> of given use-s including whitespaces and comments in between.
    /// </summary>
    static Span GetSpan(IReadOnlyList<UseData> uses)
    {
        if (uses == null || uses.Count == 0) return Span.Invalid;

        var span = uses[0].Span;
        for (int i = 1; i < uses.Count; i++) span = Span.Combine(span, uses[i].Span);
        return span;
    }

    /// <summary>
    /// Gets <see cref="QualifiedName"/> comparison result sorting by given flags.
    /// </summary>
    /// <param name="a">Name.</param>
    /// <param name="b">Name.</param>
    /// <param name="flags">Comparison options.</param>
    protected static int Compare(QualifiedName a, QualifiedName b, SortUsesFlags flags)
    {
        // Global names (PHP's own classes, functions and constants) go first or last, whatever the
        // direction.
        if ((flags & (SortUsesFlags.SortByPhpFunctionsAndConstants | SortUsesFlags.BuiltinTypesLast)) != 0)
        {
            var globals = (a.Namespaces.Length == 0).CompareTo(b.Namespaces.Length == 0);
            if (globals != 0)
            {
                return (flags & SortUsesFlags.SortByPhpFunctionsAndConstants) != 0 ? -globals : globals;
            }
        }

        // ByLength counts only when Alphabetic is off: a shorter name sorts first, and names of one
        // length are ordered alphabetically.
        var comparison = (flags & SortUsesFlags.Alphabetic) == 0 && (flags & SortUsesFlags.ByLength) != 0
            ? a.ToString().Length - b.ToString().Length
            : 0;

        if (comparison == 0)
        {
            comparison = CompareAlphabetic(a, b, flags);
        }

        return (flags & SortUsesFlags.Descending) != 0 ? -comparison : comparison;
    }

    static int CompareAlphabetic(QualifiedName a, QualifiedName b, SortUsesFlags flags)
    {
        // Walks the parts pairwise; past its last namespace a name yields its own Name, then
        // an empty name. So for a = A\B and b = A\B\C, step 2 compares "B" with "B" and step 3
        // compares "" with "C", and the shorter name sorts first.
        for (int index = 0; ; index += 1)
        {
            var aname = (index < a.Namespaces.Length) ? a.Namespaces[index] :
                (index == a.Namespaces.Length) ? a.Name : Name.EmptyBaseName;

            var bname = (index < b.Namespaces.Length) ? b.Namespaces[index] :
                (index == b.Namespaces.Length) ? b.Name : Name.EmptyBaseName;

            // Both names ran out together with every part equal, so they count as equal.
            if (string.IsNullOrEmpty(aname.Value) && string.IsNullOrEmpty(bname.Value)) return 0;

            var comparison = CompareText(aname.Value, bname.Value, flags);
            if (comparison != 0) return comparison;
        }
    }

    /// <summary>
    /// Without CaseSensitive both texts are lower-cased and then compared ordinally, so "apple" and
    /// "Apple" compare equal.
    /// </summary>
    static int CompareText(string a, string b, SortUsesFlags flags) => flags.IsCaseSensitive()
        ? string.Compare(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal)
        : string.Compare((a ?? string.Empty).ToLowerInvariant(), (b ?? string.Empty).ToLowerInvariant(), StringComparison.Ordinal);

    private static void Sort(UseData[] uses, SortUsesFlags flags)
    {
        // Array.Sort is not stable, so uses that compare equal may swap places; GenerateCode drops
        // duplicates only when they are adjacent.
        Array.Sort(uses, (a, b) => Compare(a, b, flags));
    }

    /// <summary>
    /// Gets <see cref="UseData"/> comparison result sorting by given flags.
    /// </summary>
    /// <param name="a">Use.</param>
    /// <param name="b">Use.</param>
    /// <param name="flags">Comparison options.</param>
    protected static int Compare(UseData a, UseData b, SortUsesFlags flags)
    {
        // Keyword groups come first: plain uses (1) sort before function (2), const (3) and any
        // other keyword (4); names are compared only within one group.
        var comparison = KeywordOrder(a.Keyword) - KeywordOrder(b.Keyword);
        if (comparison == 0)
        {
            comparison = Compare(a.QualifiedName, b.QualifiedName, flags);
        }

        // With ResolutionFirst the resolved name decides first and the alias breaks the tie; an
        // empty alias sorts first.
        if (comparison == 0 && (flags & SortUsesFlags.ResolutionFirst) != 0)
        {
            comparison = CompareText(a.Alias.Name.Value, b.Alias.Name.Value, flags);
        }

        return comparison;
    }

    /// <summary>
    /// Generates text that replace already existing uses.
    /// </summary>
    private string GenerateCode(TokensBuffer tokens, IReadOnlyList<UseData> uses)
    {
        // The builder is taken from a pool and must be returned through GetStringAndFree at the
        // end.
        StringBuilder str = StringBuilderPool.Allocate();

        int sectionKeyword = 0;

        // Organizing while sorting drops any repeated simple use, not only the adjacent ones.
        var organize = IsSortUsesAction && (_flags & SortUsesFlags.OrganizeWhenSortUses) != 0;
        var blankLineBetweenSections = (_flags & SortUsesFlags.NewLineBetweenSections) != 0
            || (IsSortUsesAction && (_flags & SortUsesFlags.ApplyPsrStyleWhenSortUses) != 0);
        var written = organize ? new List<UseData>(uses.Count) : null;

        UseData lastWritten = default;
        for (int i = 0; i < uses.Count; i++)
        {
            var use = uses[i];
            // A use is left out when its start offset matches the start of any span in
            // _toBeRemoved. Only the start is compared.
            if (EnumerationUtils.IndexOf<Span>(_toBeRemoved.AsSpan(), s => s.Start == use.Span.Start) < 0)
            {
                // Only a simple use that is identical to the one just written is skipped. Equal
                // uses that are not adjacent, and any group use, are kept.
                if (lastWritten.IsSameSimpleUseAs(use)) continue; // Do not include duplicates
                if (written != null && written.Exists(w => w.IsSameSimpleUseAs(use))) continue;

                // change section: function, const, class
                var currentSectionKeyword = KeywordOrder(use.Keyword);
                if (currentSectionKeyword != sectionKeyword)
                {
                    // With NewLineBetweenSections (or PSR style while sorting) a blank line
                    // separates keyword groups, but never before the first use written.
                    if (str.Length != 0 && blankLineBetweenSections)
                    {
                        str.AppendLine();
                    }
                }
                sectionKeyword = currentSectionKeyword;

                // use:
                if (!string.IsNullOrEmpty(use.LeadingText))
                {
                    str.AppendLine(use.LeadingText);
                }
                // The statement text is trimmed and given its own line, so the original
                // indentation between statements is not kept.
                str.AppendLine(tokens.GetText(use.Span).Trim());

                lastWritten = use;
                written?.Add(use);
            }
        }

        // Trailing whitespace is trimmed so the replacement ends right after the last statement,
        // matching the end of the replaced span.
        return StringBuilderPool.GetStringAndFree(str.TrimEnd());
    }

    private static int KeywordOrder(string keyword)
    {
        if (string.IsNullOrEmpty(keyword)) return 1; // use
        if (string.Equals(keyword, "function", StringComparison.OrdinalIgnoreCase)) return 2;
        if (string.Equals(keyword, "const", StringComparison.OrdinalIgnoreCase)) return 3;
        return 4;
    }

    private static int FindFirstUse(TokensBuffer tokens, int position)
    {
        int use_index = -1;

        // Scan backwards from the current position to the first `use` statement
        for (var tindex = tokens.FindTokenAt(position); tindex >= 0; tindex--)
        {
            var t = tokens[tindex];

            switch (t.Token)
            {
                case Tokens.T_USE:
                    if (Following(tokens, tindex) == Tokens.T_LPAREN)
                    {
                        return -1; // closure: function () use ($a) {}
                    }
                    use_index = tindex;
                    break;  // use Class;

                case Tokens.T_DECLARE:
                case Tokens.T_NAMESPACE:
                    return use_index;   // namespace name; or declare(...);

                case Tokens.T_LBRACKET:
                case Tokens.T_VARIABLE:
                case Tokens.T_IF:
                case Tokens.T_RETURN:
                case Tokens.T_PRINT:
                case Tokens.T_GLOBAL:
                case Tokens.T_VAR:
                case Tokens.T_CLASS:
                case Tokens.T_TRAIT: // class { use }
                case Tokens.T_OBJECT_OPERATOR: // field->Property
                    return -1; // not a use statement (no namespace found yet)

                case Tokens.T_LPAREN:
                    if (Preceeding(tokens, tindex) == Tokens.T_DECLARE)
                    {
                        return use_index;   // declare(strict_types=1);
                    }
                    return -1 /*argument list*/;

                case Tokens.T_CONST:
                case Tokens.T_FUNCTION:
                    switch (Preceeding(tokens, tindex))
                    {
                        case Tokens.T_COMMA:
                        case Tokens.T_LBRACE:
                        case Tokens.T_USE:
                            // `function` or `const` after `use`, `{` or `,` is the kind of a use,
                            // not a declaration, so the scan goes on.
                            continue; // use function/const, also within a group use
                    }

                    return -1; // function or constant declaration
            }
        }

        // Reaching the start of the file returns the topmost use found, or -1 when none was seen.
        return use_index;
    }

    /// <summary>
    /// Consumes single use statement (can be simple, alias or group) if the current char in given <paramref name="tokens"/> is at the beginning of use statement.
    /// </summary>
    /// <param name="tokens">Tokens.</param>
    /// <param name="tindex">In: token index to the beginning of use statement. End: token after `;`.</param>
    /// <param name="usedata">Parsed use statement.</param>
    static bool TryConsume(TokensBuffer tokens, ref int tindex, out UseData usedata)
    {
        // Keyword starts empty so a plain `use` compares equal to another plain one instead of
        // null against "".
        usedata = default;
        usedata.Keyword = string.Empty;
        SkipWhiteSpaces(tokens, ref tindex);

        // leading whitespaces and comment:
        int linestart, spanstart, spanend;
        // Leading comments and whitespace become LeadingText and are not part of Span.
        // GenerateCode writes them back on their own line.
        linestart = tokens[tindex].Span.Start;
        spanend = tokens[tindex].Span.Start;
        while (true)
        {
            var t = tokens[tindex];
            if (t.IsComment) { spanend = tokens[tindex].Span.End; tindex++; continue; }
            if (t.IsWhitespace) { spanend = tokens[tindex].Span.End; tindex++; continue; }
            if (t.Token == default) return false; // end of text right after the last use

            usedata.LeadingText = tokens.GetText(Span.FromBounds(linestart, spanend)).Trim();
            spanstart = tokens[tindex].Span.Start;

            // The index moves even when the token is not `use`; ScanUses then stops, and the
            // caller discards the index.
            if (tokens[tindex++].Token != Tokens.T_USE) return false;

            // optional kind
            if (ConsumeUseKind(tokens, ref tindex, out var akind))
            {
                usedata.Keyword = akind.GetAliasKindText();
            }

            // fully qualified name (with optional leading and other \-es)
            if (ConsumeQualifiedName(tokens, ref tindex, out var qname))
            {
                usedata.QualifiedName = qname.QualifiedName;
                usedata.QualifiedNameSpan = qname.Span;
            }
            else
            {
                return false;
            }

            // optional `{ group-name-list }`
            if (ConsumeGroupUseList(tokens, ref tindex, out var group))
            {
                usedata.GroupUse = group;
            }
            else
            {
                // alias
                if (ConsumeAlias(tokens, ref tindex, out var alias))
                {
                    usedata.Alias = alias;
                }
            }
            // close statement
            if (ConsumeTokenBase(tokens, ref tindex, Tokens.T_SEMI, out t))
            {
                var end = tokens[tindex - 1];
                spanend = end.Span.End;

                // Comments on the same line after `;` belong to this use's span, so they move with
                // it when sorting.
                while (true)
                {
                    var tn = tokens[tindex];
                    if (tn.Line != end.Line) break;

                    if (tn.IsComment) { spanend = tn.Span.End; }
                    else if (!tn.IsWhitespace) break;

                    tindex++;
                }

                usedata.Span = Span.FromBounds(spanstart, spanend);

                return true;
            }
            return false;
        }

        // single token, optionally preceded by whitespaces
        static bool ConsumeTokenBase(TokensBuffer buffer, ref int index, Tokens token, out TokenInfo tinfo)
        {
            int next = index;
            SkipWhiteSpaces(buffer, ref next);
            tinfo = buffer[next];
            if (tinfo.Token == token)
            {
                index = next + 1;
                return true;
            }
            return false;
        }

        // optional `function` or `const`
        static bool ConsumeUseKind(TokensBuffer buffer, ref int index, out AliasKind kind)
        {
            SkipWhiteSpaces(buffer, ref index);
            switch (buffer[index].Token)
            {
                case Tokens.T_FUNCTION:
                    kind = AliasKind.Function;
                    index++;
                    return true;

                case Tokens.T_CONST:
                    kind = AliasKind.Constant;
                    index++;
                    return true;
            }

            kind = AliasKind.Type;
            return false;
        }

        // name parts separated by \, whitespaces and comments are skipped
        static bool ConsumeQualifiedName(TokensBuffer buffer, ref int index, out QualifiedNameRef fqn)
        {
            ValueList<string> names = default;
            Span? first = null;
            Span? last = null;

            while (true)
            {
                var tinfo = buffer[index];
                switch (tinfo.Token)
                {
                    case Tokens.T_STRING:
                        // The span runs from the first name part or separator to the last one;
                        // whitespace and comments inside are skipped but stay within the span.
                        first ??= tinfo.Span;
                        last = tinfo.Span;
                        names.Add(buffer.GetText(tinfo.Span));
                        break;

                    case Tokens.T_NS_SEPARATOR:
                        first ??= tinfo.Span;
                        last = tinfo.Span;
                        break;

                    case Tokens.T_COMMENT:
                    case Tokens.T_DOC_COMMENT:
                    case Tokens.T_WHITESPACE:
                        break;

                    default:
                        // The first other token ends the name. A name needs at least one
                        // identifier, so a lone `\` fails.
                        if (names.Count != 0)
                        {
                            fqn = new QualifiedNameRef(
                                Span.FromBounds(first.GetValueOrDefault().Start, last.GetValueOrDefault().End),
                                QualifiedNameExtension.MakeQN(names.AsSpan()));
                            return true;
                        }

                        fqn = QualifiedNameRef.Invalid;
                        return false;
                }

                index++;
            }
        }

        // ` as alias`
        static bool ConsumeAlias(TokensBuffer buffer, ref int index, out NameRef name)
        {
            int next = index;
            // Works on a copy of the index, so a lone `as` with no name after it consumes nothing.
            if (ConsumeTokenBase(buffer, ref next, Tokens.T_AS, out _) &&
                ConsumeTokenBase(buffer, ref next, Tokens.T_STRING, out var nameToken))
            {
                index = next;
                name = new NameRef(nameToken.Span, buffer.GetText(nameToken.Span));
                return true;
            }

            name = NameRef.Invalid; // default(NameRef) has a valid empty span, so it would count as an alias
            return false;
        }

        // `{ [kind] name [as alias], ... }`
        static bool ConsumeGroupUseList(TokensBuffer buffer, ref int index, out SimpleUse[] uses)
        {
            int next = index;
            ValueList<SimpleUse> list = default;

            if (ConsumeTokenBase(buffer, ref next, Tokens.T_LBRACE, out _))
            {
                while (true)
                {
                    if (ConsumeTokenBase(buffer, ref next, Tokens.T_RBRACE, out _))
                    {
                        index = next;
                        uses = list.ToArray();
                        return true;
                    }

                    SkipWhiteSpaces(buffer, ref next);
                    int start = buffer[next].Span.Start;

                    // Kind is optional per item; with none it stays AliasKind.Type.
                    ConsumeUseKind(buffer, ref next, out var kind);

                    if (!ConsumeQualifiedName(buffer, ref next, out var qname))
                    {
                        // A malformed item abandons the whole group: the caller gets false and its
                        // index is left unchanged.
                        break;
                    }

                    int end = qname.Span.End;
                    if (ConsumeAlias(buffer, ref next, out var alias))
                    {
                        end = alias.Span.End;
                    }

                    list.Add(new SimpleUse(
                        Span.FromBounds(start, end),
                        alias.HasValue ? alias.Span : Span.Invalid,
                        qname.Span,
                        new Alias(alias.HasValue ? alias.Name : qname.QualifiedName.Name, kind),
                        qname.QualifiedName));

                    // The comma is optional, so a missing separator is tolerated.
                    ConsumeTokenBase(buffer, ref next, Tokens.T_COMMA, out _);
                }
            }

            uses = null;
            return false;
        }
    }

    protected static bool ScanUses(TokensBuffer tokens, int position, out UseData[] uses)
    {
        uses = EmptyArray<UseData>.Instance;

        var tindex = FindFirstUse(tokens, position);
        if (tindex < 0)
        {
            return false;
        }

        // Rescan all uses statements in this namespace
        ValueList<UseData> list = default;

        // Reads consecutive use statements from the first one and stops at the first token that is
        // not a well-formed use.
        while (TryConsume(tokens, ref tindex, out var usedata))
        {
            list.Add(usedata);
        }

        uses = list.ToArray();

        // Fails when no statement could be parsed, even if a `use` token was found.
        return uses.Length != 0;
    }

    #endregion

    #region ISortUsesCodeAction

    /// <summary>
    /// A token at <paramref name="position"/> could be used in a use statement.
    /// </summary>
    bool ICodeAction.IsAppliable(TokensBuffer tokens, int position)
    {
        // The sort-only action needs at least two uses. A remove action needs only a non-empty
        // _toBeRemoved and does not scan.
        if (!IsRemoveUsesAction)
        {
            // we should have at least 2 use statements [to be sorted]
            return IsSortUsesAction && ScanUses(tokens, position, out var uses) && uses.Length > 1;
        }

        return _toBeRemoved.Length != 0;
    }

    /// <summary>
    /// Perform valid sorting.
    /// </summary>
    TextReplacement ICodeAction.Apply(TokensBuffer tokens, int position)
    {
        if (ScanUses(tokens, position, out var uses))
        {
            // The span is computed before sorting; it covers the uses in file order, from the
            // first to the last.
            var span = GetSpan(uses);

            if (IsSortUsesAction)
            {
                // Sort the uses
                Sort(uses, _flags);
            }

            return new TextReplacement()
            {
                Span = span,    // uses replacement
                NewText = GenerateCode(tokens, uses)
            };
        }

        return default;
    }

    private readonly Span[] _toBeRemoved;

    #endregion
}
