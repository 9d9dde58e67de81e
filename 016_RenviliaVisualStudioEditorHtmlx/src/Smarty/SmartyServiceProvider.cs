/*
 * Keeps a per-file cache of the Smarty variables assigned in analysed PHP code and answers queries
 * per project. A project is registered on its first query: the service subscribes to the project's
 * analysis event and to its `Closed` event, then scans every existing file. Each analysed file is
 * rescanned with `SmartyAssignVisitor`, and its entry is replaced, or removed when the scan finds
 * nothing. Closing a project drops its entries and the analysis subscription. Cache access is
 * guarded by locking the dictionary itself.
 */
using Renvilia.PHP.Nodes.Providers;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Renvilia.PHP.Nodes.Tables;
using System.Linq;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Symbols;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.ControlFlow.Variables;

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    /// <summary>
    /// Provides the Smarty variables assigned in the PHP code of opened projects.
    /// </summary>
    [Export(typeof(SmartyServiceProvider))]
    public class SmartyServiceProvider
    {
        /// <summary>
        /// Attempts to find expressions for variables declared by means of assing function
        /// </summary>
        private Dictionary<IFileInfo, IEnumerable<IVariableNode>> _smartyVariables;
        [Import] IProjectManagerService _service { get; set; }

        /// <summary>
        /// This sucks but helps static type inference in unique Where lambda expression.
        /// </summary>
        public static N ValueSelector<M, N>(KeyValuePair<M, N> pair) { return pair.Value; }

        /// <summary>
        /// Identity type used to flaten a nested enumerable list.
        /// /// </summary>
        public static T Identity<T>(T val) { return val; }

        public IEnumerable<IVariableNode> EnumerateSmartyVariables(IFileInfo file)
        {
            // A new visitor is built on every call, so the result reflects the file's current AST
            // and is not cached here.
            SmartyAssignVisitor visitor = new SmartyAssignVisitor(file.Project);
            file.Ast.VisitMe(visitor);
            return visitor.Variables;
        }

        public IEnumerable<IVariableNode> GetSmartyVariables(IProject project)
        {
            // Registration happens before reading, so the first query for a project fills the
            // cache synchronously.
            RegisterProject(project);
            if (_smartyVariables != null && _smartyVariables.Count > 0)
            {
                // Breaks into list to avoid internal read of dictionary by SelectMany operator
                List<IEnumerable<IVariableNode>> list;
                // Matching lists are copied into a local list under the lock, so the later
                // `SelectMany` enumerates without holding it.
                lock (_smartyVariables)
                {
                    list = _smartyVariables.Where(
                        k => k.Key.Project == project).Select(
                        ValueSelector).ToList();
                }
                return list.SelectMany(
                    Identity<IEnumerable<IVariableNode>>);
            }
            // Returned when nothing has been cached yet for any project.
            return EmptyArray<IVariableNode>.Instance;
        }

        /// <summary>
        /// Static, so registration is shared by every instance of the service.
        /// </summary>
        private static HashSet<IProject> _openProjects =
            new HashSet<IProject>();
        private void RegisterProject(IProject project)
        {
            // Each project is initialized once; a later query for the same project only reads the
            // cache.
            if (!_openProjects.Contains(project))
            {
                InitializeSmarty(project);
                project.Closed += UnregisterProject;
                _openProjects.Add(project);
            }
        }

        private void UnregisterProject(object sender, EventArgs e)
        {
            IProject project;
            if ((project = sender as IProject) != null &&
                _openProjects != null &&
                _openProjects.Contains(project))
            {
                if (_smartyVariables != null)
                {
                    lock (_smartyVariables)
                    {
                        // Compute keys to return
                        List<IFileInfo> keys = new List<IFileInfo>();
                        // Keys are collected first and removed afterwards, because removing from a
                        // dictionary while enumerating its keys throws.
                        foreach (IFileInfo file in _smartyVariables.Keys)
                        {
                            if (file.Project == project)
                            {
                                keys.Add(file);
                            }
                        }
                        foreach (IFileInfo file in keys)
                        {
                            _smartyVariables.Remove(file);
                        }
                    }
                }
                var analyze = project as ICommonProjectAnalysis;
                // Stops rescans for this project.
                if (analyze != null) analyze.OnSourceFileAnalysed -= SourceFileAnalysed;
                _openProjects.Remove(project);
            }
        }

        private void SourceFileAnalysed(object sender, SourceFileAnalysedEventArgs args)
        {
            IEnumerable<IVariableNode> locals = EnumerateSmartyVariables(args.SourceFile);
            // An empty result removes the file's entry, so files without `assign` calls leave
            // nothing in the cache.
            if (locals == null || locals.Count() == 0)
            {
                if (_smartyVariables != null)
                {
                    // Remove registry
                    lock (_smartyVariables)
                    {
                        _smartyVariables.Remove(args.SourceFile);
                    }
                }
            }
            else
            {
                // Store registy
                var dict = _smartyVariables ?? (_smartyVariables =
                    new Dictionary<IFileInfo, IEnumerable<IVariableNode>>(
                        new FileInfoComparer()));
                lock (dict)
                {
                    // Overwrites any previous list for the file, so each re-analysis replaces the
                    // earlier results.
                    dict[args.SourceFile] = locals;
                }
            }
        }

        private class FileInfoComparer
            : IEqualityComparer<IFileInfo>
        {
            public bool Equals(IFileInfo x, IFileInfo y)
            {
                // Two file infos are the same key when their names match ignoring case and they
                // belong to the same project object.
                return x.FileName.Equals(y.FileName,
                    StringComparison.OrdinalIgnoreCase) &&
                    x.Project == y.Project;
            }

            public int GetHashCode(IFileInfo obj)
            {
                // Combines the file name and project hashes with a bitwise AND.
                return obj.FileName.GetHashCode() &
                    obj.Project.GetHashCode();
            }
        }

        private void InitializeSmarty(IProject project)
        {
            ICommonProjectAnalysis analysis;

            if ((analysis = project as ICommonProjectAnalysis) != null)
            {
                // The handler is subscribed before the initial scan, and the existing files are
                // then fed to it directly. Projects without analysis support never collect
                // variables.
                analysis.OnSourceFileAnalysed += SourceFileAnalysed;
                for (int i = 0; i < project.FilesCount; i++)
                {
                    SourceFileAnalysed(this, new SourceFileAnalysedEventArgs()
                    {
                        SourceFile = project.Files[i]
                    });
                }
            }
        }
    }
}
