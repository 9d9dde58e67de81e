/*
 * Rejects any null input, then walks the global code node with a fresh CodeGeneratorVisitor per
 * call and returns the text it gathered.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    public class Formatter
    {
        public string Format(GlobalCode ast, TokensBuffer tokens,IFormatterSettings settings)
        {
            if (ast == null || tokens == null || settings == null)
                throw new System.ArgumentNullException();

            var visitor = new CodeGeneratorVisitor(tokens,settings);
            visitor.VisitGlobalCode(ast);
            return visitor.Code;
        }
    }
}
