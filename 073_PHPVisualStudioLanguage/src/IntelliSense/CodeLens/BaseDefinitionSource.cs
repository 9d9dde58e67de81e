/*
 * Adds a "prototype" CodeLens entry to method declarations, linking to their base definition.
 * CreateData builds data only for MethodDecl elements, and the entry applies only to non-private
 * methods whose containing type is not an interface. On refresh it looks up prototypes by the
 * containing type's qualified name and the method name. If at least one prototype exists it shows
 * fixed text and a tooltip, and otherwise it clears both. A click repeats the lookup and passes
 * every result to the go-to handler.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PHP.VisualStudio.Language.Editor.CodeLens;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.IntelliSense.CodeLens
{
    /// <summary>
    /// Ordered after the implementations lens, which is itself ordered after references.
    /// </summary>
    [Export(typeof(IPhpCodeLensDataSource))]
    [Name(BaseDefinitionSource.Name)]
    [Order(After = ImplementorsSource.Name)]
    internal class BaseDefinitionSource : IPhpCodeLensDataSource
    {
        public const string Name = "base";

        public PhpCodeLensData CreateData(CodeLensDataContext context)
        {
            return (context.Element is MethodDecl ? new MethodPrototypeData(context) : null);
        }

        #region MethodPrototypeData

        class MethodPrototypeData : PhpCodeLensData
        {
            int _count = -1;
            /// <summary>
            /// Private methods and members of interfaces get no entry.
            /// </summary>
            bool IsAppliable => Context.Element is MethodDecl md && (md.Modifiers & PhpMemberAttributes.Private) == 0 && !md.ContainingType.MemberAttributes.IsInterface();

            public MethodPrototypeData(CodeLensDataContext context) : base(context)
            {
                DisplayText = string.Empty;
            }

            string CreateDisplayText()
            {
                return "prototype";
            }

            string CreateToolTip(NodeReference r)
            {
                return "Go to the base definition.";
            }

            IEnumerable<NodeReference> Resolve()
            {
                return Context.Element is MethodDecl md ? RefactoringFactory.FindPrototypes(Context.Project as IProjectContainer, md.ContainingType.QualifiedName, md.Name.Name)
                    : Enumerable.Empty<NodeReference>();
            }

            public override Task OnClick(RoutedEventArgs e)
            {
                GoToHandler.HandleGotoNodes(Resolve().ToArray(), NodeInfo.ElementName);
                return Task.CompletedTask;
            }

            public override void OnRefreshData(RefreshDataReason reason)
            {
                // A context change leaves the current text untouched.
                if (reason == RefreshDataReason.ContextChanged) return;

                if (IsAppliable)
                {
                    foreach (var r in Resolve())
                    {
                        // _count acts as a flag, -1 for nothing shown and 1 for shown. Exchange
                        // sets it to 1, and the text is written only on the change from -1, so
                        // repeated refreshes that find a prototype do not rewrite it. Only the
                        // first result is ever enumerated.
                        if (Interlocked.Exchange(ref _count, 1) != 1)     // test+set is atomic
                        {
                            DisplayText = CreateDisplayText();
                            ToolTip = CreateToolTip(r);
                        }
                        return; // first only
                    }
                }

                // This point is reached when the entry does not apply or when no prototype is
                // found.
                _count = -1;
                DisplayText = ToolTip = string.Empty;
            }
        }

        #endregion
    }
}
