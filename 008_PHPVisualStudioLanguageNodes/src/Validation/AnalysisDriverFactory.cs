using System;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    /// <summary>
    /// Creates the syntax analysis for the PHP version of a project.
    /// </summary>
    internal static class AnalysisDriverFactory
    {
        /// <summary>
        /// The analysis that reports the constructs the PHP version of the project's environment does not support yet;
        /// without a known PHP version, the one for the newest version.
        /// </summary>
        public static BasePhpAnalysis CreateAnalysisVisitor(IProject project, bool reportUnknown)
        {
            var graph = ClassRefGraph.Get(project.Tables);
            var env = project.Environment;
            var version = env != null && env.Id.IsPhp ? env.Id.RuntimeVersion : null;

            if (version == null) return new Php85Analysis(graph, reportUnknown);

            switch (version.Major * 10 + Math.Min(version.Minor, 9))
            {
                case < 55: return new Php54Analysis(graph, reportUnknown);
                case 55: return new Php55Analysis(graph, reportUnknown);
                case < 70: return new Php56Analysis(graph, reportUnknown);
                case 70: return new Php70Analysis(graph, reportUnknown);
                case 71: return new Php71Analysis(graph, reportUnknown);
                case 72: return new Php72Analysis(graph, reportUnknown);
                case 73: return new Php73Analysis(graph, reportUnknown);
                case < 80: return new Php74Analysis(graph, reportUnknown);
                case 80: return new Php80Analysis(graph, reportUnknown);
                case 81: return new Php81Analysis(graph, reportUnknown);
                case 82: return new Php82Analysis(graph, reportUnknown);
                case 83: return new Php83Analysis(graph, reportUnknown);
                case 84: return new Php84Analysis(graph, reportUnknown);
                default: return new Php85Analysis(graph, reportUnknown);
            }
        }
    }
}
