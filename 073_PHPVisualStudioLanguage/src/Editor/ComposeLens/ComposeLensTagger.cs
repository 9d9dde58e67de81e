/*
 * Shows inline "compose" suggestions as ghost text in a PHP editor view and writes them into the
 * buffer on commit. Typed characters arrive through HandleTypeChar. A trigger character creates a
 * ComposeContext at the caret. Suggestions for that context are gathered asynchronously from every
 * compose provider, then filtered and ranked against the text typed since. GetTags turns the
 * selected suggestion into intra-text adornment tags, or UpdateContextVirtualSpaces draws it in an
 * adornment layer when the caret sits in virtual space. The field _current holds the one live
 * context: caret moves, Enter, Delete and Backspace dismiss it, and Commit edits the buffer, moves
 * the caret and may start a new session.
 */
using Renvilia.Text.Snippets;
using Microsoft;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using PHP.VisualStudio.Language.CodeSnippets;
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.PHP.Text;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.CodeSense;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.IntelliSense;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;
using Renvilia.IntelliPhp.Context;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.IntelliPhp.Context.Tokens;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Language.NavigateTo.Interfaces;
using System.Collections;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Features;
using Microsoft.VisualStudio.Language.Intellisense;

namespace PHP.VisualStudio.Language.Editor.ComposeLens
{
    /// <summary>
    /// Serves as the tagger, the session object and the event subscriber for one view and buffer
    /// pair; Dispose removes it from the view's property bag under
    /// ComposeLensTaggerProvider.ComposeLensTaggerPropertyKey and detaches its handlers.
    /// </summary>
    internal class ComposeLensTagger : ITagger<IntraTextAdornmentTag>, IComposeLensSession, IDisposable
    {
        /// <summary>
        /// Typing any of these characters may start a new session when no live session is showing a
        /// suggestion; '&gt;' is deliberately left out, see IsTriggerPosition.
        /// </summary>
        static readonly HashSet<char> s_triggerChars = new HashSet<char>() { ' ', '\n', '$', '(', ')', ',', '=', '{' };

        /// <summary>
        /// The tagger for which the extension runs their GetAdornmentData at.
        /// </summary>
        public IWpfTextView View { get; }
        public ITextBuffer Buffer { get; }

        /// <summary>
        /// May be null; Commit checks it before reopening signature help.
        /// </summary>
        private ISignatureHelpBroker SignatureHelpBroker { get; }

        /// <summary>
        /// Formatting for all ghost-text adornments, taken from the "inline hints" classification
        /// or, when that type is not registered, from "excluded code".
        /// </summary>
        private TextFormattingRunProperties TextFormatting { get; }

        private TextFormattingRunProperties SnippetPlaceholderTextFormatting { get; }

        private IIntelliPHPOptions Options { get; }

        /// <summary>
        /// Token buffer of the same text buffer; IsInsertionPoint indexes it, and ComposeContext
        /// exposes it to providers through ITokensSource.
        /// </summary>
        private readonly TokensBuffer _tokens;
        /// <summary>
        /// Snippet expansion client of the view; it can be null, and Commit only uses it for
        /// suggestions that carry a snippet.
        /// </summary>
        private ExpansionClient _expansion;
        /// <summary>
        /// The single live session; it is replaced through Interlocked.Exchange on dismissal and
        /// compared by reference in the async continuation, so a late result for a replaced context
        /// is dropped.
        /// </summary>
        private ComposeContext _current;
        /// <summary>
        /// Providers are awaited in array order; a null argument becomes an empty array, so no
        /// suggestions are produced.
        /// </summary>
        private readonly IComposeContentProvider[] _composeProviders;

        /// <summary>
        /// Per-session state handed to providers as IComposeContext and IIntelliPhpSessionContext;
        /// it owns a CancellationTokenSource, so Dispose both cancels pending provider work and
        /// makes IsActive false.
        /// </summary>
        private sealed class ComposeContext : IComposeContext, IIntelliPhpSessionContext, ITokensSource, IDisposable
        {
            /// <summary>
            /// Cache for GetCurrentSyntaxElement; it is filled at most once per context.
            /// </summary>
            private ILangElement _element;

            private ComposeLensTagger Tagger { get; }

            public bool IsActive => !Cancellation.IsCancellationRequested;

            /// <summary>
            /// Pooled list assigned by the async run in TriggerCompose; Dispose returns it to
            /// ListPool and clears the property.
            /// </summary>
            public List<ComposeItem> Suggestions { get; set; }

            /// <summary>
            /// Text is null with SnippetDefinition.Empty when no suggestion fits; a non-empty
            /// Snippet makes Commit try snippet expansion before plain text insertion.
            /// </summary>
            public (string Text, SnippetDefinition Snippet) SelectedSuggestion { get; set; }

            /// <summary>
            /// Recomputed from the options on every read; the AI flag is only added when compose
            /// lens itself is enabled, so EnableComposeLens false with EnableAICompose true yields
            /// 0.
            /// </summary>
            public ComposeContextFeatures Flags
            {
                get
                {
                    ComposeContextFeatures features = 0;

                    var options = Tagger.Options;

                    if (options.EnableComposeLens)
                    {
                        features |= ComposeContextFeatures.Standard;

                        if (options.EnableAICompose)
                        {
                            features |= ComposeContextFeatures.AI;
                        }
                    }

                    return features;
                }
            }

            /// <summary>
            /// An empty completion selection is stored as null, so CompletionSource_Dismissed and
            /// the Suffix member only have to test for null.
            /// </summary>
            public ComposeContext(ComposeLensTagger tagger, ITrackingSpan applicableTo, int nextTokenIndex, string completionSelection)
            {
                this.Tagger = tagger;
                this.NextTokenIndex = nextTokenIndex;
                this.ApplicableTo = applicableTo;
                this.CompletionSelection = string.IsNullOrEmpty(completionSelection) ? null : completionSelection;
            }

            public TokensBuffer TokensBuffer => Tagger._tokens;

            /// <summary>
            /// Index of the token that FindTokenAt returned for the start of ApplicableTo when the
            /// session began.
            /// </summary>
            public int NextTokenIndex { get; }

