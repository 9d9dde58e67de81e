/*
 * Gathers the distinct variables that a PHP routine declares or uses, in the order each is first
 * added, and reports whether the routine yields and whether it has parameters. The static Visit
 * method takes a pooled visitor and, for blade view files, seeds it with `$this` and component
 * attributes. It then walks the routine element and any extra elements, and copies the results out
 * before returning the visitor to the pool. Each override picks the variable kind and passes the
 * name to AddVar, which skips empty names and names already in the shared name set, so the first
 * kind recorded for a name is the one kept. _statementContext holds the kind used for plain
 * variable uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Utilities;

namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    /// <summary>
    /// Collects information about variables declared in the current scope.
    /// </summary>
    internal sealed class LocalsVisitor : TreeVisitor
    {
        /// <summary>
        /// The element being collected; other function, method and lambda declarations met during
        /// the walk are either skipped or only partly handled.
        /// </summary>
        AstNode _scope;

        /// <summary>
        /// Holds one entry per accepted name, in the order AddVar accepted it; _varsName is checked
        /// before every add.
        /// </summary>
        Collections.ValueList<LocalVariable.VarInfo> _varsList;
        readonly HashSet<VariableName> _varsName = new HashSet<VariableName>();

        /// <summary>
        /// Gets arrays of variables in current scope.
        /// </summary>
        public Collections.ValueList<LocalVariable.VarInfo> Variables => _varsList;

        /// <summary>
        /// Set when any yield or yield-from is reached, including inside nested arrow function
        /// bodies, because those bodies are walked.
        /// </summary>
        bool _hasYield;

        /// <summary>
        /// Set by AddVar when the recorded kind is Parameter or UseParameter.
        /// </summary>
        bool _hasParams;

        /// <summary>
        /// Kind given by the two-argument AddVar. Clear leaves it as is, and the overrides for the
        /// scope declaration, namespace and global code assign it.
        /// </summary>
        LocalVariable.VarType _statementContext;

        /// <summary>
        /// The pool calls Clear when an instance is freed, so an allocated visitor starts with
        /// empty name and variable lists and cleared flags.
        /// </summary>
        static readonly ObjectPool<LocalsVisitor> s_pool = new ObjectPool<LocalsVisitor>(() => new LocalsVisitor(), obj => obj.Clear());

        private LocalsVisitor() { }

        private void Init(AstNode scope)
        {
            _scope = scope;
        }

        /// <summary>
        /// Resets every field except _statementContext.
        /// </summary>
        private void Clear()
        {
            _varsName.Clear();
            _scope = null;
            _varsList.Clear();
            _hasYield = false;
            _hasParams = false;
        }

        /// <summary>
        /// Visits routine and collects all variables.
        /// </summary>
        /// <param name="routine">Routine which variables to collect.</param>
        /// <param name="tables">Tables from node provider.</param>
        /// <param name="variables">Collected variables during visit.</param>
        /// <param name="hasYield">Determines is there yield statement in routine.</param>
        /// <param name="hasParams">Does routine have parameters.</param>
        /// <param name="additional">Additional elements for visiting.</param>
        /// <param name="thisClassName">Class name for '$this' variable.</param>
        public static void Visit(IRoutine routine, ITables tables, LangElement[] additional, out LocalVariable.VarInfo[] variables, out bool hasYield, out bool hasParams, out QualifiedName? thisClassName)
        {
            // Results must be copied out before Free, because freeing runs Clear and empties the
            // list.
            var visitor = s_pool.Allocate();
            visitor.Init(routine.Element);

            thisClassName = default;

            // Seeding happens only for global routines whose file path ends with ".blade.php"
            // under ordinal comparison. Seeded entries carry Span.Invalid because they have no
            // place in the source.
            if (RoutineHelpers.IsGlobal(routine) && routine.SourceUnit?.FilePath.EndsWith(".blade.php", StringComparison.Ordinal) == true)
            {
                // Additional variables defined out of blade view files.
                // First variable needs to be '$this' class, if existing
                // Second variables are all others types
                if (tables is IBladeFileScopeProvider bladeProvider)
                {
                    var component = bladeProvider.GetCorrespondingComponentData(routine.SourceUnit);
                    if (component != null)
                    {
                        foreach (var item in component)
                        {
                            // A `$this` key adds a variable and reports the class name only when
                            // its value is set; a `$this` key without a class adds nothing. Since
                            // AddVar keeps the first kind, a seeded name later used in the
                            // template stays BladeComponentAttribute.
                            if (item.Key.IsThisVariableName)
                            {
                                if (item.Value.HasValue)
                                {
                                    visitor.AddVar(VariableName.ThisVariableName, Span.Invalid, LocalVariable.VarType.ThisVariable);
                                    thisClassName = item.Value.Value;
                                }
                            }
                            else
                            {
                                visitor.AddVar(item.Key, Span.Invalid, LocalVariable.VarType.BladeComponentAttribute);
                            }
                        }
                    }
                }
            }

            // The routine element equals _scope, so the matching declaration override walks it
            // instead of skipping it.
            visitor.VisitElement(routine.Element);

            // Extra elements share the same name set, so names already collected are not listed
            // twice.
            if (additional != null)
            {
                foreach (var element in additional)
                {
                    visitor.VisitElement(element);
                }
            }

            // Lambdas get an implicit `$this` after the walk; if the body already used `$this`,
            // that earlier entry and its span are kept.
            if (RoutineHelpers.IsLambda(routine))
            {
                visitor.AddVar(VariableName.ThisVariableName, Span.Invalid);
            }

            variables = visitor.Variables.AsSpan().ToArray();
            hasYield = visitor._hasYield;
            hasParams = visitor._hasParams;
            s_pool.Free(visitor);
        }

        void AddVar(VariableName name, Span span)
        {
            AddVar(name, span, _statementContext);
        }

        /// <summary>
        /// Null or empty names and repeated names are ignored. `$this` is always ThisVariable. An
        /// auto-global name becomes GlobalVariable unless it is already global, this or a
        /// parameter. For example, `$_GET` used in a function body with context LocalVariable is
        /// stored as GlobalVariable, while a Parameter named `$_GET` stays Parameter. Flags are
        /// OR-ed into the same integer as the kind.
        /// </summary>
        void AddVar(VariableName name, Span span, LocalVariable.VarType vartype, LocalVariable.VarTypeFlags flags = default)
        {
            if (!string.IsNullOrEmpty(name.Value) && _varsName.Add(name))
            {
                if (name.IsThisVariableName)
                {
                    vartype = LocalVariable.VarType.ThisVariable;
                }
                else if (vartype != LocalVariable.VarType.GlobalVariable &&
                         vartype != LocalVariable.VarType.ThisVariable &&
                         vartype != LocalVariable.VarType.Parameter && name.IsAutoGlobal)
                {
                    vartype = LocalVariable.VarType.GlobalVariable;
                }

                _varsList.Add(new LocalVariable.VarInfo(new VariableNameRef(span, name), (int)vartype | (int)flags));

                // Tests the kind after the rewrite above, so a use parameter turned into
                // GlobalVariable does not count.
                _hasParams |= vartype == LocalVariable.VarType.Parameter || vartype == LocalVariable.VarType.UseParameter;
            }
        }

        #region Visit Nodes

        /// <summary>
        /// Only the scope declaration is walked; nested function declarations are skipped, so their
        /// variables are not collected here.
        /// </summary>
        public override void VisitFunctionDecl(FunctionDecl x)
        {
            if (x == _scope)
            {
                _statementContext = LocalVariable.VarType.LocalVariable;
                base.VisitFunctionDecl(x);
            }
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            if (x == _scope)
            {
                _statementContext = LocalVariable.VarType.LocalVariable;
                base.VisitMethodDecl(x);
            }
        }

        /// <summary>
        /// Type declarations are never descended into, so a member's variables are collected only
        /// when that member itself is the scope.
        /// </summary>
        public override void VisitTypeDecl(TypeDecl x)
        {
            return;
        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            if (x == _scope)
            {
                // When the lambda is the scope, formal parameters are added first, then non-null
                // use parameters as UseParameter, then the body.
                _statementContext = LocalVariable.VarType.LocalVariable;

                // anonymous function
                foreach (var p in x.Signature.FormalParams)
                {
                    // bind formal signature parameters
                    VisitFormalParam(p);
                }

                // bind use parameters (properly to outter variables):
                if (x.UseParams != null)
                {
                    foreach (var p in x.UseParams)
                    {
                        if (p != null)
                        {
                            AddVar(p.Name.Name, p.Name.Span, LocalVariable.VarType.UseParameter);
                        }
                    }
                }

                // bind body
                this.VisitElement(x.Body);
            }
            else if (x is ArrowFunctionExpr)
            {
                // collect parameter names, exclude them from processing as they are "macros":
                var formals = x.Signature.FormalParams;
                // An arrow function that is not the scope has its parameter names put into the
                // name set for the length of the body walk, so its own parameters are not
                // recorded. Only names newly added there are removed again. For outer `$x` already
                // recorded and `fn($x) => $x + $y`, `$x` is not in formalnames and stays, and `$y`
                // is recorded with the current context.
                var formalnames = formals.Length != 0 ? new HashSet<VariableName>() : null;
                for (int i = 0; i < formals.Length; i++)
                {
                    var p = formals[i];
                    if (p != null && !string.IsNullOrEmpty(p.Name.Name.Value) && _varsName.Add(p.Name.Name))
                    {
                        formalnames.Add(p.Name.Name);
                    }
                }

                // bind body
                this.VisitElement(x.Body);

                // exclude formal names
                if (formalnames != null && formalnames.Count != 0)
                {
                    foreach (var p in formalnames)
                    {
                        _varsName.Remove(p);
                    }
                }
            }
            else
            {
                // use params
                var usparams = x.UseParams;
                // Any other nested closure has neither its parameters nor its body walked. A use
                // parameter is recorded as LocalVariable only when captured by reference, or for
                // every capture when the scope is an arrow function.
                if (usparams != null && usparams.Count != 0)
                {
                    for (int i = 0; i < usparams.Count; i++)
                    {
                        var p = usparams[i];
                        if (p != null)
                        {
                            if (p.PassedByRef || _scope is ArrowFunctionExpr)
                            {
                                AddVar(p.Name.Name, p.Name.Span, LocalVariable.VarType.LocalVariable);
                            }
                        }
                    }
                }
            }
        }

        public override void VisitNamespaceDecl(NamespaceDecl x)
        {
            // bind variables of php files outside functions as global vars
            this._statementContext = LocalVariable.VarType.GlobalVariable;
            // Code in a namespace outside functions binds plain uses as global variables.
            base.VisitNamespaceDecl(x);
        }

        public override void VisitGlobalCode(GlobalCode x)
        {
            this._statementContext = LocalVariable.VarType.GlobalVariable;
            base.VisitGlobalCode(x);
        }

        public override void VisitDirectVarUse(DirectVarUse x)
        {
            // find all variables used
            if (x.IsMemberOf == null)
            {
                AddVar(x.VarName, x.Span);
            }

            // continue for inner elements
            base.VisitDirectVarUse(x);
        }

        /// <summary>
        /// $GLOBALS['x'] treated as global variable.
        /// </summary>
        public override void VisitItemUse(ItemUse x)
        {
            // Applies only when the scope is global code; the extracted name is recorded as
            // GlobalVariable before the base walk adds `$GLOBALS` itself.
            if (_scope is GlobalCode && NameUtils.TryGetGlobalVarName(x, out var varname))
            {
                AddVar(varname, x.Span, LocalVariable.VarType.GlobalVariable);
            }

            base.VisitItemUse(x);
        }

        public override void VisitForeachStmt(ForeachStmt x)
        {
            var value = x.ValueVariable;
            var key = x.KeyVariable;

            // The value variable or list, then the key, are visited before the base walk. They
            // therefore take list positions ahead of variables in the enumerated expression, and
            // the base walk's repeat visits are dropped as duplicates.
            if (value.Variable != null)
                value.Variable.VisitMe(this);
            else if (value.List != null)
                value.List.VisitMe(this);

            if (key != null && key.Variable != null)
                key.Variable.VisitMe(this);

            base.VisitForeachStmt(x);
        }

        public override void VisitGlobalStmt(GlobalStmt x)
        {
            var vars = x.VarList;

            // Only plain local variable uses are recorded, flagged as globals brought into local
            // scope; the base walk is not run, so other entries are not visited.
            for (int i = 0; i < vars.Count; i++)
            {
                if (vars[i].IsLocalVarUse(out DirectVarUse x_varuse))
                {
                    AddVar(x_varuse.VarName, x_varuse.Span, LocalVariable.VarType.GlobalVariable, LocalVariable.VarTypeFlags.IsGlobalVariableInLocalScope);
                }
            }
        }

        public override void VisitStaticStmt(StaticStmt x)
        {
            var vars = x.StVarList;

            for (int i = 0; i < vars.Count; i++)
            {
                var v = vars[i];

                // The initializer is walked first, so variables it reads are listed before the
                // static variable; the base walk is not run.
                this.VisitElement(v.Initializer);
                AddVar(v.Variable, v.NameSpan, LocalVariable.VarType.StaticVariable);
            }
        }

        public override void VisitFormalParam(FormalParam x)
        {
            // Null entries are possible because the lambda loop passes formal parameters
            // unchecked. Constructor-promoted parameters carry the Promoted flag.
            if (x != null)
            {
                AddVar(x.Name.Name, x.Name.Span, LocalVariable.VarType.Parameter, x.IsConstructorProperty ? LocalVariable.VarTypeFlags.Promoted : default);
            }
        }

        public override void VisitPropertyHookDecl(PropertyHookDecl x)
        {
            // hack, allow $value reference in set{}.
            if (x.Name.Name.Equals("set"))
            {
                var formals = x.Signature.FormalParams;
                if (formals == null || formals.Length == 0)
                {
                    // A set hook with no declared parameters gets an implicit `$value` Parameter
                    // at the hook name's span, which also sets _hasParams.
                    AddVar(new VariableName("value"), x.Name.Span, LocalVariable.VarType.Parameter);
                }
            }

            base.VisitPropertyHookDecl(x);
        }

        #region yield

        public override void VisitYieldEx(YieldEx x)
        {
            // Marks the routine as a generator.
            _hasYield = true;
            base.VisitYieldEx(x);
        }

        public override void VisitYieldFromEx(YieldFromEx x)
        {
            _hasYield = true;
            base.VisitYieldFromEx(x);
        }

        #endregion

        #endregion
    }
}
