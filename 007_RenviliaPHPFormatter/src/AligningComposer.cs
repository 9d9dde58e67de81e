/*
 * Pads the token stream with whitespace so that related `=`, `=>` and `readonly` tokens line up in
 * one column. ConsumeToken runs for each token. It reads the settings and finds the enclosing
 * array, match, assignment, constant, enum case or field in the tree context. When the current
 * token is the one to align, it emits a whitespace token of the missing width before handing the
 * token itself to the base composer. Declaration groups are cached in fields, while array and
 * match alignment keep per-item state between tokens until the item's arrow has been padded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Every path through ConsumeToken ends by forwarding the token to the base, so this class only
    /// inserts extra whitespace tokens before it.
    /// </summary>
    class AligningComposer : WrapperComposer
    {
        /// <summary>
        /// Used only to measure field modifier spans for `readonly` alignment.
        /// </summary>
        ISourceTokenProvider _sourceTokenProvider;
        /// <summary>
        /// The array expression that was current when the last line started, so a chained member
        /// access continuing it still counts as starting a line.
        /// </summary>
        LangElement _exprOnNewLine;
        /// <summary>
        /// The array item whose key was last seen, and whether it began its line; only such items
        /// are padded at their `=&gt;`.
        /// </summary>
        Expression _previousItem;
        bool _previousItemWasOnNewLine;
        /// <summary>
        /// The same per-item state as for arrays, kept for match arms.
        /// </summary>
        MatchArm _previousMatchItem;
        bool _previousArmWasOnNewLine;

        readonly IFormatSettings _settings;

        /// <summary>
        /// Cached groups of consecutive siblings, one per kind. They are deferred queries,
        /// re-enumerated on each use, and replaced only when the current element is not in them.
        /// </summary>
        IEnumerable<AssignEx> _assignments;
        IEnumerable<ConstantDecl> _constants;
        IEnumerable<EnumCaseDecl> _enumCases;
        IEnumerable<FieldDecl> _fields;

        public AligningComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws, ISourceTokenProvider tokenProvider)
            : base(composer, context, ws)
        {
            _settings = settings;
            _sourceTokenProvider = tokenProvider;
        }

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            if (_settings.GetSettingValue<bool>(KnownSettings.ArrayInitializersAlignKeyValuePairs))
            {
                ArrayEx arr = Context.Get<ArrayEx>();
                if (arr != null)
                    AlignArray(token, Context.Get<Expression>(), arr);
            }

            if (_settings.GetSettingValue<bool>(KnownSettings.AlignMatchArmBodies))
            {
                MatchArm matchArm = Context.Get<MatchArm>();
                MatchEx match = Context.Get<MatchEx>();
                if (match != null)
                    AlignMatchEx(token, matchArm, match);
            }

            // Example: for `$a = 1;` and `$bb .= 2;`, the per-item lengths are 2+0 and 3+1, and
            // the maximum is 3 (longest lvalue) + 1 (largest extra operator width) = 4. `$a` gets
            // 2 spaces and `$bb` none, which puts both `=` characters in the same column.
            ApplyAlignmentIfNeeded(_settings.GetSettingValue<bool>(KnownSettings.AlignConsecutiveAssignments),
                ref _assignments,
                token == Tokens.T_EQUAL || token.IsCompoundEqual(),
                assign => assign.GetFullLValueSpan().Length + assign.GetOperatorLength() - 1,
                (list, _) => CountMaxItemLength(list, x => x.GetFullLValueSpan().Length) + (list.Select(e => e?.GetOperatorLength() - 1 ?? 0).DefaultIfEmpty(0).Max()),
                FindAllConsecutiveAssignments, 
                element => !element.GetFullLValueSpan().IsMultiline(Context));

            ApplyAlignmentIfNeeded(_settings.GetSettingValue<bool>(KnownSettings.AlignConstants),
                ref _constants,
                token == Tokens.T_EQUAL,
                c => c.GetFullLValueSpan().Length,
                (list, getLength) => CountMaxItemLength(list, getLength),
                FindAllConsecutiveConstants);

            ApplyAlignmentIfNeeded(_settings.GetSettingValue<bool>(KnownSettings.AlignEnumCases),
                ref _enumCases,
                token == Tokens.T_EQUAL,
                e => e.GetFullLValueSpan().Length,
                (list, getLength) => CountMaxItemLength(list, getLength),
                FindAllConsecutiveEnumCases);

            ApplyAlignmentIfNeeded(_settings.GetSettingValue<bool>(KnownSettings.AlignProperties),
                ref _fields,
                token == Tokens.T_EQUAL,
                e => e.GetFullLValueSpan().Length,
                (list, getLength) => CountMaxItemLength(list, getLength),
                FindAllConsecutiveFields);
            // The second field pass pads before `readonly` by the difference in modifier span
            // length. It shares the `_fields` cache with the `=` pass.
            ApplyAlignmentIfNeeded(_settings.GetSettingValue<bool>(KnownSettings.AlignProperties),
                ref _fields,
                token == Tokens.T_READONLY,
                e => e.GetFieldModifierSpan(_sourceTokenProvider).Length,
                (list, getLength) => CountMaxItemLength(list, getLength),
                FindAllConsecutiveFields);



            // Forwarded last, so any padding emitted above precedes this token.
            base.ConsumeToken(token, text, position);
        }

        private void ApplyAlignmentIfNeeded<T>(bool alignmentSetting, ref IEnumerable<T> list, bool applyAlignment, Func<T, int> getLength, Func<IEnumerable<T>, Func<T, int>, int> countMaxLength, Func<T, IEnumerable<T>> findConsecutiveItems, Func<T, bool> pred = null)
            where T : LangElement
        {
            // With no predicate, every element qualifies.
            pred = pred ?? (_ => true);

            T element = Context.GetLambdaLimited<T>();
            if (alignmentSetting && element != null && pred(element))
            {
                // Tokens arrive in source order, so the first member reached starts the group.
                // Later members find themselves already in the list and reuse it.
                if (list == null || list.IndexOf(element) < 0)
                    list = findConsecutiveItems(element).Where(pred);

                if (applyAlignment)
                    ApplyAlignment(element, list, getLength, countMaxLength);
            }
        }

        private void ApplyAlignment<T>(T item, IEnumerable<T> list, Func<T, int> getLength, Func<IEnumerable<T>, Func<T, int>, int> countMaxLength)
        {
            if (list != null && list.Any())
            {
                // Pads by the gap between the group's maximum width and this item's width.
                base.ConsumeToken(Tokens.T_WHITESPACE, (countMaxLength(list, getLength) - getLength(item)).SpaceString(), Span.Invalid);
            }
        }

        /// <summary>
        /// Yields firstItem and the siblings after it, stopping at the first one that starts more
        /// than one line after the previous one ends. A single blank line therefore ends the group.
        /// Siblings before firstItem are never yielded.
        /// </summary>
        private IEnumerable<T> FindAllConsecutiveItems<T>(T firstItem, Func<ILangElement, IEnumerable<T>> getSiblings)
            where T : LangElement
        {
            bool processing = false;
            var previousEndLine = EndLine(firstItem);

            foreach (var element in getSiblings(firstItem))
            {
                bool lineIsNotConsecutive = LineNo(element) - previousEndLine > 1;
                if (lineIsNotConsecutive)
                {
                    if (!processing)
                        continue;
                    else
                        break;
                }

                if (element == firstItem)
                    processing = true;

                if (processing)
                {
                    previousEndLine = EndLine(element);
                    yield return element;
                }
            }
        }

        private IEnumerable<ConstantDecl> FindAllConsecutiveConstants(ConstantDecl firstAssignment)
        {
            // Global constants are gathered from the enclosing block's const lists; otherwise
            // class constants come from the enclosing type, and anything else gets an empty group.
            return FindAllConsecutiveItems(firstAssignment, element =>
                element.ContainingElement?.ContainingElement is IBlockStatement block ?
                  block.Statements.OfType<GlobalConstDeclList>().SelectMany(declList => declList.Constants) :
                  // Class constants
                  (element.ContainingElement?.ContainingElement as TypeDecl)?.Members.OfType<ConstDeclList>().SelectMany(declList => declList.Constants) ?? Enumerable.Empty<ConstantDecl>());
        }

        private IEnumerable<AssignEx> FindAllConsecutiveAssignments(AssignEx firstAssignment)
        {
            // Only assignments that are the whole expression of a statement in the same block are
            // grouped.
            return FindAllConsecutiveItems(firstAssignment, element =>
                (element.ContainingElement?.ContainingElement as IBlockStatement)?.Statements.OfType<ExpressionStmt>().Select(es => es.Expression).OfType<AssignEx>() ?? Enumerable.Empty<AssignEx>());
        }

        private IEnumerable<EnumCaseDecl> FindAllConsecutiveEnumCases(EnumCaseDecl firstAssignment)
        {
            return FindAllConsecutiveItems(firstAssignment, element =>
                  (element.ContainingElement?.ContainingElement as TypeDecl)?.Members.OfType<EnumCaseDecl>() ?? Enumerable.Empty<EnumCaseDecl>());
        }


        private IEnumerable<FieldDecl> FindAllConsecutiveFields(FieldDecl firstAssignment)
        {
            return FindAllConsecutiveItems(firstAssignment, element =>
                  (element.ContainingElement?.ContainingElement as TypeDecl)?.Members.OfType<FieldDeclList>().SelectMany(declList => declList.Fields) ?? Enumerable.Empty<FieldDecl>());
        }

        /// <summary>
        /// `_startLine` is inherited from the base composer.
        /// </summary>
        private void AlignArray(Tokens token, Expression head, ArrayEx arr)
        {
            // Remembered so that later tokens on this line can be tied to the expression that
            // began it.
            if (_startLine)
                _exprOnNewLine = head;

            // Records a key only once, on its first significant token, and only if `head` is one
            // of the array's indexes.
            if (!token.IsWhitespace() && !token.IsComment() &&
                _previousItem != head &&
                arr.ContainsIndex(head, out var index))
            {
                _previousItem = head;
                _previousItemWasOnNewLine = _startLine || (head is VarLikeConstructUse use && use.IsChainedMemberOf(_exprOnNewLine));
            }

            if (_previousItem != null && token == Tokens.T_DOUBLE_ARROW && _previousItemWasOnNewLine)
            {
                // Items without a key count as width 0.
                var width = CountMaxItemLength(arr.Items, i => i.Index == null ? 0 : i.Index.EntireSpan().Length);

                base.ConsumeToken(Tokens.T_WHITESPACE, (width - _previousItem.EntireSpan().Length).SpaceString(), Span.Invalid);
                // Cleared so the same item is not padded twice.
                _previousItem = null;
            }
        }

        private void AlignMatchEx(Tokens token, MatchArm head, MatchEx match)
        {
            // Like AlignArray, an arm is recorded on its first significant token and only if it
            // belongs to this match.
            if (match.MatchItems.Any(i => i == head) &&
                (!token.IsWhitespace() && !token.IsComment()) &&
                _previousMatchItem != head)
            {
                _previousMatchItem = head;
                _previousArmWasOnNewLine = _startLine;
            }

            if (_previousMatchItem != null && token == Tokens.T_DOUBLE_ARROW && _previousArmWasOnNewLine)
            {
                // Widths are lvalue lengths measured through the tree context; null arms are
                // skipped.
                int matchLength = CountMaxItemLength<MatchArm>(match.MatchItems.AsSpan(), matchArm => matchArm.GetFullLValueLength(Context));
                base.ConsumeToken(Tokens.T_WHITESPACE, (matchLength - _previousMatchItem.GetFullLValueLength(Context)).SpaceString(), Span.Invalid);
                // Cleared after padding so that a later arrow in the same arm is not padded
                // again.
                _previousMatchItem = null;
            }
        }

        /// <summary>
        /// Null items count as 0. Enumerable.Max throws on an empty sequence, which is why
        /// ApplyAlignment checks `Any` first.
        /// </summary>
        private static int CountMaxItemLength<T>(IEnumerable<T> items, Func<T, int> getLength)
        {
            return items.Max(item => item is null ? 0 : getLength(item));
        }

        /// <summary>
        /// Span overload that skips null items and returns 0 when empty.
        /// </summary>
        private static int CountMaxItemLength<T>(ReadOnlySpan<T> items, Func<T, int> getLength)
        {
            int leftSideMaxLength = 0;

            foreach (T assign in items)
            {
                if (assign != null)
                {
                    int leftSideLength = getLength(assign);
                    leftSideMaxLength = Math.Max(leftSideMaxLength, leftSideLength);
                }
            }

            return leftSideMaxLength;
        }

        int LineNo<T>(T assign)
            where T : LangElement
        {
            // Line of the element's first character; EndLine below uses its end, and the two
            // together decide consecutiveness.
            return Context.LineBreaks.GetLineFromPosition(assign.Span.Start);
        }

        int EndLine<T>(T assign)
            where T : LangElement
        {
            return Context.LineBreaks.GetLineFromPosition(assign.Span.End);
        }
    }
}
