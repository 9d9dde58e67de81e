/*
 * Hosts a second editor beside a Twig editor that shows either PHP compiled from the Twig template
 * or a designer rendering of it, chosen by ShowSplitView in the advanced options. The constructor
 * finds the Twig buffer in the view's buffer graph, creates an empty GeneratedPhp buffer with its
 * own view, registers the margin in both buffers' property bags and subscribes to the Twig AST
 * provider's AstChanged event. Each AstChanged, and each set of Enable, rebuilds the whole
 * generated buffer and replaces the span mapping that relates it to the Twig source. A grid
 * splitter sets a width ratio that later size changes reapply, and Dispose undoes the subscription
 * and the registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text;
using Renvilia.VisualStudio.Twig.Code;
using System.Windows;
using Renvilia.VisualStudio.Twig.Editor;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Renvilia.Twig.Parser.Compiler;
using Renvilia.VisualStudio.Shell;
using System.Windows.Controls.Primitives;
using System.IO;
using Renvilia.VisualStudio.Twig.Analysis;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Utilities;
using Renvilia.Twig.Parser;
using Span = Microsoft.VisualStudio.Text.Span;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    /// <summary>
    /// Adds a Html Block SplitView
    /// </summary>
    public class TwigSplitViewMargin : DockPanel, ITwigSplitViewMargin, IWpfTextViewMargin, ITextViewMargin, IDisposable
    {
        /// <summary>
        /// Function name that TryGetExtends compares against the single call in a template body
        /// before it reads a parent name from DisplayParent.
        /// </summary>
        private static readonly QualifiedName _displayName = new QualifiedName(new Name("display"));
        readonly ITextDocument _document;
        readonly ITextView _textView;
        /// <summary>
        /// Source of the AST: the first Twigx buffer in the origin view's buffer graph.
        /// </summary>
        readonly ITextBuffer _twigBuffer;
        /// <summary>
        /// Generated buffer shown in the split view; SetBuffer replaces its whole text on every
        /// refresh.
        /// </summary>
        readonly ITextBuffer _buffer;
        readonly IWpfTextView _view;
        readonly IProject _project;
        private Grid _grid;
        private GridSplitter _splitter;
        /// <summary>
        /// Captured once here; Ast_AstChanged reads ShowSplitView from this object on every
        /// refresh.
        /// </summary>
        private TwigAdvancedOptions _options;

        /// <summary>
        /// Replaced on each refresh; it is empty after errors are shown and when a parent template
        /// is rendered for a child.
        /// </summary>
        public TwigSpanMapping Mapping => _mapping;

        public ITextView OriginView => _textView;
        public ITextBuffer OriginBuffer => _twigBuffer;

        public IWpfTextViewHost ViewHost { get; private set; }

        public const string MarginName = "Twig Split View";

        const double _minWidth = 150;

        /// <summary>
        /// Index of the grid column hosting the split view
        /// </summary>
        const int SplitViewIndex = 2;

        /// <summary>
        /// Initializes a new instance of the <see cref="TwigSplitViewMargin"/> class for a specific <see cref="IWpfTextView"/>.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="textBufferFactoryService"></param>
        public TwigSplitViewMargin(IWpfTextViewMargin marginContainer, IWpfTextViewHost viewHost, ITextDocument document, ITextBufferFactoryService textBufferFactoryService, ITextEditorFactoryService textEditorFactoryService, ITextDocumentFactoryService textDocumentFactoryService, IContentTypeRegistryService contentTypeRegistryService, IEditorOptionsFactoryService editorOptionsFactory, IProjectManagerService projectManagerService)
        {
            _viewHost = viewHost;
            _marginContainer = marginContainer;
            _textView = _viewHost.TextView;
            _document = document;

            _project = projectManagerService.TryGetProjectFromObject(_textView);

            // Falls back to default options when the package has none, so _options is never null
            // after this line.
            _options = TwigPackage.AdvancedOptions ?? new TwigAdvancedOptions();

            //Creates the Twig Hidden Document
            string code = string.Empty;

            var twigBuffers = _textView.BufferGraph.GetTextBuffers(b => b.ContentType.IsOfType("Twigx"));
            // First throws InvalidOperationException when the graph holds no Twigx buffer; when
            // there are several, only the first returned is used.
            _twigBuffer = twigBuffers.First();
            _buffer = textBufferFactoryService.CreateTextBuffer(code, contentTypeRegistryService.GetContentType("GeneratedPhp"));

            //Supports Intellisense
            _buffer.Properties.AddProperty(typeof(TwigSplitViewMargin), this);
            _buffer.Properties.AddProperty(typeof(IProject), _project);
            // The generated buffer gets its own text document whose path is the Twig path plus a
            // suffix, e.g. page.twig becomes page.twig.generated.php.
            _buffer.Properties[typeof(ITextDocument)] = textDocumentFactoryService.CreateTextDocument(_buffer,document.FilePath + ".generated.php");

            //Supports Intellisense; another view of the same document may have registered already
            _twigBuffer.Properties[typeof(TwigSplitViewMargin)] = this;

            //Creates the textview
            _view = textEditorFactoryService.CreateTextView(_buffer, textEditorFactoryService.DefaultRoles);
            // Creates the host without giving it focus; CreateRightMarginControls places its
            // control in grid column 2.
            this.ViewHost = textEditorFactoryService.CreateTextViewHost(_view, false);


            //listen to ast changes
            var provider = Renvilia.VisualStudio.Twig.Code.TwigAstProvider.GetProvider(_twigBuffer);
            // Dispose removes this subscription, so the provider does not keep the margin alive.
            provider.AstChanged += Ast_AstChanged;

            var opt = _view.Options;
            opt.SetOptionValue(DefaultTextViewOptions.IsViewportLeftClippedId, true);
            opt.SetOptionValue(DefaultTextViewHostOptions.ZoomControlId, false);
            opt.SetOptionValue(DefaultTextViewHostOptions.SuggestionMarginId, false);
            opt.SetOptionValue(DefaultTextViewHostOptions.GlyphMarginId, false);

            // Create the Control UI
            this.CreateRightMarginControls();
        }

        /// <summary>
        /// Matches only one shape: a body of exactly one expression statement calling display with
        /// IsMemberOf set, and a DisplayParent of exactly one jump statement whose expression is a
        /// string literal; that literal becomes the name. Any other shape yields an empty name and
        /// false.
        /// </summary>
        private bool TryGetExtends(TwigTemplate template, out string name)
        {
            if (template.Body.Statements.Length == 1)
            {
                if (template.Body.Statements[0] is ExpressionStmt expression && expression.Expression is DirectFcnCall call)
                {
                    if (call.FullName.Name.HasValue)
                    {
                        if (call.FullName.Name.QualifiedName == _displayName && call.IsMemberOf != null && template.DisplayParent.Statements.Length == 1)
                        {
                            if (template.DisplayParent.Statements[0] is JumpStmt stmt)
                            {
                                if (stmt.Expression is StringLiteral lit)
                                {
                                    name = lit.Value;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            name = string.Empty;
            return false;
        }

        private static bool TryResolveTemplate(TwigFilesContainer twigfiles, string name, out TwigTemplate template)
        {
            // The out value is the resolved template, or null when ResolveTemplate finds none, and
            // the result reports which.
            return (template = twigfiles.ResolveTemplate(name)) != null;
        }

        /// <summary>
        /// Writes one line per error, each followed by the template's file path, into the generated
        /// buffer in place of any code.
        /// </summary>
        void ShowErrors(TwigTemplate template)
        {
            StringBuilder builder = new StringBuilder();

            foreach (Renvilia.Twig.Parser.Errors.TwigErrorInstance error in template.Errors)
            {
                builder.AppendLine($"{error} in file {template.FilePath}");
            }

            // An empty mapping, so no span of the error text maps back into the Twig source.
            _mapping = new TwigSpanMapping();

            SetBuffer(builder.ToString());
        }

        private void SetBuffer(string newtext)
        {
            // Has to be executed on main ui thread
            ShellUtils.GetUIThread().Invoke((Action)(() => _buffer.Replace(new Span(0, _buffer.CurrentSnapshot.Length), newtext)));
        }

        /// <summary>
        /// Replaces the content of the hidden buffer based on the twig buffer
        /// </summary>
        private void Ast_AstChanged(object sender, EventArgs e)
        {
            var provider = Renvilia.VisualStudio.Twig.Code.TwigAstProvider.GetProvider(_twigBuffer);
            // Errors take precedence over every display mode, including the one that clears the
            // preview.
            if (provider.Template.Errors.Length > 0)
            {
                ShowErrors(provider.Template);
                return;
            }

            if (_options.ShowSplitView == SplitViewDisplay.PHPCode)
            {
                // Read from the generated view before its text is replaced, so the same region can
                // be scrolled back into view afterwards.
                Span visibleArea = Span.FromBounds(_view.TextViewLines.FirstVisibleLine.Start, _view.TextViewLines.LastVisibleLine.End);

                if (provider.Template is TwigTemplate template)
                {
                    var compiler = new TwigCompiler();
                    // _lines is refreshed from the current Twig text inside the same call; the
                    // compiler also gets an empty LineBlock list.
                    string code = compiler.Compile(template, _lines = LineBreaks.Create(_twigBuffer.CurrentSnapshot.GetText()), new List<CompliantTwigLexer.LineBlock>());

                    _mapping = compiler.SpanMapping;
                    SetBuffer(code);

                    // Clamps the old visible range to the new text: 200..900 against a new length
                    // of 500 gives 200..500; when there is no overlap nothing is scrolled.
                    var intersection = visibleArea.Intersection(new Span(0, _buffer.CurrentSnapshot.Length));

                    if (intersection.HasValue)
                    {
                        ShellUtils.GetUIThread().Invoke((Action)(() => _view.ViewScroller.EnsureSpanVisible(new SnapshotSpan(_buffer.CurrentSnapshot, intersection.Value))));
                    }
                }
            }
            else if (_options.ShowSplitView == SplitViewDisplay.Designer)
            {
                // When no container is returned, or the AST is not a TwigTemplate, the generated
                // buffer keeps its previous text.
                var container = TwigFilesContainer.GetOrCreate(_project);

                if (container != null && provider.Template is TwigTemplate template)
                {
                    if (TryGetExtends(template, out string name))
                    {
                        if (TryResolveTemplate(container, name, out TwigTemplate parent))
                        {
                            // Errors in the parent are shown instead of a design, in the same form
                            // as the child's own errors.
                            if (parent.Errors.Length > 0)
                            {
                                ShowErrors(parent);
                                return;
                            }

                            // The parent is rendered with the child's blocks, and the empty
                            // mapping passed here replaces the visitor's, so nothing maps back
                            // into the child buffer.
                            ShowTemplateDesign(parent, container, template.Blocks, new TwigSpanMapping());

                            return;
                        }
                    }

                    // Reached when the template does not match the display shape or its parent
                    // cannot be resolved; the template itself is then rendered with the visitor's
                    // mapping.
                    ShowTemplateDesign(template, container, null, null);
                }
            }
            // No preview shown
            else
            {
                // Any other ShowSplitView value empties the generated buffer.
                SetBuffer(string.Empty);
            }
        }

        void ShowTemplateDesign(TwigTemplate template, TwigFilesContainer twigfiles, List<MethodDecl> blocks, TwigSpanMapping mapping)
        {
            // The visitor walks the template body, producing the design code and its own mapping;
            // blocks is null when no child overrides them.
            var visitor = new TwigDesignerVisitor(template, twigfiles, blocks);
            visitor.VisitElement(template.Body);

            // A non-null mapping argument wins over the visitor's mapping.
            _mapping = mapping ?? visitor.Mapping;

            SetBuffer(visitor.Code);
        }

        #region IWpfTextViewMargin Members

        /// <summary>
        /// Gets whether or not this margin is enabled.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the size of this margin.
        /// </summary>
        public double MarginSize => 500;

        /// <summary>
        /// Gets <see cref="FrameworkElement"/> that implements the visual representation of this margin.
        /// </summary>
        /// <exception cref="ObjectDisposedException">The margin is disposed.</exception>
        public FrameworkElement VisualElement
        {
            get { return this; }
        }

        #endregion

        #region ITextViewMargin Members

        /// <summary>
        /// Gets a margin that corresponds to <paramref name="marginName"/>.
        /// </summary>
        /// <returns>The named margin, or null if the name is not this margin's.</returns>
        /// <param name="marginName">
        /// The name of the margin to return.
        /// </param>
        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            // The comparison ignores case, so "twig split view" also returns this margin.
            return string.Equals(marginName, MarginName, StringComparison.OrdinalIgnoreCase) ? this : null;
        }

        private double RatioWidth
        {
            // Scales the origin viewport plus this margin's width by the stored ratio, e.g. (600 +
            // 400) * 0.5 = 500 pixels for the split column.
            get => (this._textView.ViewportWidth + this.ActualWidth) * _ration;
        }

        void SetDefaultWidth()
        {
        }

        /// <summary>
        /// Creates the view of the right floating control
        /// </summary>
        void CreateRightMarginControls()
        {
            _grid = new Grid();
            // Column 0 starts with zero star width, column 1 is the 5-pixel splitter and column 2
            // takes the remaining star space for the generated view.
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Pixel) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _grid.RowDefinitions.Add(new RowDefinition());

            this.Children.Add(_grid);

            // This is the generated view's host; the SizeChanged handler below is attached to the
            // origin editor's host instead.
            _grid.Children.Add(this.ViewHost.HostControl);
            Grid.SetColumn(this.ViewHost.HostControl, 2);
            Grid.SetRow(this.ViewHost.HostControl, 0);

            // Create splitter
            _splitter = new GridSplitter();
            _splitter.Width = 5;
            _splitter.ResizeDirection = GridResizeDirection.Columns;
            _splitter.VerticalAlignment = VerticalAlignment.Stretch;
            _splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            _splitter.DragCompleted += new DragCompletedEventHandler(RightDragCompleted);
            _grid.Children.Add(_splitter);
            Grid.SetColumn(_splitter, 1);
            Grid.SetRow(_splitter, 0);

            // Resizing the origin editor reapplies the ratio to the split column.
            _viewHost.HostControl.SizeChanged += VisualElement_SizeChanged;
        }

        private double _ration = 0.5d;


        /// <summary>
        /// Hosts the interplay of the two views
        /// </summary>
        private TwigSpanMapping _mapping;
        private LineBreaks _lines;
        private IWpfTextViewMargin _marginContainer;
        private IWpfTextViewHost _viewHost;

        /// <summary>
        /// As the gid and the docked panel get resized we need to resert the column widths to the correct size
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VisualElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skipped while the splitter is being dragged so the width the user is dragging to is
            // not overwritten.
            if (!this._splitter.IsDragging)
            {
                // Size for the view should change
                this._grid.ColumnDefinitions[SplitViewIndex].Width = new GridLength(RatioWidth, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// After the drag is completed using the splitter we need to calcuate the new width ratio
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RightDragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Stores the split column's share of viewport plus split width, e.g. 300 / (700 + 300)
            // = 0.3, which RatioWidth then reuses.
            this._ration = this._grid.ColumnDefinitions[SplitViewIndex].Width.Value / (this._textView.ViewportWidth + this._grid.ColumnDefinitions[SplitViewIndex].Width.Value);
        }

        /// <summary>
        /// Gets or sets whether the split view is shown
        /// </summary>
        public bool Enable
        {
            // The panel counts as enabled while it is visible.
            get => this.Visibility == Visibility.Visible;
            // Also recomputes the split column width from the ratio in both directions.
            set
            {
                if (value)
                {
                    var gridWidth = this.Width;
                }
                this._grid.ColumnDefinitions[SplitViewIndex].Width = new GridLength(RatioWidth, GridUnitType.Pixel);
                // Hidden keeps the margin's layout space, unlike Collapsed.
                this.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                // Refreshes the generated buffer at once for the current display mode instead of
                // waiting for the next AST change.
                Ast_AstChanged(this, EventArgs.Empty);
            }
        }

        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            // Unsubscribing lets the AST provider release the margin.
            Renvilia.VisualStudio.Twig.Code.TwigAstProvider.GetProvider(_twigBuffer).AstChanged -= Ast_AstChanged;
            // Removes the registration only when it still points to this margin, since another
            // view of the same document may have replaced it.
            if (_twigBuffer.Properties.TryGetProperty(typeof(TwigSplitViewMargin), out object margin) && margin == this)
                _twigBuffer.Properties.RemoveProperty(typeof(TwigSplitViewMargin));
            ViewHost.Close();
        }
        #endregion
    }
}
