using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.VisualStudio.Twig.Code
{

    /// <summary>
    /// Provides cache over analysed Twig variable nodes.
    /// </summary>
    public static class TwigVariableProvider
    {
        /// <summary>
        /// Enumerates the Twig variables visible in the specified source file.
        /// </summary>
        private static IEnumerable<INode> EnumerateTwigVariables(IFileInfo file)
        {
            // analyze file
            var visitor = new TwigAssignVisitor(file.Project);
            file.Ast.VisitMe(visitor);

            // enumerate variables
            return visitor.Variables;
        }

        /// <summary>
        /// Two files are equal when their names match ignoring case and they belong to the same
        /// project instance.
        /// </summary>
        class FileInfoComparer : IEqualityComparer<IFileInfo>
        {

            public bool Equals(IFileInfo x, IFileInfo y)
            {
                return x.FileName.Equals(y.FileName, StringComparison.OrdinalIgnoreCase) && (object)x.Project == (object)y.Project;
            }

            public int GetHashCode(IFileInfo obj)
            {
                // Combining with & keeps equal files hashing equally, but it clears bits, so it
                // spreads keys less evenly than XOR.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.FileName) & obj.Project.GetHashCode();
            }
        }

        /// <summary>
        /// An event handler for source file analysis that creates a cache of
        /// variables in Twig templates if it does not already exist and attempts to add any Twig variables visible
        /// in the template analyzed.
        /// </summary>
        public static void SourceFileAnalysed(object sender, SourceFileAnalysedEventArgs args)
        {
            // The cache exists only on framework project sessions and is stored in their Custom
            // slot.
            var fw = sender as IPhpFrameworkProjectSession;
            if (fw != null)
            {
                // create the cache
                if (fw.Custom == null) fw.Custom = new Dictionary<IFileInfo, IEnumerable<INode>>(new FileInfoComparer());

                // update cache with new file
                var varCache = fw.Custom as Dictionary<IFileInfo, IEnumerable<INode>>;
                if (varCache != null)
                {
                    // Count() enumerates the visitor result in full; this happens outside the
                    // lock, before the cache is touched.
                    var twigVars = EnumerateTwigVariables(args.SourceFile);
                    if (twigVars == null || twigVars.Count() == 0)
                    {
                        // if there are no Twig variables, removing the file if it exists as there are no variables visible in it
                        if (varCache != null) lock (varCache) varCache.Remove(args.SourceFile);
                    }
                    else
                    {
                        // update the cache
                        lock (varCache) varCache[args.SourceFile] = twigVars;
                    }
                }
            }
        }
    }
}
