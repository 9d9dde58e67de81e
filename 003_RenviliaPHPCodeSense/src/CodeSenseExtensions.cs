/*
 * Small helpers that read the PHP runtime version of a project and decide whether a keyword
 * completion node fits the context of a code-sense request.
 */
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;

namespace Renvilia.PHP.CodeSense
{
    internal static class CodeSenseExtensions
    {
        /// <summary>
        /// Null when the project, environment or version is missing or the major version is 0;
        /// otherwise true only for major 7, so 8.1 gives false.
        /// </summary>
        public static bool? IsPhp70(this IProject project) => project?.Environment?.Id.RuntimeVersion is Version v && v.Major != 0 ? (bool?)(v.Major == 7) : null;

        public static bool? IsPhp70(this Parser.ICodeSenseNodeInfo info) => IsPhp70(info.File.Project);

        /// <summary>
        /// Determines wheter the node is applicable in context indicated by <paramref name="info"/>.
        /// </summary>
        public static bool IsApplicableIn(this IKeywordNode node, Parser.ICodeSenseNodeInfo info) => node.IsApplicableIn(info.Context.RoutineElement, info.Context.TypeDecl) || (info.Expected != null && Array.IndexOf(info.Expected, node.Name) >= 0);
    }
}
