/*
 * Walks a PHP syntax tree as a TreeVisitor, keeping the token buffer and formatter settings for
 * the walk, and gathers generated text in one StringBuilder that Code reads back.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System.Text;

namespace Renvilia.PHP.Formatter
{
    internal class CodeGeneratorVisitor : TreeVisitor
    {
        private readonly TokensBuffer _tokens;
        private readonly IFormatterSettings _settings;
        private readonly StringBuilder _result;

        public string Code { get { return _result.ToString(); } }

        public CodeGeneratorVisitor(TokensBuffer tokens,IFormatterSettings settings)
        {
            _tokens = tokens;
            _settings = settings;
            // Capacity starts at the source text length, so output near the input size needs no
            // regrowth.
            _result = new StringBuilder(tokens.Source.TextLength);
        }

        public override void VisitElement(ILangElement element)
        {
            if (element != null)
            {
                element.VisitMe(this);
            }
        }
        public override void VisitEchoStmt(EchoStmt x)
        {
        }
    }
}
