using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    /// <summary>
    /// Inserts a special <see cref="CallbackStmt"/> after (or in front) of specified position within a Block covering the position.
    /// </summary>
    sealed class StatementCallbackVisitor : GraphVisitor
    {
        /// <summary>
        /// Visiting this statement runs the callback and ignores the visitor.
        /// </summary>
        sealed class CallbackStmt : Statement
        {
            readonly Action _callback;

            public CallbackStmt(Span span, Action callback)
                : base(span)
            {
                _callback = callback;
            }

            public override void VisitMe(TreeVisitor visitor)
            {
                _callback();
            }
        }

        /// <summary>
        /// Determines whether statement was created by this class.
        /// </summary>
        public static bool IsDummyElement(AstNode x) => x is CallbackStmt;

        readonly ControlFlowGraph _graph;
        /// <summary>The position of the statement in the source code.</summary>
        readonly int _position;

        /// <summary>Already visited blocks.</summary>
        readonly HashSet<AstNode> _visited = new HashSet<AstNode>();

        /// <summary>Edges to be visited</summary>
        readonly Queue<Edge> _tobevisited = new Queue<Edge>();

        Block _isafter, _isbefore, _isin;

        /// <summary>Body span of the CFG being visited.</summary>
        readonly Span _bodySpan;

        #region Construction

        /// <summary>
        /// A negative position throws ArgumentException.
        /// </summary>
        StatementCallbackVisitor(ControlFlowGraph graph, Span body, int position)
        {
            if (position < 0) throw new ArgumentException();

            _graph = graph;
            _position = position;
            _bodySpan = body;
        }

        Span GetBlockSpan(Block x)
        {
            if (x != null)
            {
                // An empty ExitBlock maps to the last character of the body (clamped at 0), and an
                // empty StartBlock to its first character. Any other empty block, or one with no
                // valid statement span, yields Span.Invalid and is left unclassified.
                var statements = x.Statements;
                if (statements != null && statements.Count != 0)
                {
                    // Block: statements[0] -> statements[last], if available
                    var last = statements.LastOrDefault(stmt => stmt.Span.IsValid);
                    // The start comes from the first statement and the end from the last statement
                    // whose span is valid.
                    if (last != null)
                    {
                        return Span.FromBounds(
                            statements[0].Span.Start,
                            last.Span.End);
                    }
                }
                else if (x is ExitBlock)
                {
                    // last element - choose end - 1
                    return new Span(Math.Max(_bodySpan.End - 1, 0), 1);
                }
                else if (x is StartBlock)
                {
                    // first of the body
                    return new Span(_bodySpan.Start, 1);
                }
            }
            //
            return Span.Invalid;
        }

        public static void InstallCallbackAt(ControlFlowGraph graph, Span body, int position, Action callback, StateAtMode mode)
        {
            if (graph == null)
            {
                throw new ArgumentNullException();
            }

            var visitor = new StatementCallbackVisitor(graph, body, position);
            // The graph must be classified into _isin, _isafter and _isbefore before installing,
            // because InstallCallback reads them.
            visitor.VisitCFG(graph);
            visitor.InstallCallback(callback, mode);
        }

        void InstallCallback(Action callback, StateAtMode mode)
        {
            if (callback == null)
            {
                throw new ArgumentNullException();
            }

            // new callback statement
            var stmt = new CallbackStmt(new Span(_position, 0), callback);

            // hit the in
            if (_isin != null)
            {
                // The callback goes before or after the first statement that meets the mode's
                // test. If none does, it is appended to the end of the block.
                var stmts = _isin.Statements;
                for (int i = 0; i < stmts.Count; i++)
                {
                    var span = stmts[i].Span;
                    // Any other mode throws on the first statement. In an empty block the mode is
                    // never checked.
                    if (mode == StateAtMode.AfterContainingStatement)
                    {
                        if (span.Contains(_position))
                        {
                            // If the position hits the target of an assignment, the callback goes
                            // after that statement so it sees the state after the assignment.
                            var forwarded = stmts[i].ElementsAtPosition(_position).FirstOrDefault(x => x.ContainingElement is IAssignmentEx ex && ex.Target == x);
                            if (forwarded != null)
                            {
                                // statement[i] = containing = assignment
                                // statement[i+1] = target, insert after
                                stmts.Insert(i + 1, stmt);
                            }
                            else if (stmts[i] is ExpressionStmt exstmt && exstmt.Expression is IAssignmentEx assign && assign.RValue.Span.Contains(_position))
                            {
                                // this is statement that contains an assignment, while we in RValue so insert before the statement containing lvalue = rvalue
                                stmts.Insert(i, stmt);
                            }
                            else
                            {
                                // in the middle, find the statement first
                                stmts.Insert(i + 1, stmt);
                            }

                            return;
                        }

                        // in the middle of blocks[i] (after the statement, so insert in between)
                        if (span.Start > _position)
                        {
                            // The position lies between statements i-1 and i.
                            stmts.Insert(i, stmt);
                            return;
                        }
                    }
                    else if (mode == StateAtMode.BeforeContainingStatement)
                    {
                        // The callback is placed ahead of the first statement ending past the
                        // position.
                        if (span.End > _position)
                        {
                            stmts.Insert(i, stmt);
                            return;
                        }
                    }
                    else throw new ArgumentException();
                }

                //
                stmts.Add(stmt);
            }
            else if (_isafter != null)
            {
                // No block contains the position, so the callback opens the nearest following
                // block.
                _isafter.Statements.Insert(0, stmt);
            }
            else if (_isbefore != null)
            {
                // This is the nearest preceding block, or the exit block as a fallback when
                // nothing follows.
                _isbefore.Statements.Add(stmt);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        #endregion

        #region CFG Visitor

        public override void VisitCFG(ControlFlowGraph x)
        {
            // The base visit covers the start block. The rest are reached through the queue in
            // breadth-first order.
            base.VisitCFG(x);

            // 
            while (_tobevisited.Count != 0)
            {
                var edge = _tobevisited.Dequeue();
                // Blocks without a NextEdge enqueue null.
                if (edge != null)
                {
                    edge.Visit(this);
                }
            }

            //
            if (_isbefore == null)  // all blocks are after
            {
                // No block ended before the position, so the exit block is used as a last resort.
                _isbefore = x.Exit;
            }
        }

        protected override void VisitCFGBlockInternal(Block x)
        {
            // The visited set keeps loops from being walked again.
            if (!_visited.Add(x))  // ignore already visited
            {
                return;
            }

            //
            var span = GetBlockSpan(x);
            if (span.IsValid)
            {
                // A position exactly at the span end still counts as inside this block.
                if (span.Contains(_position) || span.End == _position)
                {
                    _isin = x;   // this block is "in"
                }
                else if (span.End < _position && (_isbefore == null || GetBlockSpan(_isbefore).Start < span.Start))
                {
                    // Keeps the preceding block with the latest start, which is the closest one.
                    _isbefore = x;
                }
                else if (span.Start > _position && (_isafter == null || GetBlockSpan(_isafter).Start > span.Start || _isafter == _graph.Throws))
                {
                    // Keeps the following block with the earliest start. A Throws block is
                    // replaced by any other candidate.
                    _isafter = x;
                }
            }

            // Visit neighbouring blocks unless we decided about _isin block yet.
            if (x.NextEdge != null && x.NextEdge.IsConditional)
            {
                // optimization, do not visit blocks behind conditional block in the AST to not get into _isin
                // the condition has position of the block
                if (x.NextEdge.Condition.Span.Contains(_position)/* put _isin after the condition */)
                {
                    // The callback belongs to the block owning the condition, and its successors
                    // are not queued.
                    _isin = x;
                    return;
                }
            }

            _tobevisited.Enqueue(x.NextEdge);
        }

        public override void VisitCFGConditionalEdge(ConditionalEdge x)
        {
            if (!_visited.Add(x))  // ignore already visited
            {
                return;
            }

            //
            if (x.Condition.Span.Contains(_position))
            {
                // if the assertion is in the condition, visit both edges at the same time
                x.TrueTarget.NextEdge.Visit(this);
                // This visits the branch targets' outgoing edges directly, so the target blocks
                // themselves are not classified.
                x.FalseTarget.NextEdge.Visit(this);
            }
            else
            {
                base.VisitCFGConditionalEdge(x);
            }
        }

        #endregion
    }
}
