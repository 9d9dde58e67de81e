/*
 * Declares an analysis subclass with no behavior of its own; its constructor passes both arguments
 * unchanged to BasePhpAnalysis.
 */
using GraphRefHelpers = Renvilia.PHP.ControlFlow.TypeRef.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    internal class Php86Analysis : BasePhpAnalysis
    {
        public Php86Analysis(GraphRefHelpers.ClassRefGraph root, bool weaklyTypeParams) : base(root, weaklyTypeParams) { }
    }
}
