/*
 * Generates method stubs for a type declaration and inserts them into the type's text buffer as
 * one refactoring edit. The public entry point finds the type's node in its source unit's AST. The
 * private overload asks for every override action of that type, keeps those that match the mode
 * and an optional declaring type, and concatenates their replacement text. The resulting string
 * goes to DoEdit at the declaration's last character, together with the mode's reformat flag.
 */
using System.Linq;
using System.Text;
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Resources;

namespace PHP.VisualStudio.Language.Refactoring
{
    internal class ImplementClassCommand : RefactoringCommandBase
    {
        #region Construction

        private ImplementClassCommand(ITextView view, ITextBuffer buffer)
            : base(view, buffer)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Implement original interface implementation class.
        /// </summary>
        /// <param name="view">Active view.</param>
        /// <param name="type">Type to implement.</param>
        /// <param name="mode">Implementation mode.</param>
        public static void ImplementClass(ITextView view, TypeDecl type, QualifiedName? memberOfType, ImplementClassMode mode)
        {
            var globalCode = type.ContainingSourceUnit.Ast;
            // Single throws unless exactly one type node in the file's AST wraps this declaration.
            var self = GlobalCodeNode.GetNode(globalCode).Types.Single(t => t.TypeDecl == type);

            ImplementClass(view, globalCode.GetTextBuffer(), self, memberOfType, mode);
        }

        private static void ImplementClass(ITextView view, ITextBuffer buffer, TypeNode self, QualifiedName? memberOfType, ImplementClassMode mode)
        {
            var code = ImplementClass(self, memberOfType, mode);

            // One before the declaration's end, so text inserted here goes before its final
            // character, inside the type body.
            int position = self.TypeDecl.Span.End - 1;
            new ImplementClassCommand(view, buffer).DoEdit(ImplementClassActionName(mode), position, code, (mode & ImplementClassMode.DoReformat) != 0);
        }

        #endregion

        #region Helper Methods

        private static bool IsMethodToImplement(ITableTypeMember method, ImplementClassMode mode)
        {
            // Members that FunctionHelpers does not treat as overrideable are rejected in every
            // mode; a member that is not an IMethodNode is passed in as null.
            if (!FunctionHelpers.IsOverrideable(method as IMethodNode))
            {
                return false;
            }

            PhpMemberAttributes ma = method.MemberAttributes;

            // Only the bits under the OverrideMembers mask choose the case; other flags in mode
            // are ignored here.
            switch (mode & ImplementClassMode.OverrideMembers)
            {
                case ImplementClassMode.ImplementAbstractMembers:
                    return (ma & PhpMemberAttributes.Abstract) != 0;

                case ImplementClassMode.OverrideMembers:
                    // Rejects only members that are static but not abstract. Static alone masks to
                    // Static and fails, while static abstract or any non-static member passes.
                    return (ma & (PhpMemberAttributes.Abstract | PhpMemberAttributes.Static)) != PhpMemberAttributes.Static;

                case ImplementClassMode.ImplementInterface:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps the mode to its resource caption with underscores removed; a mode that matches no
        /// case yields null.
        /// </summary>
        private static string ImplementClassActionName(ImplementClassMode mode)
        {
            string name = null;

            switch (mode & ImplementClassMode.OverrideMembers)
            {
                case ImplementClassMode.ImplementAbstractMembers:
                    name = Resources.Resources.ImplementAbstractMembers;
                    break;

                case ImplementClassMode.OverrideMembers:
                    name = Resources.Resources.OverrideMembers;
                    break;

                case ImplementClassMode.ImplementInterface:
                    name = Resources.Resources.ImplementInterface;
                    break;
            }

            if (name != null)
                name = name.Replace("_", "");

            return name;
        }

        private static string ImplementClass(TypeNode self, QualifiedName? memberOfType, ImplementClassMode mode)
        {
#pragma warning disable 618

            // The options decide whether generated methods get doc comments; the stubs are
            // indented with four spaces.
            IAdvancedOptions options = OptionsService.GetOptions().AdvancedOptions;
            ClassRefGraph rg = self.Project.GetClassRefGraph();
            var actions = ImplementMethodOverrideAction.ResolveMethodOverrideActions(self, options.GeneratedMethodWithDocCommment, "    ");

#pragma warning restore

            // concat edits as string
            StringBuilder sb = ObjectPool.StringBuilderPool.Allocate();

            // Replacement text is appended in the order the actions are returned, skipping those
            // rejected by the mode.
            foreach (var action in actions)
            {
                if (IsMethodToImplement(action.Prototype, mode))
                {
                    // When memberOfType is absent, every action that passes the mode check is
                    // kept.
                    if (memberOfType.HasValue)
                    {
                        // skip if memberOfType does not match
                        if (((mode & ImplementClassMode.Recursive) == 0) ?
                            !memberOfType.Value.Equals(action.Prototype.MemberOf) :  // must be implemented immediately
                            !rg.IsAssignableFrom(action.Prototype.MemberOf, memberOfType.Value)) // could be inherited from base interface
                            continue;
                    }

                    sb.Append(action.Replacement.NewText);
                }
            }

            // Takes the text and returns the builder to the pool; the string is empty when no
            // action matched.
            return ObjectPool.StringBuilderPool.GetStringAndFree(sb);
        }
        #endregion
    }
}
