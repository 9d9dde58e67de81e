/*
 * A composer receives tokens one at a time with their text and span, while a tree context exposes
 * the scope stack, line breaks and source unit.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter.Visitor
{
    public interface ITokenComposer
    {
        void ConsumeToken(Tokens token, string text, Span position);
    }

    public interface ITreeContext
    {
        ScopeStack<IAstNode> Scope { get; }
        ILineBreaks LineBreaks { get; }
        global::PHP.VisualStudio.Language.Ast.IPhpSourceUnit SourceUnit { get; }
    }
}
