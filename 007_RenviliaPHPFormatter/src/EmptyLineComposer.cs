/*
 * Declares a wrapper composer that is generic over a Statement type; as shown it only forwards its
 * composer, tree context and whitespace service to the WrapperComposer base constructor.
 */
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Inserts new line after some tokens
    /// </summary>
    internal class EmptyLineComposer<T> : WrapperComposer where T : Statement
    {
        private T _construct;

        public EmptyLineComposer(IFormattingComposer composer, Visitor.ITreeContext context, IWhiteSpaceService ws) : base(composer, context, ws)
        {
        }
    }
}