            /// <summary>
            /// Edge-inclusive tracking span, so text typed at its end extends it;
            /// UpdateContextVirtualSpaces may replace it with a span trimmed of leading whitespace.
            /// </summary>
            public ITrackingSpan ApplicableTo { get; set; }

            public string CompletionSelection { get; }

            /// <summary>
            /// Virtual spaces between the line end and the caret; while non-zero, GetTags produces
            /// no tags, the suggestion is drawn in the adornment layer instead, and Commit pads the
            /// inserted text with this many spaces.
            /// </summary>
            public int VirtualSpaces { get; set; }

            /// <summary>
            /// Buffer position at which the session started; moving the caret or backspacing before
            /// it dismisses the session.
            /// </summary>
            public int ApplicableFrom { get; set; }

            /// <summary>
            /// Set after a commit that accepted only the next word, so the following commit inserts
            /// the remaining suggestion whole; any typed character resets it.
            /// </summary>
            public bool FirstTabWasHit { get; set; }

            /// <summary>
            /// Walks the AST elements that cover the start of ApplicableTo and keeps each element
            /// that is not longer than the one kept so far, measuring a kept namespace by its body
            /// span. For example, a class spanning 200 characters followed by a method spanning 50
            /// ends with the method. A null provider, a null AST or no elements returns null
            /// without caching, so later calls try again.
            /// </summary>
            public ILangElement GetCurrentSyntaxElement()
            {
                if (_element == null)
                {
                    var provider = AstProvider.GetProvider(Tagger.Buffer);
                    if (provider == null)
                    {
                        return null;
                    }

                    var ast = provider.Ast;
                    if (ast == null)
                    {
                        return null;
                    }

                    // compute element at position
                    var applicableTo = this.ApplicableTo;
                    // The span is mapped into the snapshot the AST was built from, which can
                    // differ from the buffer's current snapshot.
                    var position = applicableTo.GetStartPoint(ast.GetTextSnapshot()).Position;

                    foreach (var element in ast.ElementsAtPosition(position))
                    {
                        Renvilia.PHP.Text.Span parentSpan = _element == null ? Renvilia.PHP.Text.Span.Invalid : (_element as NamespaceDecl)?.Body.Span ?? _element.Span;
                        if (parentSpan.IsValid && parentSpan.Length < element.Span.Length)
                            continue;

                        _element = element;
                    }
                }

                return _element;
            }

            /// <summary>
            /// The context serves as its own token source; the indexer below copies tokens out of
            /// the shared TokensBuffer.
            /// </summary>
            ITokensSource IIntelliPhpSessionContext.Tokens => this;

            int IIntelliPhpSessionContext.CurrentTokenIndex => this.NextTokenIndex;

            string IIntelliPhpSessionContext.Suffix => this.CompletionSelection;

            /// <summary>
            /// The typed text is read from the current snapshot on each access, so it includes
            /// characters typed since the session started.
            /// </summary>
            string IIntelliPhpSessionContext.TypedText => this.ApplicableTo.GetText(this.ApplicableTo.TextBuffer.CurrentSnapshot);

            ILangElement IIntelliPhpSessionContext.CurrentElement => GetCurrentSyntaxElement();

            public string PathOrUri => Utils.GetFilePath(this.Tagger.View);

            public IProject Project => AstProvider.GetProvider(Tagger.Buffer).Project;

            /// <summary>
            /// The category, line and token are copied from the buffer; the text value is filled
            /// only for a valid span and stays default otherwise.
            /// </summary>
            TokenValue ITokensSource.this[int index]
            {
                get
                {
                    var token = TokensBuffer[index];
                    return new TokenValue
                    {
                        Category = token.Category,
                        Line = token.Line,
                        Token = token.Token,
                        Value = token.Span.IsValid ? TokensBuffer.GetText(token.Span).AsSpan() : default,
                    };
                }
            }

            public CancellationTokenSource Cancellation { get; } = new CancellationTokenSource();

            /// <summary>
            /// Cancelling first makes IsActive false before the list is freed; clearing Suggestions
            /// keeps GetTags and the session's IsActive from reading a list that is back in the
            /// pool.
            /// </summary>
            public void Dispose()
            {
                Cancellation.Cancel();
                ListPool<ComposeItem>.Free(Suggestions);
                Suggestions = null;
            }
        }

        /// <summary>
        /// The TAB hint is shown at most MaxTabHintShowCount times; the running count is kept in a
        /// per-user value under this key, so it carries over between sessions.
        /// </summary>
        private static string s_TAB_hint_count_key => "ComposeLens_TabHint_ShownCount";
        private const int MaxTabHintShowCount = 64;
        private static int s_TAB_hint_count = 0;

        /// <summary>
        /// Loads the persisted hint count once per process, defaulting to 0.
        /// </summary>
        static ComposeLensTagger()
        {
            s_TAB_hint_count = Registry.GetUserValue(s_TAB_hint_count_key, 0, out _);
        }

        /// <summary>
        /// The view must be an IWpfTextView, otherwise the cast throws. The adornment layer and the
        /// removal callback delegate are created once, so every adornment uses the same callback
        /// instance. Events are attached last, after all fields are set.
        /// </summary>
        public ComposeLensTagger(ITextView view, ITextBuffer buffer, IComposeContentProvider[] composeProviders, ISignatureHelpBroker signatureHelpBroker)
        {
            this.View = (IWpfTextView)(view ?? throw new ArgumentNullException(nameof(view)));
            this.Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            this.SignatureHelpBroker = signatureHelpBroker;
            this._composeProviders = composeProviders ?? Renvilia.PHP.Syntax.EmptyArray<IComposeContentProvider>.Instance;
            this._tokens = TokensProvider.GetTokens(buffer);
            this._layer = View.GetAdornmentLayer(AdornmentLayerName);
            this._AdornmentRemovedCallback = AdornmentRemovedCallback;
            this._expansion = ExpansionClient.GetExpansionClient(view);
            this.Options = OptionsService.GetOptions().IntelliPHPOptions;

            // Both formats come from the "text" classification map; the placeholder format falls
            // back from "MarkerPlaceHolder" to "Inline Rename Field Text" and finally to
            // TextFormatting.
            var textFormatProperties = EditorParts.ClassificationFormatMapService.GetClassificationFormatMap("text");
            this.TextFormatting = textFormatProperties.GetTextProperties(
                EditorParts.ClassificationTypeRegistryService.GetClassificationType("inline hints")
                ?? EditorParts.ClassificationTypeRegistryService.GetClassificationType("excluded code"));
            this.SnippetPlaceholderTextFormatting = textFormatProperties.GetTextProperties(
                EditorParts.ClassificationTypeRegistryService.GetClassificationType("MarkerPlaceHolder")
                ?? EditorParts.ClassificationTypeRegistryService.GetClassificationType("Inline Rename Field Text"))
                ?? this.TextFormatting;

            // Attach to interesting events
            AdviseEvents();
        }

