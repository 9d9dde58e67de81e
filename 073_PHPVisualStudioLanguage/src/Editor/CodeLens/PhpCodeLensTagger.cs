using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Renvilia.VisualStudio.Shell;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;

namespace PHP.VisualStudio.Language.Editor.CodeLens
{
    /// <summary>
    /// Creates the CodeLens tagger of a PHP view, with the exported <see cref="IPhpCodeLensDataSource"/>s in their order.
    /// </summary>
    [ContentType("Phalanger")]
    [Export(typeof(IViewTaggerProvider))]
    [TagType(typeof(InterLineAdornmentTag))]
    internal sealed class PhpCodeLensTaggerProvider : IViewTaggerProvider
    {
        /// <summary>
        /// Sorted by their IOrderable metadata before use, which fixes the order of the indicators.
        /// </summary>
        [ImportMany]
        internal IEnumerable<Lazy<IPhpCodeLensDataSource, IOrderable>> DataSources { get; set; }

        [Import]
        internal IClassificationFormatMapService ClassificationFormatMapService { get; set; }

        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            // No tagger for views that are not WPF or when CodeLens is off.
            if (!(textView is IWpfTextView view) || !PhpCodeLensOptions.IsCodeLensEnabled(textView.Options))
            {
                return null;
            }

            var sources = Orderer.Order(DataSources).Select(s => s.Value).ToArray();
            var formatMap = ClassificationFormatMapService.GetClassificationFormatMap(view);
            // One tagger per view: later calls get the first one, made with the first caller's
            // buffer.
            return view.Properties.GetOrCreateSingletonProperty(typeof(PhpCodeLensTagger), () => new PhpCodeLensTagger(view, buffer, sources, formatMap)) as ITagger<T>;
        }
    }

    /// <summary>
    /// Shows the CodeLens indicators (references, implementations, ...) above the declarations of a PHP buffer.
    /// </summary>
    internal sealed class PhpCodeLensTagger : ITagger<InterLineAdornmentTag>, IDisposable
    {
        /// <summary>
        /// How the indicators look: a smaller, gray variant of the editor text.
        /// </summary>
        internal sealed class CodeLensStyle
        {
            public CodeLensStyle(IClassificationFormatMap formatMap)
            {
                var text = formatMap.DefaultTextProperties;
                // The indicators use 0.85 of the editor font, e.g. 13.33 px becomes about 11.33
                // px.
                IndicatorTextRunProperties = text
                    .SetFontRenderingEmSize(text.FontRenderingEmSize * 0.85)
                    .SetForegroundBrush(Brushes.Gray);
                IndicatorSeparatorBrush = Brushes.LightGray;
            }

            public TextRunProperties IndicatorTextRunProperties { get; }

            public Brush IndicatorSeparatorBrush { get; }
        }

        readonly IWpfTextView _view;
        readonly ITextBuffer _buffer;
        readonly IPhpCodeLensDataSource[] _sources;
        readonly AstProvider _astProvider;
        readonly DelayAction _update;
        /// <summary>
        /// Keyed by element name and line, compared ordinally.
        /// </summary>
        readonly Dictionary<string, PhpCodeLensAdornmentTag> _tags = new Dictionary<string, PhpCodeLensAdornmentTag>(StringComparer.Ordinal);

        public PhpCodeLensTagger(IWpfTextView view, ITextBuffer buffer, IPhpCodeLensDataSource[] sources, IClassificationFormatMap formatMap)
        {
            _view = view;
            _buffer = buffer;
            _sources = sources;
            Style = new CodeLensStyle(formatMap);

            _astProvider = AstProvider.GetProvider(buffer);
            // UpdateTags runs on the UI thread, the thread that reads _tags in GetTags.
            _update = new DelayAction((s, e) => Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread().Invoke(UpdateTags));
            _astProvider.AstChanged += OnAstChanged;
            _view.Closed += OnViewClosed;

            // The first update comes 500 ms after creation; each AST change schedules another one
            // the same way.
            _update.InvokeAfter(500);
        }

        /// <summary>The look of the indicators.</summary>
        public CodeLensStyle Style { get; }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public IEnumerable<ITagSpan<InterLineAdornmentTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            if (spans.Count == 0)
            {
                yield break;
            }

            var snapshot = spans[0].Snapshot;
            foreach (var tag in _tags.Values)
            {
                // A tag with a default span has no snapshot to translate from and is skipped.
                if (tag.Span.Snapshot == null)
                {
                    continue;
                }

                var span = tag.Span.TranslateTo(snapshot, SpanTrackingMode.EdgeExclusive);
                if (spans.IntersectsWith(new NormalizedSnapshotSpanCollection(span)))
                {
                    // The translated span is stored back, so the next translation starts from the
                    // newer snapshot.
                    tag.Span = span;
                    yield return tag;
                }
            }
        }

        void OnAstChanged(object sender, EventArgs e) => _update.InvokeAfter(500);

        /// <summary>
        /// Creates the tags of the declarations in the current syntax tree, reusing the tags of declarations that stay.
        /// </summary>
        void UpdateTags()
        {
            var ast = _astProvider.Ast;
            var snapshot = ast?.GetTextSnapshot();
            // With no tree, or a tree of another buffer, the current tags are kept unchanged.
            if (ast == null || snapshot == null || snapshot.TextBuffer != _buffer)
            {
                return;
            }

            var current = snapshot.TextBuffer.CurrentSnapshot;
            var stale = new HashSet<string>(_tags.Keys);

            foreach (var context in PhpCodeLensContextResolver.EnumerateContexts(ast))
            {
                if (!context.IsValid || !(context.Element is Renvilia.PHP.Syntax.Ast.LangElement element) || !element.Span.IsValid)
                {
                    continue;
                }

                // Clamped because GetLineFromPosition throws for a position past the snapshot's
                // end.
                var line = snapshot.GetLineFromPosition(Math.Min(element.Span.Start, snapshot.Length));
                // E.g. "foo#12". A declaration that moves to another line gets a new tag and the
                // old one goes stale; two declarations with one name on one line share one tag.
                var key = context.NodeInfo.ElementName + "#" + line.LineNumber;
                // The line start is in the tree's snapshot, which may be older than the buffer,
                // hence the translation.
                var span = new SnapshotSpan(line.Start, 0).TranslateTo(current, SpanTrackingMode.EdgeExclusive);

                if (_tags.TryGetValue(key, out var tag))
                {
                    stale.Remove(key);
                    tag.Span = span;
                    tag.UpdateContext(context);
                    Refresh(tag.Data, RefreshDataReason.ContextChanged);
                }
                else
                {
                    // Sources that return null are dropped; a declaration with no data gets no
                    // tag.
                    var data = _sources.Select(s => s.CreateData(context)).Where(d => d != null).ToArray();
                    if (data.Length == 0)
                    {
                        continue;
                    }

                    // The adornment height is 1.6 times the indicator font, e.g. 11.33 px gives
                    // about 18.1 px.
                    tag = new PhpCodeLensAdornmentTag(CreateControl, Style.IndicatorTextRunProperties.FontRenderingEmSize * 1.6, OnAdornmentRemoved)
                    {
                        Span = span,
                        Data = data,
                    };
                    _tags[key] = tag;
                    Refresh(data, RefreshDataReason.ProjectChanged);
                }
            }

            // Tags whose key was not seen in this tree are removed.
            foreach (var key in stale)
            {
                _tags.Remove(key);
            }

            // Tags may have been added, moved or removed anywhere, so the whole snapshot is
            // reported changed.
            TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(current, 0, current.Length)));
        }

        static void Refresh(IReadOnlyList<PhpCodeLensData> data, RefreshDataReason reason)
        {
            // the data look up references in the project, off the UI thread
            Task.Run(() =>
            {
                foreach (var item in data)
                {
                    GuardedOperations.Call(item, () => item.OnRefreshData(reason));
                }
            });
        }

        UIElement CreateControl(InterLineAdornmentTag tag, IWpfTextView view, SnapshotPoint position)
        {
            return new PhpCodeLensAdornmentControl(this, (PhpCodeLensAdornmentTag)tag);
        }

        static void OnAdornmentRemoved(object tag, UIElement element)
        {
            if (element is PhpCodeLensAdornmentControl control && tag is PhpCodeLensAdornmentTag lensTag)
            {
                // The control stops listening to the tag's data once its adornment is gone.
                control.Unadvise(lensTag);
            }
        }

        void OnViewClosed(object sender, EventArgs e) => Dispose();

        public void Dispose()
        {
            // Unhooked first, so no later AST change schedules an update for a closed view.
            _astProvider.AstChanged -= OnAstChanged;
            _view.Closed -= OnViewClosed;
            _update.Dispose();
            _tags.Clear();
        }
    }
}
