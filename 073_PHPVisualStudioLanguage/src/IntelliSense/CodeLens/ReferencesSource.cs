/*
 * Counts references to any element across its own project and every project in the solution
 * hierarchy. CreateData builds data for every element, without filtering. Resolve gathers each
 * project's references and drops declarations. For a function that has exactly one type name and
 * looks like that type's constructor, it also adds the places where the class is created with new.
 * A refresh shows the count of distinct references, and a click navigates to the distinct set.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PHP.VisualStudio.Language.Editor.CodeLens;
using Renvilia.PHP.Refactoring;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Nodes.Project;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Refactoring;
using PHP.VisualStudio.Language.Refactoring.Implementation;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;

namespace PHP.VisualStudio.Language.IntelliSense.CodeLens
{
    [Export(typeof(IPhpCodeLensDataSource))]
    [Name(ReferencesSource.Name)]
    [Order]
    internal class ReferencesSource : IPhpCodeLensDataSource
    {
        public const string Name = "references";

        public PhpCodeLensData CreateData(CodeLensDataContext context)
        {
            return new Data(context);
        }

        #region ReferencesData

        class Data : PhpCodeLensData
        {
            /// <summary>
            /// The value starts at -1, so the first refresh always writes the text, even when it
            /// reads "0 references".
            /// </summary>
            int _count = -1;

            public Data(CodeLensDataContext context) : base(context)
            {
                DisplayText = string.Empty;
            }

            System.Collections.Generic.IEnumerable<NodeReference> Resolve()
            {
                var refs = Enumerable.Empty<NodeReference>();

                if (this.NodeInfo.File.Project is IProjectContainer project)
                {
                    // The pooled set removes duplicates, so the own project, when it also appears
                    // in the solution list, is searched once; the set goes back to the pool when
                    // the scope is disposed.
                    using (var hashScoped = Renvilia.PHP.DocComments.ObjectPool.HashSetPool<IProjectContainer>.Scoped(out var projects))
                    {
                        projects.Add(project);
                        foreach (var p in SolutionHierarchy.GetInstance().Projects)
                            projects.Add(p.Value);

                        foreach (var p in projects)
                        {
                            var typeprovider = new RefactoringTypeProvider(p);
                            var files = p.Files;
                            var r = Renvilia.PHP.Refactoring.RefactoringFactory.FindReferencesAt(files, typeprovider, this.NodeInfo);

                            // This applies to function nodes with exactly one type name whose
                            // element name is a construct name, or equals a simple type name, as
                            // with a method named like its class.
                            if (NodeInfo.NodeKind == NodeKind.Function && NodeInfo.TypeNames?.Count == 1)
                            {
                                // check for reference to new class
                                var elemname = new Renvilia.PHP.Syntax.Name(NodeInfo.ElementName);
                                if (elemname.IsConstructName || NodeInfo.TypeNames[0].Name.Equals(NodeInfo.ElementName) && NodeInfo.TypeNames[0].IsSimpleName)
                                    r = r.Concat(ResolveReferencesToNewClass(files, typeprovider, NodeInfo.TypeNames[0]));
                            }

                            // consider references only if there is any, do not add None (declaration)
                            if (r is System.Collections.ICollection rr && rr.Count == 0)
                                continue;

                            // Declaration sites are filtered out, so only uses are counted.
                            refs = refs.ConcatSafe(r.Where(r => !r.IsDeclaration));
                        }
                    }
                }

                return refs;
            }

            static IEnumerable<NodeReference> ResolveReferencesToNewClass(IEnumerable<Renvilia.PHP.Nodes.Project.IFileInfo> files, Renvilia.PHP.Refactoring.ITypeProvider types, Renvilia.PHP.Syntax.QualifiedName classname)
            {
                // A synthetic NodeInfo describes the class as a type, so the general reference
                // search can be reused.
                var info = new NodeInfo() { ElementName = classname.ToString(), NodeKind = NodeKind.Type };
                return Renvilia.PHP.Refactoring.RefactoringFactory.FindReferencesAt(files, types, info)
                    .Where(r => r.Element != null && (r.Element.ContainingElement is Renvilia.PHP.Syntax.Ast.NewEx || r.Element.ContainingElement?.ContainingElement is Renvilia.PHP.Syntax.Ast.NewEx));
            }

            public override Task OnClick(RoutedEventArgs e)
            {
                // Distinct removes references that several projects' searches returned more than
                // once.
                GoToHandler.HandleGotoNodes(Resolve().DistinctToArray(), NodeInfo.ElementName);

                return Task.CompletedTask;
            }

            public override void OnRefreshData(RefreshDataReason reason)
            {
                // Runs for every refresh reason, including ContextChanged. For example, 3 distinct
                // references show "3 references", 1 shows "1 reference" and 0 shows "0
                // references".
                int cnt = Resolve().DistinctCount();
                if (Interlocked.Exchange(ref _count, cnt) != cnt)   // atomic
                {
                    DisplayText = cnt != 1 ? string.Format("{0} references", cnt) : "1 reference";
                }
            }
        }

        #endregion
    }
}
