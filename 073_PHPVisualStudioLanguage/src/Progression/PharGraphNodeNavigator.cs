/*
 * Opens a PHAR entry node by cutting the PHAR file path off the node's file URI. It then passes
 * the remaining entry name, together with the node's PharProject, to NavigationHelpers.
 */
using Microsoft.VisualStudio.GraphModel;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Navigation;
using System;

namespace PHP.VisualStudio.Language.Progression
{
    internal sealed class PharGraphNodeNavigator : IGraphNavigateToItem, IGraphProviderRankableExtension
    {
        public void NavigateTo(GraphObject graphObject)
        {
            var node = (GraphNode)graphObject;
            var proj = (PharProject)node[PharGraphScheme.PharProjectProperty];
            // For C:\lib\a.phar\src\b.php with PharFilePath C:\lib\a.phar, the entry name is
            // src\b.php.
            var entryname = node.GetNodeUri().LocalPath.Substring(proj.PharFilePath.Length).TrimStart('/', '\\');

            NavigationHelpers.NavigateTo(new PharNodeSpan(proj, entryname), false);
        }

        public int GetRank(GraphObject graphObject)
        {
            return 0;
        }
    }
}
