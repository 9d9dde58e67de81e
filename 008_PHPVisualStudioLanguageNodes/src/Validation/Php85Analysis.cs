/*
 * PHP 8.5 analysis level that adds no checks and passes the graph and flag to BasePhpAnalysis.
 */
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    internal class Php85Analysis : BasePhpAnalysis
    {
        public Php85Analysis(ClassRefGraph graph, bool reportUnknown)
            : base(graph, reportUnknown)
        {
        }
    }
}
