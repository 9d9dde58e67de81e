using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Refactoring.Visitors;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.CodeSense.Parser;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using PHP.VisualStudio.Language.Nodes.Validation;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Refactoring.CodeActions.Extract;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// Source code refactoring support.
    /// </summary>
    public static class RefactoringFactory
    {
        /// <summary>
        /// Node kind flags relevant for classifying a referenced element.
        /// </summary>
        const NodeKind Mask_NameClassification =
            NodeKind.Variable | NodeKind.VariableName | NodeKind.This | NodeKind.Function | NodeKind.Type |
            NodeKind.Const | NodeKind.Label | NodeKind.Keyword | NodeKind.Member;

        /// <summary>
        /// Gets node at specified file position.
        /// </summary>
        /// <param name="file">File.</param>
        /// <param name="positionAt">Position to look for a node.</param>
        /// <param name="types">Type provider.</param>
        /// <param name="translateAliases">
        /// Whether aliased type names are bounded to actual quilified names (not guaranteed to exist yet).
        /// Otherwise an alias name is represented by <see cref="TranslatedTypeRef"/>.</param>
        /// <returns>Instance or <c>null</c>.</returns>
        public static INodeInfo FindNodeAt(IFileInfo file, int positionAt, ITypeProvider types, bool translateAliases = true)
        {
            Contract.ThrowIfNull(file);

            return FindNodeVisitor.FindNodeAt(file, positionAt, types, translateAliases);
        }

        /// <summary>
        /// Enumerates references to the element located at specified location.
        /// </summary>
        /// <param name="files">Files to look up.</param>
        /// <param name="types">Type provider.</param>
        /// <param name="fileAt">File where the element is located.</param>
        /// <param name="positionAt">Position of the element.</param>
        /// <returns>Enumerator of <see cref="NodeReference"/> instances.</returns>
        public static IEnumerable<NodeReference> FindReferencesAt(IEnumerable<IFileInfo> files, ITypeProvider types, IFileInfo fileAt, int positionAt)
        {
            return FindReferencesAt(files, types, fileAt, positionAt, out var node);
        }

        /// <summary>
        /// Enumerates references to the element located at specified location.
        /// </summary>
        /// <param name="files">Files to look up.</param>
        /// <param name="types">Type provider.</param>
        /// <param name="fileAt">File where the element is located.</param>
        /// <param name="positionAt">Position of the element.</param>
        /// <param name="node">Found node at specified location.</param>
        /// <returns>Enumerator of <see cref="NodeReference"/> instances.</returns>
        public static IEnumerable<NodeReference> FindReferencesAt(IEnumerable<IFileInfo> files, ITypeProvider types, IFileInfo fileAt, int positionAt, out INodeInfo node)
        {
            Contract.ThrowIfNull(files);
            Contract.ThrowIfNull(fileAt);

            node = FindNodeAt(fileAt, positionAt, types, translateAliases: true);
            return FindReferencesAt(files, types, node);
        }

        /// <summary>
        /// Enumerates references to the element located at specified location.
        /// </summary>
        /// <param name="files">Files to look up.</param>
        /// <param name="types">Type provider or <c>null</c>.</param>
        /// <param name="node">Found node at specified location or <c>null</c>.</param>
        /// <returns>Enumerator of <see cref="NodeReference"/> instances.</returns>
        public static IEnumerable<NodeReference> FindReferencesAt(IEnumerable<IFileInfo> files, ITypeProvider types, INodeInfo node)
        {
            Contract.ThrowIfNull(files);

            // invalid position or not a semantic element
            if (node == null || node.ElementName == null)
            {
                return EmptyArray<NodeReference>.Instance;
            }

            // Masking drops flags such as Magic, so a magic constant is looked up as a plain
            // Const.
            switch (node.NodeKind & Mask_NameClassification)
            {
                case NodeKind.Type:
                    return FindTypesVisitor.FindReferences(files, types, node);

                case NodeKind.VariableName:
                case NodeKind.Variable:
                case NodeKind.This:
                    return FindVariablesVisitor.FindReferences(files, types, node);

                case NodeKind.Function:
                    return FindFunctionsVisitor.FindReferences(files, types, node);

                case NodeKind.Const:     // Global constant
                    return FindGlobalConstVisitor.FindReferences(files, types, node);

                case NodeKind.Const | NodeKind.Member:
                    return FindClassConstVisitor.FindReferences(files, types, node);

                case NodeKind.Field | NodeKind.Member: // member variable
                    return FindFieldVisitor.FindReferences(files, types, node);

                case NodeKind.Function | NodeKind.Member: // member function
                    return FindMethodVisitor.FindReferences(files, types, node);

                // An ambiguous member name is searched as both a method and a class constant, and
                // the results are joined.
                case NodeKind.Function | NodeKind.Const | NodeKind.Member:  // member function or class constant
                    return FindMethodVisitor.FindReferences(files, types, node)
                        .ConcatSafe(FindClassConstVisitor.FindReferences(files, types, node));

                case NodeKind.Label:
                    return FindLabelVisitor.FindReferences(files, types, node);

                case NodeKind.Keyword:  // null, false, true
                    return FindKeywordVisitor.FindReferences(files, types, node);

                default:
                    throw new ArgumentException(string.Format("Not handled '{0}'.", node.NodeKind));
            }
        }

        public static IFindVisitor CreateFindMethodVisitor(FindMemberSearchContext<Name> searchContext, ITypeProvider types, IReferenceCollection collection)
        {
            return new FindMethodVisitor(searchContext, types, collection);
        }

        public static IFindVisitor CreateFindFieldVisitor(FindMemberSearchContext<VariableName> searchContext, ITypeProvider types, IReferenceCollection collection)
        {
            return new FindFieldVisitor(searchContext, types, collection);
        }

        public static IFindVisitor CreateFindClassConstVisitor(FindMemberSearchContext<VariableName> searchContext, ITypeProvider types, IReferenceCollection collection)
        {
            return new FindClassConstVisitor(searchContext, types, collection);
        }

        /// <summary>
        /// Enumerates references to the element located at specified location.
        /// </summary>
        /// <param name="files">Files to look up.</param>
        /// <param name="types">Type provider or <c>null</c>.</param>
        /// <param name="node">Element reference.</param>
        /// <returns>Enumerator of <see cref="NodeReference"/> instances.</returns>
        public static IEnumerable<NodeReference> FindImplementationsAt(IEnumerable<IFileInfo> files, ITypeProvider types, INodeInfo node)
        {
            Contract.ThrowIfNull(files);

            // invalid position or not a semantic element
            if (node == null || node.ElementName == null)
            {
                return EmptyArray<NodeReference>.Instance;
            }

            // There is no mask here, so any extra flag on the kind means no implementations are
            // returned.
            switch (node.NodeKind)
            {
                case NodeKind.Type:
                    return FindImplementationsVisitor.FindImplementations(files, types, node);

                case NodeKind.Function | NodeKind.Member: // member function
                    return FindImplementationsVisitor.FindImplementations(files, types, node);

                default:
                    return EmptyArray<NodeReference>.Instance;
            }
        }

        /// <summary>
        /// Returns nothing when the graph is null or has no users; users without a span are
        /// skipped.
        /// </summary>
        public static IEnumerable<INodeSpan> FindTraitUses(ITypeInheritanceGraph types, QualifiedName traitFqn)
        {
            if (types != null)
            {
                var users = types.GetTraitUsers(traitFqn);
                if (users != null)
                {
                    foreach (var user in users)
                    {
                        if (user is INodeWithSpan nodeWithSpan && nodeWithSpan.NodeSpan is INodeSpan nodeSpan)
                        {
                            yield return nodeSpan;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the base classes and returns references to the nearest one that declares the
        /// method. Classes further up are not visited, and interfaces are not checked. An unknown
        /// class, or a null project, yields nothing.
        /// </summary>
        public static IEnumerable<NodeReference> FindPrototypes(IProjectContainer project, QualifiedName className, Name methodName)
        {
            if (project == null)
            {
                yield break;
            }

            var graph = Renvilia.PHP.ControlFlow.TypeRef.Helpers.ClassRefGraph.Get(project.Tables);
            var cref = graph[className];
            if (cref.Exists)
            {
                var @base = cref.BaseClass;
                // The walk stops at the first base class that is missing or does not exist in the
                // tables.
                while (@base != null && @base.Exists)
                {
                    var method = @base.GetMethod(methodName);
                    if (method != null)
                    {
                        foreach (var reference in TableHelpers.ResolveReferences(method))
                        {
                            yield return reference;
                        }

                        break;
                    }

                    @base = @base.BaseClass;
                }
            }
        }

        public static ISortUsesCodeAction GetInsertUseCodeAction(string leadingText, int position, QualifiedName qname, AliasKind kind, SortUsesFlags flags)
        {
            return new InsertUseCodeAction(leadingText, position, qname, kind, flags);
        }

        public static ISortUsesCodeAction GetSortUsesCodeAction(SortUsesFlags flags = SortUsesFlags.Default)
        {
            return new SortUsesCodeAction(flags, null);
        }

        public static bool TryGetRemoveUnusedUsesCodeAction(GlobalCode ast, SortUsesFlags flags, out ISortUsesCodeAction action, out Text.Span applicableToSpan)
        {
            // The analysis runs only when RemoveUnused is requested. On failure the span is
            // Invalid and the action is null.
            if (ast != null && (flags & SortUsesFlags.RemoveUnused) != 0)
            {
                var rewriter = new UnusedAliasAnalysis();
                rewriter.VisitGlobalCode(ast);

                var unused = rewriter.GetUnusedAliases;
                if (unused.Length != 0)
                {
                    // The span covers all the unused aliases, so a single action removes them
                    // together.
                    applicableToSpan = unused.Combine();
                    action = new SortUsesCodeAction(flags, unused.ToArray());
                    return true;
                }
            }

            applicableToSpan = Text.Span.Invalid;
            action = null;
            return false;
        }

        /// <summary>
        /// Gets code fixes.
        /// </summary>
        public static IEnumerable<IErrorFixCodeAction> GetCodeFixes(IProjectContainer project, CommonError error)
        {
            return ErrorFixResolver.GetCodeFixes(project, error);
        }

        /// <summary>
        /// Gets code actions.
        /// </summary>
        public static IList<ICodeAction> GetCodeActions(IProjectContainer project, GlobalCode ast, Span applicableTo)
        {
            // The pooled list goes back to the pool only when it is empty. A non-empty list is
            // handed to the caller and is not returned here.
            var result = DocComments.ObjectPool.ListPool<ICodeAction>.Allocate();
            GetCodeActions(result, project, ast, applicableTo);
            if (result.Count != 0)
            {
                return result;
            }
            else
            {
                DocComments.ObjectPool.ListPool<ICodeAction>.Free(result);
                return EmptyArray<ICodeAction>.Instance;
            }
        }

        /// <summary>
        /// Gets code actions.
        /// </summary>
        /// <param name="result">Where to add the actions.</param>
        /// <param name="project">Resolved project.</param>
        /// <param name="ast">AST of the source code file.</param>
        /// <param name="applicableTo">Source code selection.</param>
        /// <returns>Actual number of code actions added.</returns>
        public static int GetCodeActions(IList<ICodeAction> result, IProjectContainer project, GlobalCode ast, Text.Span applicableTo)
        {
            return CodeActionsResolver.GetCodeActions(result, project, ast, applicableTo);
        }

        public static bool TryGetExtractCodeAction(GlobalCode ast, Span selection, out IExtractCodeAction action)
        {
            action = null;
            // An empty selection never offers extraction, and a true result always comes with a
            // non-null action.
            return selection.Length > 0
                && ExtractResolver.IsExtractAvailable(ast, selection, out action)
                && action != null;
        }
    }
}
