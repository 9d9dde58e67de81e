using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.Refactoring.CodeActions;

/// <summary>
/// Refactoring inserting a use statement among the use statements of a namespace.
/// </summary>
internal class InsertUseCodeAction : SortUsesCodeAction, ICodeAction
{
    readonly UseData _insertUseData;

    public InsertUseCodeAction(string indentationText, int position, QualifiedName qname, AliasKind kind, SortUsesFlags flags)
        : base(flags)
    {
        Title = "Insert Use";
        _insertUseData = new UseData()
        {
            LeadingText = indentationText ?? string.Empty,
            Span = new Span(position, 0),
            Keyword = kind.GetAliasKindText(),
            QualifiedName = qname,
            QualifiedNameSpan = Span.Invalid,
            Alias = Syntax.Ast.NameRef.Invalid
        };
    }

    #region ICodeAction

    /// <summary>
    /// A token at <paramref name="position"/> could be used in a use statement.
    /// </summary>
    bool ICodeAction.IsAppliable(TokensBuffer tokens, int position) =>
        _insertUseData.Span.IsValid && !SyntaxFacts.IsEmpty(_insertUseData.QualifiedName);

    /// <summary>
    /// Inserts the use statement.
    /// </summary>
    TextReplacement ICodeAction.Apply(TokensBuffer tokens, int position)
    {
        // Keyword and name are joined with a single space only when a keyword is present, e.g.
        // "use function A\f;" or "use A\B;".
        string codeText = $"use {_insertUseData.Keyword}{(string.IsNullOrEmpty(_insertUseData.Keyword) ? "" : " ")}{_insertUseData.QualifiedName};";

        if (ScanUses(tokens, position, out var uses))
        {
            for (int i = 0; i < uses.Length; i++)
            {
                int result = Compare(uses[i], _insertUseData, _flags);
                // An equal result means the same keyword group and an equal name, so nothing is
                // inserted; with AutoImportCandidatesFirst only an identical use is a duplicate, and
                // the new one goes before a use of the same rank.
                if (result == 0 && ((_flags & SortUsesFlags.AutoImportCandidatesFirst) == 0 || uses[i].IsSameSimpleUseAs(_insertUseData)))
                {
                    return TextReplacement.Invalid; // Duplicate of existing usage:
                }

                // Compare group uses with usage
                if (TryAddToGroupUse(uses[i], out var groupTextChange))
                {
                    return groupTextChange;
                }

                // The first existing use that sorts after the new one receives it in front,
                // followed by the indentation for the moved line.
                if (result >= 0)
                {
                    // With NewLineBetweenSections a use that sorts before another keyword section
                    // stays in its own: after the last use of its section, or followed by a blank
                    // line when it opens the section.
                    if (IsOtherSection(uses[i]))
                    {
                        if (i > 0 && !IsOtherSection(uses[i - 1]))
                        {
                            return new TextReplacement
                            {
                                NewText = "\n" + _insertUseData.LeadingText + codeText,
                                Span = new Span(uses[i - 1].Span.End, 0)
                            };
                        }

                        return new TextReplacement
                        {
                            NewText = codeText + "\n\n" + _insertUseData.LeadingText,
                            Span = new Span(uses[i].Span.Start, 0)
                        };
                    }

                    // Insert try before usage:
                    return new TextReplacement
                    {
                        NewText = codeText + "\n" + _insertUseData.LeadingText,
                        Span = new Span(uses[i].Span.Start, 0)
                    };
                }
            }
        }

        // When no use follows it, or no uses were found, the statement goes on a new line at the
        // position given to the constructor; a new last section gets a blank line before it.
        return new TextReplacement
        {
            NewText = (uses.Length != 0 && IsOtherSection(uses[uses.Length - 1]) ? "\n\n" : "\n") + _insertUseData.LeadingText + codeText,
            Span = _insertUseData.Span
        };
    }

