using Renvilia.PHP.CodeSense.InlayHints;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace PHP.VisualStudio.Language.Editor.InlayHints
{
    /// <summary>
    /// Produces inline hint adornments for the visible lines of one view; hints are recomputed in
    /// the background and applied on the UI thread.
    /// </summary>
    internal class InlayHintsTagger : ITagger<IntraTextAdornmentTag>, IDisposable
    {
        /// <summary>
        /// Keyed by the hint's position in the AST version, which lets an existing adornment be
        /// reused when the same hint reappears after an update.
        /// </summary>
        private ConcurrentDictionary<int, InlayHintAdornment> _adornments = new ConcurrentDictionary<int, InlayHintAdornment>(concurrencyLevel: 1, capacity: 8);
        readonly ConcurrentBag<InlayHintAdornment> _adornmentsPool = new ConcurrentBag<InlayHintAdornment>();

        private IWpfTextView View { get; }

        private ITextBuffer Buffer { get; }

        private AstProvider AstProvider { get; }

        readonly IInlayHintsOptions _options;

        DelayAction _action;

        /// <summary>
        /// Bursts of edits, AST changes and option changes collapse into one update after this
        /// pause.
        /// </summary>
        static int UpdateDelayMs => 50;

        readonly AdornmentRemovedCallback _AdornmentRemovedCallback;

        TextFormattingRunProperties TextFormatting { get; }

        readonly InlayHintsResolver _resolver = new InlayHintsResolver(
            (project, routine) =>
            {
                var context = new AnalysisContext() { Flags = AnalysisContext.ContextFlags.AnalysisOnly };
                return ((IProjectContainer)project).Analysis.EnsureRoutineAnalysed(routine, ref context);
            },
            project => ((IProject)project).Tables,
            project => WellKnownLibraryTables.Instance);

        readonly IInlayHintsProvider[] _inlayProviders;

        public InlayHintsTagger(ITextView view, ITextBuffer buffer, IInlayHintsProvider[] inlayProviders)
        {
            View = (IWpfTextView)view ?? throw new ArgumentNullException(nameof(view));
            Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            AstProvider = AstProvider.GetProvider(Buffer);
            _inlayProviders = inlayProviders ?? Renvilia.PHP.Syntax.EmptyArray<IInlayHintsProvider>.Instance;

            _action = new DelayAction(Update);
            _options = OptionsService.GetOptions().InlayHintsOptions;
            // Stored once so every tag shares a single delegate instance.
            _AdornmentRemovedCallback = AdornmentRemovedCallback;

            var format = EditorParts.ClassificationFormatMapService.GetClassificationFormatMap("text");
            // Falls back to the excluded-code colors when no inline hints classification is
            // registered.
            TextFormatting = format.GetTextProperties(EditorParts.ClassificationTypeRegistryService.GetClassificationType("inline hints") ?? EditorParts.ClassificationTypeRegistryService.GetClassificationType("excluded code"));

            AdviseEvents();
        }

        private void AdviseEvents()
        {
            View.LayoutChanged += View_LayoutChanged;
            Buffer.PostChanged += Buffer_PostChanged;
            AstProvider.AstChanged += InlayHintsTagger_AstChanged; ;
            _options.OnOptionChanged += _options_OnOptionChanged;
        }

        private void UnadviseEvents()
        {
            View.LayoutChanged -= View_LayoutChanged;
            Buffer.PostChanged -= Buffer_PostChanged;
            AstProvider.AstChanged -= InlayHintsTagger_AstChanged; ;
            _options.OnOptionChanged -= _options_OnOptionChanged;
        }

        private void _options_OnOptionChanged(object sender, OptionChangedEventArgs e)
        {
            // Any option whose name contains "inlay", in any case, triggers a refresh; other
            // options are ignored.
            if (e.OptionName.IndexOf("inlay", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _action.InvokeAfter(UpdateDelayMs);
            }
        }

        private void InlayHintsTagger_AstChanged(object sender, EventArgs e)
        {
            _action.InvokeAfter(UpdateDelayMs);
        }

        private void Buffer_PostChanged(object sender, EventArgs e)
        {
            _action.InvokeAfter(UpdateDelayMs);
        }

        private void View_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            if (e.VerticalTranslation)
            {
                // Scrolling uses a shorter delay so hints appear quickly on newly shown lines.
                _action.InvokeAfter(5);
            }
        }

        InlayHintsFeatures GetFeatures()
        {
            InlayHintsFeatures features = 0;

            if (_options.InlayParameterNameHints) { features |= InlayHintsFeatures.NamedParameter; }
            if (_options.InlayParameterByRefHints) { features |= InlayHintsFeatures.ParameterByRef; }
            if (_options.InlayReturnTypeHints) { features |= InlayHintsFeatures.ReturnTypeHint; }
            if (_options.InlayAnonymousFnReturnTypeHints) { features |= InlayHintsFeatures.AnonymousFnReturnTypeHint; }
            if (_options.InlayVariableType) { features |= InlayHintsFeatures.VariableTypes; }
            if (_options.InlayInferredLambdaParameterType) { features |= InlayHintsFeatures.InferedParameterType; }
            if (_options.InlayInferredPropertyType) { features |= InlayHintsFeatures.InferedPropertyType; }
            if (_options.InlaySuppressParameterNameMatchingArgument) { features |= InlayHintsFeatures.SuppressParameterNameMatchingArgument; }
            if (_options.InlaySuppressVariableTypesFromLiterals) { features |= InlayHintsFeatures.SuppressVariableTypesFromLiterals; }

            // BooleanValues is added only when some other hint kind is on; with every option off
            // no feature is requested.
            if (features != 0)
            {
                features |= InlayHintsFeatures.BooleanValues;
            }

            return features;
        }

        private void Update(object sender, EventArgs a)
        {
            Update();
        }

        /// <summary>
        /// Determines what to show, resolves AST and related attributes on a background thread; then updates UI in main thread.
        /// </summary>
        private void Update()
        {
            // run at background to prevent locking UI
            ActionQueue.Run(() =>
            {
                if (_action.IsDisposed)
                {
                    return;
                }

                IWpfTextViewLineCollection textViews;
                try
                {
                    // Reading the lines while a layout is running or after close is not allowed,
                    // so the update is skipped and a later event retries.
                    if (View.InLayout || View.IsClosed)
                    {
                        return;
                    }

                    // only visible text lines, may throw ObjectDisposed
                    textViews = View.TextViewLines;
                }
                catch
                {
                    return;
                }

                if (textViews == null)
                {
                    return;
                }

                var span = new SnapshotSpan(textViews.FirstVisibleLine.Start, textViews.LastVisibleLine.End);
                if (span.IsEmpty || span.Snapshot == null)
                {
                    return;
                }

                // map down to source snapshot (PHP language buffer)
                var mapped = View.BufferGraph.MapDownToBuffer(span, SpanTrackingMode.EdgeExclusive, Buffer);

                // translated/mapped snapshot may theoretically represent zero or more than one spans, however we are fine
                if (mapped.Count == 1)
                {
                    span = mapped[0];
                }
                else
                {
                    return;
                }

                var ast = AstProvider.Ast;
                var astVersion = ast.GetTextVersion();

                // AST has to have the same text snapshot as given editor buffer (or the editor does not hold the language buffer), 
                // otherwise we translate it evenly
                var translatedSpan = astVersion != null
                    ? span.Span.TrackSpan(Buffer.CurrentSnapshot.Version, astVersion, SpanTrackingMode.EdgeInclusive)
                    : span.Span;

                // determine adornments to show
                IReadOnlyCollection<InlayHintValue> inlays = _resolver.Resolve(ast.GetNode(), new Renvilia.PHP.Text.Span(Math.Max(0, translatedSpan.Start), translatedSpan.Length), GetFeatures(), default(CancellationToken));

                // updates UI at main thread, new adornments are created there if needed
                View.VisualElement.Dispatcher.InvokeAsync(() =>
                {
                    if (_action.IsDisposed)
                    {
                        return;
                    }

                    // A fresh map is built each pass; adornments not taken from the old map end up
                    // only there and are dropped when the maps are swapped.
                    var new_adornments = new ConcurrentDictionary<int, InlayHintAdornment>(concurrencyLevel: 1, capacity: _adornments.Count);

                    var snapshot = Buffer.CurrentSnapshot;

                    InlayHintAdornment prev = null;

                    //Since layout of view is about to be changed, with every call to ReplaceSpans text view will
                    //schedule an update: even for those updates that replace unchanged text spans or ones that are out of view. For each update, 
                    //LineTransformSource will call IsHidden, which in turn asks the aggregate tagger for inline adornments and for each tag it will 
                    //call GetTextAndAdornmentTagsAtLine. This means there is a recursion here and since ReplaceSpans can be very expensive this can 
                    //lead to performance issues: hang/freeze, especially since by changing contents, ApplyChanges will raise the 
                    //InvalidateRequiredLayoutChanged event, which will be handled again by VsTextViewBase doing a complete relayout.
                    //To avoid such problems, InlayHintsTagger class invokes on UI thread after some delay.
                    bool tags_changed = false;

                    foreach (var hint in inlays)
                    {
                        // try map position, {start, zero length}
                        var position = (astVersion != null)
                            ? hint.Position.TrackPosition(astVersion, snapshot.Version, PointTrackingMode.Positive)
                            : hint.Position;

                        // append to previous
                        if (prev != null && prev.Position.Position == position)
                        {
                            prev.Text += hint.Label;
                            tags_changed = true;
                            continue;
                        }

                        // get or create InlayHintAdornment
                        var adornment = _adornments.TryRemove(hint.Position, out var existing) || _adornmentsPool.TryTake(out existing)
                            ? existing
                            : new InlayHintAdornment(View, TextFormatting);

                        // actualize attributes
                        if (adornment.Update(hint.Label, position: new SnapshotPoint(snapshot, position)))
                        {
                            tags_changed = true;
                        }

                        // store actualized attributes
                        new_adornments[hint.Position] = prev = adornment;
                    }

                    // remove removed adornments from the View
                    var old_adornments = Interlocked.Exchange(ref _adornments, new_adornments);
                    // If any adornments were left in the old map, tags changed even when every
                    // hint was reused.
                    tags_changed |= old_adornments.Count != 0;

                    // let text view know about changed tags
                    if (tags_changed)
                    {
                        RaiseTagsChanged();
                    }
                });
            });
        }

        private void RaiseTagsChanged()
        {
            if (TagsChanged != null)
            {
                // Puts TagsChanged event to the end of the dispatcher priority queue, to be sure
                // the new text or adornment is in visible text view layout, otherwise it is dismisseed.
                Utils.Dispatch<SnapshotSpanEventArgs>(View, TagsChanged, this, new SnapshotSpanEventArgs(Buffer.CurrentSnapshot.SnapshotSpan()));
            }
        }

        /// <summary>
        /// Event notifying when set of tags changed.
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// Returns all current adornments regardless of the requested spans; a new tag is created
        /// on each call.
        /// </summary>
        IEnumerable<ITagSpan<IntraTextAdornmentTag>> ITagger<IntraTextAdornmentTag>.GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // wpf adornment must not be reused, create a new tag and adornment for every line
            return (_adornments.Count != 0)
                ? _adornments.Values.Select(adornment => new InlayHintTag(adornment, _AdornmentRemovedCallback))
                : Renvilia.PHP.Syntax.EmptyArray<ITagSpan<IntraTextAdornmentTag>>.Instance;
        }

        private static void AdornmentRemovedCallback(object tagObj, UIElement elementObj)
        {
            InlayHintAdornment visualElement = (InlayHintAdornment)elementObj;
            if (visualElement != null)
            {
                visualElement.Removed();
            }
        }

        public void Dispose()
        {
            // Removes the per-view registration so a later request builds a new tagger; the
            // disposed action stops any pending update.
            View.Properties.RemoveProperty(InlayHintsTaggerProvider.InlayHintsTaggerPropertyKey);
            _action.Dispose();
            _adornments = new ConcurrentDictionary<int, InlayHintAdornment>(1, 0);
            this.UnadviseEvents();
        }
    }
}
