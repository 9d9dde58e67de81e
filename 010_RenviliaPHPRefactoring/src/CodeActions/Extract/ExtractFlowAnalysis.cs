/*
 * Finds out what a selection of statements, or a single expression, needs to become a separate
 * routine. It records the variables the selection reads before setting them, the variables it
 * writes that are read afterwards, and whether it returns a value or yields. Build wraps the
 * elements in a control flow graph and visits it. Reads that have no earlier write or
 * initialization go to the in set, assignment targets go to the out set, and foreach, static and
 * global mark variables as initialized. A nested DataOutAnalysis then walks the whole routine body
 * and records only reads after the last selected element; the out set is narrowed to those. The
 * three sets are pooled and are returned by Dispose.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Extract
{
    internal class ExtractFlowAnalysis : GraphVisitor, IDisposable
    {
        /// <summary>
        /// Bits are OR-ed in as return and yield nodes are met during the visit.
        /// </summary>
        [Flags]
        private enum ReturnFlags
        {
            ReturnsValue = 1,
            Yields = 2,
        }

        private ReturnFlags _flags;

        public bool ReturnsValue => (_flags & ReturnFlags.ReturnsValue) != 0;
        public bool Yields => (_flags & ReturnFlags.Yields) != 0;
        public ISet<VariableName> InVariables => _in;
        public ISet<VariableName> OutVariables => _out;

        /// <summary>
        /// Gets value indicating the variable was newly added to the set.
        /// </summary>
        protected virtual bool Add(HashSet<VariableName> set, VariableName name) => set.Add(name);

        /// <summary>
        /// Ensures all variables used by <paramref name="target"/> are added to given <paramref name="set"/>.
        /// </summary>
        /// <param name="target">Lvalue target.</param>
        private bool Add(HashSet<VariableName> set, IExpression target)
        {
            // Only plain variables such as $a count; a property fetch like $o->a is ignored.
            if (target is DirectVarUse use && use.IsMemberOf == null)
            {
                return Add(set, use.VarName);
            }
            else if (target is ArrayEx array && array.Operation == Operations.List) // variables are always direct uses
            {
                bool found = false;
                foreach (var item in array.Items)
                {
                    // The recursion lets nested list() items add their own variables.
                    var item_found = Add(set, item.Value);
                    // Uses |= rather than stopping early, so every item is added. The result is
                    // true if any variable was newly added.
                    found |= item_found;
                }
                return found;    
            }

            // Any other target kind, including a null target, adds nothing and returns false.
            return false;
        }

        private bool SetInitialized(VariableName name) => Add(_initialized, name);
        private bool SetInitialized(IExpression target) => Add(_initialized, target);

        private void Write(VariableName name)
        {
            Add(_out, name);
        }

        /// <summary>
        /// A variable is an input only if nothing earlier in the visit initialized or wrote it. In
        /// "$a = 1; echo $a;" $a is not an input, but in "echo $b; $b = 2;" $b is both an input and
        /// an output.
        /// </summary>
        private void Read(VariableName name)
        {
            if (!_initialized.Contains(name) && !_out.Contains(name))
            {
                Add(_in, name);
            }
        }

        /// <summary>
        /// Block.Tag marks visited blocks, 0 meaning unvisited. Each block is entered once, so
        /// loops in the graph do not recurse forever.
        /// </summary>
        protected virtual bool TryEnterBlock(Block x)
        {
            if (x.Tag == 0)
            {
                x.Tag = 1;
                return true;
            }

            return false;
        }

        protected override void VisitCFGBlockInternal(Block x)
        {
            if (TryEnterBlock(x))
            {
                base.VisitCFGBlockInternal(x);
            }
        }

        // (in, out) -> foreach (x as k => v)

        public override void VisitCFGForeachMoveNextEdge(ForeachMoveNextEdge x)
        {
            // A foreach without a key gives a null target here, which the expression overload of
            // Add ignores.
            SetInitialized(x.KeyVariable?.Target);
            SetInitialized(x.ValueVariable?.Target);

            base.VisitCFGForeachMoveNextEdge(x);
        }

        // (in, out) -> static $a = expr;

        public override void VisitStaticVarDecl(StaticVarDecl x)
        {
            // base is not called, so the declared variable is not also recorded as a read.
            SetInitialized(x.Variable);
        }

        public override void VisitGlobalStmt(GlobalStmt x)
        {
            foreach (var item in x.VarList)
            {
                SetInitialized(item);
            }
        }

        /// <inheritdoc />
        public override void VisitValueAssignEx(ValueAssignEx x)
        {
            // The right side is visited first. In "$a = $a + 1" the read of $a is therefore
            // recorded before the write, and $a becomes an input.
            VisitElement(x.RValue);

            // variables of a list() lvalue are out variables
            if (x.LValue is ArrayEx array && array.Operation == Operations.List)
            {
                // The list() variables go straight to the out set without being visited, so they
                // are never counted as reads.
                Add(_out, array);
            }
            else
            {
                // Other targets are visited, and VisitDirectVarUse recognises them as assignment
                // targets.
                VisitElement(x.LValue);
            }
        }

        /// <inheritdoc />
        public override void VisitDirectVarUse(DirectVarUse x)
        {
            // Property fetches, $this and auto-globals never become inputs or outputs.
            if (x.IsMemberOf == null)
            {
                if (!x.VarName.IsThisVariableName && !x.VarName.IsAutoGlobal)
                {
                    if (x.ContainingElement is IAssignmentEx asgn && asgn.Target == x)
                    {
                        // A compound assignment such as $a .= "x" reads the old value first, so $a
                        // is both an input and an output. A plain "=" only writes.
                        if (asgn is ValueAssignEx compound && compound.Operation != Operations.AssignValue)
                        {
                            Read(x.VarName);
                        }

                        Write(x.VarName);
                    }
                    else
                    {
                        Read(x.VarName);
                    }
                }
            }

            base.VisitDirectVarUse(x);
        }

        /// <summary>
        /// Variables in a closure's use() list are read from the enclosing code. Only an arrow
        /// function's body expression is visited, so its variable uses count as uses in the
        /// enclosing code; other closure bodies are not visited.
        /// </summary>
        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            if (x.UseParams != null && x.UseParams.Count != 0)
            {
                foreach (var param in x.UseParams)
                {
                    Read(param.Name.Name);
                }
            }

            if (x.Operation == Operations.ArrowFunc)
            {
                VisitElement(x.Expression);
            }
        }

        /// <inheritdoc />
        public override void VisitYieldEx(YieldEx x)
        {
            _flags |= ReturnFlags.Yields;
            base.VisitYieldEx(x);
        }

        /// <inheritdoc />
        public override void VisitYieldFromEx(YieldFromEx x)
        {
            _flags |= ReturnFlags.Yields;
            base.VisitYieldFromEx(x);
        }

        public override void VisitJumpStmt(JumpStmt x)
        {
            // A bare "return;" does not set ReturnsValue.
            if (x.Type == JumpStmt.Types.Return && x.Expression != null)
            {
                _flags |= ReturnFlags.ReturnsValue;
            }

            base.VisitJumpStmt(x);
        }

        #region Data/Control Flow Analysis

        /// <summary>
        /// Rented from HashSetPool; Dispose gives them back.
        /// </summary>
        private HashSet<VariableName> _in = HashSetPool<VariableName>.Allocate();
        private HashSet<VariableName> _out = HashSetPool<VariableName>.Allocate();
        private HashSet<VariableName> _initialized = HashSetPool<VariableName>.Allocate();

        private ExtractFlowAnalysis()
        {

        }

        /// <summary>
        /// A lone expression is wrapped in an ExpressionStmt with an invalid span so that a graph
        /// can be built from it. Otherwise every element must be a Statement for the cast to
        /// succeed.
        /// </summary>
        public static ExtractFlowAnalysis Build(IReadOnlyList<ILangElement> elements, IRoutine routine)
        {
            var analysis = new ExtractFlowAnalysis();

            // Convert elements to a statements
            var statements = (elements.Count == 1 && elements[0] is IExpression expr)
                ? new Statement[] {new ExpressionStmt(Span.Invalid, (Expression)expr)}
                : elements.SelectToArray(e => (Statement)e);

            // Generate a CFG from elements
            analysis.VisitCFG(new ControlFlowGraph(statements));

            // Has to run after the first visit, because it narrows the _out set that this visit
            // filled.
            analysis.AnalyzeDataOut(elements, routine);

            return analysis;
        }

        private void AnalyzeDataOut(IReadOnlyList<ILangElement> elements, IRoutine routine)
        {
            // Out variables are kept only if they are read after the last element
            var last = elements[elements.Count - 1];

            // Visits the whole routine body, but records reads only after the last selected
            // element has been visited.
            var analysis2 = new DataOutAnalysis(last);
            analysis2.VisitCFG(new ControlFlowGraph(routine.Body));

            // For example, if the selection assigns $a and $b and the code after it reads only $a,
            // the out set becomes {$a}.
            _out.IntersectWith(analysis2.InVariables);
        }

        public void Dispose()
        {
            HashSetPool<VariableName>.Free(ref _in);
            HashSetPool<VariableName>.Free(ref _out);
            HashSetPool<VariableName>.Free(ref _initialized);
        }

        #endregion

        /// <summary>
        /// Reuses the same visitor rules, but records nothing until the visit has passed the _cut
        /// element.
        /// </summary>
        private class DataOutAnalysis : ExtractFlowAnalysis
        {
            private readonly ILangElement _cut;
            /// <summary>
            /// Counts how many times _cut has been exited on the current visit path; zero means
            /// recording is off.
            /// </summary>
            private int _enabled = 0;

            public DataOutAnalysis(ILangElement cut)
            {
                _cut = cut ?? throw new ArgumentNullException(nameof(cut));
            }

            /// <summary>
            /// Disabled until we haven't **exited** the _cut node.
            /// </summary>
            protected override bool Add(HashSet<VariableName> set, VariableName name) => _enabled != 0 && base.Add(set, name);

            /// <summary>
            /// A block entered while recording is off is tagged 1, and one entered while recording
            /// is on is tagged 2. A block first seen before the cut can therefore be visited once
            /// more after it, for example a loop head reached again through a back edge, and its
            /// reads then count. No block is visited more than twice.
            /// </summary>
            protected override bool TryEnterBlock(Block x)
            {
                var tag = (_enabled != 0)
                    ? 2
                    : 1;

                if (x.Tag < tag)
                {
                    x.Tag = tag;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// _enabled is restored when the block visit returns, so an increment caused by the cut
            /// does not outlast that block visit.
            /// </summary>
            protected override void VisitCFGBlockInternal(Block x)
            {
                var enabled = _enabled;

                base.VisitCFGBlockInternal(x);

                _enabled = enabled;
            }

            public override void VisitElement(ILangElement element)
            {
                // base runs first, so the cut's own content is visited while recording is still
                // off; recording starts only after it.
                base.VisitElement(element);

                // _cut node is out of scope, and its content is not part of the analysis
                if (element == _cut)
                {
                    _enabled++;
                }
            }
        }
    }
}
