/*
 * Caches the Smarty variables assigned in each analysed PHP file on the framework project session.
 * Each analysed file's syntax tree is walked with a SmartyAssignVisitor; a non-empty result
 * replaces that file's entry and an empty one removes it. Keys match by file name, ignoring case,
 * plus project instance.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Smarty.PhpAnalysis
{
    public static class SmartyVariableProvider
    {
        static IEnumerable<IVariableNode> EnumerateSmartyVariables(IFileInfo file)
        {
            var enumerator = new SmartyAssignVisitor(file.Project);
            file.Ast.VisitMe(enumerator);
            return enumerator.Variables;
        }

        public static void SourceFileAnalysed(object sender, SourceFileAnalysedEventArgs args)
        {
            var session = sender as IPhpFrameworkProjectSession;
            if (session != null)
            {
                // The cache is created on the first analysed file; if Custom already holds another
                // type, the cast below yields null and nothing is cached.
                if (session.Custom == null)
                    session.Custom = new Dictionary<IFileInfo, IEnumerable<IVariableNode>>(new FileInfoComparer());

                var variableCache = session.Custom as Dictionary<IFileInfo, IEnumerable<IVariableNode>>;
                if (variableCache != null)
                {
                    var variables = EnumerateSmartyVariables(args.SourceFile);

                    // Count() enumerates the result; an empty one drops any stale entry, so a file
                    // that no longer assigns variables reports none.
                    if (variables == null || variables.Count() == 0)
                    {
                        // remove the variables cache if present
                        lock (variableCache)
                        {
                            if (variableCache != null)
                            {
                                variableCache.Remove(args.SourceFile);
                            }
                        }
                    }
                    else
                    {
                        lock (variableCache)
                        {
                            // Re-analysing a file overwrites its earlier entry.
                            variableCache[args.SourceFile] = variables;
                        }
                    }
                }
            }
        }

        class FileInfoComparer : IEqualityComparer<IFileInfo>
        {
            /// <summary>
            /// For example "Index.php" and "index.php" in the same project instance are one key,
            /// while the same name under two project instances is not.
            /// </summary>
            public bool Equals(IFileInfo x, IFileInfo y)
            {
                return
                        x.FileName.Equals(y.FileName, StringComparison.OrdinalIgnoreCase) &&
                        (object)x.Project == (object)y.Project; // compare using reference
            }

            public int GetHashCode(IFileInfo obj)
            {
                return
                    StringComparer.OrdinalIgnoreCase.GetHashCode(obj.FileName) & obj.Project.GetHashCode();
            }

        }
    }
}
