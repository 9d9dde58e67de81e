/*
 * Describes one variable as seen at a given offset in a routine, giving its keyword, summary, type
 * and declaration span. Data comes from two lazily filled caches: a LocalsState from flow analysis
 * up to the position, and the routine's LocalsTable. The two are coupled: analysing the state also
 * stores the state's table as the locals table. When the routine returns no table, HasLocalsTable
 * runs the analysis to get one. Type lookups prefer the state and fall back to the table.
 * Summaries try the analysis, then the summary tables, then the routine's PHPDoc.
 */
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using System;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Ast.DocBlock;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    /// <summary>
    /// Represents a variable, which is currently being written somewhere.
    /// </summary>
    internal class VariableNode : IVariableNode
    {
        #region Fields

        readonly VariableName _name;
        readonly INodesCollection _tables;

        protected readonly IRoutine _routine;

        /// <summary>
        /// Position of this variable node.
        /// </summary>
        readonly int _position;

        /// <summary>
        /// Lazily initialized locals table for current routine.
        /// </summary>
        LocalsTable _locals = null;

        /// <summary>
        /// Lazily initialized variable state at given position.
        /// </summary>
        LocalsState _state = null;

        #endregion

        #region SummariesTables

        /// <summary>
        /// Null when the tables collection does not implement ISummaryTables, so every use checks
        /// it first.
        /// </summary>
        protected ISummaryTables Summaries => _tables as ISummaryTables;

        #endregion

        #region Construction

        public VariableNode(VariableName name, IRoutine routine, int position, INodesCollection tables)
        {
            this._name = name;
            this._routine = routine;
            this._position = position;
            this._tables = tables;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns false with AnyType when neither state nor table is available. It also returns
        /// false when an uninitialized table type belongs to GlobalCode, so GetExpectedType reports
        /// AnyType instead of an uninitialized mask.
        /// </summary>
        private bool HasType(out TypeRefContext tctx, out TypeRefMask tmask)
        {
            if (HasLocalsState(out LocalsState state))
            {
                tctx = state.Table.TypeRefContext;
                tmask = state.GetVarType(this.VariableName, true);   // The type of the variable at this usage {noUninit: true}
                return true;
            }

            if (HasLocalsTable(out LocalsTable locals))
            {
                tctx = locals.TypeRefContext;
                tmask = locals.GetVarType(this.VariableName); // The type of the variable at the end of function

                if (tmask.IsUninitialized)
                {
                    // don't use function variable type
                    // when variable is undefined within GlobalCode

                    if (_routine != null && _routine.Element is GlobalCode)
                    {
                        return false;
                    }
                }

                return true;
            }

            tctx = null;
            tmask = TypeRefMask.AnyType;
            return false;
        }

        #endregion

        #region Lazy components

        private VariableName VariableName => _name;

        /// <summary>
        /// Gets value indicating the state has been successfully determined.
        /// </summary>
        private bool HasLocalsTable(out LocalsTable locals)
        {
            // Retried on every call while nothing is cached, because a null result is not
            // remembered.
            if (_locals == null && _routine != null)
            {
                // get locals
                _locals = _routine.GetLocalsTable();

                // state has resolved and calculated locals information
                if (_locals == null)
                {
                    // Called only for its side effect: a successful analysis stores the state's
                    // table into _locals, which is then returned below.
                    HasLocalsState(out var _);
                }
            }

            locals = _locals;

            return locals != null;
        }

        /// <summary>
        /// Gets value indicating the state has been successfully determined.
        /// </summary>
        private bool HasLocalsState(out LocalsState state)
        {
            if (_state == null && _routine != null)
            {
                // Analysis runs for this routine up to _position, so the resulting state reflects
                // the variable's type at this usage rather than at the routine's end.
                _state = State.AnalyseStateAt(null, this._position, this._routine, _tables);
                // Keeps any table already found when analysis fails or yields a state without a
                // table.
                _locals = _state?.Table ?? _locals;
            }

            state = _state;

            return state != null;
        }

        #endregion

        #region IVariableNode

        /// <summary>
        /// Gets variable keyword, e.g. Parameter, etc. or null.
        /// </summary>
        public string VariableKeyword
            => HasLocalsTable(out var locals)
                ? locals.GetVarInfo(VariableName).Type switch
                {
                    LocalVariable.VarType.Param => "parameter",
                    LocalVariable.VarType.StaticVarInit => "static variable",
                    LocalVariable.VarType.Global => "global variable",
                    LocalVariable.VarType.Local => "local variable",
                    LocalVariable.VarType.Use => "use variable",
                    LocalVariable.VarType.ComponentAttribute => "component attribute",
                    _ => null,
                }
                : null;

        /// <summary>
        /// Gets initial value of the variable.
        /// </summary>
        public string InitialValue => null;

        #endregion

        #region INode

        /// <summary>
        /// Gets the variable name without the leading <c>$</c>.
        /// </summary>
        public string Name => _name.Value;

        /// <summary>
        /// Gets summary HTML.
        /// </summary>
        public virtual string Summary
        {
            get
            {
                // Without a routine there is no state, table or doc comment to draw from.
                if (_routine == null)
                    return null;

                // tables
                string summary = null;
                // With no locals table the type stays Local, so neither the domain nor the PHPDoc
                // fallback applies and only an analysis summary can be returned.
                LocalVariable.VarType type = LocalVariable.VarType.Local;

                // The analysis summary wins, and each later source is consulted only while summary
                // is still null.
                if (HasLocalsState(out var state))
                    summary = state.GetVarSummary(this.VariableName);

                if (HasLocalsTable(out var locals))
                    type = locals.GetVarInfo(VariableName).Type;

                // user's domain summary

                if (summary == null && Summaries != null)
                {
                    if (type == LocalVariable.VarType.Global)
                    {
                        summary = Summaries.GetGlobalVarSummary(this.VariableName);
                    }
                    else if (type == LocalVariable.VarType.ThisVariable)
                    {
                        summary = Summaries.GetThisVarSummary();
                    }
                }

                // user summary

                if (summary == null)
                {
                    if (_routine.GetPHPDoc() is IDocBlock doc)
                    {
                        if (type == LocalVariable.VarType.Param)
                        {
                            // Matches the parameter by name to get its position; for function
                            // f($a, $b) the variable $b gives index 1, and an undocumented or
                            // missing name gives -1 and no summary.
                            var index = Array.FindIndex(_routine.Signature.FormalParams, f => f != null && f.Name.Name == this.VariableName);
                            if (index >= 0)
                            {
                                // Both the index and the name are passed so the doc lookup can
                                // identify the @param entry.
                                summary = PHPDoc.GetParamTag(doc, index, this.VariableName)?.Description;
                            }
                        }
                        else if (type == LocalVariable.VarType.Use)
                        {
                            // Closure use documentation
                            summary = PHPDoc.GetVarTag(doc, this.VariableName)?.Description;
                        }
                    }
                }
                return summary;
            }
        }

        public virtual NodeKind Kind => NodeKind.Variable;

        public virtual TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
        {
            // The mask belongs to the analysis context, so it is re-expressed in the caller's
            // context before being returned.
            if (HasType(out var tctx, out var tmask))
            {
                return ctx.AddToContext(tctx, tmask);
            }
            // Unknown variables are treated as any type rather than uninitialized.
            return TypeRefMask.AnyType;
        }

        public virtual INodeSpan NodeSpan
        {
            get
            {
                // A span needs both variable info from the table and a source unit to anchor it.
                if (HasLocalsTable(out var locals) && _routine.SourceUnit != null)
                {
                    var info = locals.GetVarInfo(this.VariableName);
                    if (info.Name.HasValue)
                    {
                        // $this and auto-globals have no declaration inside the routine, and a
                        // span can only be built when the unit carries an INodeSpanFactory.
                        if (!info.Name.Name.IsThisVariableName &&
                            !info.Name.Name.IsAutoGlobal &&
                            _routine.SourceUnit.GetProperty<INodeSpanFactory>() is INodeSpanFactory factory)
                        {
                            // The span is the one recorded for the variable's name in the locals
                            // table.
                            return factory.CreateNodeSpan(_routine.SourceUnit, info.Name.Span);
                        }
                    }
                }

                return null;
            }
        }

        #endregion
    }
}
