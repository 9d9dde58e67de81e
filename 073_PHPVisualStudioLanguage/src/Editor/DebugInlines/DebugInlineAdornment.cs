/*
 * Shows one italic text block after a source line during debugging, listing results such as "a =
 * 1, b = 2". Expressions are collected by name. Each change schedules an evaluation pass on the
 * dispatcher, which asks DebugInlinesController for each value in turn and writes the joined text
 * once all have returned.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;

namespace PHP.VisualStudio.Language.Editor.DebugInlines
{
    class DebugInlineAdornment : StackPanel
    {
        readonly DebugInlinesController _controller;
        readonly TextBlock _text;
        readonly ConcurrentDictionary<string, string> _expressions = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Update sets this to 1 and the first queued pass takes it back to 0. Several Update calls
        /// made before the dispatcher runs therefore produce one evaluation, and the later queued
        /// passes find 0 and do nothing.
        /// </summary>
        int _dirty = 0;
        /// <summary>
        /// Incremented by every Update call; an evaluation pass only writes its text if no newer
        /// Update happened while it was awaiting results.
        /// </summary>
        int _generation = 0;
        /// <summary>
        /// Passed to each evaluation as its time limit.
        /// </summary>
        public TimeSpan EvaluateTimeOut = TimeSpan.FromSeconds(3);

        public DebugInlineAdornment(DebugInlinesController controller, IWpfTextView view)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            Orientation = Orientation.Horizontal;

            // Styles the text like the "excluded code" classification of plain text, then forces
            // italics and the view's line height.
            var format = EditorParts.ClassificationFormatMapService.GetClassificationFormatMap("text")
                .GetTextProperties(EditorParts.ClassificationTypeRegistryService.GetClassificationType("excluded code"));

            this.Margin = new Thickness(42, 0, 0, 0);
            this.Children.Add(_text = new TextBlock()
            {
                Text = string.Empty,
                FontSize = format.FontRenderingEmSize,
                FontFamily = format.Typeface.FontFamily,
                Foreground = format.ForegroundBrush,
                Background = view.Background,
                FontStyle = FontStyles.Italic,
                Height = view.LineHeight,
            });
        }

        public void AddExpression(string name, string expr)
        {
            // Keyed by name, or by the expression when name is null. A key that is already present
            // is ignored and triggers no refresh.
            if (_expressions.TryAdd(name ?? expr, expr))
            {
                Update();
            }
        }

        public void ClearExpressions()
        {
            // Clearing an already empty set causes no evaluation pass.
            if (_expressions.Count != 0)
            {
                _expressions.Clear();
                Update();
            }
        }

        public void Update()
        {
            Interlocked.Increment(ref _generation);
            Interlocked.Exchange(ref _dirty, 1);
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                if (Interlocked.Exchange(ref _dirty, 0) == 1)
                {
                    var generation = Volatile.Read(ref _generation);
                    var text = string.Empty;
                    foreach (var pair in _expressions)
                    {
                        var value = await _controller.EvaluateExpressionAsync(pair.Value, EvaluateTimeOut);
                        // Expressions whose evaluation returns null are left out, and no separator
                        // is added for them.
                        if (value != null)
                        {
                            if (text.Length != 0) text += ", ";
                            text += pair.Key + " = " + value;
                        }
                    }

                    if (generation != Volatile.Read(ref _generation))
                    {
                        return;
                    }

                    _text.Text = text;
                    this.UpdateLayout();
                }
            }));
        }
    }
}
