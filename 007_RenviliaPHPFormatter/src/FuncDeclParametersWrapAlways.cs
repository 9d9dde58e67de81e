/*
 * Always-wrap rules for function and method declarations: they wrap every parameter list, whatever
 * the heading's layout in the source.
 */
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    internal class FuncDeclParametersWrapAlways : FuncDeclParametersWrapOnEveryItem
    {
        public FuncDeclParametersWrapAlways(ITreeContext context, Settings.IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool ShouldWrap(FunctionDecl element)
        {
            // Unlike the call rules, no parameter count or layout check applies here.
            return true;
        }
    }

    internal class MethodDeclParametersWrapAlways : MethodDeclParametersWrapOnEveryItem
    {
        public MethodDeclParametersWrapAlways(ITreeContext context, Settings.IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool ShouldWrap(MethodDecl element)
        {
            return true;
        }
    }
}
