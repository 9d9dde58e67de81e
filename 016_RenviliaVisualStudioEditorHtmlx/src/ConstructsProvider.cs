namespace Renvilia.VisualStudio.Editor.Htmlx
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Renvilia.PHP.Nodes;
    using Renvilia.PHP.Nodes.Frameworks;
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.PHP.Syntax;

    /// <summary>
    /// Represent tree visitor made for collecting constructs on specific project.
    /// </summary>
    public abstract class ProjectVisitor : TreeVisitor
    {
        /// <summary>
        /// Gets list of all constructs in project
        /// </summary>
        public abstract IReadOnlyList<INode> Constructs { get; }

        /// <summary>
        /// Specific project, but it can be null.
        /// </summary>
        public abstract void SetProject(IProject project);
    }

    /// <summary>
    /// Stores constructs per file name in the session's Custom slot, using a new visitor of type T
    /// for each file.
    /// </summary>
    public static class ConstructProvider<T>
        where T : ProjectVisitor, new()
    {
        private static IReadOnlyList<INode> EnumerateConstructs(IFileInfo file)
        {
            // Traverse tree and collect constructs
            T visitor = new();
            visitor.SetProject(file.Project);
            visitor.VisitGlobalCode(file.Ast);

            return visitor.Constructs;
        }

        private static N ValueSelector<M, N>(KeyValuePair<M, N> pair) => pair.Value;

        /// <summary>
        /// Compares project identity by reference, not by equality.
        /// </summary>
        private static bool IsInProject<V>(IPhpFrameworkProjectSession session, KeyValuePair<IFileInfo, V> file) => ReferenceEquals(file.Key.Project, session.Project);

        /// <summary>
        /// With session from project, gets all constructs from <see cref="IPhpFrameworkProjectSession"/>.
        /// </summary>
        /// <param name="session">Project session.</param>
        /// <returns>List of all constructs in specific closs of type <typeparamref name="T"/> in project's files</returns>
        public static IEnumerable<INode> GetConstructs(IPhpFrameworkProjectSession session)
        {
            // Get constructs stored in session
            var custom = session.Custom as ConcurrentDictionary<string, IEnumerable<INode>>;
            // When Custom is missing or of another type, no constructs are returned.
            if (custom != null && custom.Count != 0)
            {
                // The result is lazy over the live dictionary, so files analysed later can change
                // what enumeration yields.
                return custom.SelectMany(ValueSelector);
            }
            else
            {
                return Array.Empty<INode>();
            }
        }

        /// <summary>
        /// Traverses all constructs in file.
        /// </summary>
        /// <param name="session">Session of <see cref="IPhpFrameworkProjectSession"/>.</param>
        /// <param name="file">File to analyse for specific constructs.</param>
        public static void SourceFileAnalysed(IPhpFrameworkProjectSession session, IFileInfo file)
        {
            ConcurrentDictionary<string, IEnumerable<INode>> custom;
            // Creates the dictionary on first use; file names are compared ignoring case.
            if ((custom = session.Custom as ConcurrentDictionary<string, IEnumerable<INode>>) == null)
            {
                session.Custom = custom = new ConcurrentDictionary<string, IEnumerable<INode>>(StringComparer.InvariantCultureIgnoreCase);
            }

            var constructs = EnumerateConstructs(file);
            if (constructs != null && constructs.Count != 0)
            {
                // Replaces files constructs
                custom[file.FileName] = constructs;
            }
            else
            {
                // A file with no constructs, or a null result, drops its entry so stale constructs
                // disappear.
                custom.TryRemove(file.FileName, out _);
            }
        }
    }
}
