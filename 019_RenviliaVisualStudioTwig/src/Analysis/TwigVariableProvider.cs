/*
 * Keeps, per framework project session, a record of the Twig template variables found in each
 * analysed PHP file. When a file-analysed event arrives from a framework session, the code walks
 * the file's syntax tree with a Twig assignment visitor. It then stores the collected nodes in a
 * dictionary kept in the session's Custom slot. Writes to that dictionary are made while holding a
 * lock on it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;

namespace Renvilia.VisualStudio.Twig.Analysis
{
    public static class TwigVariableProvider
    {
        /// <summary>
        /// Two entries count as the same file when their names match ignoring case and their
        /// projects compare equal with ==.
        /// </summary>
        private class FileInfoComparer : IEqualityComparer<IFileInfo>
        {
            public bool Equals(IFileInfo x, IFileInfo y)
            {
                return x.FileName.Equals(y.FileName, StringComparison.OrdinalIgnoreCase) &&
                       x.Project == y.Project;
            }

            public int GetHashCode(IFileInfo obj)
            {
                // The name hash is computed case-insensitively, so file names differing only in
                // case hash alike.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.FileName) & obj.Project.GetHashCode();
            }
        }

        static private IEnumerable<INode> EnumerateTwigVariables(IFileInfo file)
        {
            var visitor = new TwigAssignVisitor();
            visitor.SetProject(file.Project);
            file.Ast.VisitMe(visitor);
            return visitor.Constructs;
        }

        public static void SourceFileAnalysed(object sender, SourceFileAnalysedEventArgs args)
        {
            var session = sender as IPhpFrameworkProjectSession;
            if (session != null)
            {
                // If Custom already holds something other than this dictionary type, the cast
                // below yields null and nothing is recorded.
                if (session.Custom == null)
                {
                    session.Custom = new Dictionary<IFileInfo, IEnumerable<INode>>(new FileInfoComparer());
                }

                var variables = session.Custom as Dictionary<IFileInfo, IEnumerable<INode>>;

                if (variables != null)
                {
                    var newVariablesForThisFile = EnumerateTwigVariables(args.SourceFile);

                    // A file that no longer yields any variables has its old entry dropped.
                    if (newVariablesForThisFile == null || newVariablesForThisFile.Count() == 0)
                    {
                        if (variables != null)
                            lock (variables)
                                variables.Remove(args.SourceFile);
                    }
                    else
                    {
                        // The indexer replaces any earlier entry for this file.
                        lock (variables)
                            variables[args.SourceFile] = newVariablesForThisFile;
                    }
                }
            }
        }
    }
}
