/*
 * Keeps the debug inline adornments of one editor view in step with the debugger. AST changes and
 * controller context changes rebuild the list of values resolved for the break line, along with
 * the snapshot they were computed on. RefreshVisuals then runs on the UI thread, maps each value
 * to the visible view line it falls on, and adds its expression to one adornment per line. Layout
 * changes rerun the refresh, and closing the view detaches the handlers.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Renvilia.PHP.CodeSense.DebugInlines;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;

namespace PHP.VisualStudio.Language.Editor.DebugInlines
{
    class DebugInlinesViewController
    {
        readonly DebugInlinesController _controller;
        readonly IWpfTextView _view;
        readonly ITextBuffer _buffer;
        readonly IAdornmentLayer _layer;
        readonly AstProvider _astProvider;
        /// <summary>
        /// Guarded by locking the list itself, together with _valuesTextSnapshot; readers copy both
        /// under the same lock.
        /// </summary>
        readonly List<InlineValuesResolver.InlineValue> _values = new List<InlineValuesResolver.InlineValue>();
        /// <summary>
        /// Adornments keyed by the start position of their view line as a string. An entry leaves
        /// when the layer removes its adornment.
        /// </summary>
        readonly ConcurrentDictionary<object, DebugInlineAdornment> _elements = new ConcurrentDictionary<object, DebugInlineAdornment>();
        /// <summary>
        /// Set to 1 on a debugger context change and taken by the next refresh, which then clears
        /// each reused adornment before adding the new expressions.
        /// </summary>
        int _valuesDirty; // values were updated
        ITextSnapshot _valuesTextSnapshot; // values were computed for this snapshot

        public DebugInlinesViewController(DebugInlinesController controller, IWpfTextView view)
        {
            _controller = controller ?? throw new System.ArgumentNullException(nameof(controller));
            _view = view ?? throw new System.ArgumentNullException(nameof(view));
            _buffer = _view.GetPhpBuffer();

            // A view without a PHP buffer gets no layer, AST provider or handlers, so the instance
            // does nothing.
            if (_buffer != null)
            {
                _layer = view.GetAdornmentLayer(DebugInlinesController.AdornmentLayerName);
                _astProvider = AstProvider.GetProvider(_buffer);
                _astProvider.AstChanged += _astProvider_AstChanged;
                _controller.OnContextChanged += Controller_OnContextChanged;

                _view.Closed += TextView_Closed;
                _view.LayoutChanged += TextView_LayoutChanged;

                UpdateInlines();
            }
        }

        void _astProvider_AstChanged(object sender, System.EventArgs e)
        {
            UpdateInlines();
        }

        private void UpdateInlines()
        {
            lock (_values)
            {
                // Clearing first means that a refresh sees no values when resolution is skipped,
                // for example after leaving break mode, so every adornment is removed.
                _valuesTextSnapshot = null;
                _values.Clear();
            }

            if (_controller.IsInBreakMode && _controller.CurrentLine > 0 && _controller.IsEnabled)
            {
                var ast = _astProvider.Ast;
                // Resolution runs outside the lock, and the results are swapped in afterwards
                // together with the snapshot of the AST they refer to.
                var resolved = new List<InlineValuesResolver.InlineValue>(_controller.ResolveInlineValues(_view, ast));
                var resolvedSnapshot = ast.GetTextSnapshot();
                lock (_values)
                {
                    _values.Clear();
                    _values.AddRange(resolved);
                    _valuesTextSnapshot = resolvedSnapshot;
                }
            }

            RefreshVisuals(); // visualize
        }

        void RefreshVisualsInternal()
        {
            HashSet<UIElement> usedAdornments = null;
            var bufferGraph = _view.BufferGraph;

            ITextSnapshot valuesTextSnapshot;
            InlineValuesResolver.InlineValue[] values;
            lock (_values)
            {
                valuesTextSnapshot = _valuesTextSnapshot;
                values = _values.ToArray();
            }
            var changes = Interlocked.Exchange(ref _valuesDirty, 0);

            // render adornments
            if (valuesTextSnapshot != null)
            {
                var textSnapshot = valuesTextSnapshot.TextBuffer.CurrentSnapshot;

                for (int i = 0; i < values.Length; i++)
                {
                    var value = values[i];
                    // Tracks the value's span end from the snapshot the values were resolved on to
                    // the buffer's current snapshot, then maps it up through the buffer graph to
                    // the view's own buffer.
                    var spanEndPosition = new SnapshotPoint(/*snapshot:*/textSnapshot, value.Span.End.TrackPosition(valuesTextSnapshot.Version, textSnapshot.Version, PointTrackingMode.Positive));
                    if (bufferGraph.MapUpToBuffer(spanEndPosition, PointTrackingMode.Positive, PositionAffinity.Predecessor, _view.TextBuffer) is SnapshotPoint point && point.Snapshot != null)
                    {
                        // check if on screen
                        if (_view.TryGetTextViewLineContainingBufferPosition(point, out var viewLine))
                        {
                            usedAdornments = usedAdornments ?? new HashSet<UIElement>();

                            // Several values on one line share the adornment keyed by that line's
                            // start, so they appear joined, for example "a = 1, b = 2".
                            var lineStartPosition = viewLine.Start.Position.ToString();
                            if (!_elements.TryGetValue(lineStartPosition, out var adorn))
                            {
                                // Create an instance of the Adornment
                                adorn = new DebugInlineAdornment(_controller, _view);
                                // Placed at the top of the line's text and left at its text width,
                                // just after the last character.
                                Canvas.SetTop(adorn, viewLine.TextTop);
                                Canvas.SetLeft(adorn, viewLine.TextWidth);

                                // The removal callback drops the dictionary entry when the layer
                                // discards the adornment. If the layer refuses the adornment, the
                                // value is skipped.
                                if (_layer.AddAdornment(
                                    AdornmentPositioningBehavior.TextRelative,
                                    new SnapshotSpan?(viewLine.Extent),
                                    lineStartPosition,
                                    adorn,
                                    (_tag, _element) => { _elements.TryRemove(_tag ?? typeof(DebugInlineAdornment), out var _); })) // remove from dictionary when no longer used in the layer
                                {
                                    _elements[lineStartPosition] = adorn;
                                }
                                else
                                {
                                    continue;
                                }
                            }

                            // Add returns true only the first time an adornment is met in this
                            // pass. After a context change, its old expressions are therefore
                            // cleared once before this pass's values go in; otherwise
                            // AddExpression ignores names already shown.
                            if (usedAdornments.Add(adorn) && changes != 0)
                            {
                                adorn.ClearExpressions();
                            }

                            adorn.AddExpression(value.Identifier, value.Expression);
                        }
                    }
                }
            }

            // remove unused adornments
            _layer.RemoveMatchingAdornments(x => usedAdornments == null || !usedAdornments.Contains(x.Adornment));
        }

        void RefreshVisuals()
        {
            // Skips the UI dispatch when there are no values to draw and no adornments left to
            // remove.
            if (_values.Count == 0 && _elements.Count == 0)
            {
                return;
            }

            TrackHelpers.TrackFeature(KnownPhpFeatures.DebugInlines);

            ShellUtils.GetUIThread().InvokeAsync(new System.Action(RefreshVisualsInternal));
        }

        void TextView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // Refreshes on layout only while resolved values exist, so adornments the layer
            // dropped for re-laid lines are created and positioned again.
            if (_valuesTextSnapshot != null)
                RefreshVisuals();
        }

        void TextView_Closed(object sender, System.EventArgs e)
        {
            // Detaches the handlers attached in the constructor.
            _astProvider.AstChanged -= _astProvider_AstChanged;
            _controller.OnContextChanged -= Controller_OnContextChanged;

            _view.Closed -= TextView_Closed;
            _view.LayoutChanged -= TextView_LayoutChanged;
        }

        private void Controller_OnContextChanged(object sender, System.EventArgs e)
        {
            // Marks values as changed before rebuilding, so the refresh replaces expressions on
            // reused adornments instead of adding to them.
            Interlocked.Exchange(ref _valuesDirty, 1);
            UpdateInlines();
        }
    }
}
