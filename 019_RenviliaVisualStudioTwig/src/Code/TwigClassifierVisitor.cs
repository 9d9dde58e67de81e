using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Text;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.Twig.Parser;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// AST visitor used to collect names.
    /// </summary>
    class TwigClassifierVisitor : TreeVisitor
    {
        /// <summary>
        /// Compiled outlining tags.
        /// </summary>
        private TwigOutliningTags _outliningConstructs;

        /// <summary>
        /// Used outlining tags.
        /// </summary>
        private TwigOutliningTags _outlining;

        /// <summary>
        /// Discovered names: 
        /// Variables with prefix - '$', or functions, name must be lowercased
        /// </summary>
        public Dictionary<string, List<Span>> Names { get { return _names; } }

        /// <summary>
        /// Discovered names: 
        /// Variables with prefix - '$', or functions, name must be lowercased
        /// </summary>
        private Dictionary<string, List<Span>> _names
            = new Dictionary<string, List<Span>>();

        /// <summary>
        /// Gets compiled outlining tags.
        /// </summary>
        public TwigOutliningTags OutliningConstructs { get { return _outliningConstructs; } }

        /// <summary>
        /// Span comparer.
        /// </summary>
        EngineUtils.SpanComparer _comparer = new EngineUtils.SpanComparer();

        /// <summary>
        /// Resets state for a new parse; names are emptied and outlining starts over for the given
        /// snapshot, while OutliningConstructs keeps the previous result until the next
        /// VisitGlobalCode finishes.
        /// </summary>
        public void Clear(ITextSnapshot version)
        {
            _names.Clear();
            _outlining = new TwigOutliningTags(version);
        }

        /// <summary>
        /// Collects every occurrence of a name; the first occurrence creates the list, later ones
        /// append, so duplicates at different spans are all kept.
        /// </summary>
        void AddName(string name, Span position)
        {
            if (_names.ContainsKey(name))
            {
                _names[name].Add(position);
            }
            else
            {
                _names.Add(name, new List<Span>() { position });
            }
        }

        /// <summary>
        /// Handle classification at the end.
        /// </summary>
        /// <param name="x"></param>
        public override void VisitGlobalCode(GlobalCode x)
        {
            // The tree must be fully walked before sorting, since spans are added in visit order,
            // not text order.
            base.VisitGlobalCode(x);

            // Each name's spans are sorted with the span comparer so consumers get them in a
            // stable order.
            foreach (var item in _names)
                item.Value.Sort(_comparer);

            // Published only after the whole tree is visited, so readers never see a partly built
            // set of outlining tags.
            _outliningConstructs = _outlining;
        }

        /// <summary>
        /// Names classification.
        /// </summary>
        /// <param name="x"></param>
        public override void VisitEncapsedExpression(EncapsedExpression x)
        {
            string name;
            if (TwigAstUtils.IsName(x, out name))
            {
                this.AddName(name, x.Span.ToVsSpan());
            }

            base.VisitEncapsedExpression(x);
        }

        /// <summary>
        /// Twig methods.
        /// </summary>
        /// <param name="x"></param>
        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            string name;
            if (TwigAstUtils.IsMember(x, out name))
            {
                this.AddName(name, x.Span.ToVsSpan());
            }

            base.VisitDirectFcnCall(x);
        }

        /// <summary>
        /// Constructs for outlining.
        /// </summary>
        /// <param name="x"></param>
        public override void VisitConditionalStmt(ConditionalStmt x)
        {
            // With a condition, the fold starts right after the condition text and runs to the end
            // of the statement, keeping the condition visible.
            if (x.Condition != null && x.Condition.Span.IsValid && x.Span.IsValid)
            {
                this._outlining.AddConstruct(Span.FromBounds(x.Condition.Span.End, x.Span.End));
            }
            else if (x.Statement != null && x.Statement.Span.IsValid && x.Span.IsValid)
            {
                // Without a condition, the fold starts two characters before the body to take in
                // the "{%" opener; a body at 10 folds from 8.
                this._outlining.AddConstruct(Span.FromBounds(x.Statement.Span.Start - ("{%".Length), x.Span.End));
            }

            base.VisitConditionalStmt(x);
        }

        /// <summary>
        /// Names of foreach variables.
        /// </summary>
        /// <param name="x"></param>
        public override void VisitForeachVar(ForeachVar x)
        {
            this.AddVariableExpression(x.Target);
            base.VisitForeachVar(x);
        }

        private void AddVariableExpression(Expression expression)
        {
            // Only indexer targets with a string literal index are recorded; plain variables and
            // other expressions add nothing here.
            var indexer = expression as ItemUse;

            // For attributes and other string literals
            if (indexer != null && indexer.Index is StringLiteral)
            {
                if (indexer.Index.Span.IsValid)
                {
                    // The literal's value is the name, and its own span is the position, not the
                    // span of the whole indexer.
                    AddName(((StringLiteral)indexer.Index).Value, indexer.Index.Span.ToVsSpan());
                }
            }
        }

        /// <summary>
        /// Names of variables on the left side of a double arrow.
        /// </summary>
        /// <param name="x"></param>
        public override void VisitBinaryEx(BinaryEx x)
        {
            // Only the left side of a "=>" pair is treated as a declared name.
            if (x.Operation == Operations.DoubleArrow)
            {
                // Non associative arrays must be handled with this code
                if (x.LeftExpr is ArrayEx && x.LeftExpr.Operation == Operations.Array)
                {
                    // For a list-style array on the left, each value item that is an indexer is
                    // recorded separately.
                    var expression = x.LeftExpr as ArrayEx;
                    var valueItems = expression.Items.OfType<ValueItem>().Where(i => i.ValueExpr is ItemUse);
                    foreach (var valueItem in valueItems)
                    {
                        this.AddVariableExpression(valueItem.ValueExpr);
                    }
                }
                else
                {
                    this.AddVariableExpression(x.LeftExpr);
                }
            }

            base.VisitBinaryEx(x);
        }

        public override void VisitForeachStmt(ForeachStmt x)
        {
            // The fold begins after the value variable, so the loop header stays visible when
            // collapsed.
            this._outlining.AddConstruct(Span.FromBounds(x.ValueVariable.Span.End, x.Span.End));
            base.VisitForeachStmt(x);
        }

        public override void VisitForStmt(ForStmt x)
        {
            // Only the body folds, leaving the loop header visible.
            this._outlining.AddConstruct(x.Body.Span.ToVsSpan());
            base.VisitForStmt(x);
        }

        public override void VisitWhileStmt(WhileStmt x)
        {
            this._outlining.AddConstruct(x.Body.Span.ToVsSpan());
            base.VisitWhileStmt(x);
        }
    }
}
