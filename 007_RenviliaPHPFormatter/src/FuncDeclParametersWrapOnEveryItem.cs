/*
 * On-every-item rules for function and method declarations: they wrap parameters only when the
 * declaration heading already spans several lines, so one-line headings keep their layout.
 */
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    internal class FuncDeclParametersWrapOnEveryItem : DeclParametersWrapOnEveryItem<FunctionDecl>
    {
        public FuncDeclParametersWrapOnEveryItem(ITreeContext context, Settings.IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool ShouldWrap(FunctionDecl element)
        {
            // Tests the whole heading span, so a line break anywhere in it, not only between
            // parameters, triggers wrapping.
            return element.HeadingSpan.IsMultiline(Context);
        }
    }

    internal class MethodDeclParametersWrapOnEveryItem : DeclParametersWrapOnEveryItem<MethodDecl>
    {
        public MethodDeclParametersWrapOnEveryItem(ITreeContext context, Settings.IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool ShouldWrap(MethodDecl element)
        {
            return element.HeadingSpan.IsMultiline(Context);
        }
    }
}
