/*
 * Finds the syntax nodes that intersect a span and collects the code actions that registered
 * providers offer for them. The static constructor registers each provider once, in one of two
 * tables: one keyed by an expression's Operation and one keyed by the node type the provider
 * reports through ElementType. GetCodeActions walks every element intersecting the span. For an
 * expression it tries the operation table first, and otherwise it tries the type table. The
 * provider it finds appends actions to the caller's list, and the method returns how many were
 * added.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Refactoring.CodeActions.Implementation;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    internal static class CodeActionsResolver
    {
        /// <summary>
        /// Providers chosen by expression Operation. This table is searched first, so an expression
        /// whose operation is registered here is never also handed to a type-keyed provider.
        /// </summary>
        static readonly Dictionary<Operations, ICodeActionProvider> s_actions_by_operation = new Dictionary<Operations, ICodeActionProvider>();
        /// <summary>
        /// Providers keyed by the type from their ElementType. Lookup uses node.GetType(), so only
        /// an exact type match hits, and a subclass of a registered type finds nothing.
        /// </summary>
        static readonly Dictionary<Type, ICodeActionProvider> s_actions_by_type = new Dictionary<Type, ICodeActionProvider>();

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so registering two providers for the same
        /// operation or the same ElementType makes the type initializer fail.
        /// </summary>
        static CodeActionsResolver()
        {
            Add<GlobalCodeCodeAction>();
            Add<ConditionalExCodeAction>(Operations.Conditional);
            Add<ValueAssignExCodeAction>();
            Add<IfStmtCodeAction>();
            Add<SwitchStmtCodeAction>();
            Add<MethodDeclCodeAction>();
            
            Add<StringLiteralCodeAction>(Operations.StringLiteral); // only action when string literal is selected
            Add<ArrayExCodeAction>();

            Add<FormalParamCodeAction>();

            Add<BinaryEx_And_CodeAction>(Operations.And);
            Add<BinaryEx_Concat_CodeAction>(Operations.Concat);
            Add<ConcatExCodeAction>(Operations.ConcatEx);

            Add<DirectFcnCallAction>(Operations.FcnCall);

            Add<ConstDeclListAction>();

            Add<PseudoConstUseCodeAction>();
            Add<PseudoClassConstCodeAction>();

            Add<NamespaceDeclCodeAction>();
            Add<LambdaFunctionCodeAction>(Operations.Lambda);
            Add<ArrowFunctionCodeAction>(Operations.ArrowFunc);
        }

        static void Add<TProvider>(Operations op) where TProvider : ICodeActionProvider, new()
        {
            // One instance per provider type is created here and reused for every request, so any
            // state a provider keeps is shared across all calls.
            var a = new TProvider();
            s_actions_by_operation.Add(op, a);
        }

        static void Add<TProvider>() where TProvider : ICodeActionProvider, new()
        {
            var a = new TProvider();
            // The key comes from the provider itself, so the node type it handles is whatever its
            // ElementType reports.
            s_actions_by_type.Add(a.ElementType, a);
        }

        #region GetCodeActions

        /// <summary>
        /// Call all code action providers overlapping given SPAN of given AST.
        /// </summary>
        /// <param name="result">Result list of code actions.</param>
        /// <param name="project">Project the AST belongs to.</param>
        /// <param name="ast">Root node of actually analyzed AST.</param>
        /// <param name="applicableTo">Span to which code actions are applied.</param>
        /// <returns>Number of added code actions.</returns>
        public static int GetCodeActions(IList<ICodeAction> result, IProjectContainer project, GlobalCode ast, Span applicableTo)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            // The count is taken before resolving, so the return value covers only new entries.
            // For example, if the list already holds 3 actions and the providers add 2, the method
            // returns 5 - 3 = 2.
            int added = result.Count;

            foreach (var node in ast.ElementsIntersectingSpan(applicableTo))
            {
                // This is an if/else-if, so a node that matches in the operation table is not also
                // looked up by type.
                if (node is IExpression expr && s_actions_by_operation.TryGetValue(expr.Operation, out var codeActionOp))
                {
                    codeActionOp.Resolve(result, project, node, applicableTo);
                }
                else if (s_actions_by_type.TryGetValue(node.GetType(), out var codeActionType))
                {
                    codeActionType.Resolve(result, project, node, applicableTo);
                }
            }

            return result.Count - added;
        }

        #endregion
    }
}
