using Renvilia.PHP.Syntax.Ast;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Twig.Analysis;
using Renvilia.VisualStudio.Twig.Artifacts;
using Renvilia.VisualStudio.Twig.Classifier;
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.VisualStudio.Twig.Outlining;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Editor;
using System.Linq;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Language.Intellisense;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Errors;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Keeps TwigAST of Twig buffer up to date, so it can be used for language services.
    /// </summary>
    public class TwigAstProvider
    {
        /// <summary>
        /// How long wait to process the buffer for first time (Initialization)
        /// </summary>
        static private int FirstProcessBufferDelay => global::PHP.VisualStudio.DevelopmentUtils.IsTesting ? 20 : 250; // Initial delay to compute syntax tree.

        /// <summary>
        /// How long wait to process the buffer after modification
        /// </summary>
        static private int BufferChangedProcessBufferDelay => global::PHP.VisualStudio.DevelopmentUtils.IsTesting ? 20 : 750; // Change computing delay (While typing).

        /// <summary>
        /// Gets the current version of <see cref="ITextBuffer"/> in current <see cref="TwigAstProvider"/>
        /// </summary>
        public ITextSnapshot CurrentVersion => _lexer.Version;

        /// <summary>
        /// Gets the <see cref="ITextBuffer"/> where <see cref="Template"/> was parsed.
        /// </summary>
        public ITextVersion TemplateVersion => _templateVersion;

        /// <summary>
        /// Gets the current <see cref="TwigTemplate"/>.
        /// </summary>
        public TwigTemplate Template => _template;

        /// <summary>
        /// Gets the outlining constructs collected by <see cref="TwigClassifierVisitor"/>.
        /// </summary>
        public TwigOutliningTags OutliningConstructs => _visitor.OutliningConstructs;

        /// <summary>
        /// Gets dictionary of node types given positions
        /// </summary>
        public Dictionary<string, List<Microsoft.VisualStudio.Text.Span>> Names => _visitor.Names;

        /// <summary>
        /// The Twig parser.
        /// </summary>
        TwigParser _parser = new TwigParser(new TwigNodesFactory());

        /// <summary>
        /// The timer that handles <see cref="_parser"/> updates asyncronously.
        /// </summary>
        DelayAction _action = new DelayAction();

        /// <summary>
        /// Visitor collecting names and outlining constructs
        /// </summary>
        TwigClassifierVisitor _visitor = new TwigClassifierVisitor();

        /// <summary>
        /// Filtered collection of nodes
        /// </summary>
        TwigFilteredCollection _tables = new TwigFilteredCollection();

        /// <summary>
        /// Tree builder
        /// </summary>
        BasicNodesFactory _factory;

        /// <summary>
        /// This is creator of Twig AST. Its take current version and create AST.
        /// </summary>
        TwigCacheLexer _lexer;

        /// <summary>
        /// Represents a template with its project and path.
        /// </summary>
        TwigTemplate _template;

        /// <summary>
        /// Gets the path of this <see cref="TwigAstProvider"/>.
        /// </summary>
        string _path;

        ///Stores the Version Property of the current Text
        private ITextVersion _templateVersion;

        /// <summary>
        /// Lookup filter parser
        /// </summary>
        TwigFilterInterface _filters;

        /// <summary>
        /// Set at most once by EnsureTables; null until a project is found, and GetNode and
        /// GetNodes pass it on as is.
        /// </summary>
        ICommonProjectContainer _project;

        /// <summary>
        /// Runs the first parse after FirstProcessBufferDelay rather than inline, so opening the
        /// document does not wait for parsing.
        /// </summary>
        public TwigAstProvider(ITextBuffer buffer)
        {
            // Subscribed before the first parse is scheduled, so an edit made during the initial
            // delay only pushes that parse back.
            buffer.Changed += Buffer_Changed;
            _templateVersion = buffer.CurrentSnapshot.Version;
            _path = Renvilia.VisualStudio.Editor.Htmlx.ContentTypeExtensions.GetTextDocument(buffer)?.FilePath;
            _filters = new TwigFilterInterface(_tables.Tables);
            _lexer = new TwigCacheLexer(buffer);
            // The lexer is passed twice and also owns the current snapshot, so each parse reads
            // whatever text it holds when the timer fires.
            _template = new TwigTemplate("index", null, _path,_lexer, _lexer, _filters);
            _factory = new TwigNodesFactory();
            _action.Elapsed += _action_Elapsed;
            Update(FirstProcessBufferDelay);
        }

        /// <summary>
        /// Runs once per expired delay and rebuilds everything from scratch; macros are cleared
        /// first so ones removed from the text do not stay visible to filter lookup.
        /// </summary>
        private void _action_Elapsed(object sender, EventArgs e)
        {
            _filters.ClearMacros();
            _lexer.Initialize();
            // Errors are collected into the lexer's own list; Template.Errors is then copied from
            // it, so read them only after Parse returns.
            _template.Parse(_factory, _lexer._errors);
            _template.Errors = _lexer._errors.Errors;
            // Records which buffer version the new tree describes, so callers can compare it with
            // CurrentVersion.
            _templateVersion = _lexer.Version.Version;

            // Names and outlining are rebuilt only from an error-free tree; on errors the previous
            // results stay in place while Template already holds the failed parse.
            if (_template.Errors.Length == 0)
            {
                _visitor.Clear(_lexer.Version);
                _visitor.VisitElement(_template.AggregateAST);
            }
            else Update(5000);

            // Raised after success and after failure alike, so listeners must check
            // Template.Errors themselves.
            GuardedOperations.RaiseEvent(this, AstChanged);
        }

        /// <summary>
        /// Invoked whenever the text buffer has changed in the editor.
        /// </summary>
        #region ITextBufferListener Members
        private void Buffer_Changed(object sender, TextContentChangedEventArgs e)
        {
            // Every edit restarts the delay, so while typing continues no parse runs until the
            // buffer has been quiet for that long.
            Update(BufferChangedProcessBufferDelay);
        }
        #endregion

        /// <summary>
        /// Creates <see cref="TwigAstProvider"/>.
        /// </summary>
        /// <param name="buffer">The buffer. Cannot be <b>null</b>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is a <B>null</B> reference.</exception>
        public static TwigAstProvider GetProvider(ITextBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(typeof(ITextBuffer).Name);
            TwigAstProvider provider;

            // One provider per buffer, kept in the buffer's property bag under its own type; later
            // calls return the same instance.
            if (!ContainsProvider(buffer, out provider))
                buffer.Properties.AddProperty(typeof(TwigAstProvider), provider = new TwigAstProvider(buffer));

            return provider;
        }
        public static bool ContainsProvider(ITextBuffer buffer, out TwigAstProvider instance)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));

            return buffer.Properties.TryGetProperty(typeof(TwigAstProvider), out instance);
        }

        /// <summary>
        /// Schedules a parse after the given number of milliseconds through DelayAction.
        /// </summary>
        public void Update(int timeout) =>
            _action.InvokeAfter(timeout);

        /// <summary>
        /// Asks DelayAction to run the parse right away, for callers that need a fresh tree without
        /// waiting for the delay.
        /// </summary>
        public void Update() =>
            _action.InvokeNow();

        public event EventHandler AstChanged;


        /// <summary>
        /// Gets/sets instance of <see cref="ICommonProjectContainer"/> where <see cref="Template"/> file belongs.
        /// </summary>
        /// <param name="service">Project manager server</param>
        /// <param name="view">Text view settings</param>
        public void EnsureTables(IProjectManagerService service, Microsoft.VisualStudio.Text.Editor.ITextView view)
        {
            // Only the first call that finds a project has an effect; if the view is not in a
            // project container, the lookup is tried again on the next call.
            if (_project == null)
            {
                var project = service.TryGetProjectFromObject(view);

                if (project is global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer twig)
                {
                    _project = twig;
                    // From here on, filter lookup uses the project's tables instead of the local
                    // ones it was created with.
                    _filters.Tables = twig;
                }
            }
        }

        /// <summary>
        /// Unique identifier for node
        /// </summary>
        /// <param name="name">Name of node</param>
        /// <param name="position">Start and end of node</param>
        /// <returns>Node element</returns>
        public INode GetNode(string name, Microsoft.VisualStudio.Text.Span position)
        {
            // Uses Names from the last error-free parse, so positions can lag behind the text
            // while the template has errors.
            return _tables.GetNode(_project, Names, Template, name, position);
        }

        /// <summary>
        /// Gets all available nodes
        /// </summary>
        /// <returns>List of node elements</returns>
        public IEnumerable<INode> GetNodes()
        {
            return _tables.GetNodes(_project, Names, Template);
        }
    }
}