    /// <summary>
    /// With <see cref="SortUsesFlags.NewLineBetweenSections"/>, whether <paramref name="usedata"/> is in
    /// another keyword section (class, function, const) than the inserted use.
    /// </summary>
    bool IsOtherSection(UseData usedata) =>
        (_flags & SortUsesFlags.NewLineBetweenSections) != 0 &&
        !string.Equals(usedata.Keyword ?? string.Empty, _insertUseData.Keyword ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    private bool TryAddToGroupUse(UseData usedata, out TextReplacement replacement)
    {
        replacement = TextReplacement.Invalid;

        // Scenario: Insert combines existing use:
        // usedata: use \Some\App\Domain\Entities\Reservation;
        // ins: use \Some\App\Domain\Entities\Operator;
        // result: use \Some\App\Domain\Entities\{Operator, Reservation};

        if (!usedata.IsGroupUse && (_flags & SortUsesFlags.CreateGroups) == SortUsesFlags.CreateGroups  // Check if possible
            && usedata.QualifiedName.Namespaces.Length != 0)
        {
            // Check if namespace is filled namespace
            if (usedata.QualifiedName.Namespaces.ArrayValueEquals(_insertUseData.QualifiedName.Namespaces)
                && usedata.QualifiedNameSpan.Length > 0)
            {
                // Same kind: use = use or use function = use function or const = const
                if ((usedata.Keyword ?? string.Empty) == (_insertUseData.Keyword ?? string.Empty))
                {
                    string finalText;
                    // Only the last part of the name is replaced, taken by its length from the end
                    // of the name span. For \A\B\Res the text "Res" becomes "{Op, Res}", giving
                    // \A\B\{Op, Res}.
                    var textSpan = Span.FromBounds(usedata.QualifiedNameSpan.End - usedata.QualifiedName.Name.Value.Length, usedata.QualifiedNameSpan.End);
                    finalText = usedata.QualifiedName.Name.Value;
                    if (usedata.Alias.HasValue)    // add the alias as {My as Im}
                    {
                        // An alias with a zero-length span is not carried into the group.
                        if (usedata.Alias.Span.Length > 0)
                        {
                            textSpan = Span.FromBounds(textSpan.Start, usedata.Alias.Span.End);
                            finalText += " as " + usedata.Alias.Name.Value;
                        }
                    }

                    int comparisonResult = Compare(usedata.QualifiedName, _insertUseData.QualifiedName, _flags);
                    var name = _insertUseData.QualifiedName.Name.Value;
                    if (comparisonResult < 0)
                    {
                        finalText += ", " + name;
                    }
                    else
                    {
                        finalText = name + ", " + finalText;
                    }

                    replacement = new TextReplacement
                    {
                        NewText = "{" + finalText + "}",
                        Span = textSpan
                    };

                    return true;
                }
            }
        }

        if (usedata.IsGroupUse && usedata.GroupUse.Length != 0)
        {
            // Scenario: Insert combines existing group use:
            // use \An\Exist\{Group, Some}; insert = use \An\Exist\Group;
            // use \An\Exist\{Group, Some, Part\Help}; insert = use \An\Exist\Part\InnerGroup;
            // use function \My\{foo, bar}; insert = use function \My\bar;

            if ((string.IsNullOrEmpty(usedata.Keyword) && (_flags & SortUsesFlags.DistinguishUsePrefixes) == 0) // use \My\{Class} or
                || usedata.Keyword == _insertUseData.Keyword) // use function \My\{func} and use function \My\func2
            {
                // if QualifiedName.Namespaces.Length==1 => PHP Parse error: syntax error, unexpected '{' (uses must be begin with leading or at least 2 namespaces)
                if (_insertUseData.QualifiedName.StartsWith(usedata.QualifiedName))
                {
                    // Skips the namespaces plus one part, which leaves the part of the new name
                    // under the group prefix. For group \An\Exist and new name
                    // \An\Exist\Part\Inner this leaves Part\Inner.
                    var index = usedata.QualifiedName.Namespaces.Length + 1;
                    QualifiedName srange = _insertUseData.QualifiedName.Range(index, -1);
                    if (srange.IsEmpty())
                    {
                        return false; // Try to create list of name \Some\Class\
                    }

                    var items = usedata.GroupUse;
                    int insertIndex = -1;
                    for (int i = 0; i < items.Length; i++)
                    {
                        int result = Compare(items[i].QualifiedName, srange, _flags);
                        // insertIndex ends at the last item that sorts before the new name, so the
                        // new one goes right after it.
                        if (result < 0)
                        {
                            insertIndex = i;
                        }
                        else if (result == 0
                            && items[i].Kind.GetAliasKindText() == _insertUseData.Keyword)
                        {
                            // Returns true with an invalid replacement; the caller passes that on,
                            // so nothing is inserted.
                            return true; // Same name is already in group without alias
                        }
                    }

                    // The kind is written inside the braces only when the group itself has no
                    // keyword and the new use has one, e.g. {function foo}.
                    string kindUseText = (string.IsNullOrEmpty(_insertUseData.Keyword) || usedata.Keyword == _insertUseData.Keyword)
                        ? string.Empty
                        : _insertUseData.Keyword + " ";
                    string aliasUseText = !_insertUseData.Alias.HasValue ? string.Empty : " as " + _insertUseData.Alias.Name.Value;

                    string finalCode = kindUseText + srange.ToString() + aliasUseText;

                    if (insertIndex < 0)
                    {
                        // prepend
                        replacement.NewText = finalCode + ", ";
                        // No item sorts before the new one, so it is placed in front of the first
                        // item.
                        replacement.Span = new Span(items[0].Span.Start, 0);
                    }
                    else
                    {
                        // append
                        replacement.NewText = ", " + finalCode;
                        replacement.Span = new Span(items[insertIndex].Span.End, 0);
                    }

                    return true;
                }
            }
        }

        return false;
    }

    #endregion
}
