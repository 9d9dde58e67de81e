/*
 * Walks a control flow graph from its entry to find blocks that are never reached and to learn how
 * the routine ends: whether Exit and Throws are reached, which jump statements end blocks leading
 * to Exit, and whether a path reaches Exit without one. Blocks are tagged with the flow contexts
 * they were reached in, and an edge is walked again only for a new context. A stack of contexts,
 * merged into _context, carries pending try-leaving edges and after-return state through finally
 * blocks. Depth and recursion caps cut the walk short and are reported as InternalLimitReached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System.Diagnostics.CodeAnalysis;
using Renvilia.PHP.DocComments.ObjectPool;
using System.Collections;

namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    internal sealed class UnreachableBlockVisitor : GraphVisitor, IDisposable
    {
        /// <summary>
        /// A ref struct because ReturnStatements is a span over the visitor's list, so the result
        /// cannot be stored on the heap.
        /// </summary>
        public ref struct State
        {
            public IEnumerable<Block> UnreachableBlocks;

            public bool IsExitUnreachable;

            public bool Throws;

            public bool ExitsWithoutReturn;

            public ReadOnlySpan<JumpStmt> ReturnStatements;

            public bool InternalLimitReached;
        }
        enum FlowContextFlags
        {
            None = 0,
            VisitedNormally = 1,
            VisitedAfterReturn = 2,
            VisitedAfterThrow = 4,
            Bits = VisitedNormally | VisitedAfterReturn
        }

        /// <summary>
        /// IsAfterReturn marks paths that came from a block ending in a jump to Exit;
        /// LeavingTryEdge is the try-leaving edge whose target is resumed once the finally block
        /// being walked is left.
        /// </summary>
        struct FlowContext
        {
            public bool IsAfterReturn;
            public LeaveTryEdge LeavingTryEdge;
            public FlowContext(bool isAfterReturn = false, LeaveTryEdge leavingTryEdge = null)
                => (IsAfterReturn, LeavingTryEdge) = (isAfterReturn, leavingTryEdge);
            public FlowContext With(LeaveTryEdge edge) => new FlowContext() { IsAfterReturn = this.IsAfterReturn, LeavingTryEdge = edge };
            public FlowContext With(bool isAfterReturn) => new FlowContext() { IsAfterReturn = isAfterReturn, LeavingTryEdge = this.LeavingTryEdge };
        }
        ControlFlowGraph _graph;
        Stack<FlowContext> _contextStack;
        FlowContext _context;
        int _recursion;
        FlagsTag<FlowContextFlags> _flags;
        HashSet<Block> _lazyUnreachableBlocks;
        bool _exitUnreachable;
        bool _throws;

        ValueList<JumpStmt> _lazyReturns;

        /// <summary>Whether a branch exists which cannot reach an UniformExitReturn block under normal (non-exception) conditions.</summary>
        bool _exitsWithoutReturn;

        bool _limitReached;

        /// <summary>
        /// At this depth a push is refused, the limit flag is set and the finally or exit
        /// continuation is not walked.
        /// </summary>
        const int MaxContextDepth = 64;

        const int MaxRecursion = 10240;

        /// <summary>
        /// Maps a context to the bits it is visited under. Example: after a return and leaving
        /// toward Throws gives VisitedAfterReturn | VisitedAfterThrow; a leaving edge toward any
        /// other target with no return gives VisitedNormally.
        /// </summary>
        FlowContextFlags GetFlagsFromContext(FlowContext context)
        {
            FlowContextFlags flag = FlowContextFlags.None;
            if (context.IsAfterReturn)
            {
                flag |= FlowContextFlags.VisitedAfterReturn;
            }
            if (context.LeavingTryEdge != null && context.LeavingTryEdge.Target == _graph.Throws)
            {
                flag |= FlowContextFlags.VisitedAfterThrow;
            }
            if (flag == FlowContextFlags.None)
            {
                flag = FlowContextFlags.VisitedNormally;
            }
            return flag;
        }

        /// <summary>
        /// Stack enumeration runs top first, so the innermost pending leaving edge wins, while
        /// IsAfterReturn is true if any entry has it; an empty or null stack yields the default
        /// context.
        /// </summary>
        static FlowContext Merge(Stack<FlowContext> contexts)
        {
            var ctx = default(FlowContext);
            if (contexts != null && contexts.Count != 0)
            {
                foreach (var c in contexts)
                {
                    ctx.IsAfterReturn |= c.IsAfterReturn;
                    ctx.LeavingTryEdge ??= c.LeavingTryEdge;
                    if (ctx.IsAfterReturn && ctx.LeavingTryEdge != null)
                    {
                        break;
                    }
                }
            }
            return ctx;
        }

        /// <summary>
        /// _context is recomputed after each push and pop so it reflects the whole stack.
        /// </summary>
        bool TryPushContext(FlowContext context)
        {
            if (_contextStack.Count == MaxContextDepth)
            {
                this._limitReached = true;
                return false;
            }
            _contextStack.Push(context);
            _context = Merge(_contextStack);
            return true;
        }

        void PopContext()
        {
            _contextStack.Pop();
            _context = Merge(_contextStack);
        }

        bool IsVisited(Block b) => _flags.GetFlagsFromTag(b) != FlowContextFlags.None;
        /// <summary>
        /// Returns true only when the current context bits are new for this block. Example: stored
        /// VisitedNormally and current VisitedAfterReturn stores both and returns true; a second
        /// after-return arrival returns false. Each true adds a bit, so a block's edge is walked at
        /// most three times.
        /// </summary>
        bool Tag(Block b)
        {
            var currentFlag = GetFlagsFromContext(_context);
            var storedFlags = _flags.GetFlagsFromTag(b);

            if ((storedFlags & currentFlag) != currentFlag)
            {
                _flags.SetFlagsToTag(b, storedFlags | currentFlag);
                return true;
            }
            return false;
        }

        HashSet<Block> GetOrCreateUnreachableBlocks()
        {
            return _lazyUnreachableBlocks ??= new HashSet<Block>();
        }

        UnreachableBlockVisitor()
        {
            this._context = default(FlowContext);
            this._contextStack = StackPool<FlowContext>.Allocate();
        }

        public void Dispose()
        {
            StackPool<FlowContext>.Free(_contextStack);
            _contextStack = null;
        }

        /// <summary>
        /// Disposing the visitor only frees the context stack, so the returned set and span stay
        /// usable.
        /// </summary>
        public static State CollectUnreachableBlocks(ControlFlowGraph graph)
        {
            if (graph == null)
            {
                throw new ArgumentNullException();
            }

            using var visitor = new UnreachableBlockVisitor();
            graph.Visit(visitor);
            return new State()
            {
                UnreachableBlocks = (IEnumerable<Block>)visitor._lazyUnreachableBlocks ?? EmptyArray<Block>.Instance,
                IsExitUnreachable = visitor._exitUnreachable,
                Throws = visitor._throws,
                ExitsWithoutReturn = visitor._exitsWithoutReturn,
                ReturnStatements = visitor._lazyReturns.AsSpan(),
                InternalLimitReached = visitor._limitReached,
            };
        }

        void Unreachable(Block target)
        {
            if (!IsVisited(target))
            {
                this.GetOrCreateUnreachableBlocks().Add(target);
            }
        }
        /// <summary>
        /// Added without a visited check; the final cleanup in SkipEmptyAndReachable drops reached
        /// ones.
        /// </summary>
        void Unreachable(IEnumerable<Block> blocks)
        {
            if (!EnumerationUtils.IsEmptyForSure(blocks))
            {
                this.GetOrCreateUnreachableBlocks().UnionWith(blocks);
            }
        }

        /// <summary>
        /// Statements and expressions inside blocks are not walked; only blocks and edges matter
        /// here.
        /// </summary>
        public override void VisitElement(ILangElement element)
        {
        }
        public override void VisitCFG(ControlFlowGraph x)
        {
            this._graph = x;
            _flags = FlagsTag<FlowContextFlags>.Allocate(x, 2 + 1);
            base.VisitCFG(x);
            // Exit counts as unreachable when no path tagged it; Throws may be absent from the
            // graph.
            _exitUnreachable = !IsVisited(x.Exit);
            _throws = (object)x.Throws != null && IsVisited(x.Throws);
            Unreachable(x.UnreachableBlocks);

            if (_lazyUnreachableBlocks != null && _lazyUnreachableBlocks.Count != 0)
            {
                SkipEmptyAndReachable(_lazyUnreachableBlocks);
            }
        }

        /// <summary>
        /// Only plain Block instances with no statements count; derived block types never do.
        /// </summary>
        static bool IsEmptyBlock(Block block) => block != null && block.GetType() == typeof(Block) && block.Statements.Count == 0;

        /// <summary>
        /// Replaces empty unreachable blocks with the non-empty unreachable blocks they lead to.
        /// Example: an empty unvisited block whose simple edge goes to an unvisited block with
        /// statements is removed and that block added; a visited block stops the chase. The
        /// processed set guards against cycles.
        /// </summary>
        void SkipEmptyAndReachable(HashSet<Block> blocks)
        {
            using var _ = QueuePool<Block>.Scoped(out var queue);

            foreach (var b in blocks)
            {
                if (IsEmptyBlock(b))
                {
                    queue.Enqueue(b);
                }
            }

            var processed = new HashSet<Block>();

            while (queue.TryDequeue(out var block))
            {
                if (!processed.Add(block))
                    continue;

                if (IsEmptyBlock(block))
                {
                    blocks.Remove(block);

                    if (IsVisited(block))
                        continue;  // already visited, skip this block

                    if (block.NextEdge is SimpleEdge simple)
                    {
                        if (simple.Target != block)
                            queue.Enqueue(simple.Target);
                        continue;
                    }

                    if (block.NextEdge is SwitchEdge || block.NextEdge is TryCatchEdge)
                    {
                        foreach (var target in block.NextEdge.Targets)
                            queue.Enqueue(target);
                        continue;
                    }
                }
                else if (!IsVisited(block))
                {
                    blocks.Add(block);
                }
            }

            // cleanup
            blocks.RemoveWhere(b => b == null || IsVisited(b));
        }

        protected override void VisitCFGBlockInternal(Block x)
        {
            // The edge is followed only when this block is reached in a new context, which ends
            // loops and repeated work.
            if (Tag(x))
            {
                HandleEdge(x);
            }
        }

        public override void VisitCFGConditionalEdge(ConditionalEdge x)
        {
            // Example: if (true) walks only TrueTarget and records FalseTarget unless it was
            // reached already; conditions that do not fold to a bool walk both branches through
            // the base visitor.
            if (ExpressionValue.TryGetValue(x.Condition, out var value) && ExpressionValue.ObjectToBool(value) is bool booltest)
            {
                if (booltest)
                {
                    x.TrueTarget.Visit(this);
                    Unreachable(x.FalseTarget);
                }
                else
                {
                    x.FalseTarget.Visit(this);
                    Unreachable(x.TrueTarget);
                }
            }
            else
            {
                base.VisitCFGConditionalEdge(x);
            }
        }

        public override void VisitCFGTryCatchEdge(TryCatchEdge x)
        {
            // Every catch block is treated as reachable, whatever the body does.
            x.BodyBlock.Visit(this);
            foreach (var cat in x.CatchBlocks)
            {
                cat.Visit(this);
            }
        }

        public override void VisitCFGLeaveTryEdge(LeaveTryEdge x)
        {
            // Leaving a finally block resumes at the target of the pending leaving edge from the
            // context, so the walk continues where the try was headed; with none pending, this
            // edge's own target is walked.
            if (x.Leaving == LeaveTryEdge.LeavingWhat.Finally)
            {
                if (_context.LeavingTryEdge != null)
                {
                    _context.LeavingTryEdge.Target.Visit(this);
                }
                else
                {
                    x.Target.Visit(this);
                }
            }
            else
            {
                // Leaving a try or catch body through a finally walks the finally with this edge
                // pending, so x.Target is reached only through the finally's own leave edge; if
                // the push is refused, nothing further is walked.
                if (x.TryScope.FinallyBlock != null)
                {
                    if (TryPushContext(new FlowContext(false, x)))
                    {
                        x.TryScope.FinallyBlock.Visit(this);
                        PopContext();
                    }
                    return;
                }
                else
                {
                    x.Target.Visit(this);
                }
            }
        }

        public override void VisitCFGForeachMoveNextEdge(ForeachMoveNextEdge x)
        {
            x.BodyBlock.Visit(this);

            // Although this should be unreachable somehow
            // Foreach do result with iteration even if there are 0 iterations
            x.EndBlock.Visit(this);
        }

        /// <summary>
        /// Past MaxRecursion the block's edge is not followed. Blocks whose simple edge targets
        /// Exit take the exit path, and the counter is decremented on every path.
        /// </summary>
        void HandleEdge(Block x)
        {
            if (++_recursion >= MaxRecursion)
            {
                this._limitReached = true;
                // escape on emergency
            }
            else if (x.NextEdge is SimpleEdge && ((SimpleEdge)x.NextEdge).Target == _graph.Exit)
            {
                HandleExitEdge(x);
            }
            else
            {
                x.NextEdge?.Visit(this);
            }

            _recursion--;
        }

        /// <summary>
        /// A block ending in a JumpStmt records it and continues in an after-return context, so
        /// Exit is tagged VisitedAfterReturn; otherwise, unless the path already came from a
        /// return, the routine is marked as exiting without return. The next edge, which leads to
        /// Exit, is then walked under the pushed context.
        /// </summary>
        void HandleExitEdge(Block x)
        {
            int addedCount = 0;

            // returns from the body of the block if any
            // keep analysing the body if we were not called from another return statement
            if (EnumerationUtils.LastOrDefault(x.Statements) is JumpStmt s)
            {
                this._lazyReturns.Add(s);
                addedCount = 1;
            }
            else if (!_context.IsAfterReturn)
            {
                this._exitsWithoutReturn = true;
            }

            if (TryPushContext(new FlowContext(addedCount != 0)))
            {
                // continue analysing from {x} on
                x.NextEdge?.Visit(this);
                PopContext();
            }
        }
    }
}
