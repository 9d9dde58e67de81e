using System.Collections.Generic;
using System.Text;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser.Ast;
using Renvilia.Twig.Parser.Errors;
using Renvilia.Twig.Parser.FilterInterface;

namespace Renvilia.Twig.Parser
{
    /// <summary>
    /// A Twig template (or a template embedded in one) and the PHP it compiles to: the display body, the
    /// blocks and macros as methods, the parent template and the embedded templates. After
    /// <see cref="Parse(INodesFactory{LangElement, Span}, IErrorSink{Span}, IErrorRecovery)"/>,
    /// <see cref="AggregateAST"/> gives them all as PHP classes.
    /// </summary>
    public class TwigTemplate : SourceUnit
    {
        private readonly ITokenProvider<SemanticValueType, Span> _lexer;
        private readonly IFilterInterface _filters;
        private INodesFactory<LangElement, Span> _factory;
        private GlobalCode _aggregate;

        /// <summary>Name of the template (<c>index</c> for a template file).</summary>
        public string Name { get; }

        /// <summary>The template that embeds this one; <c>null</c> for a template file.</summary>
        public TwigTemplate Parent { get; }

        /// <summary>Distinguishes the class of an embedded template from the one of its file.</summary>
        public string Suffix { get; set; } = string.Empty;

        /// <summary>Span of the template's content (of the embed tag for an embedded template).</summary>
        public Span Position { get; set; } = Span.Invalid;

        /// <summary>Body of <c>doDisplay</c>.</summary>
        public BlockStmt Body { get; set; }

        /// <summary>Body of <c>doGetParent</c> when the template extends another one; otherwise <c>null</c>.</summary>
        public BlockStmt DisplayParent { get; set; }

        /// <summary>The parent template loaded in the constructor (<c>false</c> without a parent, <c>null</c> when it is only known at display time).</summary>
        public Expression LoadParent { get; set; }

        /// <summary>The <c>block_*</c> methods.</summary>
        public List<MethodDecl> Blocks { get; } = new List<MethodDecl>();

        /// <summary>The <c>macro_*</c> methods.</summary>
        public List<MethodDecl> Macros { get; } = new List<MethodDecl>();

        /// <summary>Statements of the constructor that load the templates of <c>use</c> tags.</summary>
        public List<Statement> Traits { get; } = new List<Statement>();

        /// <summary>Variables holding the blocks of each <c>use</c>d template.</summary>
        public List<Expression> TraitMatches { get; } = new List<Expression>();

        /// <summary>Entries <c>'name' => array($this, 'block_name')</c> of <c>$this->blocks</c>.</summary>
        public List<ArrayItem> BlockMatches { get; } = new List<ArrayItem>();

        /// <summary>Templates imported by <c>import</c>, by alias.</summary>
        public Dictionary<string, Expression> Imported { get; } = new Dictionary<string, Expression>();

        public List<TwigTemplate> EmbededTemplates { get; } = new List<TwigTemplate>();

        /// <summary>Errors of the last parse, as the caller collected them.</summary>
        public TwigErrorInstance[] Errors { get; set; } = new TwigErrorInstance[0];

        public TwigTemplate(string name, TwigTemplate parent, string filePath, ITokenProvider<SemanticValueType, Span> lexer, ILineBreaks lines, IFilterInterface filters)
            : base(filePath, Encoding.UTF8, lines)
        {
            Name = name;
            Parent = parent;
            _lexer = lexer;
            _filters = filters;
        }

        /// <summary>The classes of this template and of its embedded templates.</summary>
        public GlobalCode AggregateAST
        {
            get
            {
                if (_aggregate == null && _factory != null)
                {
                    var classes = new List<Statement>();
                    AddClasses(classes);
                    _aggregate = new GlobalCode(Body?.Span ?? Span.Invalid, classes, this);
                    Ast = _aggregate;
                }
                return _aggregate;
            }
        }

        private void AddClasses(List<Statement> classes)
        {
            classes.Add(TemplateClassBuilder.Build(this, _factory));
            foreach (var embedded in EmbededTemplates)
            {
                embedded._factory = _factory;
                embedded.AddClasses(classes);
            }
        }

        public override void Parse(INodesFactory<LangElement, Span> factory, IErrorSink<Span> errors) => Parse(factory, errors, null);

        public override void Parse(INodesFactory<LangElement, Span> factory, IErrorSink<Span> errors, IErrorRecovery recovery)
        {
            Blocks.Clear();
            Macros.Clear();
            Traits.Clear();
            TraitMatches.Clear();
            BlockMatches.Clear();
            Imported.Clear();
            EmbededTemplates.Clear();
            Body = DisplayParent = null;
            _aggregate = null;
            _factory = factory;

            new TwigParser(factory).Parse(_lexer, errors, this, LineBreaks, _filters);
        }

        public override void Close()
        {
        }
    }
}
