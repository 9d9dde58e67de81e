using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Classify;

namespace PHP.VisualStudio.Language.Editor.Braces
{
    /// <summary>
    /// A brace token: an opening one (<see cref="Direction"/> 1) or a closing one (-1), and the token that closes its kind.
    /// </summary>
    internal sealed class BraceInfo
    {
        public BraceInfo(TokenInfo token, int direction, Tokens closing)
        {
            Token = token;
            Direction = direction;
            Closing = closing;
        }

        /// <summary>The brace token.</summary>
        public TokenInfo Token { get; }

        /// <summary>1 for an opening brace, -1 for a closing one.</summary>
        public int Direction { get; }

        /// <summary>The token closing this kind of brace (<c>)</c>, <c>]</c> or <c>}</c>).</summary>
        public Tokens Closing { get; }
    }

    /// <summary>
    /// Matching of parentheses, brackets and curly braces in the PHP tokens.
    /// </summary>
    internal static class BraceMatchHelper
    {
        /// <summary>
        /// The brace information of <paramref name="token"/>, or <c>null</c> when it is not a brace.
        /// <c>{</c>, <c>{$</c> and <c>${</c> are closed by <c>}</c>; <c>[</c> and <c>#[</c> by <c>]</c>.
        /// </summary>
        public static BraceInfo GetBraceInfo(TokenInfo token)
        {
            switch (token.Token)
            {
                case Tokens.T_LPAREN: return new BraceInfo(token, 1, Tokens.T_RPAREN);
                case Tokens.T_RPAREN: return new BraceInfo(token, -1, Tokens.T_RPAREN);
                case Tokens.T_LBRACKET:
                case Tokens.T_ATTRIBUTE: return new BraceInfo(token, 1, Tokens.T_RBRACKET);
                case Tokens.T_RBRACKET: return new BraceInfo(token, -1, Tokens.T_RBRACKET);
                case Tokens.T_LBRACE:
                case Tokens.T_CURLY_OPEN:
                case Tokens.T_DOLLAR_OPEN_CURLY_BRACES: return new BraceInfo(token, 1, Tokens.T_RBRACE);
                case Tokens.T_RBRACE: return new BraceInfo(token, -1, Tokens.T_RBRACE);
                default: return null;
            }
        }

        /// <summary>
        /// Index of the brace matching the brace at <paramref name="index"/>, counting nested braces of the same kind;
        /// -1 when the token is not a brace or has no match.
        /// </summary>
        public static int FindPair(TokensBuffer tokens, int index)
        {
            var info = index >= 0 && index < tokens.Count ? GetBraceInfo(tokens[index]) : null;
            if (info == null)
            {
                return -1;
            }

            int level = 0;
            for (int i = index; i >= 0 && i < tokens.Count; i += info.Direction)
            {
                var other = GetBraceInfo(tokens[i]);
                if (other != null && other.Closing == info.Closing)
                {
                    level += other.Direction * info.Direction;
                    if (level == 0)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// The span from the opening brace to its closing one (both included), or <see cref="Renvilia.PHP.Text.Span.Invalid"/>
        /// when <paramref name="brace"/> is <c>null</c> or has no match.
        /// </summary>
        public static Renvilia.PHP.Text.Span GetPairExtent(TokensBuffer tokens, BraceInfo brace)
        {
            if (brace == null)
            {
                return Renvilia.PHP.Text.Span.Invalid;
            }

            int index = tokens.FindTokenAt(brace.Token.Span.Start);
            int pair = FindPair(tokens, index);
            if (pair < 0)
            {
                return Renvilia.PHP.Text.Span.Invalid;
            }

            var a = tokens[index].Span;
            var b = tokens[pair].Span;
            return Renvilia.PHP.Text.Span.FromBounds(System.Math.Min(a.Start, b.Start), System.Math.Max(a.End, b.End));
        }
    }

    /// <summary>
    /// The Go To Brace command of PHP code.
    /// </summary>
    internal static class GotoBrace
    {
        /// <summary>
        /// Moves the caret from a brace (at or just before the caret) to its matching brace; with <paramref name="extendSelection"/>
        /// the text between the two is selected.
        /// </summary>
        public static void HandleGotoBrace(ITextView view, bool extendSelection)
        {
            var caret = view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
            if (caret == null)
            {
                return;
            }

            var point = caret.Value;
            var tokens = point.Snapshot.TextBuffer.GetTokens();

            int pair = FindBraceNear(tokens, point.Position, out _, out var brace);
            if (pair < 0)
            {
                return;
            }

            var target = tokens[pair].Span;
            // an opening brace jumps past the closing one, a closing brace jumps to the opening one
            int targetPosition = brace.Direction > 0 ? target.End : target.Start;
            var targetPoint = view.BufferGraph.MapUpToBuffer(new SnapshotPoint(point.Snapshot, targetPosition), PointTrackingMode.Positive, PositionAffinity.Successor, view.TextBuffer);
            if (targetPoint == null)
            {
                return;
            }

            if (extendSelection)
            {
                var anchor = view.Selection.IsEmpty ? view.Caret.Position.VirtualBufferPosition : view.Selection.AnchorPoint;
                view.Selection.Select(anchor, new VirtualSnapshotPoint(targetPoint.Value));
            }
            else
            {
                view.Selection.Clear();
            }

            view.Caret.MoveTo(targetPoint.Value);
            view.Caret.EnsureVisible();
        }

        /// <summary>
        /// The brace at <paramref name="position"/> (the one after the caret first, then the one before it): its token
        /// <paramref name="index"/> and the index of its matching brace, which is returned; -1 when there is none.
        /// </summary>
        internal static int FindBraceNear(TokensBuffer tokens, int position, out int index, out BraceInfo brace)
        {
            index = tokens.FindTokenAt(position);
            int pair = FindBraceAt(tokens, index, position, out brace);
            if (pair < 0 && position > 0)
            {
                index = tokens.FindTokenAt(position - 1);
                pair = FindBraceAt(tokens, index, position - 1, out brace);
            }
            return pair;
        }

        static int FindBraceAt(TokensBuffer tokens, int index, int position, out BraceInfo brace)
        {
            brace = index >= 0 && index < tokens.Count && tokens[index].Span.Contains(position) ? BraceMatchHelper.GetBraceInfo(tokens[index]) : null;
            return brace != null ? BraceMatchHelper.FindPair(tokens, index) : -1;
        }
    }
}
