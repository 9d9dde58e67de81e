using System.Collections.Generic;
using System.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// A PHP file in memory that is parsed into an AST (see <see cref="SourceUnitProvider"/>).
    /// </summary>
    public class AstSourceUnit : CodeSourceUnit, ICodeCommentsProvider
    {
        TokensCollection _tokens;

        /// <summary>The comments, open tags and doc blocks of the last parse.</summary>
        public ICodeComments CodeComments { get; private set; } = global::PHP.VisualStudio.Language.Ast.CodeComments.Empty;

        public AstSourceUnit(string code, string fileName, LanguageFeatures features, Lexer.LexicalStates initialState = Lexer.LexicalStates.INITIAL)
            : base(code, fileName, Encoding.UTF8, initialState, features)
        {
        }

        protected override ITokenProvider<SemanticValueType, Span> Tokens(Lexer lexer, INodesFactory<LangElement, Span> factory)
            => _tokens = new TokensCollection(lexer, factory as IDocBlocksContainer);

        public override void Parse(INodesFactory<LangElement, Span> factory, Renvilia.PHP.Errors.IErrorSink<Span> errors)
        {
            base.Parse(factory, errors);
            CodeComments = _tokens.ToImmutableCollection();
            _tokens = null;
        }

        /// <summary>
        /// Gives the unit an empty syntax tree instead of parsing its code (a valid state for a file that cannot be parsed yet).
        /// </summary>
        public void SetEmptyAst()
        {
            Ast = new GlobalCode(new Span(0, 0), new List<Statement>(), this);
        }

        /// <summary>
        /// Gets the current text of the unit: the code it was created from, unless a derived unit knows a newer text.
        /// </summary>
        public virtual bool TryGetSnapshot(out string snapshot)
        {
            snapshot = Code;
            return snapshot != null;
        }
    }
}
