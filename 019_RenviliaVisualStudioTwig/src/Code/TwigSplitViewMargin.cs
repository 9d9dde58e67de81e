/*
 * Hosts a second editor view beside a Twig template and shows code generated from the template's
 * AST. The constructor finds the Twig buffer in the view's buffer graph, creates a separate
 * GeneratedPhp buffer with its own view host, and subscribes to the Twig AST provider. Every
 * AstChanged event, and every change of Enable, rewrites that buffer in Ast_AstChanged. Depending
 * on the ShowSplitView option, the text is PHP from TwigCompiler, output of TwigDesignerVisitor,
 * or empty, and Mapping exposes the span mapping from the last pass. The view sits in the third
 * column of a grid whose middle column is a splitter, and Dispose detaches the handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Scanners;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser;
using Renvilia.Twig.Parser.Compiler;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.BraceMatching;
using Renvilia.VisualStudio.Utilities;
using Span = Microsoft.VisualStudio.Text.Span;

namespace Renvilia.VisualStudio.Twig.Code
{
    public class TwigSplitViewMargin : DockPanel, ITwigSplitViewMargin
    {
        /// <summary>
        /// Replaced on every compile or designer pass. It is null until the first pass runs and is
        /// left unchanged when a pass is skipped.
        /// </summary>
        public TwigSpanMapping Mapping { get { return _mapping; } }

        public ITextView OriginView
        {
            get
            {
                return _textView;
            }
        }

        public ITextBuffer OriginBuffer
        {
            get
            {
                return _twigBuffer;
            }
        }

        public IWpfTextViewHost ViewHost{ get; private set; }

        public const string MarginName = "Twig Split View";

        public bool Enable
        {
            get
            {
                // The margin counts as shown exactly when the generated view's column has a
                // non-zero width.
                return _grid.ColumnDefinitions[2].Width.Value != 0;
            }
            set
            {
                // The shown width is the mean of the main viewport and the grid width. For
                // example, a viewport of 800 and a grid of 200 give 500 pixels.
                var newWidth = value ? (_textView.ViewportWidth + _grid.ActualWidth) / 2 : 0;
                _grid.ColumnDefinitions[2].Width = new GridLength(newWidth, GridUnitType.Pixel);
                Visibility = value ? Visibility.Visible : Visibility.Hidden;
                // Regenerates the generated buffer right away rather than waiting for the next AST
                // change.
                Ast_AstChanged(this, new EventArgs());
            }
        }

        readonly ITextDocument _document;

        readonly ITextView _textView;

        readonly ITextBuffer _twigBuffer;
        readonly ITextBuffer _buffer;
        readonly IWpfTextView _view;
        readonly IProject _project;
        Grid _grid;
        TwigAdvancedOptions _options;

        const double _minWidth = 150;


        /// <summary>
        /// Name of the call that TryGetExtends looks for in a template body.
        /// </summary>
        static readonly QualifiedName _displayName = new QualifiedName(new Name("display"));

        TwigSpanMapping _mapping;
        LineBreaks _lines;

        public TwigSplitViewMargin(ITextView textview, ITextDocument document, ITextBufferFactoryService textBufferFactoryService, ITextEditorFactoryService textEditorFactoryService, IContentTypeRegistryService contentTypeRegistryService, IEditorOptionsFactoryService editorOptionsFactory, IProjectManagerService projectManagerService)
        {
            _textView = textview;

            _document = document;

            // Stored on the generated buffer below, so code working on that buffer can reach the
            // project.
            _project = projectManagerService.TryGetProjectFromObject(textview);

            var html = string.Empty;

            // Only buffers of the Twig Templates content type are taken. The rest of the
            // constructor uses the first of them, so it relies on one being present.
            var twigBuffers = _textView.BufferGraph.GetTextBuffers((b) => { return b.ContentType.TypeName.Equals("Twig Templates"); });

            if (twigBuffers.Count > 0)
            {
                _twigBuffer = twigBuffers.First();

                var provider = TwigAstProvider.GetProvider(_twigBuffer);
                provider.Update();
                // Subscribing after Update means the AST built by this call does not raise
                // AstChanged into this margin before it is fully constructed.
                provider.AstChanged += Ast_AstChanged;
            }

            // Generated code lives in a separate buffer of the GeneratedPhp content type that
            // starts empty, so the Twig document itself is never edited.
            _buffer = textBufferFactoryService.CreateTextBuffer(html, contentTypeRegistryService.GetContentType("GeneratedPhp"));
            // The margin is registered on both buffers, so components holding either one can find
            // it through the property bag.
            _buffer.Properties.AddProperty(typeof(TwigSplitViewMargin), this);
            _buffer.Properties.AddProperty(typeof(IProject), _project);
            _twigBuffer.Properties.AddProperty(typeof(TwigSplitViewMargin), this);

            _view = textEditorFactoryService.CreateTextView(_buffer, textEditorFactoryService.DefaultRoles);

            // Created without taking focus, so the caret stays in the Twig editor.
            ViewHost = textEditorFactoryService.CreateTextViewHost(_view, false);

            _textView.LayoutChanged += _textView_LayoutChanged;
            _view.LayoutChanged += _view_LayoutChanged;

            var viewOptions = _view.Options;
            // Left clipping plus no zoom, suggestion or glyph margins keep the generated view
            // narrow and plain.
            viewOptions.SetOptionValue(DefaultTextViewOptions.IsViewportLeftClippedId, true);
            viewOptions.SetOptionValue(DefaultTextViewHostOptions.ZoomControlId, false);
            viewOptions.SetOptionValue(DefaultTextViewHostOptions.SuggestionMarginId, false);
            viewOptions.SetOptionValue(DefaultTextViewHostOptions.GlyphMarginId, false);

            // Falls back to default options when TwigPackage.AdvancedOptions is null.
            _options = TwigPackage.AdvancedOptions ?? new TwigAdvancedOptions();

            // Must run after ViewHost exists, since the grid places its host control.
            CreateRightMarginControls();
        }

        void _textView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
        }

        void _view_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
        }

        bool TryGetExtends(TwigTemplate template, out string name)
        {
            // Recognizes a child template: a body with one expression statement calling a member
            // named display, and a DisplayParent with one JumpStmt whose expression is a string
            // literal, taken as the parent template's name.
            var statements = template.Body.Statements;
            if (statements.Length == 1)
            {
                var statement = statements[0] as ExpressionStmt;
                if (statement != null)
                {
                    var call = statement.Expression as DirectFcnCall;
                    if (call != null)
                    {
                        if (call.FullName.Name.HasValue)
                        {
                            if (call.FullName.Name.QualifiedName == _displayName && call.IsMemberOf != null)
                            {
                                if (template.DisplayParent.Statements.Length == 1)
                                {
                                    var jump = template.DisplayParent.Statements[0] as JumpStmt;
                                    if (jump != null)
                                    {
                                        var str = jump.Expression as StringLiteral;
                                        if (str != null)
                                        {
                                            name = (string)str.Value;
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Any other shape reports no parent and an empty name.
            name = string.Empty;
            return false;
        }

        static bool TryResolveTemplate(TwigFilesObserver observer, string name, out TwigTemplate template)
        {
            // Assigns the out value even on failure, so template is null when false is returned.
            return (template = observer.ResolveTemplate(name)) != null;
        }

        void Ast_AstChanged(object sender, EventArgs e)
        {
            if (_options.ShowSplitView == SplitViewDisplay.Compiled)
            {
                // The visible range is taken before the buffer is replaced, so the view can be
                // scrolled back to the same offsets afterwards.
                var span = Span.FromBounds(_view.TextViewLines.FirstVisibleLine.Start, _view.TextViewLines.LastVisibleLine.End);

                var provider = TwigAstProvider.GetProvider(_twigBuffer);

                if (provider.Template != null)
                {
                    var compiler = new TwigCompiler();
                    // Line breaks of the Twig text are kept in _lines, and no line blocks are
                    // passed to the compiler.
                    var compiled = compiler.Compile(provider.Template, _lines = LineBreaks.Create(_twigBuffer.CurrentSnapshot.GetText()), new List<CompliantTwigLexer.LineBlock>());
                    _mapping = compiler.SpanMapping;

                    _buffer.Replace(new Span(0, _buffer.CurrentSnapshot.Length), compiled);

                    // The old visible range is clipped to the new length. For example, 100 to 400
                    // against 250 characters gives 100 to 250, and if nothing overlaps, no
                    // scrolling happens.
                    var intersect = span.Intersection(new Span(0, _buffer.CurrentSnapshot.Length));
                    if (intersect.HasValue)
                    {
                        _view.ViewScroller.EnsureSpanVisible(new SnapshotSpan(_buffer.CurrentSnapshot, intersect.Value));
                    }
                }
            }
            else if (_options.ShowSplitView == SplitViewDisplay.Designer)
            {
                var provider = TwigAstProvider.GetProvider(_twigBuffer);

                // Without an observer for the project, or without a parsed template, the buffer
                // keeps its previous text.
                var observer = TwigFilesObserver.GetObserver(_project);

                if (provider.Template != null && observer != null)
                {
                    TwigDesignerVisitor visitor = null;

                    string name;
                    TwigTemplate template;
                    // The parent is looked up only when the template has the extends shape. An
                    // unresolved parent falls back to rendering the template itself.
                    if (TryGetExtends(provider.Template, out name) && TryResolveTemplate(observer, name, out template))
                    {
                        /*
                         * extends {% template.twig %}
                         * 
                         * {% block vehicle %}
                         *    {% block wheels %}
                         *      Four wheel
                         *    {% endblock %}
                         * {% endblock vehicle %}
                         *
                         * {% block wheels %}
                         *  Overridden wheels
                         * 
                         *  {% block wheel %}
                         *  {% endblock %}
                         * {% endblock %}
                         * 
                         * {% block fuel %}
                         *  Say no to fuel!
                         * {% endblock %}
                         */
                        visitor = new TwigDesignerVisitor(template, observer, provider.Template.Blocks);
                        visitor.VisitElement(template.Body); // visited base template if it has a body

                        // Since the visitor walked the parent's body here, an empty mapping is
                        // used instead of the visitor's.
                        _mapping = new TwigSpanMapping();
                    }
                    else
                    {
                        // With null blocks the template is rendered on its own, and the visitor's
                        // mapping is kept.
                        visitor = new TwigDesignerVisitor(provider.Template, observer, null);
                        visitor.VisitElement(provider.Template.Body);

                        _mapping = visitor.Mapping;
                    }

                    _buffer.Replace(new Span(0, _buffer.CurrentSnapshot.Length), visitor.Code);
                }
            }
            else
            {
                // Any other display setting empties the generated buffer.
                _buffer.Replace(new Span(0, _buffer.CurrentSnapshot.Length), string.Empty);
            }
        }

        #region IWpfTextViewMargin Members

        public bool Enabled { get { return true; } }

        /// <summary>
        /// Reports a fixed 500 regardless of the grid's current column widths.
        /// </summary>
        public double MarginSize { get { return 500; } }

        public FrameworkElement VisualElement
        {
            get
            {
                return this;
            }
        }

        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            // Answers only to MarginName, compared ignoring case.
            return string.Equals(marginName, MarginName, StringComparison.OrdinalIgnoreCase) ? this : null;
        }

        #endregion

        void SetDefaultWidth()
        {
        }

        void CreateRightMarginControls()
        {
            _grid = new Grid();

            // Column 0 has zero star weight and column 1 holds the 5-pixel splitter. Column 2
            // holds the generated view and starts at zero width until Enable or FixWidth sizes it.
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Pixel) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Pixel) });

            _grid.RowDefinitions.Add(new RowDefinition());

            Children.Add(_grid);

            _grid.Children.Add(ViewHost.HostControl);
            Grid.SetColumn(ViewHost.HostControl, 2);
            Grid.SetRow(ViewHost.HostControl, 0);

            var spliter = new GridSplitter();
            spliter.Width = 5;
            spliter.ResizeDirection = GridResizeDirection.Columns;
            spliter.VerticalAlignment = VerticalAlignment.Stretch;
            spliter.HorizontalAlignment = HorizontalAlignment.Stretch;

            spliter.DragCompleted += RightDragCompleted;

            _grid.Children.Add(spliter);
            Grid.SetColumn(spliter, 1);
            Grid.SetRow(spliter, 0);
            // Sizing is deferred to the first viewport width change, when ViewportWidth is known.
            _textView.ViewportWidthChanged += FixWidth;

        }

        void FixWidth(object sender, EventArgs e)
        {
            // Uses the same half-width formula as Enable. The handler then removes itself, so only
            // the first width change sets the column.
            _grid.ColumnDefinitions[2].Width = new GridLength((_textView.ViewportWidth + _grid.ActualWidth) / 2, GridUnitType.Pixel);

            _textView.ViewportWidthChanged -= FixWidth;
        }

        void RightDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (double.IsNaN(ViewHost.HostControl.ActualWidth))
            {
            }
        }

        void BottomDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (double.IsNaN(ViewHost.HostControl.ActualHeight))
            {
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Fetches the provider again for the same buffer to detach. Removing FixWidth again
            // does nothing if it already removed itself.
            TwigAstProvider.GetProvider(_twigBuffer).AstChanged -= Ast_AstChanged;
            _textView.LayoutChanged -= _textView_LayoutChanged;
            _view.LayoutChanged -= _view_LayoutChanged;
            _textView.ViewportWidthChanged -= FixWidth;
            // Closes the host of the generated view.
            ViewHost.Close();
        }

        #endregion
    }
}