        /// <summary>
        /// Paired with UnadviseEvents; the same three handlers must be detached in Dispose, or the
        /// view and buffer keep this tagger alive.
        /// </summary>
        private void AdviseEvents()
        {
            this.View.Caret.PositionChanged += Caret_PositionChanged;
            this.View.LayoutChanged += View_LayoutChanged;
            this.Buffer.PostChanged += Buffer_PostChanged;
        }

        private void UnadviseEvents()
        {
            this.View.Caret.PositionChanged -= Caret_PositionChanged;
            this.View.LayoutChanged -= View_LayoutChanged;
            this.Buffer.PostChanged -= Buffer_PostChanged;
        }

        public void Dispose()
        {
            this.View.Properties.RemoveProperty(ComposeLensTaggerProvider.ComposeLensTaggerPropertyKey);
            UnadviseEvents();
        }

        /// <summary>
        /// A 0/1 flag; the Interlocked.Exchange below attaches the completion handlers exactly once
        /// even if two calls race past the first check.
        /// </summary>
        private int _completionSourceAdvised = 0;
        private string _current_completion;

        /// <summary>
        /// Runs on every typed character until PhpCompletionSource.TryGetInstance succeeds for this
        /// buffer; later calls return at the flag check.
        /// </summary>
        private void AdviseCompletionSourceEvents()
        {
            if (_completionSourceAdvised == 0)
            {
                if (PhpCompletionSource.TryGetInstance(this.Buffer, out var ps))
                {
                    if (ps != null && Interlocked.Exchange(ref _completionSourceAdvised, 1) == 0)
                    {
                        ps.SelectionChanged += CompletionSource_SelectionChanged;
                        ps.Dismissed += CompletionSource_Dismissed;
                    }
                }
            }
        }

        /// <summary>
        /// Ends the compose session when the completion list closes, but only when a completion
        /// selection was tracked and the live context was itself created with one; the tracked
        /// selection is cleared either way.
        /// </summary>
        private void CompletionSource_Dismissed(object sender, EventArgs e)
        {
            if (_current_completion != null)
                if (_current?.CompletionSelection != null)
                {
                    Session.Dismiss();
                }
            _current_completion = null;
        }

        private void CompletionSource_SelectionChanged(object sender, PhpCompletionSelectionEventArgs e)
        {
            var cs = e.Completion?.InsertionText;
        }

        private void Buffer_PostChanged(object sender, EventArgs e)
        {
        }

        private void View_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
        }

        /// <summary>
        /// Dismisses when the caret leaves the applicable span or moves before ApplicableFrom; for
        /// a span covering 10..14, moving the caret to 15 or to 9 dismisses. After a dismissal the
        /// disposed context makes UpdateContextVirtualSpaces only clear the layer.
        /// </summary>
        private void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            // called in UI thread

