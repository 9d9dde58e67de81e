/*
 * Finds runs of && operands in which each operand is a member access on the operand before it, and
 * offers to collapse each run into one null-safe access chain. Only the topmost && of a nested &&
 * tree is processed. It flattens the tree into a left-to-right operand list and scans adjacent
 * pairs using semantic comparison. For each run it builds an action that spans from the run's
 * first operand to its last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Syntax.Comparison;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    class BinaryEx_And_CodeAction : CodeActionProvider<BinaryEx>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, BinaryEx expr, Span range)
        {
            ResolveNullSafeObjectOperation(result, expr);
        }

        /// <summary>
        /// Rebuilds the chain's text by walking from the last access back through IsMemberOf toward
        /// its head.
        /// </summary>
        static ICodeAction SimplifyChainCodeAction(IExpression first, IExpression chain)
        {
            Span span = Span.FromBounds(SyntaxFacts.EntireSpan(first).Start, SyntaxFacts.EntireSpan(chain).End);

            // foo?->a&&foo?->a->b$|&&
            // a::foo?->a?->b$|?->c&&
            return new SimpleCodeAction("Simplify with ?->", KnownCodeActions.SimplifyWithNullSafe, span, (tokens) =>
            {
                string code = string.Empty;
                bool nullsafe = false;

                var walk = chain;
                // A '?' goes between a part and the text already built unless the part to its
                // right was already null-safe. For example, parts ->b and ->c join as ->b?->c.
                while (walk is VarLikeConstructUse isvar)
                {
                    // ->a|
                    var part = tokens.GetText(isvar.IsMemberOf != null
                        ? Span.FromBounds(isvar.IsMemberOf.Span.End, isvar.Span.End)
                        : isvar.Span);
                    // ->a|?b|? no nullsafe/arrow at first implicit
                    var nsafe = nullsafe ? "" : "?";
                    // ?->left|?ismemberof|
                    // ?->merge|
                    code = string.IsNullOrEmpty(code) ? part : part + nsafe + code;
                    // a|
                    walk = isvar.IsMemberOf;
                    // isnullsafe
                    nullsafe = isvar.IsNullSafeObjectOperation;
                }

                // A head that is not a VarLikeConstructUse is prefixed using its own full text.
                code = (walk != null ? tokens.GetText(SyntaxFacts.EntireSpan(walk)) + code : code);
                return code;
            });
        }

        static void ResolveNullSafeObjectOperation(IList<ICodeAction> result, BinaryEx expr)
        {
            // a?->b&& a??->b&& foo?->c&& foo??->c
            switch (expr)
            {
                // An && directly inside another && is skipped, so a chain is handled once, from
                // its root, and actions are not repeated for every sub-node.
                case { Operation: Operations.And, ContainingElement: BinaryEx { Operation: Operations.And } }:
                    return; // not the parent;
            }

            // The pooled list goes back to the pool when the method's scope ends.
            using var _ = ListPool<IExpression>.Scoped(out var flat);

            FlatternBinaryEx(flat, expr, Operations.And);

            IExpression first = null;
            IExpression chain = null;

            // Starts at 1 because each step compares flat[i-1] with flat[i].
            int i = 1;
            // The inner loop ends at a break in the run or at the list's end. An action is then
            // emitted and the state is reset, and scanning resumes from the same i.
            while (i < flat.Count)
            {
                for (; i < flat.Count; i++)
                {
                    // a && $a->member => {a,$a->member}
                    if (IsMemberOf(flat[i - 1], flat[i]))
                    {
                        chain = flat[i];
                        // Records the run's head only at the first matching pair, so later pairs
                        // extend only chain.
                        if (first == null)
                        {
                            first = flat[i - 1];
                        }
                        continue;
                    }
                    else if (first != null)
                    {
                        // continous a-chain interrupted
                        // $obj->b($isa) && $isb|
                        // OR
                        // A && $obj->toString() && $a::c
                        break;
                    }
                }

                if (first != null && chain != null)
                {
                    // not yet simplified
                    if (chain != first)
                    {
                        result.Add(SimplifyChainCodeAction(first, chain));
                        first = null;
                        chain = null;
                    }
                }
            }
        }

        /// <summary>
        /// Recursion goes left before right, keeping source order; e.g. (a &amp;&amp; b) &amp;&amp;
        /// c gives [a, b, c]. Any node that is not an op node becomes a leaf.
        /// </summary>
        static void FlatternBinaryEx(List<IExpression> flat, IExpression expr, Operations op)
        {
            if (expr is BinaryEx binary && binary.Operation == op)
            {
                FlatternBinaryEx(flat, binary.LeftExpr, op);
                FlatternBinaryEx(flat, binary.RightExpr, op);
                return;
            }

            flat.Add(expr);
        }

        static bool IsMemberOf(IExpression memberOf, IExpression expression)
        {
            if (expression is VarLikeConstructUse isvar)
            {
                // Semantic comparison lets two separately parsed occurrences of the same
                // expression match.
                return SemanticEqualityExtensions.IsSame(isvar.IsMemberOf, memberOf);
            }

            return false;
        }
    }
}
