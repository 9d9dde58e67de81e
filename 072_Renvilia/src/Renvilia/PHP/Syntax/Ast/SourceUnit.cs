using System;
using System.Text;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// A source file (or text) and its syntax tree.
    /// </summary>
    public abstract class SourceUnit : PropertyCollectionClass
    {
        protected SourceUnit(string filePath, Encoding encoding, ILineBreaks lineBreaks)
        {
            FilePath = filePath;
            Encoding = encoding ?? Encoding.UTF8;
            LineBreaks = lineBreaks;
        }

        /// <summary>Path of the file.</summary>
        public string FilePath { get; }

        /// <summary>Properties attached to the unit (the project it belongs to, the text snapshot, ...).</summary>
        public IPropertyCollection PropertyCollection => this;

        /// <summary>Encoding of the file.</summary>
        public Encoding Encoding { get; }

        /// <summary>Positions of the line breaks of the text.</summary>
        public ILineBreaks LineBreaks { get; protected set; }

        /// <summary>The syntax tree, <c>null</c> before parsing.</summary>
        public GlobalCode Ast { get; protected set; }

        /// <summary>Naming context of the code outside namespaces.</summary>
        public NamingContext Naming { get; set; }

        /// <summary>Whether parsing reported an error.</summary>
        public bool HasSyntaxError { get; set; }

        /// <summary>Whether the code starts with <c>declare(strict_types=1)</c>.</summary>
        public bool HasStrictTypes
        {
            get
            {
                var statements = Ast?.Statements;
                if (statements != null)
                {
                    foreach (var stmt in statements)
                    {
                        if (stmt is DeclareStmt declare)
                        {
                            foreach (var decl in declare.Decls)
                            {
                                if (decl.Name.Name.Value.Equals("strict_types", StringComparison.OrdinalIgnoreCase))
                                {
                                    return decl.Initializer is LongIntLiteral value && value.Value == 1;
                                }
                            }
                        }
                        else if (!(stmt is EchoStmt echo && echo.IsHtmlCode) && !(stmt is PHPDocStmt) && !(stmt is EmptyStmt))
                        {
                            // declare(strict_types) has to be the first statement
                            break;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>Parses the text into <see cref="Ast"/>.</summary>
        /// <param name="factory">Creates the nodes.</param>
        /// <param name="errors">Receives the errors; may be <c>null</c>.</param>
        public virtual void Parse(INodesFactory<LangElement, Span> factory, IErrorSink<Span> errors) => Parse(factory, errors, null);

        /// <summary>Parses the text into <see cref="Ast"/>; units whose parser recovers from syntax errors take <paramref name="recovery"/>.</summary>
        /// <param name="factory">Creates the nodes.</param>
        /// <param name="errors">Receives the errors; may be <c>null</c>.</param>
        /// <param name="recovery">How to go on after a syntax error; may be <c>null</c>.</param>
        public virtual void Parse(INodesFactory<LangElement, Span> factory, IErrorSink<Span> errors, IErrorRecovery recovery) => throw new NotSupportedException();

        /// <summary>Releases the text.</summary>
        public abstract void Close();

        /// <summary>Zero-based line of a position.</summary>
        public int GetLineFromPosition(int position) => LineBreaks.GetLineFromPosition(position);
    }

    /// <summary>
    /// A source unit of a text in memory.
    /// </summary>
    public class CodeSourceUnit : SourceUnit
    {
        /// <summary>The text.</summary>
        public string Code { get; private set; }

        /// <summary>The lexer state the text starts in.</summary>
        public Lexer.LexicalStates InitialState { get; }

        /// <summary>Language version and options.</summary>
        public LanguageFeatures LanguageFeatures { get; }

        /// <summary>Added to all positions, for a text cut out of a larger one.</summary>
        public int PositionShift { get; }

        public CodeSourceUnit(string code, string filePath, Encoding encoding, Lexer.LexicalStates initialState = Lexer.LexicalStates.INITIAL, LanguageFeatures features = LanguageFeatures.Default, int positionShift = 0)
            : base(filePath, encoding, Text.LineBreaks.Create(code ?? string.Empty))
        {
            Code = code ?? string.Empty;
            InitialState = initialState;
            LanguageFeatures = features;
            PositionShift = positionShift;
        }

        public override void Parse(INodesFactory<LangElement, Span> factory, IErrorSink<Span> errors)
        {
            factory ??= new BasicNodesFactory(this);
            var sink = new ErrorCounter(errors);
            using (var lexer = new Lexer(Code.AsMemory(), Encoding, sink, LanguageFeatures, factory as Renvilia.PHP.Ast.DocBlock.IDocBlockFactory<Span>, PositionShift, InitialState))
            {
                var parser = new Parser();
                Ast = parser.Parse(Tokens(lexer, factory), factory, LanguageFeatures, sink) as GlobalCode;
                parser.Clear();
            }

            HasSyntaxError = sink.HasErrors;
        }

        /// <summary>The tokens the parser reads: the lexer itself, unless a derived unit watches them on the way.</summary>
        protected virtual ITokenProvider<SemanticValueType, Span> Tokens(Lexer lexer, INodesFactory<LangElement, Span> factory) => lexer;

        public override void Close()
        {
            Code = null;
        }

        /// <summary>
        /// Parses <paramref name="code"/> into a new source unit.
        /// </summary>
        /// <param name="code">The text.</param>
        /// <param name="filePath">Path of the file.</param>
        /// <param name="errors">Receives the errors; may be <c>null</c>.</param>
        /// <param name="factory">Creates the nodes; <c>null</c> for a <see cref="BasicNodesFactory"/>.</param>
        /// <param name="features">Language version and options.</param>
        /// <param name="initialState"><see cref="Lexer.LexicalStates.INITIAL"/> for a file, <see cref="Lexer.LexicalStates.ST_IN_SCRIPTING"/> for code without the opening tag.</param>
        /// <param name="positionShift">Added to all positions.</param>
        public static CodeSourceUnit ParseCode(string code, string filePath, IErrorSink<Span> errors = null, INodesFactory<LangElement, Span> factory = null,
            LanguageFeatures features = LanguageFeatures.Default, Lexer.LexicalStates initialState = Lexer.LexicalStates.INITIAL, int positionShift = 0)
        {
            var unit = new CodeSourceUnit(code, filePath, Encoding.UTF8, initialState, features, positionShift);
            unit.Parse(factory ?? new BasicNodesFactory(unit), errors);
            return unit;
        }

        /// <summary>Passes the errors on and tells whether there was one.</summary>
        sealed class ErrorCounter : IErrorSink<Span>
        {
            readonly IErrorSink<Span> _inner;

            public bool HasErrors { get; private set; }

            public ErrorCounter(IErrorSink<Span> inner)
            {
                _inner = inner;
            }

            public void Error(Span span, ErrorInfo info, params string[] argsOpt)
            {
                if (info.Severity == ErrorSeverity.Error || info.Severity == ErrorSeverity.FatalError || info.Severity == ErrorSeverity.WarningAsError)
                {
                    HasErrors = true;
                }

                _inner?.Error(span, info, argsOpt);
            }
        }
    }
}

namespace Renvilia.PHP.Text
{
    readonly partial struct TextPoint
    {
        public TextPoint(Renvilia.PHP.Syntax.SourceUnit unit, int position)
            : this(unit.LineBreaks, position)
        {
        }
    }
}
