/*
 * Multi-edit counterpart of the delegate-based action: the delegate turns the token buffer into a
 * sequence of text replacements, and applicability depends only on whether the stored span is
 * valid.
 */
using Renvilia.PHP.CodeSense.Parser;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    sealed class SimpleCompoundCodeAction : ICompoundCodeAction
    {
        public string Title { get; }

        public CodeActionInfo Info { get; }

        public Text.Span AppliableSpan { get; }

        public SimpleCompoundCodeAction(string title, CodeActionInfo info, Text.Span appliableSpan, Func<TokensBuffer, IEnumerable<TextReplacement>> func)
        {
            // Unlike SimpleCodeAction, the title is not null-checked here; only the delegate is.
            Title = title;
            Info = info;
            AppliableSpan = appliableSpan;
            _getReplacementFunc = func ?? throw new ArgumentNullException(nameof(func));
        }

        #region ICompoundCodeAction

        readonly Func<TokensBuffer, IEnumerable<TextReplacement>> _getReplacementFunc;

        public bool IsAppliable(TokensBuffer tokens, int position) => AppliableSpan.IsValid;

        IEnumerable<TextReplacement> ICompoundCodeAction.Apply(TokensBuffer tokens, int position) => _getReplacementFunc(tokens);

        /// <summary>
        /// Both Apply methods are explicit, so the replacement sequence is reachable only through
        /// an ICompoundCodeAction reference; through ICodeAction a caller gets
        /// TextReplacement.Invalid.
        /// </summary>
        TextReplacement ICodeAction.Apply(TokensBuffer tokens, int position) => TextReplacement.Invalid;

        #endregion
    }
}
