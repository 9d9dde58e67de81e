/*
 * Wraps a delegate as a code action: Apply passes the token buffer to the delegate to get new text
 * for the span fixed at construction, and the action counts as applicable whenever that span is
 * valid, whatever the position.
 */
using Renvilia.PHP.CodeSense.Parser;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    /// <summary>
    /// Simple code action implementation based on given delegate.
    /// </summary>
    class SimpleCodeAction : ICodeAction
    {
        public string Title { get; }

        public CodeActionInfo Info { get; }

        public Text.Span AppliableSpan { get; }

        public SimpleCodeAction(string title, CodeActionInfo info, Text.Span span, System.Func<TokensBuffer, string> getReplacementFunc)
        {
            // Title and the delegate must not be null; info and span are stored as given, so an
            // invalid span yields an action that is never applicable.
            _getReplacementFunc = getReplacementFunc ?? throw new System.ArgumentNullException(nameof(getReplacementFunc));
            AppliableSpan = span;
            Title = title ?? throw new System.ArgumentNullException(nameof(title));
            Info = info;
        }

        readonly System.Func<TokensBuffer, string> _getReplacementFunc;

        public TextReplacement Apply(TokensBuffer tokens, int position) => new TextReplacement { Span = this.AppliableSpan, NewText = _getReplacementFunc(tokens) };

        public bool IsAppliable(TokensBuffer tokens, int position) => AppliableSpan.IsValid;
    }
}
