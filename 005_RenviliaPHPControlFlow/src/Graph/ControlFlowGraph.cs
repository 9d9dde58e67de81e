using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Control flow graph of a routine body: basic blocks of statements connected by edges, from
    /// <see cref="Start"/> to <see cref="Exit"/> (normal end and returns) or <see cref="Throws"/>
    /// (uncaught exceptions, <c>exit</c>).
    /// </summary>
    [DebuggerDisplay("ControlFlowGraph")]
    public sealed class ControlFlowGraph : AstNode
    {
        /// <summary>
        /// What is known about a label of the routine.
        /// </summary>
        [Flags]
        public enum LabelBlockFlags
        {
            None = 0,

            /// <summary>The label is defined (<c>label:</c>).</summary>
            Defined = 1,

            /// <summary>A <c>goto</c> jumps to the label.</summary>
            Used = 2,

            /// <summary>The label is defined more than once.</summary>
            Redefined = 4,
        }

        /// <summary>
        /// A label of the routine, with the block it starts.
        /// </summary>
        public sealed class LabelBlockState
        {
            /// <summary>The label name.</summary>
            public string Label { get; internal set; }

            /// <summary>The block the label starts; <c>goto</c> jumps to it.</summary>
            public Block TargetBlock { get; internal set; }

            /// <summary>Position of the (first) label definition, or invalid.</summary>
            public Span LabelSpan { get; internal set; } = Span.Invalid;

            /// <summary>Position of the first <c>goto</c> to the label, or invalid.</summary>
            public Span GotoSpan { get; internal set; } = Span.Invalid;

            public LabelBlockFlags Flags { get; internal set; }
        }

        readonly List<Block> _blocks = new List<Block>();
        List<Block> _unreachableBlocks;
        int _usedTagBits;

        /// <summary>
        /// The entry block.
        /// </summary>
        public StartBlock Start { get; }

        /// <summary>
        /// The block reached at the end of the body and by <c>return</c>.
        /// </summary>
        public ExitBlock Exit { get; }

        /// <summary>
        /// The block reached by an exception not caught in the routine or by the end of the script
        /// (<c>exit</c>), or <c>null</c> when there is neither.
        /// </summary>
        public Block Throws { get; private set; }

        /// <summary>
        /// Blocks that no edge leads to, such as code after a <c>return</c>.
        /// </summary>
        public IEnumerable<Block> UnreachableBlocks => _unreachableBlocks;

        /// <summary>
        /// Labels of the routine, or <c>null</c> when there are none.
        /// </summary>
        public LabelBlockState[] Labels { get; private set; }

        /// <summary>
        /// Errors found while building the graph, such as a <c>break</c> outside a loop.
        /// </summary>
        public CommonError[] ControlFlowErrors { get; private set; }

        /// <summary>
        /// All blocks of the graph, reachable or not.
        /// </summary>
        internal IReadOnlyList<Block> AllBlocks => _blocks;

        /// <summary>
        /// Builds the graph of a list of statements, such as a routine body.
        /// </summary>
        public ControlFlowGraph(IList<Statement> statements)
        {
            Start = Register(new StartBlock());
            Exit = Register(new ExitBlock());

            new Builder(this).Build(statements ?? Syntax.EmptyArray<Statement>.Instance);
        }

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFG(this);
        }

        T Register<T>(T block) where T : Block
        {
            _blocks.Add(block);
            return block;
        }

        /// <summary>
        /// The block reached by an uncaught exception or by <c>exit</c>, created on first use.
        /// </summary>
        internal Block GetThrowsBlock() => Throws ??= Register(new Block());

        /// <summary>
        /// Ends <paramref name="block"/> after its first <paramref name="count"/> statements by a jump
        /// to <paramref name="target"/>. The remaining statements and the original outgoing edge move to
        /// a new block, which nothing leads to.
        /// </summary>
        internal void SplitBlock(Block block, int count, Block target)
        {
            var rest = Register(new Block());
            rest.Statements.AddRange(block.Statements.GetRange(count, block.Statements.Count - count));
            block.Statements.RemoveRange(count, block.Statements.Count - count);

            rest.NextEdge = block.NextEdge;

            new SimpleEdge(block, target);

            _unreachableBlocks.Add(rest);
        }

        /// <summary>
        /// Reserves <paramref name="bits"/> bits of the blocks' <see cref="Block.Tag"/> and returns
        /// the position of the first one. When the tag is used up, reservation starts over at bit 0.
        /// </summary>
        internal int ReserveTagBits(int bits)
        {
            if (bits <= 0 || bits > 30) throw new ArgumentOutOfRangeException(nameof(bits));

            if (_usedTagBits + bits > 31)
            {
                _usedTagBits = 0;
            }

            var shift = _usedTagBits;
            _usedTagBits += bits;
            return shift;
        }

        /// <summary>
        /// Splits statements into blocks and connects them.
        /// </summary>
        sealed class Builder
        {
            /// <summary>
            /// A statement that <c>break</c> and <c>continue</c> may target.
            /// </summary>
            sealed class LoopScope
            {
                public Block BreakTarget, ContinueTarget;
            }

            /// <summary>
            /// A <c>try</c> statement being built, and which of its parts.
            /// </summary>
            sealed class TryScope
            {
                public TryCatchEdge Edge;
                public LeaveTryEdge.LeavingWhat Region;
            }

            readonly ControlFlowGraph _graph;

            /// <summary>Enclosing loops, switches and tries, innermost last.</summary>
            readonly List<object> _scopes = new List<object>();

            Dictionary<string, LabelBlockState> _labels;
            List<CommonError> _errors;

            /// <summary>The block statements are added to.</summary>
            Block _current;

            public Builder(ControlFlowGraph graph)
            {
                _graph = graph;
            }

            public void Build(IList<Statement> statements)
            {
                _current = _graph.Start;
                AddStatements(statements);
                Connect(_current, _graph.Exit);

                if (_labels != null)
                {
                    var labels = new LabelBlockState[_labels.Count];
                    _labels.Values.CopyTo(labels, 0);
                    _graph.Labels = labels;
                }

                _graph.ControlFlowErrors = _errors != null ? _errors.ToArray() : CommonError.EmptyArray;
                _graph._unreachableBlocks = CollectUnreachableBlocks();
            }

            /// <summary>
            /// Blocks other than the start, exit and throw blocks that no edge leads to.
            /// </summary>
            List<Block> CollectUnreachableBlocks()
            {
                var targets = new HashSet<Block>();
                foreach (var block in _graph._blocks)
                {
                    if (block.NextEdge != null)
                    {
                        targets.UnionWith(block.NextEdge.Targets);
                    }
                }

                var result = new List<Block>();
                foreach (var block in _graph._blocks)
                {
                    if (!targets.Contains(block) && block != _graph.Start && block != _graph.Exit && block != _graph.Throws)
                    {
                        result.Add(block);
                    }
                }

                return result;
            }

            Block NewBlock() => _graph.Register(new Block());

            /// <summary>
            /// Starts a block for the statements following a jump.
            /// </summary>
            void StartDeadBlock()
            {
                _current = NewBlock();
            }

            static void Connect(Block source, Block target) => new SimpleEdge(source, target);

            void AddError(Span span, ErrorInfo error)
            {
                (_errors ??= new List<CommonError>()).Add(CommonError.Create(span, error));
            }

            void AddStatements(IList<Statement> statements)
            {
                if (statements != null)
                {
                    for (int i = 0; i < statements.Count; i++)
                    {
                        AddStatement(statements[i]);
                    }
                }
            }

            void AddStatement(Statement stmt)
            {
                switch (stmt)
                {
                    case null:
                        break;
                    case BlockStmt block:
                        AddStatements(block.Statements);
                        break;
                    case NamespaceDecl ns when ns.Body != null:
                        AddStatements(ns.Body.Statements);
                        break;
                    case DeclareStmt declare:
                        _current.Statements.Add(declare);
                        break;
                    case IfStmt ifstmt:
                        AddIf(ifstmt);
                        break;
                    case WhileStmt whilestmt:
                        if (whilestmt.LoopType == WhileStmt.Type.Do) AddDoWhile(whilestmt);
                        else AddWhile(whilestmt);
                        break;
                    case ForStmt forstmt:
                        AddFor(forstmt);
                        break;
                    case ForeachStmt foreachstmt:
                        AddForeach(foreachstmt);
                        break;
                    case SwitchStmt switchstmt:
                        AddSwitch(switchstmt);
                        break;
                    case TryStmt trystmt:
                        AddTry(trystmt);
                        break;
                    case JumpStmt jump:
                        AddJump(jump);
                        break;
                    case ThrowStmt:
                        _current.Statements.Add(stmt);
                        AddThrow();
                        break;
                    case ExpressionStmt exprstmt when exprstmt.Expression is ThrowEx:
                        _current.Statements.Add(stmt);
                        AddThrow();
                        break;
                    case ExpressionStmt exprstmt when exprstmt.Expression is ExitEx:
                        // the script ends here, without running finally blocks; as after a call of a
                        // function that exits, the flow goes to the throw block
                        _current.Statements.Add(stmt);
                        Connect(_current, _graph.GetThrowsBlock());
                        StartDeadBlock();
                        break;
                    case GotoStmt gotostmt:
                        AddGoto(gotostmt);
                        break;
                    case LabelStmt label:
                        AddLabel(label);
                        break;
                    default:
                        _current.Statements.Add(stmt);
                        break;
                }
            }

            void AddIf(IfStmt stmt)
            {
                var end = NewBlock();

                foreach (var cond in stmt.Conditions)
                {
                    if (cond.Condition != null)
                    {
                        var trueBlock = NewBlock();
                        var falseBlock = NewBlock();
                        new ConditionalEdge(_current, trueBlock, falseBlock, cond.Condition);

                        _current = trueBlock;
                        AddStatement(cond.Statement);
                        Connect(_current, end);

                        _current = falseBlock;
                    }
                    else
                    {
                        // else
                        AddStatement(cond.Statement);
                    }
                }

                Connect(_current, end);
                _current = end;
            }

            void AddLoopBody(Statement body, Block breakTarget, Block continueTarget)
            {
                _scopes.Add(new LoopScope { BreakTarget = breakTarget, ContinueTarget = continueTarget });
                AddStatement(body);
                _scopes.RemoveAt(_scopes.Count - 1);
            }

            void AddWhile(WhileStmt stmt)
            {
                var cond = NewBlock();
                var body = NewBlock();
                var end = NewBlock();

                Connect(_current, cond);
                new ConditionalEdge(cond, body, end, stmt.CondExpr);

                _current = body;
                AddLoopBody(stmt.Body, end, cond);
                Connect(_current, cond);

                _current = end;
            }

            void AddDoWhile(WhileStmt stmt)
            {
                var body = NewBlock();
                var cond = NewBlock();
                var end = NewBlock();

                Connect(_current, body);

                _current = body;
                AddLoopBody(stmt.Body, end, cond);
                Connect(_current, cond);

                new ConditionalEdge(cond, body, end, stmt.CondExpr);

                _current = end;
            }

            static void AddExpressions(Block block, List<Expression> expressions, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    var expr = expressions[i];
                    if (expr != null)
                    {
                        block.Statements.Add(new ExpressionStmt(expr.Span, expr));
                    }
                }
            }

            void AddFor(ForStmt stmt)
            {
                var cond = NewBlock();
                var body = NewBlock();
                var action = NewBlock();
                var end = NewBlock();

                // for (init; ...
                if (stmt.InitExList != null)
                {
                    AddExpressions(_current, stmt.InitExList, stmt.InitExList.Count);
                }

                Connect(_current, cond);

                // ...; cond1, cond2; ... - the last expression decides
                var conds = stmt.CondExList;
                if (conds != null && conds.Count != 0 && conds[conds.Count - 1] != null)
                {
                    AddExpressions(cond, conds, conds.Count - 1);
                    new ConditionalEdge(cond, body, end, conds[conds.Count - 1]);
                }
                else
                {
                    // no condition, the loop ends only by a jump
                    Connect(cond, body);
                }

                _current = body;
                AddLoopBody(stmt.Body, end, action);
                Connect(_current, action);

                // ...; action)
                if (stmt.ActionExList != null)
                {
                    AddExpressions(action, stmt.ActionExList, stmt.ActionExList.Count);
                }

                Connect(action, cond);

                _current = end;
            }

            void AddForeach(ForeachStmt stmt)
            {
                var movenext = NewBlock();
                var body = NewBlock();
                var end = NewBlock();

                var enumeree = new ForeachEnumereeEdge(_current, movenext, stmt.Enumeree);
                new ForeachMoveNextEdge(movenext, body, end, enumeree, stmt.KeyVariable, stmt.ValueVariable);

                _current = body;
                AddLoopBody(stmt.Body, end, movenext);
                Connect(_current, movenext);

                _current = end;
            }

            void AddSwitch(SwitchStmt stmt)
            {
                var items = stmt.SwitchItems;
                var cases = new CaseBlock[items.Length];
                for (int i = 0; i < items.Length; i++)
                {
                    cases[i] = _graph.Register(new CaseBlock(items[i]));
                }

                var end = NewBlock();

                new SwitchEdge(_current, stmt.SwitchValue, cases, end);

                // "continue" targeting a switch acts as "break"
                _scopes.Add(new LoopScope { BreakTarget = end, ContinueTarget = end });

                for (int i = 0; i < items.Length; i++)
                {
                    _current = cases[i];
                    AddStatements(items[i].Statements);

                    // falls through to the next case
                    Connect(_current, i + 1 < cases.Length ? cases[i + 1] : end);
                }

                _scopes.RemoveAt(_scopes.Count - 1);

                _current = end;
            }

            void AddTry(TryStmt stmt)
            {
                var body = NewBlock();
                var catches = new CatchBlock[stmt.Catches.Length];
                for (int i = 0; i < catches.Length; i++)
                {
                    catches[i] = _graph.Register(new CatchBlock(stmt.Catches[i]));
                }

                var @finally = stmt.FinallyItem != null ? NewBlock() : null;
                var end = NewBlock();

                var edge = new TryCatchEdge(_current, body, catches, @finally, end);
                var scope = new TryScope { Edge = edge, Region = LeaveTryEdge.LeavingWhat.Try };

                _scopes.Add(scope);

                _current = body;
                AddStatement(stmt.Body);
                new LeaveTryEdge(_current, end, edge, LeaveTryEdge.LeavingWhat.Try);

                scope.Region = LeaveTryEdge.LeavingWhat.Catch;
                for (int i = 0; i < catches.Length; i++)
                {
                    _current = catches[i];
                    AddStatement(stmt.Catches[i].Body);
                    new LeaveTryEdge(_current, end, edge, LeaveTryEdge.LeavingWhat.Catch);
                }

                if (@finally != null)
                {
                    scope.Region = LeaveTryEdge.LeavingWhat.Finally;

                    _current = @finally;
                    AddStatement(stmt.FinallyItem.Body);
                    new LeaveTryEdge(_current, end, edge, LeaveTryEdge.LeavingWhat.Finally);
                }

                _scopes.RemoveAt(_scopes.Count - 1);

                _current = end;
            }

            /// <summary>
            /// Ends the current block by a jump to <paramref name="target"/> out of the scopes from
            /// <paramref name="firstLeftScope"/> on. Leaving a try or catch block with a finally
            /// block goes through it.
            /// </summary>
            void JumpTo(Block target, int firstLeftScope)
            {
                TryScope leftTry = null;
                for (int i = _scopes.Count - 1; i >= firstLeftScope; i--)
                {
                    if (_scopes[i] is TryScope t && t.Region != LeaveTryEdge.LeavingWhat.Finally && t.Edge.FinallyBlock != null)
                    {
                        leftTry = t;
                        break;
                    }
                }

                if (leftTry != null)
                {
                    new LeaveTryEdge(_current, target, leftTry.Edge, leftTry.Region);
                }
                else
                {
                    Connect(_current, target);
                }

                StartDeadBlock();
            }

            void AddJump(JumpStmt stmt)
            {
                _current.Statements.Add(stmt);

                if (stmt.Type == JumpStmt.Types.Return)
                {
                    JumpTo(_graph.Exit, 0);
                    return;
                }

                // break/continue [level]
                int level = stmt.Expression is LongIntLiteral lit ? (int)Math.Max(1, Math.Min(lit.Value, int.MaxValue)) : 1;

                for (int i = _scopes.Count - 1; i >= 0; i--)
                {
                    if (_scopes[i] is LoopScope loop && --level == 0)
                    {
                        JumpTo(stmt.Type == JumpStmt.Types.Break ? loop.BreakTarget : loop.ContinueTarget, i + 1);
                        return;
                    }
                }

                // not in a loop or switch (or not that many levels)
                AddError(stmt.Span, Err.BreakWrongContext);
                JumpTo(_graph.Exit, 0);
            }

            void AddThrow()
            {
                // thrown in a try block with catch blocks, the exception goes to a catch block
                for (int i = _scopes.Count - 1; i >= 0; i--)
                {
                    if (_scopes[i] is TryScope t && t.Region == LeaveTryEdge.LeavingWhat.Try && t.Edge.CatchBlocks.Length != 0)
                    {
                        JumpTo(t.Edge.CatchBlocks[0], i + 1);
                        return;
                    }
                }

                JumpTo(_graph.GetThrowsBlock(), 0);
            }

            LabelBlockState GetLabel(string name)
            {
                _labels ??= new Dictionary<string, LabelBlockState>(StringComparer.Ordinal);

                if (!_labels.TryGetValue(name, out var state))
                {
                    _labels[name] = state = new LabelBlockState { Label = name, TargetBlock = NewBlock() };
                }

                return state;
            }

            void AddGoto(GotoStmt stmt)
            {
                _current.Statements.Add(stmt);

                var label = GetLabel(stmt.LabelName.Name.Value);
                if ((label.Flags & LabelBlockFlags.Used) == 0)
                {
                    label.GotoSpan = stmt.Span;
                    label.Flags |= LabelBlockFlags.Used;
                }

                Connect(_current, label.TargetBlock);
                StartDeadBlock();
            }

            void AddLabel(LabelStmt stmt)
            {
                var label = GetLabel(stmt.Label);
                if ((label.Flags & LabelBlockFlags.Defined) != 0)
                {
                    // the first definition stays the target
                    label.Flags |= LabelBlockFlags.Redefined;
                    _current.Statements.Add(stmt);
                    return;
                }

                label.Flags |= LabelBlockFlags.Defined;
                label.LabelSpan = stmt.LabelSpan;

                Connect(_current, label.TargetBlock);
                _current = label.TargetBlock;
                _current.Statements.Add(stmt);
            }
        }
    }
}
