/*
 * Keeps one TokensBuffer per editor text buffer, stored in the buffer's property bag. It stays
 * current by invalidating tokens from the earliest changed position on each high-priority change.
 * The language features come from the PHP settings of the document behind the buffer, with
 * Php8Runtime as the default. TextSnapFromVsSnapshot adapts one editor snapshot to the snap,
 * version and line-break interfaces read by the token buffer. It is a single final version with no
 * changes and no successor. CreateTokensSnapshot builds a standalone buffer for a given snapshot
 * that is not updated on edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.CodeSense.Parser;
using static Renvilia.PHP.Syntax.Lexer;
using Renvilia.Text.Snapshot;
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Text.Projection;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Editor;
using Span = Renvilia.PHP.Text.Span;

namespace PHP.VisualStudio.Language.Classify
{
    /// <summary>
    /// Token provider to be used within <see cref="Microsoft.VisualStudio.Text.Classification.IClassifier"/>.
    /// Provides <see cref="TokensBuffer"/> and updates it on <see cref="ITextBuffer"/> changes.
    /// </summary>
    internal sealed class TokensProvider : TokensBuffer
    {
        /// <summary>
        /// Starts from the buffer's current snapshot. ChangedHighPriority runs before ordinary
        /// Changed handlers, so tokens are already invalidated when a classifier reacts to the same
        /// edit.
        /// </summary>
        TokensProvider(ITextBuffer buffer, LanguageFeatures features) : base(new TextSnapFromVsSnapshot(buffer.CurrentSnapshot), features)
        {
            buffer.ChangedHighPriority += buffer_Changed;

            // Watch-window buffers start lexing inside PHP code; every other buffer starts in the
            // lexer's INITIAL state.
            this.InitialState = (buffer.IsWatchWindowFile()) ? LexicalStates.ST_IN_SCRIPTING : LexicalStates.INITIAL;
        }

        protected override LexicalStates InitialState { get; }

        /// <summary>
        /// Notifies the Tokens Snapshot that the buffer has been modifed. To keep tokens still avaiable.
        /// </summary>
        void buffer_Changed(object sender, TextContentChangedEventArgs e)
        {
            // Takes the lowest of the old and new positions over all changes: edits at 40/40 and
            // at old 120, new 118 invalidate from 40. Everything after that position is re-lexed
            // against e.After.
            if (e.Changes.Count > 0)
            {
                int start = int.MaxValue;
                foreach (var change in e.Changes)
                {
                    start = Math.Min(start, Math.Min(change.NewPosition, change.OldPosition));
                }

                this.Invalidate(start, new TextSnapFromVsSnapshot(e.After));
            }
        }

        static LanguageFeatures GetFeatures(ITextBuffer buffer)
        {
            // Php8Runtime is kept when there is no disk buffer or no text document for it.
            var features = LanguageFeatures.Php8Runtime;

            ITextDocument doc;

            var diskBuffer = buffer.GetDiskBuffer();

            if (diskBuffer != null)
            {
                if (EditorParts.TextDocumentFactoryService.TryGetTextDocument(diskBuffer, out doc))
                {
                    features = doc.GetPhpLanguageFeatures();
                }
            }

            return features;
        }

        /// <summary>
        /// Provides snapshot of tokens given a vs snapshot.
        /// </summary>
        public static TokensBuffer CreateTokensSnapshot(ITextSnapshot snapshot, LanguageFeatures features)
        {
            // Each call makes a new buffer that is neither registered nor subscribed to edits.
            return new TokensBuffer(new TextSnapFromVsSnapshot(snapshot), features);
        }

        public static TokensBuffer GetTokens(ITextBuffer buffer)
        {
            ExceptionUtils.ThrowIfNull(buffer);

            TokensProvider provider;
            // The first call creates and stores the provider; later calls return the same one, so
            // its features are fixed when it is created.
            if (!buffer.Properties.TryGetProperty(typeof(TokensProvider), out provider))
            {
                buffer.Properties[typeof(TokensProvider)] = provider = new TokensProvider(buffer, GetFeatures(buffer));
            }

            return provider;
        }

        #region TextSnapFromVsSnapshot

        /// <summary>
        /// Adapts <see cref="ITextSnapshot"/> into <see cref="ITextSnap"/>.
        /// </summary>
        sealed class TextSnapFromVsSnapshot : ITextSnap, ILineBreaks, ITextSnapVersion
        {
            /// <summary>
            /// VS Snapshot.
            /// </summary>
            public ITextSnapshot Snapshot { get; }

            public ITextSnapOwner Owner => null;
            public ITextSnapVersion Version => this;
            public ILineBreaks LineBreaks => this;
            /// <summary>
            /// One fewer than the line count: a three-line snapshot reports 2, the number of its
            /// line breaks.
            /// </summary>
            public int Count => Snapshot.LineCount - 1;
            public int TextLength => Snapshot.Length;

            /// <summary>
            /// Gets snapshot version number.
            /// </summary>
            public int VersionNumber => Snapshot.Version.VersionNumber;

            /// <summary>
            /// This snap is always the last version. CreateNext throws, so a newer text arrives
            /// only through Invalidate with a new adapter.
            /// </summary>
            public IReadOnlyList<TextSnapChange> Changes => EmptyArray<TextSnapChange>.Instance;
            public ITextSnapVersion Next => null;

            public TextSnapFromVsSnapshot(ITextSnapshot snapshot)
            {
                Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            }

            public string GetText(Span span)
            {
                // Offsets map one to one onto editor positions, so a span becomes the same editor
                // span.
                return Snapshot.GetText(span.ToVsSpan());
            }

            public ReadOnlySpan<char> GetTextAsSpan(Span span)
            {
                // Builds the string first and then wraps it as a span.
                return GetText(span).AsSpan();
            }

            public string GetText()
            {
                return Snapshot.GetText();
            }

            public ReadOnlySpan<char> GetTextAsSpan()
            {
                return GetText().AsSpan();
            }

            public ITextSnap CreateNext(IReadOnlyList<TextSnapChange> changes, int newVersionNumber)
            {
                throw new NotSupportedException();
            }

            public int EndOfLineBreak(int index)
            {
                // The index is a line number; the result is the position just after that line's
                // break, or the text end for the last line.
                return Snapshot.GetLineFromLineNumber(index).EndIncludingLineBreak.Position;
            }

            public bool TryGetLineAtPosition(int position, out int line)
            {
                if (position >= 0 && position < Snapshot.Length)
                {
                    line = Snapshot.GetLineNumberFromPosition(position);
                    return true;
                }

                // position at last line's end, therefore useless
                if (position == Snapshot.Length)
                {
                    // The position just past the final character counts as being on the last line,
                    // so the text end still resolves.
                    line = Snapshot.LineCount - 1;
                    return true;
                }

                // Negative positions or positions beyond the end report no line, with line set to
                // 0.
                line = 0;
                return false;
            }
        }

        #endregion
    }
}
