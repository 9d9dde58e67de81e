/*
 * Collects a project's PHP global variables and folds all sources that share a name into one node
 * whose expected type can be asked for. For each file, GetNodes walks the top-level code and each
 * function body. It records assignments to globals, `global` statements and doc-block global tags,
 * and drops earlier entries named in `unset`. Nodes are keyed by variable name, and MergeNodes
 * combines a list of same-named nodes into one node whose memento holds an array of the parts.
 * GetExpectedType reads the type from an expression, a doc tag or the merged parts, and falls back
 * to any type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvilia.PHP.Ast;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    sealed class ProjectGlobalsCache : ProjectTablesCache<ProjectGlobalsCache.GlobalVarNode, VariableName>
    {
        #region GlobalVarMemento

        /// <summary>
        /// Pairs a global's name with one source of type information: an assigned expression, a doc
        /// block, an array of mementos from a merge, or null when nothing is known.
        /// </summary>
        internal struct GlobalVarMemento
        {
            readonly VariableName _variableName;
            readonly object _obj;

            const int MAX_RECURSION = 2;
            /// <summary>
            /// Counts, separately for each thread, how many routine analyses started below are
            /// still running, so that nested type lookups stop after a fixed depth.
            /// </summary>
            static readonly System.Threading.ThreadLocal<int> s_recursion = new System.Threading.ThreadLocal<int>();

            public VariableName VariableName => _variableName;

            /// <summary>
            /// [<see cref="IExpression"/>], [<see cref="GlobalVarMemento"/>], <see cref="IDocBlock"/> or null
            /// </summary>
            internal object Object => _obj;

            /// <summary>
            /// ## Params
            /// - <paramref name="obj"/> Is one of <see cref="IExpression"/>, [<see cref="GlobalVarMemento"/>], <see cref="IDocBlock"/> or null
            /// </summary>
            public GlobalVarMemento(VariableName variableName, object obj)
            {
                _variableName = variableName;
                _obj = obj;
            }

            /// <summary>
            /// Flattens into the list: an array adds each of its elements, any other non-null
            /// source adds this memento, and null adds nothing. Merged nodes therefore never nest
            /// arrays more than one level deep.
            /// </summary>
            public void GetMemento(List<GlobalVarMemento> list)
            {
                if (_obj != null)
                {
                    if (_obj is GlobalVarMemento[] mementos)
                        list.AddRange(mementos);
                    else
                        list.Add(this);
                }
            }

            /// <summary>
            /// Checks sources in this order: expression, merged array, doc block. An array starts
            /// from Void and merges each part's type; if every part stays Void, the result falls
            /// through to AnyType. A doc block is used only when its global tag names a non-empty
            /// type that resolves to something other than AnyType.
            /// </summary>
            public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
            {
                if (_obj != null)
                {
                    if (_obj is IExpression value)
                        return GetExpectedType(ctx, value);

                    if (_obj is GlobalVarMemento[] array)
                    {
                        var type = TypeRefMask.Void;
                        for (int i = 0; i < array.Length; i++)
                        {
                            type = ctx.MergeMixedAware(type, array[i].GetExpectedType(ctx, binding, declared));
                        }
                        if (!type.IsVoid)
                            return type;
                    }
                    else if (_obj is IDocBlock block)
                    {
                        TypeVarDescTag ttag = block.GetGlobalTag(VariableName);
                        if (ttag != null && string.IsNullOrEmpty(ttag.TypeName) == false)
                        {
                            var type = GetExpectedType(ctx, block, ttag);
                            if (type.IsAnyType == false)
                                return type;
                        }
                    }
                }

                return TypeRefMask.AnyType;
            }

            /// <summary>
            /// Resolves the tag's type name in the naming context of the routine that contains the
            /// doc block. A null element or tag, or no containing routine, gives AnyType.
            /// </summary>
            TypeRefMask GetExpectedType(ITypeRefContext ctx, ILangElement? containingElement, TypeVarDescTag ttag)
            {
                if (containingElement == null || ttag == null || ttag.TypeName == null) return TypeRefMask.AnyType;
                if (containingElement.GetContainingRoutine() is not IRoutine r) return TypeRefMask.AnyType;

                return ctx.GetTypeMask(ttag.TypeName.AsSpan(), r.NamingCtx, r, null);
            }

            /// <summary>
            /// Takes the expression's type in its routine. When that type is still AnyType, it runs
            /// or reuses the routine's analysis and maps the inferred type from that analysis into
            /// ctx.
            /// </summary>
            TypeRefMask GetExpectedType(ITypeRefContext ctx, IExpression? value)
            {
                if (value == null) return TypeRefMask.AnyType;
                if (value.ContainingElement.GetContainingRoutine() is not IRoutine r) return TypeRefMask.AnyType;

                var typemask = ((Expression)value).GetExpressionType(ctx, r);
                // With MAX_RECURSION at 2, a counter of 0, 1 or 2 lets analysis start, raising it
                // to 1, 2 or 3. At 3 the raw type is returned, so at most three analyses nest on
                // one thread.
                if (!typemask.IsAnyType || s_recursion.Value > MAX_RECURSION) return typemask;

                var project = r.SourceUnit.GetProject();
                if (project == null) return TypeRefMask.AnyType;

                // Analysis is started only when the routine is not yet analysed for the current
                // table version and an earlier attempt did not fail.
                if (RoutineAnalysis.IsAnalysed(r, project.Tables.Version, out LocalsTable? table, out bool failed) == false && !failed)
                {
                    s_recursion.Value++;
                    try
                    {
                        var ctx2 = new AnalysisContext { Flags = AnalysisContext.ContextFlags.GetInferredType };
                        table = project.Analysis.EnsureRoutineAnalysed(r, ref ctx2);
                    }
                    finally
                    {
                        // Lowered in finally so an exception from the analysis cannot leave the
                        // depth counter raised.
                        s_recursion.Value--;
                    }
                }

                if (failed || table == null) return TypeRefMask.AnyType;

                // Converts the type stored on the expression from the analysed locals table's
                // context into ctx.
                return ctx.AddToContext(table.TypeRefContext, ((Expression)value).TypeInfoValue, 0);
            }
        }

        #endregion
        #region GlobalVarNode

        /// <summary>
        /// Table node for one global variable. It has no initial value or summary; its type comes
        /// from its memento.
        /// </summary>
        [DebuggerDisplay("global: ${Name,nq}")]
        internal sealed class GlobalVarNode : IVariableNode, ITableVar
        {
            private readonly GlobalVarMemento _memento;

            /// <inheritdoc/>
            public VariableName Name => _memento.VariableName;

            /// <inheritdoc/>
            public string VariableKeyword => "global";

            /// <inheritdoc/>
            public string InitialValue => null;

            public string Summary => null;

            public NodeKind Kind => NodeKind.Variable;

            string IHasName.Name => Name.Value;

            public void GetMemento(List<GlobalVarMemento> list)
            {
                _memento.GetMemento(list);
            }

            public GlobalVarNode(VariableName name)
            {
                _memento = new GlobalVarMemento(name, null);
            }

            public GlobalVarNode(VariableName name, IDocBlock block)
            {
                _memento = new GlobalVarMemento(name, block);
            }

            public GlobalVarNode(VariableName name, IExpression value)
            {
                _memento = new GlobalVarMemento(name, value);
            }

            public GlobalVarNode(VariableName name, GlobalVarMemento[] values)
            {
                // No values gives a null source. Exactly one value stores that memento's source
                // directly, so a global with a single source is not wrapped in an array. Two or
                // more values keep the array.
                _memento = new GlobalVarMemento(name, (values == null || values.Length == 0) ? null :
                    (values.Length == 1) ? values[0].Object : values);
            }

            /// <inheritdoc/>
            public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
            {
                return _memento.GetExpectedType(ctx, binding, declared);
            }
        }

        #endregion

        public ProjectGlobalsCache(IProjectContainer project) : base(project)
        {
        }

        /// <summary>
        /// Matches `$name` when it is not a member access and, if a set is given, only when the set
        /// holds that name. When checkGlobals is set, it also matches `$GLOBALS['name']`. For
        /// example, `$GLOBALS['cfg']` yields cfg, while `$GLOBALS[$k]` is rejected because its
        /// index is not a string literal.
        /// </summary>
        static bool IsVar(IExpression expression, HashSet<VariableName>? allowedDirectVars, bool checkGlobals, out VariableName name)
        {
            if (expression is DirectVarUse d)
            {
                if (d.IsMemberOf == null)
                {
                    if (allowedDirectVars == null || allowedDirectVars.Contains(d.VarName))
                    {
                        name = d.VarName;
                        return true;
                    }
                }
            }
            else if (expression is ItemUse item)
            {
                if (checkGlobals)
                {
                    if (item.Array is DirectVarUse dv)
                    {
                        if (dv.IsMemberOf == null)
                        {
                            if (dv.VarName.Equals("GLOBALS"))
                            {
                                if (item.Index is StringLiteral dvname)
                                {
                                    name = new VariableName(dvname.Value);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            name = default;
            return false;
        }

        /// <summary>
        /// Cache entries are keyed by variable name, so same-named globals from different sources
        /// share one key.
        /// </summary>
        protected override VariableName GetKey(GlobalVarNode node)
        {
            return node.Name;
        }

        /// <summary>
        /// Collect all globals inside a file.
        /// </summary>
        /// <param name="node">The file info.</param>
        /// <returns>The nodes.</returns>
        protected override GlobalVarNode[] GetNodes(IFileInfo node)
        {
            // One pooled list serves the whole file, so an `unset` inside a function can also
            // remove entries gathered from the top-level code or from earlier functions.
            using (ListPool<GlobalVarNode>.Scoped(out var list))
            {
                // Top-level code counts as global scope, so any plain assignment there defines a
                // global.
                GetNodes(list, node.Ast, true);

                foreach (var function in node.Functions)
                {
                    if (function is INodeWithElement withElement)
                    {
                        // Function bodies are scanned in local scope, where only variables
                        // declared with `global` or written through `$GLOBALS` count.
                        GetNodes(list, withElement.Element, false);
                    }
                }

                return list.ToArray();
            }
        }

        /// <summary>
        /// Elements are visited in scope order. Inside a function, `global $x;` must be visited
        /// before `$x = ...` for that assignment to be recorded, because only names already added
        /// to locals pass IsVar.
        /// </summary>
        private void GetNodes(List<GlobalVarNode> list, ILangElement scope, bool isglobal)
        {
            var locals = HashSetPool<VariableName>.Allocate();
            foreach (var element in scope.ElementsInScope<LangElement>())
            {
                if (element is IAssignmentEx ax)
                {
                    if (IsVar(ax.Target, isglobal ? null : locals, true, out var name))
                    {
                        // Assignments without a right-hand value add no node.
                        if (ax.RValue != null)
                        {
                            list.Add(new GlobalVarNode(name, ax.RValue));
                        }
                    }
                }
                else if (element is IStatement s)
                {
                    if (s is UnsetStmt unset)
                    {
                        // Names are matched with no locals restriction. The loop stops early once
                        // the list is empty.
                        for (int i = 0; i < unset.VarList.Count && list.Count != 0; i++)
                        {
                            if (IsVar(unset.VarList[i], null, true, out var gname))
                            {
                                // Remove previously defined global variables.
                                list.RemoveAll(x => x.Name.Equals(gname));
                            }
                        }
                    }
                    else if (s is GlobalStmt gl)
                    {
                        for (int i = 0; i < gl.VarList.Count; i++)
                        {
                            // checkGlobals is false, so only plain `$name` entries of a `global`
                            // statement are taken.
                            if (IsVar(gl.VarList[i], null, false, out var gname))
                            {
                                locals.Add(gname);
                                if (isglobal)
                                {
                                    // At top level a `global` statement adds a node with no
                                    // source, whose expected type is AnyType. Inside a function it
                                    // only marks the name as global.
                                    list.Add(new GlobalVarNode(gname));
                                }
                            }
                        }
                    }
                    else if (s is PHPDocStmt doc)
                    {
                        foreach (var node in doc.PHPDoc.OfType<GlobalTag>())
                        {
                            VariableNameRef gname = node.Variable;
                            if (gname.HasValue)
                            {
                                // The node keeps the whole doc block, and the tag for this name is
                                // looked up again when the type is needed.
                                list.Add(new GlobalVarNode(gname.Name, doc.PHPDoc));
                            }
                        }
                    }
                }
            }

            HashSetPool<VariableName>.Free(locals);
        }

        protected override GlobalVarNode MergeNodes(IReadOnlyList<GlobalVarNode> nodes)
        {
            // An empty list yields null.
            if (nodes.Count == 0) return null;

            using (ListPool<GlobalVarMemento>.Scoped(out var list))
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    var node = nodes[i];
                    node.GetMemento(list);
                }
                // All nodes passed in share one name, so the first node's name is used. For
                // example, two files assigning `$cfg` give two nodes, each with an expression; the
                // list gets two mementos, and the merged node's type merges both expression types.
                return new GlobalVarNode(nodes[0].Name, list.ToArray());
            }
        }
    }
}
