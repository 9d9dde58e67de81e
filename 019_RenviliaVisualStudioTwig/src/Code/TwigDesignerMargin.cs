/*
 * Shows a second editor beside a Twig template view, holding text generated from the template's
 * AST. The constructor takes the first buffer in the view's buffer graph with content type "Twig
 * Templates" and subscribes to that buffer's AST provider. It also creates a "GeneratedPhp" buffer
 * and a text view over it, and registers this margin in both buffers' property bags. On each AST
 * change, DesignerVisitor walks the aggregate AST to build new text and a span mapping. That text
 * replaces the generated buffer's whole content. The generated view sits in the right column of a
 * grid, behind a splitter, and its width is clamped whenever the grid or the viewport resizes.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Nodes.Project;
using Renvilia.Twig.Parser.Compiler;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// A class detailing the margin's visual definition including both size and content.
    /// </summary>
    public class TwigDesignerMargin : DockPanel, ITwigSplitViewMargin, IWpfTextViewMargin
    {
        /// <summary>
        /// Maps spans in the Twig AST to spans in the generated text. It is replaced wholesale by
        /// the visitor's mapping on every AST change, so readers should fetch it through Mapping
        /// each time rather than keep a copy.
        /// </summary>
        private TwigSpanMapping _mapping = new TwigSpanMapping();
        public TwigSpanMapping Mapping { get { return _mapping; } }

        public ITextView OriginView { get { return _textView; } }
        public ITextBuffer OriginBuffer { get { return _twigBuffer; } }

        public IWpfTextViewHost ViewHost { get; private set; }

        #region Construction

        private readonly ITextDocument _document;
        private readonly ITextView _textView;
        private readonly ITextBuffer _twigBuffer;
        private readonly ITextBuffer _buffer;
        private readonly IWpfTextView _view;
        private readonly IProject _project;

        /// <summary>
        /// Default minimum width of the generated view column. The layout code also uses it as the
        /// threshold below which the column collapses to zero.
        /// </summary>
        private const double _minWidth = 150;

        /// <summary>
        /// Creates a <see cref="TwigDesignerMargin"/> for a given <see cref="ITextView"/>. Called from <see cref="TwigDesignerMarginFactory"/>
        /// </summary>
        /// <param name="textview">The <see cref="ITextView"/> to attach the margin to.</param>
        /// <param name="document">The <see cref="ITextDocument"/> currently in the editor</param>
        /// <param name="TextBufferFactoryService">The factory service used to create the buffer of the generated code.</param>
        /// <param name="TextEditorFactoryService">The <see cref="ITextEditorFactoryService"/> used to instantiate the new <see cref="IWpfTextViewHost"/>.</param>
        /// <param name="ContentTypeRegistryService">The <see cref="IContentTypeRegistryService"/> to get the content type of the generated code from.</param>
        public TwigDesignerMargin(ITextView textview, ITextDocument document,
            ITextBufferFactoryService TextBufferFactoryService,
            ITextEditorFactoryService TextEditorFactoryService,
            IContentTypeRegistryService ContentTypeRegistryService,
            IProjectManagerService ProjectManagerService)
        {
            _textView = textview;
            _document = document;
            // Stored in the generated buffer's properties below, so code that works on that buffer
            // can find the owning project.
            _project = ProjectManagerService.TryGetProjectFromObject(textview);

            var text = string.Empty;

            var twigBuffers = _textView.BufferGraph.GetTextBuffers(b => b.ContentType.TypeName.Equals("Twig Templates"));
            if (twigBuffers.Count > 0)
            {
                _twigBuffer = twigBuffers.First();
                var twigAst = TwigAstProvider.GetProvider(_twigBuffer);
                twigAst.AstChanged += Ast_AstChanged;
                twigAst.Update();
            }
            this._buffer = TextBufferFactoryService.CreateTextBuffer(text, ContentTypeRegistryService.GetContentType("GeneratedPhp"));

            // AddProperty is safe here because the buffer was just created. The Twig buffer uses
            // the indexer instead, so a later margin on the same template overwrites the earlier
            // registration.
            this._buffer.Properties.AddProperty(typeof(ITwigSplitViewMargin), this);
            this._twigBuffer.Properties[typeof(ITwigSplitViewMargin)] = this;

            this._buffer.Properties[typeof(IProject)] = _project;

            this._view = TextEditorFactoryService.CreateTextView(_buffer);
            this.ViewHost = TextEditorFactoryService.CreateTextViewHost(_view, false);

            _textView.LayoutChanged += _textView_LayoutChanged;
            this._view.LayoutChanged += _view_LayoutChanged;

            CreateRightMarginControls();
        }

        void _textView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
        }

        void _view_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
        }

        void Ast_AstChanged(object sender, EventArgs e)
        {
            // The provider is looked up again from the Twig buffer instead of using the sender.
            // Nothing runs until a template has been parsed.
            var ast = TwigAstProvider.GetProvider(_twigBuffer);
            if (ast.Template != null)
            {
                // A new visitor each time gives an empty builder and mapping, so output from an
                // earlier parse never leaks into the new text.
                var d = new DesignerVisitor();
                d.VisitGlobalCode(ast.Template.AggregateAST);
                _mapping = d.Mapping;
                // Replaces the entire current snapshot: for example, 40 old characters become
                // whatever the visitor produced, and the mapping offsets are valid against that
                // new text.
                this._buffer.Replace(new Microsoft.VisualStudio.Text.Span(0, this._buffer.CurrentSnapshot.Length), d.Code);
            }
        }

        private void CreateRightMarginControls()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(5, GridUnitType.Pixel) });
            // Column 2 starts with zero pixel width. The fixWidth action below detects that zero
            // and assigns a real width on its first run.
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0, GridUnitType.Pixel), MinWidth = _minWidth });
            grid.RowDefinitions.Add(new RowDefinition());
            this.Children.Add(grid);

            grid.Children.Add(ViewHost.HostControl);
            Grid.SetColumn(ViewHost.HostControl, 2);
            Grid.SetRow(ViewHost.HostControl, 0);

            GridSplitter splitter = new GridSplitter();
            splitter.Width = 5;
            splitter.ResizeDirection = GridResizeDirection.Columns;
            splitter.VerticalAlignment = VerticalAlignment.Stretch;
            splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            splitter.DragCompleted += RightDragCompleted;
            grid.Children.Add(splitter);
            Grid.SetColumn(splitter, 1);
            Grid.SetRow(splitter, 0);

            // Clamps column 2 between _minWidth and the space left after reserving _minWidth. For
            // example, with a viewport of 800 and a grid of 400, maxWidth is 1050 and the initial
            // width is (1050+150+150)/2 = 675. When maxWidth falls below 150, MinWidth and
            // MaxWidth both drop to 0, which hides the column. MinWidth is restored once there is
            // room again.
            Action fixWidth = () =>
            {
                var maxWidth = _textView.ViewportWidth + grid.ActualWidth - _minWidth;
                if (maxWidth < _minWidth)
                {
                    if (grid.ColumnDefinitions[2].MinWidth != 0)
                    {
                        grid.ColumnDefinitions[2].MinWidth = 0;
                        grid.ColumnDefinitions[2].MaxWidth = 0;
                    }
                }
                else
                {
                    grid.ColumnDefinitions[2].MaxWidth = maxWidth;
                    if (grid.ColumnDefinitions[2].MinWidth == 0)
                    {
                        grid.ColumnDefinitions[2].MinWidth = _minWidth;
                    }
                }
                // Only an unset (zero) width is initialised, so a width the user chose with the
                // splitter survives later resizes, subject to the clamp.
                if (grid.ColumnDefinitions[2].Width.Value == 0)
                {
                    grid.ColumnDefinitions[2].Width = new GridLength((maxWidth + _minWidth + _minWidth) / 2, GridUnitType.Pixel);
                }
            };

            // Reruns on both grid resizes and viewport width changes, because maxWidth depends on
            // both.
            grid.SizeChanged += (e, s) => fixWidth();
            _textView.ViewportWidthChanged += (e, s) => fixWidth();
        }

        void RightDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (!double.IsNaN(ViewHost.HostControl.ActualWidth))
            {
            }
        }

        void BottomDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (!double.IsNaN(ViewHost.HostControl.ActualHeight))
            {
            }
        }

        #endregion

        #region IWpfTextViewMargin

        /// <summary>
        /// Gets a value indicating whether the margin is enabled.
        /// </summary>
        /// <remarks>
        /// The margin should always be enabled, so this property always returns true.
        /// </remarks>
        public bool Enabled
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the size of the margin.
        /// </summary>
        public double MarginSize
        {
            // A fixed size that does not follow the splitter or the grid's actual width.
            get { return 500; }
        }

        /// <summary>
        /// Gets the <see cref="FrameworkElement"/> that implements the visual representation of the margin.
        /// </summary>
        public FrameworkElement VisualElement
        {
            get { return this; }
        }
        #endregion

        #region IWpfTextViewMargin

        /// <summary>
        /// Returns this margin for any requested name.
        /// </summary>
        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            return this;
        }

        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Builds the generated text in a single pass over the AST. Before each append it records a
        /// mapping from the node's source span to an output span starting at the builder's current
        /// length.
        /// </summary>
        private class DesignerVisitor : TreeVisitor
        {
            private readonly StringBuilder _builder = new StringBuilder();
            private TwigSpanMapping _mapping = new TwigSpanMapping();
            public string Code { get { return _builder.ToString(); } }
            public TwigSpanMapping Mapping { get { return _mapping; } }

            /// <summary>
            /// Only an echo with exactly one string-literal argument emits text. For example, echo
            /// "abc" at builder length 10 maps to output span (10,3). The base call still visits
            /// the children, so nested item uses are handled too.
            /// </summary>
            public override void VisitEchoStmt(EchoStmt x)
            {
                if (x.Parameters.Length == 1 && x.Parameters[0] is StringLiteral)
                {
                    var echoValue = ((StringLiteral)x.Parameters[0]).Value;
                    _mapping.AddSpan(x.Span, new Renvilia.PHP.Text.Span(_builder.Length, echoValue.Length));
                    _builder.Append(echoValue);
                }
                base.VisitEchoStmt(x);
            }

            private static readonly char[] _newLines = { '\r', '\n' };

            /// <summary>
            /// An item use emits its string-literal index wrapped in braces, and only when it has a
            /// valid span and sits somewhere under an echo. For example, an index of title emits
            /// "{title}", a span of length 7.
            /// </summary>
            public override void VisitItemUse(ItemUse x)
            {
                if (x.Span.IsValid && x.Index is StringLiteral && HasEchoParent(x))
                {
                    var itemValue = string.Format("{{{0}}}", ((StringLiteral)x.Index).Value);
                    _mapping.AddSpan(x.Span, new Renvilia.PHP.Text.Span(_builder.Length, itemValue.Length));
                    _builder.Append(itemValue);
                }
                base.VisitItemUse(x);
            }

            /// <summary>
            /// Emits the loop body three times, each repeat separated by a newline plus the text
            /// that preceded the loop on its line. Base is not called, so the body is visited only
            /// through these three calls.
            /// </summary>
            public override void VisitForeachStmt(ForeachStmt x)
            {
                string indent = CurrentIndent();
                VisitElement(x.Body);
                _builder.Append(string.Format("\n{0}", indent));
                VisitElement(x.Body);
                _builder.Append(string.Format("\n{0}", indent));
                VisitElement(x.Body);
                _builder.Append("\n");
            }

            private bool HasEchoParent(LangElement x)
            {
                // Starts from the node's parent, so an EchoStmt passed in directly does not count
                // as its own echo parent.
                for (; x.ContainingElement != null; x = x.ContainingElement)
                {
                    if (x.ContainingElement is EchoStmt)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Returns everything after the last '\r' or '\n', not just leading whitespace. For
            /// example, "x\nfoo" gives "foo". With no newline, LastIndexOfAny returns -1 and the
            /// whole text is returned.
            /// </summary>
            private string CurrentIndent()
            {
                var text = _builder.ToString();
                var index = text.LastIndexOfAny(_newLines);
                return text.Substring(index + 1, text.Length - index - 1);
            }
        }
    }
}
