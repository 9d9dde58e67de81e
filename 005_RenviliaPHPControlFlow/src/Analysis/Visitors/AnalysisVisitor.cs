using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    /// <summary>
    /// Flow analysis of a routine's control flow graph. Each block is visited with the
    /// <see cref="LocalsState"/> at its entry; the state after the block flows along the outgoing edge
    /// to the targets, merged with the states that reach them from other blocks, and a target whose
    /// entry state changed is visited again, until no state changes. Conditions are visited once for
    /// each branch, so the state of each branch is narrowed by what the condition tells.
    /// </summary>
    /// <remarks>
    /// The state at the start block is set through <see cref="State"/> before
    /// <see cref="VisitCFG(ControlFlowGraph)"/>. The entry state of each block is kept in its
    /// properties (see <see cref="ClearStateVisitor"/>).
    /// </remarks>
    abstract class AnalysisVisitor : GraphVisitor
    {
        /// <summary>
        /// How an expression is accessed by the analysis: read, written with a value of a known type,
        /// checked (<c>isset</c>, <c>empty</c>, <c>??</c>), bound by reference, or ensured to be an array.
        /// </summary>
        public readonly struct Access
        {
            [Flags]
            enum Flags
            {
                None = 0,
                Read = 1,
                Write = 2,
                /// <summary>The variable is bound by reference, it may be created.</summary>
                EnsureRef = 4,
                /// <summary>The variable becomes an array if it is not one (<c>$a[] = 1</c>).</summary>
                EnsureArray = 8,
                /// <summary>Existence is tested, an undefined variable is no error.</summary>
                Check = 16,
                /// <summary>The object gets a property.</summary>
                EnsureHasProperty = 32,
            }

            readonly Flags _flags;

            /// <summary>
            /// Type of the value written, or of the array ensured.
            /// </summary>
            public TypeRefMask RValueType { get; }

            /// <summary>
            /// Position of the value written, or invalid.
            /// </summary>
            public Span RValueSpan { get; }

            Access(Flags flags, TypeRefMask rValueType, Span rValueSpan)
            {
                _flags = flags;
                RValueType = rValueType;
                RValueSpan = rValueSpan;
            }

            Access(Flags flags)
                : this(flags, default, Span.Invalid)
            {
            }

            public static Access Read => new Access(Flags.Read);

            public static Access ReadByRef => new Access(Flags.Read | Flags.EnsureRef);

            public static Access Check => new Access(Flags.Check);

            public static Access Write(TypeRefMask rValueType, Span rValueSpan) => new Access(Flags.Write, rValueType, rValueSpan);

            public static Access EnsureArray(TypeRefMask arrayType) => new Access(Flags.EnsureArray, arrayType, Span.Invalid);

            public bool IsRead => (_flags & Flags.Read) != 0;

            public bool IsWrite => (_flags & Flags.Write) != 0;

            public bool IsEnsureRef => (_flags & Flags.EnsureRef) != 0;

            public bool IsEnsureArray => (_flags & Flags.EnsureArray) != 0;

            public bool IsCheck => (_flags & Flags.Check) != 0;

            public bool IsEnsureHasProperty => (_flags & Flags.EnsureHasProperty) != 0;

            /// <summary>
            /// The access <paramref name="a"/> of a container, within the access <paramref name="b"/> of
            /// its element: <paramref name="a"/>, which is also a check when <paramref name="b"/> is one.
            /// </summary>
            public static Access operator &(Access a, Access b)
                => new Access(a._flags | (b._flags & Flags.Check), a.RValueType, a.RValueSpan);

            public override string ToString() => _flags.ToString();
        }

        /// <summary>
        /// The current state: the one at the start block before the analysis, then the state at the
        /// point being visited.
        /// </summary>
        protected LocalsState _state;

        /// <summary>
        /// Blocks whose entry state changed and that are to be visited again.
        /// </summary>
        DistinctQueue<Block> _worklist;

        /// <summary>
        /// Where the try statements were left to through their finally blocks.
        /// </summary>
        readonly Dictionary<TryCatchEdge, HashSet<Block>> _pendingLeaves = new Dictionary<TryCatchEdge, HashSet<Block>>();

        /// <summary>
        /// States given back by <see cref="ReturnLocalsState"/>, reused by <see cref="RentLocalsState"/>.
        /// </summary>
        readonly Stack<LocalsState> _statesPool = new Stack<LocalsState>();

        /// <summary>
        /// The graph being analysed.
        /// </summary>
        ControlFlowGraph _graph;

        /// <summary>
        /// Index of the statement being visited in <see cref="CurrentBlock"/>, or <c>-1</c>.
        /// </summary>
        int _statementIndex = -1;

        /// <summary>
        /// The block being visited.
        /// </summary>
        protected Block CurrentBlock { get; private set; }

        /// <summary>
        /// The statement being visited, whose doc comment may declare the types of the variables it
        /// assigns; <c>null</c> while visiting an edge.
        /// </summary>
        Statement CurrentStatement => _statementIndex >= 0 ? CurrentBlock.Statements[_statementIndex] : null;

        /// <summary>
        /// The statement following the one being visited in the same block, or <c>null</c>.
        /// </summary>
        protected Statement NextStatement
            => _statementIndex >= 0 && _statementIndex + 1 < CurrentBlock.Statements.Count ? CurrentBlock.Statements[_statementIndex + 1] : null;

        /// <summary>
        /// The block an exception or the end of the script leads to.
        /// </summary>
        protected Block ThrowTarget => _graph.GetThrowsBlock();

        /// <summary>
        /// Gets type context in current routine (method).
        /// </summary>
        public TypeRefContext TypeRefContext { get; }

        /// <summary>
        /// Gets current routine state. Set to the state at the routine's start before the analysis.
        /// </summary>
        public LocalsState State
        {
            get => _state;
            internal set => _state = value;
        }

        protected AnalysisVisitor(TypeRefContext typeRefContext)
        {
            TypeRefContext = typeRefContext ?? throw new ArgumentNullException(nameof(typeRefContext));
        }

        #region Flow

        /// <summary>
        /// Analyses the graph from the start block, with <see cref="State"/> as the state there.
        /// </summary>
        public override void VisitCFG(ControlFlowGraph x)
        {
            if (_state == null)
            {
                throw new InvalidOperationException("The initial state is not set.");
            }

            // states of a previous pass
            ClearStateVisitor.ClearStates(x);

            _graph = x;

            _worklist = new DistinctQueue<Block>();
            _pendingLeaves.Clear();

            FlowTo(x.Start, _state);

            while (_worklist.Count != 0)
            {
                var block = _worklist.Dequeue();

                _state = block.Properties.GetProperty<LocalsState>().Clone();
                block.Visit(this);
            }

            _worklist = null;
            CurrentBlock = null;

            // the state at the end of the routine, if it is reached
            _state = x.Exit.Properties.GetProperty<LocalsState>() ?? _state;
        }

        /// <summary>
        /// Merges <paramref name="state"/> into the entry state of <paramref name="target"/>, and
        /// schedules the block to be visited when its entry state changes.
        /// </summary>
        void FlowTo(Block target, LocalsState state)
        {
            var entry = target.Properties.GetProperty<LocalsState>();
            if (entry == null)
            {
                target.Properties.SetProperty(state.Clone());
            }
            else if (!entry.Includes(state))
            {
                entry.MergeFrom(state);
            }
            else
            {
                return;
            }

            _worklist.Enqueue(target);
        }

        protected override void VisitCFGBlockInternal(Block x)
        {
            CurrentBlock = x;

            var statements = x.Statements;
            for (_statementIndex = 0; _statementIndex < statements.Count; _statementIndex++)
            {
                VisitElement(statements[_statementIndex]);
            }

            _statementIndex = -1;

            x.NextEdge?.Visit(this);
        }

        /// <summary>
        /// A function declared in the code is a routine of its own, analysed separately.
        /// </summary>
        public override void VisitFunctionDecl(FunctionDecl x)
        {
        }

        /// <summary>
        /// A class declared in the code is made of routines of their own, analysed separately.
        /// </summary>
        public override void VisitTypeDecl(TypeDecl x)
        {
        }

        /// <summary>
        /// The code after the statement being visited is not reached, the flow goes to
        /// <paramref name="target"/> instead, e.g. after a call of a function that exits. The rest of
        /// the block becomes an unreachable block. Returns <c>false</c> when the flow already goes so.
        /// </summary>
        protected bool TryChangeEdgeFromCurrentStatement(Block target)
        {
            var block = CurrentBlock;
            if (block == null || _statementIndex < 0)
            {
                return false;
            }

            if (_statementIndex == block.Statements.Count - 1 && block.NextEdge is SimpleEdge simple && simple.Target == target)
            {
                return false;
            }

            _graph.SplitBlock(block, _statementIndex + 1, target);
            return true;
        }

        public override void VisitCFGCatchBlock(CatchBlock x)
        {
            if (x.VariableName.Value != null)
            {
                _state.SetVar(x.VariableName, HandleCatchVariableTypeRef(x.TypeRef));
            }

            base.VisitCFGCatchBlock(x);
        }

        public override void VisitCFGSimpleEdge(SimpleEdge x)
        {
            FlowTo(x.Target, _state);
        }

        /// <summary>
        /// The true target gets the state narrowed by the condition being true, the false target by
        /// the condition being false.
        /// </summary>
        public override void VisitCFGConditionalEdge(ConditionalEdge x)
        {
            var initialState = _state.Clone();

            VisitCondition(x.Condition, ConditionBranch.ToTrue);
            FlowTo(x.TrueTarget, _state);

            _state = initialState;

            VisitCondition(x.Condition, ConditionBranch.ToFalse);
            FlowTo(x.FalseTarget, _state);
        }

        /// <summary>
        /// An exception may occur anywhere in the body, so the catch blocks get the state at the start
        /// of the body as well.
        /// </summary>
        public override void VisitCFGTryCatchEdge(TryCatchEdge x)
        {
            FlowTo(x.BodyBlock, _state);

            foreach (var c in x.CatchBlocks)
            {
                FlowTo(c, _state);
            }
        }

        /// <summary>
        /// Leaving a try or catch block runs the finally block first, if any; the end of the finally
        /// block goes on to every place the try statement was left to.
        /// </summary>
        public override void VisitCFGLeaveTryEdge(LeaveTryEdge x)
        {
            var @finally = x.TryScope.FinallyBlock;
            if (@finally == null)
            {
                FlowTo(x.Target, _state);
            }
            else if (x.Leaving != LeaveTryEdge.LeavingWhat.Finally)
            {
                if (!_pendingLeaves.TryGetValue(x.TryScope, out var targets))
                {
                    _pendingLeaves[x.TryScope] = targets = new HashSet<Block>();
                }

                // a new target of a finally block already visited
                if (targets.Add(x.Target) && @finally.Properties.GetProperty<LocalsState>() != null)
                {
                    _worklist.Enqueue(@finally);
                }

                FlowTo(@finally, _state);
            }
            else if (_pendingLeaves.TryGetValue(x.TryScope, out var targets))
            {
                foreach (var target in targets)
                {
                    FlowTo(target, _state);
                }
            }
            else
            {
                FlowTo(x.Target, _state);
            }
        }

        public override void VisitCFGForeachEnumereeEdge(ForeachEnumereeEdge x)
        {
            VisitElement(x.Enumeree);

            FlowTo(x.Target, _state);
        }

        /// <summary>
        /// The loop ends with the state as it is; the body starts with the key and the value
        /// variables assigned.
        /// </summary>
        public override void VisitCFGForeachMoveNextEdge(ForeachMoveNextEdge x)
        {
            FlowTo(x.EndBlock, _state);

            var enumeree = x.EnumereeEdge.Enumeree;
            var valueType = HandleForeachEnumeree(enumeree);

            if (x.KeyVariable != null)
            {
                var keyType = TypeRefContext.IsArray((TypeRefMask)enumeree.TypeInfoValue)
                    ? TypeRefContext.GetIntTypeMask() | TypeRefContext.GetStringTypeMask()
                    : TypeRefMask.AnyType;

                AssignForeachVariable(x.KeyVariable, keyType);
            }

            AssignForeachVariable(x.ValueVariable, valueType);

            FlowTo(x.BodyBlock, _state);
        }

        void AssignForeachVariable(ForeachVar foreachVar, TypeRefMask type)
        {
            if (foreachVar?.Target is ArrayEx list)
            {
                VisitListEx(list, Access.Write(type, Span.Invalid));
            }
            else if (foreachVar?.Target is DirectVarUse varuse && varuse.IsMemberOf == null)
            {
                varuse.TypeInfoValue = (ulong)SetVar(new VariableNameRef(varuse.NameSpan, varuse.VarName), type);

                if (foreachVar.Alias)
                {
                    _state.SetVarRef(varuse.VarName);
                }
            }
            else
            {
                VisitElement(foreachVar?.Target);
            }
        }

        /// <summary>
        /// The switch value and the case values are evaluated, then any case may be entered.
        /// </summary>
        public override void VisitCFGSwitchEdge(SwitchEdge x)
        {
            VisitElement(x.SwitchValue);

            foreach (var c in x.CaseBlocks)
            {
                VisitElement(c.CaseValue);
            }

            foreach (var target in x.Targets)
            {
                FlowTo(target, _state);
            }
        }

        #endregion

        #region States

        /// <summary>
        /// A copy of <paramref name="state"/>, to be given back by <see cref="ReturnLocalsState"/>.
        /// </summary>
        protected LocalsState RentLocalsState(LocalsState state)
        {
            if (_statesPool.Count != 0)
            {
                var rented = _statesPool.Pop();
                if (rented.Common == state.Common)
                {
                    rented.CopyFrom(state);
                    return rented;
                }
            }

            return state.Clone();
        }

        /// <summary>
        /// Gives back a state of <see cref="RentLocalsState"/>; the variable is cleared.
        /// </summary>
        protected void ReturnLocalsState(ref LocalsState state)
        {
            if (state != null)
            {
                _statesPool.Push(state);
                state = null;
            }
        }

        /// <summary>
        /// Sets the type of a local variable in the current state. A <c>@var</c> tag of the doc comment
        /// of the statement being visited overrides the type. Returns the type set.
        /// </summary>
        protected TypeRefMask SetVar(VariableNameRef name, TypeRefMask type)
        {
            var statement = CurrentStatement;
            if (statement != null && TryGetTypeFromDocBlock(statement, name.Name, true, out var doctype))
            {
                type = doctype;
            }

            _state.SetVar(name.Name, type);
            return type;
        }

        /// <summary>
        /// Gets the type of the variable declared by a <c>@var</c> tag of the node's doc comment.
        /// </summary>
        /// <param name="node">The node with the doc comment.</param>
        /// <param name="variableName">The variable.</param>
        /// <param name="mustBeNamed">Whether a tag without a variable name does not apply.</param>
        /// <param name="tmask">The type, any type when there is none.</param>
        protected virtual bool TryGetTypeFromDocBlock(IAstNode node, in VariableName variableName, bool mustBeNamed, out TypeRefMask tmask)
        {
            tmask = TypeRefMask.AnyType;
            return false;
        }

        /// <summary>
        /// Whether the type is any type, or <c>mixed</c>.
        /// </summary>
        protected bool IsMixed(TypeRefMask tmask) => tmask.IsAnyType || TypeRefContext.IsMixed(tmask);

        #endregion

        #region Conditions

        /// <summary>
        /// Visits an expression that decides a branch, narrowing the state to what holds when the
        /// expression results in <paramref name="branch"/>. Returns <c>false</c> when the expression is
        /// of a kind that tells nothing, and it was visited as any expression.
        /// </summary>
        protected bool VisitCondition(Expression condition, ConditionBranch branch)
        {
            switch (condition)
            {
                case null:
                    return false;
                case BinaryEx x:
                    VisitBinaryEx(x, branch);
                    return true;
                case UnaryEx x:
                    VisitUnaryEx(x, branch);
                    return true;
                case InstanceOfEx x:
                    VisitInstanceOfEx(x, branch);
                    return true;
                case IssetEx x:
                    VisitIssetEx(x, branch);
                    return true;
                case EmptyEx x:
                    VisitEmptyEx(x, branch);
                    return true;
                case DirectVarUse x:
                    VisitDirectVarUse(x, branch);
                    return true;
                case EncapsedExpression x:
                    VisitEncapsedExpression(x, branch);
                    return true;
                case DirectFcnCall x:
                    VisitDirectFcnCall(x, branch, Access.Read);
                    return true;
                case DirectStMtdCall x:
                    VisitDirectStMtdCall(x, branch, Access.Read);
                    return true;
                default:
                    condition.VisitMe(this);
                    return false;
            }
        }

        public sealed override void VisitBinaryEx(BinaryEx x) => VisitBinaryEx(x, ConditionBranch.AnyResult);

        public sealed override void VisitUnaryEx(UnaryEx x) => VisitUnaryEx(x, ConditionBranch.AnyResult);

        public sealed override void VisitInstanceOfEx(InstanceOfEx x) => VisitInstanceOfEx(x, ConditionBranch.AnyResult);

        public sealed override void VisitIssetEx(IssetEx x) => VisitIssetEx(x, ConditionBranch.AnyResult);

        public sealed override void VisitEmptyEx(EmptyEx x) => VisitEmptyEx(x, ConditionBranch.AnyResult);

        public sealed override void VisitDirectVarUse(DirectVarUse x) => VisitDirectVarUse(x, ConditionBranch.AnyResult);

        public sealed override void VisitEncapsedExpression(EncapsedExpression x) => VisitEncapsedExpression(x, ConditionBranch.AnyResult);

        public sealed override void VisitDirectFcnCall(DirectFcnCall x) => VisitDirectFcnCall(x, ConditionBranch.AnyResult, Access.Read);

        public sealed override void VisitDirectStMtdCall(DirectStMtdCall x) => VisitDirectStMtdCall(x, ConditionBranch.AnyResult, Access.Read);

        protected virtual void VisitBinaryEx(BinaryEx x, ConditionBranch branch) => base.VisitBinaryEx(x);

        protected virtual void VisitUnaryEx(UnaryEx x, ConditionBranch branch) => base.VisitUnaryEx(x);

        protected virtual void VisitInstanceOfEx(InstanceOfEx x, ConditionBranch branch) => base.VisitInstanceOfEx(x);

        public virtual void VisitIssetEx(IssetEx x, ConditionBranch branch) => base.VisitIssetEx(x);

        public virtual void VisitEmptyEx(EmptyEx x, ConditionBranch branch) => base.VisitEmptyEx(x);

        public virtual void VisitDirectVarUse(DirectVarUse x, ConditionBranch branch) => base.VisitDirectVarUse(x);

        public virtual void VisitEncapsedExpression(EncapsedExpression x, ConditionBranch branch) => base.VisitEncapsedExpression(x);

        protected virtual void VisitDirectFcnCall(DirectFcnCall x, ConditionBranch branch, Access access) => base.VisitDirectFcnCall(x);

        protected virtual void VisitDirectStMtdCall(DirectStMtdCall x, ConditionBranch branch, Access access) => base.VisitDirectStMtdCall(x);

        #endregion

        #region Assignments

        /// <summary>
        /// Assigns the items of <c>list()</c> or <c>[...]</c> written with <paramref name="access"/>.
        /// </summary>
        protected virtual void VisitListEx(ArrayEx list, Access access) => base.VisitListEx(list);

        /// <summary>
        /// The type of the values of a <c>foreach</c> over <paramref name="enumeree"/>.
        /// </summary>
        protected virtual TypeRefMask HandleForeachEnumeree(Expression enumeree) => TypeRefMask.AnyType;

        /// <summary>
        /// The type of the variable of a <c>catch</c> of <paramref name="tref"/>.
        /// </summary>
        protected virtual TypeRefMask HandleCatchVariableTypeRef(Renvilia.PHP.Syntax.Ast.TypeRef tref) => TypeRefMask.AnyType;

        #endregion
    }
}
