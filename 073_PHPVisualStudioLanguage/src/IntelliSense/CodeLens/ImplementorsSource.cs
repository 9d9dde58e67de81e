/*
 * Shows how many overrides, implementations or trait uses exist for a method or type declaration.
 * CreateData accepts only MethodDecl and TypeDecl elements. The entry applies only when the
 * context is valid and the file belongs to a project. A method also must not be final or private,
 * and must not sit in a final type; a type must not be final. A refresh counts the results of
 * FindImplementationsAt over the project's files and rewrites the text only when the count
 * changes. A click resolves again and navigates to every result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PHP.VisualStudio.Language.Editor.CodeLens;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Refactoring;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.IntelliSense.CodeLens
{
    /// <summary>
    /// Ordered after the references lens, and BaseDefinitionSource orders itself after this one.
    /// </summary>
    [Export(typeof(IPhpCodeLensDataSource))]
    [Name(ImplementorsSource.Name)]
    [Order(After = ReferencesSource.Name)]
    internal class ImplementorsSource : IPhpCodeLensDataSource
    {
        public const string Name = "implementations";

        public PhpCodeLensData CreateData(CodeLensDataContext context)
        {
            return (context.Element is MethodDecl || context.Element is TypeDecl) ? new ImplementationsData(context) : null;
        }

        #region ImplementationsData

        class ImplementationsData : PhpCodeLensData
        {
            /// <summary>
            /// Holds the last count shown, with -1 meaning nothing shown, so the first applicable
            /// refresh always sets the text, even for 0.
            /// </summary>
            int _count = -1;

            bool IsAppliable
            {
                get
                {
                    if (Context.IsValid && this.NodeInfo.File.Project != null)
                    {
                        if (Context.Element is MethodDecl md)
                        {
                            // For example, a public method in a non-final class applies, while a
                            // final method, a private method or any method of a final class does
                            // not.
                            return (md.Modifiers & PhpMemberAttributes.Final) == 0 && (md.Modifiers & PhpMemberAttributes.Private) == 0 && (md.ContainingType.MemberAttributes & PhpMemberAttributes.Final) == 0;
                        }
                        else if (Context.Element is TypeDecl td)
                        {
                            return (td.MemberAttributes & PhpMemberAttributes.Final) == 0;
                        }
                    }

                    return false;
                }
            }

            public ImplementationsData(CodeLensDataContext context) : base(context)
            {
                DisplayText = string.Empty;
            }

            string CreateDisplayText(int count)
            {
                // For example, a method with 1 result gets "1 override" and one with 3 gets "3
                // overrides". A trait with 2 gets "2 uses", and any other type with 0 gets "0
                // implementations".
                if (Context.Element is MethodDecl)
                    return count == 1 ? "1 override" : string.Format("{0} overrides", count);
                else if (Context.Element is TypeDecl td)
                    return td.MemberAttributes.IsTrait() ? (count == 1 ? "1 use" : string.Format("{0} uses", count))
                        : (count == 1 ? "1 implementation" : string.Format("{0} implementations", count));
                else
                    return string.Empty;
            }

            IEnumerable<NodeReference> Resolve()
            {
                if (this.NodeInfo.File.Project != null)
                {
                    var typeprovider = new RefactoringTypeProvider(this.NodeInfo.File.Project);
                    // Only the files of the declaring file's own project are searched.
                    return Renvilia.PHP.Refactoring.RefactoringFactory.FindImplementationsAt(this.NodeInfo.File.Project.Files, typeprovider, this.NodeInfo);
                }
                else
                {
                    return NodeReference.EmptyArray;
                }
            }

            public override Task OnClick(RoutedEventArgs e)
            {
                GoToHandler.HandleGotoNodes(Resolve().ToArray(), NodeInfo.ElementName);
                return Task.CompletedTask;
            }

            public override void OnRefreshData(RefreshDataReason reason)
            {
                // A context change is ignored and keeps the current text.
                if (reason == RefreshDataReason.ContextChanged) return;

                if (IsAppliable)
                {
                    // Count enumerates the whole result. Because a click resolves again, the list
                    // it navigates to can differ from the count shown.
                    int cnt = Resolve().Count();
                    // Exchange stores the new count and returns the old one, and the text is
                    // rebuilt only when the two differ.
                    if (Interlocked.Exchange(ref _count, cnt) != cnt)     // test+set is atomic
                    {
                        DisplayText = CreateDisplayText(cnt);
                    }
                }
                else
                {
                    // Resetting to -1 forces a text update if the element becomes applicable
                    // again.
                    _count = -1;
                    DisplayText = string.Empty;
                }
            }
        }

        #endregion
    }
}