            // view caret changed. if we are into composition, update the result or diposes
            var context = this._current;
            if (context != null && context.IsActive && TryGetCaretPosition(e.NewPosition, out var point))
            {
                var applicableSpan = context.ApplicableTo.GetSpan(point.Snapshot).Span;

                // out of bounds
                if (applicableSpan.Start > point.Position || applicableSpan.End < point.Position || point.Position < context.ApplicableFrom)
                {
                    this.Session.Dismiss();
                }

                // out of virtual boundaries
                if (context.VirtualSpaces != 0 && !View.Caret.InVirtualSpace)
                {
                    // if no longer in virtual space, dismiss
                    // same when caret is placed before inserted text
                    if (applicableSpan.Start == point.Position)
                    {
                        this.Session.Dismiss();
                    }
                }

                UpdateContextVirtualSpaces(context, e.NewPosition.VirtualSpaces);
            }
        }

        /// <summary>
        /// Maps the caret into this tagger's buffer with Predecessor affinity; false when the caret
        /// position has no point in that buffer.
        /// </summary>
        private bool TryGetCaretPosition(CaretPosition caret, out SnapshotPoint point)
        {
            var p = caret.Point.GetPoint(Buffer, Microsoft.VisualStudio.Text.PositionAffinity.Predecessor);
            point = p.GetValueOrDefault();
            return p.HasValue;
        }

        private bool TryGetCaretPosition(out SnapshotPoint point) => TryGetCaretPosition(View.Caret.Position, out point);

        /// <summary>
        /// Whether the token at given position allows the composition to be inserted.
        /// </summary>
        private bool IsInsertionPoint(int position, int nextTokenIndex, bool iscompletion = false)
        {
            var token = _tokens[nextTokenIndex];
            return (token.Span.Start == position || token.IsWhitespace) &&
                (token.Category == TokenCategory.WhiteSpace ||
                token.Category == TokenCategory.Operator ||
                token.Category == TokenCategory.Variable ||
                (iscompletion && token.Category == TokenCategory.Comment));
        }

        /// <summary>
        /// Notifies the tags of the given context have changed.
        /// </summary>
        private void RaiseTagsChanged(ComposeContext changed)
        {
            if (TagsChanged != null && changed != null)
            {
                var buffer = changed.ApplicableTo.TextBuffer;
                var applicableSpan = changed.ApplicableTo.GetSpan(buffer.CurrentSnapshot);
                Utils.Dispatch(View, TagsChanged, this, new SnapshotSpanEventArgs(new SnapshotSpan(applicableSpan.Start, applicableSpan.Length + Math.Min(8, applicableSpan.Snapshot.Length - applicableSpan.End.Position))));
            }
        }

        /// <summary>
        /// Updates the virtual spaces of the context and shows the suggestion in the virtual space.
        /// </summary>
        private void UpdateContextVirtualSpaces(ComposeContext context, int virtualSpaces)
        {
            if (context == null)
            {
                return;
            }

            _layer.RemoveAllAdornments();

            if (!context.IsActive)
            {
                return;
            }

            var oldVirtualSpaces = context.VirtualSpaces;
            context.VirtualSpaces = virtualSpaces;

            if (virtualSpaces != 0)
            {
                var line = View.TextViewLines?.GetTextViewLineContainingBufferPosition(View.Caret.Position.BufferPosition);
                if (line != null)
                {
                    var adornment = GetComposeLensAdornment(context.SelectedSuggestion.Text, false);
                    System.Windows.Controls.Canvas.SetTop(adornment, line.TextTop);
                    System.Windows.Controls.Canvas.SetLeft(adornment, line.TextWidth + line.VirtualSpaceWidth * context.VirtualSpaces + View.Caret.Width * 2 + 1);
                    // OwnerControlled positioning leaves the adornment in place until the next
                    // clear, so caret moves must come back through this method.
                    _layer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, line.Extent, null, adornment, _AdornmentRemovedCallback);
                }
            }
            else if (oldVirtualSpaces != 0)
            {
                // no longer in virtual space, skip the leading whitespace of the applicable span
                var snapshot = Buffer.CurrentSnapshot;
                var applicableSpan = context.ApplicableTo.GetSpan(snapshot);
                var applicableToText = snapshot.GetText(applicableSpan).AsSpan();
                var trimmed = applicableToText.TrimStart();
                if (trimmed.Length != applicableToText.Length)
                {
                    context.ApplicableTo = CreateTrackingSpan(applicableSpan.Start.Add(applicableToText.Length - trimmed.Length), trimmed.Length);
                }

                RaiseTagsChanged(context);
            }
        }

        #region IComposeLensSession

        /// <summary>
        /// True only while the context is live, has a suggestion list and has a selected suggestion
        /// that differs from the default tuple.
        /// </summary>
        bool IComposeLensSession.IsActive => _current?.IsActive == true && _current?.Suggestions != null && (_current?.SelectedSuggestion != default);

        /// <summary>
        /// Start of the applicable span in the current snapshot, or null without a context.
        /// </summary>
        SnapshotPoint? IComposeLensSession.Position => _current?.ApplicableTo.GetStartPoint(this.Buffer.CurrentSnapshot);

        public IComposeLensSession Session => this;

        /// <summary>
        /// Called before the view processes the typed character, so current snapshot reflects the typed character.
        /// </summary>
        /// <param name="ch">The character.</param>
        /// <returns>A value indicating whether the character was consumed.</returns>
        bool IComposeLensSession.HandleTypeChar(char ch)
        {
            // manage the session
            if (_current?.IsActive == true && _current?.Suggestions is { } suggestions)
            {
                if (ch == '\n')
                {
                    Session.Dismiss();
                    // allow the newline to be typed
                }
                else
                {
                    // reselect the suggestion matching the typed text
                    _current.FirstTabWasHit = false;
                    _current.SelectedSuggestion = SelectSuggestion(_current);

                    if (_current.SelectedSuggestion.Text is not null)
                    {
                        if (ch == (char)127) // DEL
                        {
                            // Delete: dismiss at the end of span
                            if (TryGetCaretPosition(out var point))
                            {
                                var appltocurrent = _current.ApplicableTo.GetSpan(point.Snapshot);
                                if (point.Position == appltocurrent.End.Position)
                                {
                                    // no further move
                                    this.Session.Dismiss();
                                    return true;
                                }
                            }
                        }
                        else if (ch == (char)8) // BACKSPACE
                        {
                            // Backspace dismisses when the caret is before the span start, before
                            // ApplicableFrom, or while the session is in virtual space.
                            if (TryGetCaretPosition(out var point))
                            {
                                // out of bounds
                                var appltocurrent = _current.ApplicableTo.GetSpan(point.Snapshot);
                                if (point.Position < appltocurrent.Start.Position || _current.VirtualSpaces != 0 || point.Position < _current.ApplicableFrom)
                                {
                                    this.Session.Dismiss();
                                }
                            }
                        }
                    }
                }
            }

            AdviseCompletionSourceEvents();

            // Tags are refreshed for the re-ranked suggestion before a new session is considered.
            if (_current?.IsActive == true)
                RaiseTagsChanged(_current);

            // when active, completion might have changed
            if (Options.EnableComposeLens)
            {
                // A new session is only considered when none is live or the live one has no
                // selection; TriggerCompose dismisses any existing context before creating
                // another.
                if (_current?.IsActive != true || _current?.SelectedSuggestion == default)
                {
                    // trigger
                    if (IsTriggerPosition(ch))
                    {
                        TriggerComposeAfterTypeChar(ch);
                    }
                }
            }

            // always returns false, allow typing
            return false;
        }

        /// <summary>
        /// Taking _current atomically makes the async continuation in TriggerCompose see the
        /// context as replaced before it is disposed.
        /// </summary>
        void IComposeLensSession.Dismiss()
        {
            Dismiss(Interlocked.Exchange(ref _current, null));
        }

        bool IComposeLensSession.Commit()
        {
            return Commit(_current);
        }

        #endregion

        /// <summary>
        /// Gets the current suggestion priority/tags based on current context and selected word.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private (string, SnippetDefinition) SelectSuggestion(ComposeContext context)
        {
            if (context == null || context.Suggestions is not { } list)
                return (null, SnippetDefinition.Empty);

            var snapshot = Buffer.CurrentSnapshot;
            var applicableSpan = context.ApplicableTo.GetSpan(snapshot);
            var applicableToText = snapshot.GetText(applicableSpan).AsSpan().ToString();

            list.Sort((a, b) => 
            {
                // prefer starting with the applicableSpan
                var c = a.Suggestion.StartsWith(applicableToText, StringComparison.OrdinalIgnoreCase) ? 100 : 0;
                var d = b.Suggestion.StartsWith(applicableToText, StringComparison.OrdinalIgnoreCase) ? 100 : 0;

                return (b.Priority + d) - (a.Priority + c);
            });

            // top matching suggestion
            for (int i = 0; i < list.Count; i++)
            {
                var fix = list[i];
                if (fix.EnablePredicate == null || fix.EnablePredicate(applicableToText.AsSpan().TrimStart()))
                {
                    var suggestion = TrimSuggestionEnd(fix.Suggestion.AsSpan().Trim(), applicableSpan.End);
                    if (TryFitComposeText(applicableToText.AsSpan(), applicableSpan.End, suggestion, out _))
                    {
                        return (suggestion.Trim().ToString(), fix.Snippet);
                    }
                }
            }

            return (null, SnippetDefinition.Empty);
        }

        /// <summary>
        /// Trims the suggestion tail already existing in the text.
        /// </summary>
        private ReadOnlySpan<char> TrimSuggestionEnd(ReadOnlySpan<char> suggestion, SnapshotPoint end)
        {
            var snapshot = end.Snapshot;
            var end_line_text = new SnapshotSpan(end, Math.Min(snapshot.Length, end.Position + 16) - end.Position).GetText().AsSpan().TrimEnd();

            // cut the line break
            for (int i = 0; i < end_line_text.Length; i++)
            {
                if (TextUtils.LengthOfLineBreak(end_line_text, i) != 0)
                {
                    end_line_text = end_line_text.Slice(0, i);
                    break;
                }
            }

            // longest prefix
            int trimlength = suggestion.Length;
            for (int i = suggestion.Length - 1; i >= 0; i--)
            {
                if (end_line_text.StartsWith(suggestion.Slice(i).TrimEnd()))
                {
                    trimlength = i;
                }

                var slice = suggestion.Slice(i).TrimEnd(';');
                if (slice.Length != 0 && end_line_text.StartsWith(slice))
                {
                    trimlength = i;
                }

                // take it as whole
                if (suggestion[i] == '(' || suggestion[i] == '{')
                {
                    break;
                }
            }

            return suggestion.Slice(0, trimlength);
        }

        /// <summary>
        /// Whether given typed character should cause compose suggestions to run.
        /// </summary>
        private bool IsTriggerPosition(char ch)
        {
            // after caret was moved '$', space etc
            if (s_triggerChars.Contains(ch))
            {
                return true;
            }
            else if (ch == '>')
            {
                // "->" tiggers composesuggestions within 
                // is triggered elsewherer, see CompletionSource for that.
                return false;
            }

            return false;
        }

        private bool TriggerComposeAfterTypeChar(char ch = default)
        {
            // Starts from a zero-length span at the caret, carrying the last tracked completion
            // selection.
            return TryGetCaretPosition(out var point) && TriggerCompose(CreateTrackingSpan(point, 0), _current_completion);
        }

        /// <summary>
        /// Runs the compose logic.
        /// </summary>
        private bool TriggerCompose(ITrackingSpan applicableTo, string completionSelection = null)
        {
            if (Options.EnableComposeLens == false)
                return false;

            var currentSnapshot = this.Buffer.CurrentSnapshot;
            var currentActive = _current;
            if (currentActive?.IsActive == true && currentActive.CompletionSelection == completionSelection)
            {
                // context is identical
                if (currentActive.ApplicableTo.GetSpan(currentSnapshot).Span == applicableTo.GetSpan(currentSnapshot).Span)
                {
                    // no changes
                    return true;
                }
            }

            Session.Dismiss();

            if (applicableTo != null && applicableTo.TextBuffer == this.Buffer)
            {
                // insertion point after applicableTo
                var position = applicableTo.GetStartPoint(currentSnapshot);
                var nextTokenIndex = this._tokens.FindTokenAt(position);
                if (IsInsertionPoint(position, nextTokenIndex, applicableTo.GetSpan(currentSnapshot).Length != 0))
                {
                    // suggest compositions
                    var context = _current = new ComposeContext(this, applicableTo, nextTokenIndex, completionSelection) { ApplicableFrom = position.Position };

                    // async suggestions:
                    ActionQueue.Run(async () =>
                    {
                        // Suggestions are stored on the context before any check, so the Dispose
                        // in the else branch also returns this list to the pool.
                        var suggestions = context.Suggestions = await ComposeSuggestionsAsync(context, context.Cancellation.Token);

                        // mark selected suggestion, dispatch updates (on UI thread), otherwise dispose
                        if (suggestions != null && suggestions.Count != 0 && context.IsActive && context == _current)
                        {
                            // mark the suggestion among the result
                            _current = context;
                            _current.SelectedSuggestion = SelectSuggestion(context);

                            // The adornments and TagsChanged must be updated on the view's
                            // dispatcher, and the context is checked again there because it may
                            // have been dismissed before the callback ran.
                            View.VisualElement.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (context == _current && context.IsActive)
                                {
                                    GuardedOperations.Call(this, () =>
                                    {
                                        UpdateContextVirtualSpaces(context, View.Caret.Position.VirtualSpaces);
                                        RaiseTagsChanged(context);
                                    });
                                }
                            }));
                        }
                        else
                        {
                            context.Dispose();
                        }
                    });

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// All providers fill one scoped pooled list that is returned to the pool when the using
        /// block ends. Valid items are copied, highest priority first, into a freshly allocated
        /// pooled list that the context then owns. Priorities 5 and 20 sort as 20, 5. The result is
        /// null when no provider added anything and may be empty when nothing is valid.
        /// </summary>
        private async Task<List<ComposeItem>> ComposeSuggestionsAsync(ComposeContext context, CancellationToken cancellation)
        {
            using (ListPool<ComposeItem>.Scoped(out var list))
            {
                // fill
                foreach (var provider in _composeProviders)
                {
                    await provider.TryComposeAsync(context, list, cancellation);
                }

                if (list.Count != 0)
                {
                    // sort
                    list.Sort((a, b) => b.Priority - a.Priority);

                    // filter the valids
                    var valids = ListPool<ComposeItem>.Allocate();
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].IsValid)
                        {
                            valids.Add(list[i]);
                        }
                    }

                    return valids;
                }
            }

            return null;
        }

        /// <summary>
        /// Commits the suggestion to the buffer.
        /// </summary>
        private bool Commit(ComposeContext context)
        {
            if (_current != context)
            {
                return false;
            }

            if (context == null || !context.IsActive || string.IsNullOrEmpty(context.SelectedSuggestion.Text))
            {
                _current = null; // dismiss if the suggestion is not valid
                return false;
            }

            TrackHelpers.TrackFeature(KnownPhpFeatures.ComposeLens, new Dictionary<string, string>
            {
                ["text"] = context.SelectedSuggestion.Text,
                ["reason"] = "commit",
            });


            var fix_taken = false;
            var buffer = context.ApplicableTo.TextBuffer;
            var applicableSpan = context.ApplicableTo.GetSpan(buffer.CurrentSnapshot);

            // Xml Snippet usage:
            var selection = context.SelectedSuggestion;
            if (!selection.Snippet.IsEmpty)
            {
                if (_expansion is not null && _expansion.StartSnippetInsertion(applicableSpan, selection.Snippet.GetXmlSnippet()))
                {
                    Dismiss(Interlocked.Exchange(ref _current, null));
                    return true;
                }
            }

            var fix = selection.Text;
            var originalText = applicableSpan.GetText();

            // check new text matches originalText
            var originalTrimmed = originalText.AsSpan().TrimStart();
            // Partial acceptance: with "$arr" typed and "$arr->count()" suggested, the remainder
            // "->count()" splits into "->count" and "()", so only "$arr->count" is committed on
            // the first TAB.
            if (!context.FirstTabWasHit && fix.AsSpan().TrimStart().StartsWith(originalTrimmed, StringComparison.Ordinal) && !originalTrimmed.IsEmpty)
            {
                if (TrySplitSuggestion(fix.AsSpan(originalTrimmed.Length), out var first, out var second))
                {
                    fix = originalTrimmed.ToString() + first.ToString();
                    fix_taken = true;
                }
            }

            // commit by caret position
            int caretToMove = applicableSpan.Length; // whole span added to text
            int caretToMoveMore = 0;


            using (new UndoAction(this.View, "[compose] " + fix))
            {
                // try fit at the end of the line
                if (context.VirtualSpaces == 0 && TryFitComposeText(originalText.AsSpan(), applicableSpan.End, fix.AsSpan(), out var parts))
                {
                    // multiple parts to compose
                    using (var edit = Buffer.CreateEdit())
                    {
                        for (int i = 0; i < parts.Length; i++)
                        {
                            var element = parts[i];
                            edit.Insert(applicableSpan.Start.Position + element.Position, element.Text);

                            caretToMove += element.Text.Length;

                            // further in selection snippet
                            if (element.Position > applicableSpan.Length) // length of originalText != applicableSpan.Length as the source is trimmed
                            {
                                caretToMoveMore = element.Position - applicableSpan.Length;    // moving forward while typing
                            }
                        }

                        edit.Apply();
                    }
                }
                else
                {
                    // backup virtual space
                    int backup_virtualspace = context.VirtualSpaces;

                    // place the suggestio to the caret position
                    Buffer.Replace(applicableSpan, (backup_virtualspace > 0 ? new string(' ', backup_virtualspace) : string.Empty) + fix);

                    caretToMove = backup_virtualspace + fix.Length;
                }
            }

            // The start is read again because the edit created a new snapshot.
            var positionStart = context.ApplicableTo.GetStartPoint(buffer.CurrentSnapshot);

            // move the caret to right place
            var position = positionStart + caretToMove + caretToMoveMore;
            // The buffer point is mapped up to the view's buffer; if it has no mapping the caret
            // is left where the edit put it.
            var viewPosition = View.BufferGraph.MapUpToBuffer(position, PointTrackingMode.Positive, PositionAffinity.Predecessor, View.TextBuffer);
            if (viewPosition.HasValue)
            {
                View.Caret.MoveTo(viewPosition.GetValueOrDefault());
            }

            // hack, some fixes are single character and type character won't react on that
            var lastFixChar = fix[fix.Length - 1];
            // The edit does not pass through typing, so signature help is reopened manually when
            // the inserted text ends in '(' or ','.
            if (lastFixChar == '(' || lastFixChar == ',')
            {
                // Show signature help
                if (SignatureHelpBroker is not null)
                {
                    PhpSignatureHelpSource.HandleTypeChar(this.View, this.SignatureHelpBroker, lastFixChar);
                }
            }

            if (fix_taken)
            {
                // we already took the suggest, do not take twice
                context.FirstTabWasHit = true;
            }

            // After a partial acceptance the context stays current and its tags are refreshed to
            // show what remains of the suggestion.
            if (fix_taken)
            {
                // we already took the suggest, do not take twice

                // notify the tags
                _current = context;
                RaiseTagsChanged(context);
            }
            else
            {
                // no suggestion taken (end w/ empty tab or enter) => cancel the session
                Dismiss(Interlocked.Exchange(ref _current, null));

                // NOTE: this needs to be invoked after the previous context is disposed not before
                // so AI session is triggered after the original was cancelled
                TriggerComposeAfterTypeChar();
            }

            return true;
        }

        /// <summary>
        /// Disposes the current session.
        /// </summary>
        private void Dismiss(ComposeContext oldContext)
        {
            if (oldContext != null)
            {
                oldContext.Dispose();
                RaiseTagsChanged(oldContext);

                // remove adornment in case virtual space
                if (oldContext.VirtualSpaces != 0)
                {
                    this._layer.RemoveAllAdornments();
                }

                TrackHelpers.TrackFeature(KnownPhpFeatures.ComposeLens, new Dictionary<string, string>
                {
                    ["text"] = oldContext.SelectedSuggestion.Text,
                    ["reason"] = "dismiss",
                });
            }
        }

        /// <summary>
        /// Edge-inclusive tracking makes text typed at either end of the span part of it; Forward
        /// fidelity maps the span only forward through edits.
        /// </summary>
        ITrackingSpan CreateTrackingSpan(SnapshotPoint from, int length)
        {
            return Buffer.CurrentSnapshot.CreateTrackingSpan(from.Position, length, SpanTrackingMode.EdgeInclusive, TrackingFidelityMode.Forward);
        }

        /// <summary>
        /// Composes text to match the applicable span end.
        /// </summary>
        private static bool TryFitComposeText(ReadOnlySpan<char> applicableTo, SnapshotPoint applicableToEnd, ReadOnlySpan<char> text, out ComposeTextPart[] parts)
        {
            // note that we insert text at 'applicableFrom' back in time
            // keep the offset of the original span that have to match

            if (text.Length != 0)
            {
                using (ListPool<ComposeTextPart>.Scoped(out var list))
                {
                    /// what was found:
                    /// - complete match with backspace on the way - 0,len(text)
                    /// - partial match at the end of the line - n,len(textEnding)
                    /// - mismatch - undertake snippet, regards spaces, partial-word suffix, etc..

                    // find ending (full/partial) match
                    int i = 0, partJ = 0;

                    // i indexes the typed text and j the suggestion; partJ marks the start of the
                    // pending unmatched run of the suggestion.
                    for (int j = 0; j < text.Length && i < applicableTo.Length; j++)
                    {
                        var ch = text[j];
                        var lastch = applicableTo[i];

                        // identical character - continue matching, go forward
                        if (char.ToLowerInvariant(ch) == char.ToLowerInvariant(lastch))
                        {
                            // do not merge words at the end of specific placeholders, see FunctionsProvider
                            // compose "eightty..." => "ightty"
                            if (j > 0 && partJ < j && ((ch >= 'a' && ch <= 'z' && text[j - 1] >= 'a' && text[j - 1] <= 'z') || ch == ';'))
                            {
                                continue;
                            }

                            if (partJ < j)
                            {
                                list.Add(new ComposeTextPart { Position = i, Text = text.Slice(partJ, j - partJ).ToString() });
                            }

                            // next match
                            partJ = j + 1;
                            i++;
                            continue;
                        }

                        if (char.IsWhiteSpace(ch) || char.IsWhiteSpace(lastch))
                        {
                            // A leading space in the suggestion is skipped while nothing has been
                            // matched or emitted yet.
                            if (ch == ' ' && partJ == 0 && list.Count == 0)
                            {
                                // skip space in the suggestion, at the beginning
                                partJ = j + 1;
                                continue;
                            }

                            // mending whitespace or semicolon at the end - take as it is
                            if (lastch != ';')
                            {
                                // If the rest of the typed text equals the end of the suggestion
                                // exactly, the pending middle becomes a single part and matching
                                // stops.
                                var cmpbegin = applicableTo.Length - i;
                                if (cmpbegin <= text.Length - partJ && applicableTo.Slice(i).Equals(text.Slice(text.Length - cmpbegin), StringComparison.Ordinal))
                                {
                                    // exact
                                    list.Add(new ComposeTextPart { Position = i, Text = text.Slice(partJ, text.Length - partJ - cmpbegin).ToString() });
                                    parts = list.ToArray();
                                    return true;
                                }

                                if (lastch != ' ' || list.Count != 0)
                                {
                                    // take it as is
                                    break;
                                }
                                else
                                {
                                    // An extra space in the typed text before any part: j is
                                    // decremented so the same suggestion character is compared
                                    // with the next typed character.
                                    j--;
                                    i++; // extra space, ignore it
                                }
                            }
                        }
                        else
                        {
                            // do not match the first character, take it as a whole
                            if (j == 0 && list.Count == 0)
                            {
                                break;
                            }
                        }
                    }

                    // Only a fully consumed typed text counts as a fit.
                    if (i == applicableTo.Length)
                    {
                        var remains = text.Slice(partJ);
                        if (remains.Length > 0)
                        {
                            // try to insert into proper place like "<the rest> == " to the end
                            // Context: $a ==
                            // Placeholders split with \u1234: ['\u1234', ' ', '\u1234']

                            var snapshot = applicableToEnd.Snapshot;
                            // Up to 8 characters after the span are examined; this is the range
                            // RaiseTagsChanged refreshes.
                            var followingText = snapshot.GetText(applicableToEnd, Math.Min(8, snapshot.Length - applicableToEnd));

                            var j = 0; // position in the text following the span
                            var k = 0; // position in the remaining suggestion
                            const string ALLOWED_SUFFIXES = ":;){ ";

                            while (k < remains.Length && j < followingText.Length)
                            {
                                var ch = remains[k];
                                var lastch = followingText[j];
                                // Each following character must be one of ALLOWED_SUFFIXES,
                                // otherwise the remainder goes whole at the current offset. For
                                // "foo" typed before ");" with "foo($x);" suggested, "($x" is
                                // inserted at offset 3 and the existing ")" and ";" are reused.
                                if (ALLOWED_SUFFIXES.IndexOf(lastch) < 0)
                                {
                                    break;  // wrong suffix, insert at the end
                                }

                                if (ch == lastch)
                                {
                                    if (k > 0)
                                    {
                                        list.Add(new ComposeTextPart { Position = i + j, Text = remains.Slice(0, k).ToString() });
                                    }

                                    j++;
                                    remains = remains.Slice(k + 1);
                                    k = 0;
                                }
                                else
                                {
                                    k++;
                                }
                            }

                            // The final part sits after the reused following characters and may
                            // have empty text when the remainder was used up.
                            i += j;
                            list.Add(new ComposeTextPart { Position = i, Text = remains.ToString() });
                        }

                        parts = list.ToArray();
                        return parts.Length != 0;
                    }
                }
            }

            parts = null;
            return false;
        }

        /// <summary>
        /// Position is an offset from the applicable span start and can exceed the span length when
        /// the part goes after reused following text; Text is inserted at that offset.
        /// </summary>
        struct ComposeTextPart
        {
            public int Position;
            public string Text;
        }

        /// <summary>
        /// Searches the suggestion that is splittable to the [prev] word and the rest of suggestion.
        /// </summary>
        static bool TrySplitSuggestion(ReadOnlySpan<char> suggestion, out ReadOnlySpan<char> first, out ReadOnlySpan<char> second)
        {
            int i = 0;

            for (; i < suggestion.Length && suggestion[i] == ' '; i++)
                ;

            // $var->property_or_method
            // $var::constant
            // $array["key"]
            // $var
            // var=
            // var(

            if (suggestion.Slice(i).StartsWith("->".AsSpan(), StringComparison.Ordinal))
            {
                i += 2;
            }
            else if (suggestion.Slice(i).StartsWith("::".AsSpan(), StringComparison.Ordinal))
            {
                i += 2;
            }

            if (i < suggestion.Length)
            {
                if (suggestion[i] == '$')
                {
                    i++;
                }

                for (; i < suggestion.Length; i++)
                {
                    var ch = suggestion[i];
                    if (!(char.IsLetter(ch) || ch == '_' || char.IsNumber(ch)))
                    {
                        break;
                    }
                }
            }

            first = suggestion.Slice(0, i);
            second = suggestion.Slice(i);

            return first.IsWhiteSpace() == false && second.Length != 0;
        }

        #region AdornmentLayer

        internal const string AdornmentLayerName = "ComposeLensLayer";
        /// <summary>
        /// Layer named by AdornmentLayerName in the constructor; it holds only the virtual-space
        /// suggestion.
        /// </summary>
        readonly IAdornmentLayer _layer;
        readonly AdornmentRemovedCallback _AdornmentRemovedCallback;

        /// <summary>
        /// Placeholder adornments always get empty text, since SlitMagicChar yields an empty piece
        /// for each placeholder; both kinds use TextFormatting.
        /// </summary>
        ComposeLensAdornment GetComposeLensAdornment(string text, bool isSnippetPlaceholder)
        {
            if (isSnippetPlaceholder)
            {
                return new ComposeLensPlaceholderAdornment(View, this.TextFormatting)
                {
                    Text = string.Empty,
                };
            }

            return new ComposeLensAdornment(View, this.TextFormatting)
            {
                Text = text,
            };
        }

        void FreeComposeLensAdornment(ComposeLensAdornment adornment)
        {

        }

        /// <summary>
        /// Receives every removed tag or layer adornment; elements that are not compose lens
        /// adornments arrive as null.
        /// </summary>
        void AdornmentRemovedCallback(object tag, UIElement element)
        {
            FreeComposeLensAdornment(element as ComposeLensAdornment);
        }

        #endregion
        
        #region ITagger<IntraTextAdornmentTag> implementation: create tags for the composed text
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// Splits text at each magic character into literal pieces flagged false and an empty piece
        /// flagged true per occurrence. With M as the magic character, "fooMbar" yields ("foo",
        /// false), ("", true), ("bar", false); "MM" yields two placeholder pieces with no text
        /// between them.
        /// </summary>
        private IEnumerable<ValueTuple<string, bool>> SlitMagicChar(string text, char magic)
        {
            if (string.IsNullOrEmpty(text))
                yield break;

            int i = 0;
            for (;;)
            {
                var j = text.IndexOf(magic, i);
                if (j < 0)
                    break;

                if (i < j)
                    yield return (text.Substring(i, j - i), false);

                yield return (string.Empty, true);

                i = j + 1;
            }

            if (i < text.Length)
                yield return (text.Substring(i), false);
        }

        /// <summary>
        /// Creates views for the composed text.
        /// </summary>
        IEnumerable<ITagSpan<IntraTextAdornmentTag>> ITagger<IntraTextAdornmentTag>.GetTags(NormalizedSnapshotSpanCollection spans)
        {
            var context = _current;
            if (context != null && context.IsActive && context.Suggestions != null && context.VirtualSpaces == 0)
            {
                // applicable{To}
                var snapshot = this.Buffer.CurrentSnapshot;
                var applicableSpan = context.ApplicableTo.GetSpan(snapshot);
                var applicableToText = snapshot.GetText(applicableSpan).AsSpan();

                var suggestion = context.SelectedSuggestion.Text;
                var snippet = context.SelectedSuggestion.Snippet;

                var magic = '\u0161'; //https://www.fileformat.info/info/unicode/category/Lo/list.htm

                // For a snippet the shown text is rebuilt from its segments: literal text is kept,
                // and each tab stop other than "0" becomes the magic character and later a
                // placeholder adornment.
                if (!snippet.IsEmpty)
                {
                    // construct placeholder format yielding prefix, tabstop, suffix
                    var result = string.Empty;
                    foreach (var element in snippet)
                    {
                        if (element.Type == SnippetSegment.SegmenType.Text)
                            result += element.Value;
                        else if (element.Type == SnippetSegment.SegmenType.TabStop && element.Value != "0")
                            result += magic;
                    }

                    suggestion = result;
                }

                if (spans.IntersectsWith(applicableSpan) && TryFitComposeText(applicableToText, applicableSpan.End, suggestion.AsSpan(), out var parts))
                {
                    using (ListPool<ComposeLensTag>.Scoped(out var list))
                    {
                        SnapshotSpan? last = null;

                        for (int i = 0; i < parts.Length; i++)
                        {
                            var element = parts[i];

                            var pos = applicableSpan.Start.Add(element.Position);
                            var span = new SnapshotSpan(pos, 0);

                            // magic \u1234 to split the text on <placeholders>
                            foreach (var piece in SlitMagicChar(element.Text, magic))
                            {
                                list.Add(new ComposeLensTag(span, GetComposeLensAdornment(piece.Item1, piece.Item2), _AdornmentRemovedCallback));
                            }
                            
                            last = span;
                        }

                        // add keydown tip
                        if (last.HasValue)
                        {
                            // Every GetTags call that builds tags counts as one showing of the TAB
                            // tip; the tip sits at the last part's position, and the count is
                            // saved after each increment so the limit holds across sessions.
                            if (s_TAB_hint_count++ < MaxTabHintShowCount)
                            {
                                list.Add(new ComposeLensTag(last.GetValueOrDefault(), new ComposeLensTipAdornment(View, this.TextFormatting), _AdornmentRemovedCallback));

                                Registry.SetUserValue(s_TAB_hint_count_key, s_TAB_hint_count);
                            }
                        }

                        return list.ToArray();
                    }
                }
            }

            // Returned whenever there is no live fitting suggestion to draw, including while the
            // session is in virtual space.
            return Renvilia.PHP.Syntax.EmptyArray<ITagSpan<IntraTextAdornmentTag>>.Instance;
        }

        #endregion
    }

}
