/*
 * Walks a parsed Twig syntax tree to collect where names occur and which regions can be folded.
 * Name spans are grouped per name in Names and sorted once the whole tree has been visited. Fold
 * regions go into a TwigOutliningTags set, which is published as OutliningConstructs at that same
 * point. Clear must be called before each visit, because it empties the names and creates the set
 * that the visit methods add to.
 */
namespace Renvilia.VisualStudio.Twig.Classifier
{

    using Renvilia.PHP.Syntax.Ast;
    using Renvilia.PHP.Text;
    using Renvilia.PHP.Syntax;
    using Microsoft.VisualStudio.Text;
    using System.Collections.Generic;
    using System;
    using Renvilia.VisualStudio.Twig.Outlining;
    using Renvilia.VisualStudio.Editor.Htmlx;
    using Renvilia.VisualStudio.Twig.Common;
    using Renvilia.Twig.Parser;

    internal class TwigClassifierVisitor : TreeVisitor
    {



        public  Dictionary<string, List<Microsoft.VisualStudio.Text.Span>> Names => _names;
        /// <summary>
        /// Maps each name to every span it was recorded at; a name seen twice keeps both spans.
        /// </summary>
        Dictionary<string, List<Microsoft.VisualStudio.Text.Span>> _names = new Dictionary<string, List<Microsoft.VisualStudio.Text.Span>>();

        Common.EngineUtils.SpanComparer _comparer = new Common.EngineUtils.SpanComparer();


        public TwigOutliningTags OutliningConstructs => _outliningConstructs;
        /// <summary>
        /// Holds the last completed result. Clear does not reset it, so it changes only when
        /// VisitGlobalCode finishes.
        /// </summary>
        TwigOutliningTags _outliningConstructs;

        /// <summary>
        /// Set being filled by the current visit.
        /// </summary>
        TwigOutliningTags _outlining;

        public void Clear(ITextSnapshot version)
        {
            _names.Clear();
            _outlining = new TwigOutliningTags(version);
        }

        private void AddName(string name, Microsoft.VisualStudio.Text.Span position)
        {
            if (!_names.TryGetValue(name, out var spans))
            {
                _names[name] = spans = new List<Microsoft.VisualStudio.Text.Span>();
            }

            spans.Add(position);
        }

        public override void VisitGlobalCode(GlobalCode x)
        {
            base.VisitGlobalCode(x);

            // Sorting after the walk orders each name's spans with the SpanComparer, whatever
            // order the tree was visited in.
            foreach (var list in _names)
            {
                list.Value.Sort(_comparer);
            }

            _outliningConstructs = _outlining;
        }

        public override void VisitEncapsedExpression(EncapsedExpression x)
        {
            if (TwigAstUtils.IsName(x, out var name))
            {
                AddName(name, x.Span.ToVsSpan());
            }

            base.VisitEncapsedExpression(x);
        }

        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            if (TwigAstUtils.IsMember(x, out var name))
            {
                AddName(name, x.Span.ToVsSpan());
            }

            base.VisitDirectFcnCall(x);
        }


        public override void VisitConditionalStmt(ConditionalStmt x)
        {
            // Folds from the end of the condition to the end of the statement. With no usable
            // condition, it folds from two characters before the inner statement's start.
            if (x.Condition != null && x.Condition.Span.IsValid && x.Span.IsValid)
            {
                _outlining.AddConstruct(Microsoft.VisualStudio.Text.Span.FromBounds(x.Condition.Span.End, x.Span.End));
            }
            else if (x.Statement != null && x.Statement.Span.IsValid && x.Span.IsValid)
            {
                _outlining.AddConstruct(Microsoft.VisualStudio.Text.Span.FromBounds(x.Statement.Span.Start - 2, x.Span.End));
            }

            base.VisitConditionalStmt(x);
        }

        public override void VisitForeachVar(ForeachVar x)
        {
            AddVariableExpression(x.Target);

            base.VisitForeachVar(x);
        }

        private void AddVariableExpression(Expression expression)
        {
            // Only an item access whose index is a string literal counts. The literal's value is
            // the name, and the literal's own span is recorded, not the whole expression's span.
            if (expression is ItemUse itemUse && itemUse.Index is StringLiteral stringLiteral && itemUse.Index.Span.IsValid)
            {
                AddName(stringLiteral.Value, itemUse.Index.Span.ToVsSpan());
            }
        }


        public override void VisitBinaryEx(BinaryEx x)
        {
            if (x.Operation == Operations.Assign)
            {
                // An array-literal left side records each element that is an item access. Any
                // other left side is tried as a single item access.
                if (x.LeftExpr is ArrayEx innerk && x.LeftExpr.Operation == Operations.Array)
                {
                    foreach (var p in innerk.Items)
                    {
                        if (p.Value is ItemUse itemUse)
                        {
                            AddVariableExpression(itemUse);
                        }
                    }
                }
                else
                {
                    AddVariableExpression(x.LeftExpr);
                }
            }

            base.VisitBinaryEx(x);
        }


        public override void VisitForeachStmt(ForeachStmt x)
        {
            // Folds everything after the loop's value variable up to the end of the statement.
            _outlining.AddConstruct(Microsoft.VisualStudio.Text.Span.FromBounds(x.ValueVariable.Span.End, x.Span.End));

            base.VisitForeachStmt(x);
        }

        public override void VisitForStmt(ForStmt x)
        {
            // For and while loops fold their body span.
            _outlining.AddConstruct(x.Body.Span.ToVsSpan());


            base.VisitForStmt(x);
        }

        public override void VisitWhileStmt(WhileStmt x)
        {
            _outlining.AddConstruct(x.Body.Span.ToVsSpan());
            base.VisitWhileStmt(x);
        }



    }
}
