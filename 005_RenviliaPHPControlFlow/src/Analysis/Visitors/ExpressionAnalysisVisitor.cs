/*
 * Infers a static type mask for each PHP expression in a routine's control-flow graph and stores
 * it in the expression's TypeInfoValue. It also keeps the flow state of local variables up to
 * date: their types, whether they are initialized, whether they are references, known constant
 * values and doc-block summaries. Entry points such as VisitItemUse or VisitDirectVarUse pass an
 * Access through VisitWithAccess, which sends each expression to the matching access-aware
 * overload. That way writes, existence checks and array auto-creation update the state differently
 * from plain reads. Conditions are visited with a ConditionBranch so that isset, instanceof,
 * negation and short-circuit operators can narrow variable types along the true or false path.
 * Most Handle* hooks return AnyType so that derived analyses can refine the result.
 */
#nullable enable

namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    using Renvilia.PHP.Ast.DocBlock;
    using Renvilia.PHP.ControlFlow.Analysis.Errors;
    using Renvilia.PHP.ControlFlow.Analysis.Helpers;
    using Renvilia.PHP.ControlFlow.Graph;
    using Renvilia.PHP.ControlFlow.TypeRef;
    using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
    using Renvilia.PHP.DocComments;
    using Renvilia.PHP.DocComments.ObjectPool;
    using Renvilia.PHP.DocComments.Parser;
    using Renvilia.PHP.DocComments.Tags;
    using Renvilia.PHP.Nodes.TypeRef;
    using Renvilia.PHP.Syntax;
    using Renvilia.PHP.Syntax.Ast;
    using Renvilia.PHP.Syntax.Comparison;
    using Renvilia.Text;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    /// <summary>
    /// Performs analysis which allows us to statically resolve a typeref of a given element.
    /// </summary>
    class ExpressionAnalysisVisitor : AnalysisVisitor, ICommonErrorSink
    {
        #region PassState

        /// <summary>
        /// Bit flags kept together in _pass. Do2ndPass asks for another run, Is2ndPass marks that
        /// run, and HasYield records that the routine contains a yield.
        /// </summary>
        [Flags]
        private enum PassState
        {
            /// <summary>
            /// This flag needs to be set in order for 2nd pass to run. 
            /// </summary>
            Do2ndPass = 1 << 0,
            /// <summary>
            /// Set for the duration of 2nd pass.
            /// </summary>
            Is2ndPass = 1 << 1,

            /// <summary>
            /// Set by VisitYieldEx and VisitYieldFromEx whenever a yield is visited, and read
            /// through the HasYield property.
            /// </summary>
            HasYield = 1 << 2,
        }

        /// <summary>
        /// Holds the combined PassState bits. Requires2ndPass sets and clears Do2ndPass,
        /// Signalize2ndPass adds Is2ndPass, and the yield visitors add HasYield. Nothing in this
        /// class clears Is2ndPass or HasYield.
        /// </summary>
        private PassState _pass;

        #endregion

        /// <summary>
        /// The routine being analyzed. Its TypeCtx drives trait detection, it supplies the self
        /// type for $this, and its SourceUnit provides the file path used when parsing doc-block
        /// annotations.
        /// </summary>
        public IRoutine Routine { get; }

        protected bool HasYield => (_pass & PassState.HasYield) != 0;

        /// <summary>
        /// Set to true by VisitStaticVarDecl and by by-reference lambda use parameters. Any other
        /// setter can also clear it.
        /// </summary>
        public bool Requires2ndPass
        {
            get => (_pass & PassState.Do2ndPass) != 0;
            protected set
            {
                if (value) _pass |= PassState.Do2ndPass;
                else _pass &= ~PassState.Do2ndPass;
            }
        }

        /// <summary>
        /// Marks the visitor as running the second pass. From then on VisitStaticVarDecl re-applies
        /// the table type instead of re-evaluating the initializer.
        /// </summary>
        internal void Signalize2ndPass() => _pass |= PassState.Is2ndPass;

        internal bool Is2ndPass => (_pass & PassState.Is2ndPass) != 0;

        /// <summary>
        /// Defaults to false, so VisitStringLiteral widens numeric string literals to include int
        /// or double. A derived class returning true keeps string literals typed as plain string.
        /// </summary>
        protected virtual bool HasStrictTypes => false;

        /// <summary>
        /// The error sink is reported as disabled, and Add hands back the error it was given
        /// without storing it. This visitor passes itself as the sink to
        /// HandleExpressionThatCannotBeUsedByRef.
        /// </summary>
        bool ICommonErrorSink.IsEnabled => false;
        CommonError ICommonErrorSink.Add(CommonError err) => err;

        public ExpressionAnalysisVisitor(TypeRefContext typeRefContext, IRoutine routine)
            : base(typeRefContext)
        {
            Routine = routine;
        }

        public override void VisitCFG(ControlFlowGraph x)
        {
            base.VisitCFG(x);
        }

        /// <summary>
        /// Stores the mask bits directly as the ulong TypeInfoValue. The three-argument overload
        /// also attaches a constant value through ExpressionValue, which is how operators like !,
        /// true/false/null and binary evaluation expose folded values.
        /// </summary>
        protected static void SetType(Expression expr, TypeRefMask type) => expr.TypeInfoValue = (ulong)type;
        protected static void SetType(Expression expr, TypeRefMask type, object? value)
        {
            SetType(expr, type);
            ExpressionValue.SetValue(expr, value);
        }

        /// <summary>
        /// Kind of array access passed to HandleArrayItemUse. Normal is declared with the same
        /// value as Array, so the two names are interchangeable.
        /// </summary>
        protected enum ArrayAccessKind : byte
        {
            Array,
            Foreach,

            Normal = Array,
        }

        #region Binary & Unary Operations

        /// <summary>
        /// Only the argument's expression is visited, with ordinary read access.
        /// </summary>
        public override void VisitActualParam(ActualParam x)
        {
            x.Expression?.VisitMe(this);
            // default behavior is to ignore x.Argument
        }

        /// <summary>
        /// Handle assignment where left side is VarLikeConstructUse.
        /// </summary>
        /// <param name="lValue">Left side.</param>
        /// <param name="rValueType">Value type.</param>
        /// <param name="rValueSpan">Value span.</param>
        /// <param name="value">Optional constant value, default has no value.</param>
        /// <returns>Assigned type.</returns>
        private TypeRefMask HandleAssignment(VarLikeConstructUse lValue, TypeRefMask rValueType, Text.Span rValueSpan, object? value)
        {
            // Clears any type previously recorded for the target expression in the state, such as
            // one narrowed by isset or instanceof, so the stale narrowing cannot override the
            // newly assigned type.
            State.RemoveExpressionType(lValue, indirect: true);

            // Visiting the target with write access that carries the value type is what actually
            // updates the variable, field or array item it denotes.
            VisitWithAccess(lValue, Access.Write(rValueType, rValueSpan));

            // A constant value is remembered only when it is known and the target is a plain local
            // variable. For array items, fields and indirect names, only the type flows.
            if (!ExpressionValue.IsUnknown(value) && AstUtils.IsLocalVarUse(lValue, out var dvar))
            {
                ExpressionValue.SetValue(lValue, value);
                State.SetVarValue(dvar.VarName, value);
            }

            // The target expression takes exactly the assigned type, and the same mask is returned
            // as the result type of the assignment.
            return (TypeRefMask)(lValue.TypeInfoValue = (ulong)rValueType);
        }

        /// <summary>
        /// Default hooks: assignability is unknown (null), and a true instanceof narrows the
        /// variable to the tested type alone, ignoring its previous type.
        /// </summary>
        protected virtual bool? IsAssignableFromHelper(QualifiedName self, QualifiedName type) => null;
        protected virtual TypeRefMask MergeInstanceOfToTrue(TypeRefMask varType, TypeRefMask ofType) => ofType;

        /// <summary>
        /// For a null-safe member access (?-&gt;), null is OR-ed into the already computed type,
        /// because the whole access evaluates to null when the object is null.
        /// </summary>
        private void HandleVarLikeConstructUse(VarLikeConstructUse x)
        {
            if (x.IsNullSafeObjectOperation)
            {
                x.TypeInfoValue |= (ulong)TypeRefContext.GetNullTypeMask();
            }
        }

        /// <summary>
        /// True only when the routine is declared in a trait and the expression is the $this
        /// variable. Callers then use the trait's own type instead of the inferred one.
        /// </summary>
        protected bool IsThisInTrait(IExpression? expr, out TypeDecl? typeCtx)
            => IsInTrait(out typeCtx)
            && AstUtils.IsThisVariable(expr);

        protected bool IsInTrait(out TypeDecl? typeCtx)
        {
            typeCtx = Routine.TypeCtx;
            return typeCtx != null && typeCtx.MemberAttributes.IsTrait();
        }

        /// <summary>
        /// Gives the type of the object a member is accessed on. Inside a trait, $this maps to the
        /// trait's own type mask. Otherwise the object's already computed TypeInfoValue is used,
        /// with type-argument constraints applied, so memberOf must have been visited and must not
        /// be null.
        /// </summary>
        protected TypeRefMask MemberOfTypeRefMask(Expression? memberOf)
        {
            if (IsThisInTrait(memberOf, out var typeCtx))
            {
                return TypeRefContext.GetTypeMask(typeCtx!.QualifiedName, Routine);
            }

            return TypeRefContext.WithTypeArgumentsConstraints((TypeRefMask)memberOf!.TypeInfoValue, true);
        }

        /// <summary>
        /// Dispatches on the expression's Operation to the overload that honours access. A plain
        /// VisitMe would always treat the expression as a read. A null expression is ignored.
        /// </summary>
        protected void VisitWithAccess(IExpression? varuse, Access access)
        {
            if (varuse == null)
            {
                return;
            }

            switch (varuse.Operation)
            {
                case Operations.DirectVarUse:
                    VisitDirectVarUse((DirectVarUse)varuse, access, ConditionBranch.AnyResult);
                    break;
                case Operations.ItemUse:
                    VisitItemUse((ItemUse)varuse, access);
                    break;
                case Operations.IndirectVarUse:
                    VisitIndirectVarUse((IndirectVarUse)varuse, access);
                    break;
                case Operations.DirectStaticFieldUse:
                    VisitDirectStFldUse((DirectStFldUse)varuse, access);
                    break;
                case Operations.IndirectStaticFieldUse:
                    VisitIndirectStFldUse((IndirectStFldUse)varuse, access);
                    break;
                case Operations.List:
                    VisitListEx((ArrayEx)varuse, access);
                    break;
                case Operations.Parenthesis:
                    VisitEncapsedExpression((EncapsedExpression)varuse, access);
                    break;
                case Operations.DirectCall:
                    VisitDirectFcnCall((DirectFcnCall)varuse, ConditionBranch.AnyResult, access);
                    break;
                case Operations.DirectStaticCall:
                    VisitDirectStMtdCall((DirectStMtdCall)varuse, ConditionBranch.AnyResult, access);
                    break;
                // Expressions that cannot take write or reference access are visited normally, and
                // the hook is given a chance to report that they cannot be used by reference.
                default:
                    {
                        varuse.VisitMe(this);
                        HandleExpressionThatCannotBeUsedByRef(this, varuse, access);

                        break;
                    }
            }
        }

        #endregion

        #region Handlers

        /// <summary>
        /// A plain visit of a variable is a read that does not take part in condition narrowing.
        /// </summary>
        public sealed override void VisitDirectVarUse(DirectVarUse x, ConditionBranch branch)
        {
            VisitDirectVarUse(x, Access.Read, branch);
        }

        protected virtual void VisitDirectVarUse(DirectVarUse x, Access access, ConditionBranch branch)
        {
            // Without an object this is a local variable ($x), resolved against the flow state
            // rather than treated as a field.
            if (x.IsMemberOf == null)
            {
                x.TypeInfoValue = (ulong)HandleLocalVarUse(x, access);
                return;
            }

            // The object expression is visited first so its type is known. Its access is Read
            // combined with the outer access through Access's & operator, and then the field hook
            // is asked for the field type on that object type.
            VisitWithAccess(x.IsMemberOf, Access.Read & access);
            x.TypeInfoValue = (ulong)HandleFieldUse(x, MemberOfTypeRefMask(x.IsMemberOf), access);
            HandleVarLikeConstructUse(x);
        }

        /// <summary>
        /// The class expression is visited for its own side effects, and the field type comes from
        /// the hook, which defaults to AnyType.
        /// </summary>
        protected virtual void VisitDirectStFldUse(DirectStFldUse x, Access access)
        {
            x.TargetType.VisitMe(this);
            x.TypeInfoValue = (ulong)HandleFieldUse(x, access);
        }

        protected virtual void VisitIndirectVarUse(IndirectVarUse x, Access access)
        {
            // Unwraps one level of braces so that ${'name'} and $$'name' are recognised the same
            // way.
            var innerExpr = (x.VarNameEx as EncapsedExpression)?.Expression ?? x.VarNameEx;

            // When the variable name is a string literal, the name is known statically. The access
            // is rewritten as a DirectVarUse, for example ${'foo'} as $foo, and it takes that
            // variable's type.
            if (innerExpr is StringLiteral sl)
            {
                // variable name known at compile time
                var dvarUse = DirectVarUse.Create(innerExpr.Span, new VariableName(sl.Value), x.IsMemberOf);
                VisitDirectVarUse(dvarUse, access, ConditionBranch.AnyResult);
                x.TypeInfoValue = dvarUse.TypeInfoValue;
            }
            else
            {
                VisitWithAccess(x.IsMemberOf, Access.Read & access);
                x.VarNameEx.VisitMe(this);
                // A computed variable name can refer to any local, so the result is AnyType.
                x.TypeInfoValue = (ulong)TypeRefMask.AnyType;

                // Assume any local variable might have been changed
                if (access.IsWrite)
                {
                    // Writing through an unknown name may create or change any local, so every
                    // variable is marked initialized to avoid false uninitialized reports later.
                    State.SetAllInitialized();
                }
            }

            HandleVarLikeConstructUse(x);
        }

        protected virtual void VisitIndirectStFldUse(IndirectStFldUse x, Access access)
        {
            x.TargetType.VisitMe(this);
            x.FieldNameExpr.VisitMe(this);
            x.TypeInfoValue = (ulong)TypeRefMask.AnyType;
        }

        protected virtual void VisitEncapsedExpression(EncapsedExpression x, Access access)
        {
            VisitWithAccess(x.Expression, access);
            HandleEncapsedExpression(x);
            x.TypeInfoValue = x.Expression.TypeInfoValue;
        }

        /// <summary>
        /// Handles $arr[index] for every access mode. The base array is visited with an access
        /// derived from the outer one, and then the item type is taken from the array's element
        /// type.
        /// </summary>
        protected virtual void VisitItemUse(ItemUse x, Access access)
        {
            TypeRefMask type;

            // Items that IsGlobalVar reports as globals bypass the array machinery. Reads go
            // through HandleGlobalVar, and writes simply take the assigned type.
            if (x.IsGlobalVar())
            {
                if (access.IsRead)
                {
                    // Delegate to concrete analyses (GetUsedVariables, ReferenceLinker, etc.).
                    if (x.TryGetGlobalVarName(out var gvarName))
                    {
                        // The global name could be read statically, so the derived analysis can
                        // supply that global's type.
                        type = HandleGlobalVar(gvarName, x.Index.Span);
                    }
                    else
                    {
                        type = TypeRefMask.AnyType;
                    }
                }
                else
                {
                    // When writing a global, only the index expression is visited, and the item
                    // takes the type being written.
                    VisitElement(x.Index);
                    type = access.RValueType;
                }
            }
            else
            {
                if (access.IsRead)
                {
                    if (access.IsEnsureArray)
                    {
                        // For a nested auto-created array such as $a[1][2] = v, the base must
                        // itself be an array whose elements are arrays of the value type, so the
                        // element mask is wrapped once more.
                        VisitWithAccess(x.Array, Access.EnsureArray(TypeRefContext.GetArrayTypeMask(access.RValueType)) & access);
                    }
                    else if (access.IsEnsureHasProperty)
                    {
                        VisitWithAccess(x.Array, Access.Read & access);
                    }
                    else if (access.IsEnsureRef)
                    {
                        // A by-reference item makes the base an array of anything, and Check is
                        // used so that a missing variable does not count as an uninitialized read.
                        VisitWithAccess(x.Array, Access.EnsureArray(TypeRefMask.AnyType) & Access.Check);
                    }
                    else
                    {
                        VisitWithAccess(x.Array, access);
                    }
                }
                else
                {
                    // Writing $a[k] = v forces $a to be an array that can hold values of v's type.
                    // HandleLocalVarEnsureArray then extends the variable's array types.
                    VisitWithAccess(x.Array, Access.EnsureArray(access.RValueType));
                }

                if (x.Index != null)
                {
                    HandleArrayIndex(x.Index);
                }

                type = HandleArrayItemUse(x.Array, x.Index, access, ArrayAccessKind.Array);
                // A read whose element type is void, for example from an empty array, becomes
                // AnyType so later code does not treat the value as impossible.
                if (type.IsVoid && access.IsRead)
                {
                    type = TypeRefMask.AnyType;
                }
            }

            // A type recorded for this exact expression in the state, for example after
            // isset($a['k']) or instanceof, takes precedence over the computed element type.
            if (State.TryGetExpressionType(x, out var varUseType))
            {
                type = varUseType;
            }

            x.TypeInfoValue = (ulong)type;
        }

        /// <summary>
        /// A constant use.
        /// </summary>
        protected virtual TypeRefMask HandleGlobalConstant(GlobalConstUse constant)
        {
            return TypeRefMask.AnyType;
        }

        protected virtual void HandlePseudoConstUse(PseudoConstUse constant)
        {
            constant.TypeInfoValue = (ulong)TypeRefMask.AnyType;
        }

        protected virtual void HandlePseudoClassConstUse(PseudoClassConstUse constant)
        {
            constant.TypeInfoValue = (ulong)TypeRefMask.AnyType;
        }

        protected virtual void HandleArrayIndex(IExpression indexExpr)
        {
            indexExpr.VisitMe(this);
        }

        /// <summary>
        /// Visits an array literal item and returns the type it contributes. By-reference items
        /// read their value by reference. A spread item (...$x) contributes the element type of $x.
        /// An item with no value contributes an empty mask (0).
        /// </summary>
        protected virtual TypeRefMask HandleArrayItem(ArrayItem item)
        {
            if (item.Index != null)
            {
                HandleArrayIndex(item.Index);
            }

            var valueExpr = (Expression?)item.Value;
            if (valueExpr != null)
            {
                VisitWithAccess(valueExpr, item.IsByRef ? Access.ReadByRef : Access.Read);
            }

            if (item.IsSpreadItem)
            {
                // A spread item is assumed to always carry a value expression.
                return TypeRefContext.GetElementType((TypeRefMask)valueExpr!.TypeInfoValue);
            }
            else if (valueExpr != null)
            {
                // evaluate value
                return (TypeRefMask)valueExpr.TypeInfoValue;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Computes the type of $var[index] once the base has been visited. If the index is a
        /// string literal, its text is passed on so a keyed array shape can return that key's type.
        /// </summary>
        protected virtual TypeRefMask HandleArrayItemUse(Expression varuse, Expression? indexExpr, Access access, ArrayAccessKind kind)
        {
            indexExpr.IsStringLiteral(out var strLiteral);

            if (access.IsRead)
            {
                return TypeRefContext.GetElementType((TypeRefMask)varuse.TypeInfoValue, MixedCombination.Mixed, strLiteral);
            }
            else
            {
                // Add newly created array item into the set
                if (!access.IsWrite && access.IsCheck && strLiteral != null &&
                    AstUtils.IsLocalVarUse(varuse, out var lvarUse) &&
                    TypeRefContext.GetArrayTypes((TypeRefMask)varuse.TypeInfoValue)
                        .Any(t => !t.ArrayItems.IsEmpty()))
                {
                    SetVar(lvarUse.VarNameRef(), (TypeRefMask)lvarUse.TypeInfoValue | TypeRefContext.GetArrayTypeMask(new[] { new NameElementPair<TypeRefMask>(strLiteral!, Text.Span.Invalid, TypeRefMask.AnyType) }));
                }

                // For writes the item type is the assigned type. For other non-read checks it is
                // the access's value type.
                return access.RValueType;
            }
        }

        #region Statements

        /// <summary>
        /// The foreach loop variable takes the element type of the iterated expression's mask.
        /// </summary>
        protected override TypeRefMask HandleForeachEnumeree(Expression varuse)
        {
            return TypeRefContext.GetElementType((TypeRefMask)varuse.TypeInfoValue);
        }

        /// <summary>
        /// The catch variable takes the type named in the catch clause, resolved in the routine's
        /// context.
        /// </summary>
        protected override TypeRefMask HandleCatchVariableTypeRef(TypeRef tref)
        {
            return TypeRefContext.GetTypeMask(tref, Routine);
        }

        #endregion

        #region DirectClassConstUse
        /// <summary>
        /// A class constant use.
        /// </summary>
        protected virtual TypeRefMask HandleClassConstant(DirectClassConstUse constant)
        {
            return TypeRefMask.AnyType;
        }
        #endregion

        /// <summary>
        /// The Closure class type, resolved without any type context. It is used as the result of
        /// the first-class callable syntax f(...).
        /// </summary>
        protected TypeRefMask DefaultCallableConvertType()
        {
            return TypeRefContext.GetTypeMask(NameUtils.SpecialNames.Closure, TypeContextExtensions.EmptyTypeContext);
        }

        /// <summary>
        /// For the callable-convert form the arguments are not visited, because no call happens.
        /// Otherwise the arguments are visited and the result defaults to AnyType.
        /// </summary>
        protected virtual TypeRefMask HandleFunctionCall(DirectFcnCall fcn, ConditionBranch branch, Access access)
        {
            if (fcn.CallSignature.IsCallableConvert)
            {
                return DefaultCallableConvertType();
            }
                
            VisitCallSignature(fcn.CallSignature);
            
            return TypeRefMask.AnyType;
        }
        protected virtual TypeRefMask HandleFunctionCall(DirectStMtdCall fcn, ConditionBranch branch, Access access)
        {
            if (fcn.CallSignature.IsCallableConvert)
            {
                return DefaultCallableConvertType();
            }

            VisitCallSignature(fcn.CallSignature);
            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// Calls through a computed function or method name default to AnyType.
        /// </summary>
        protected virtual TypeRefMask HandleIndirectFunctionCall(IndirectFcnCall fcn)
        {
            return TypeRefMask.AnyType;
        }
        protected virtual TypeRefMask HandleIndirectFunctionCall(IndirectStMtdCall fcn)
        {
            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// A closure capturing a variable by reference (use (&amp;$x)) marks that variable as a
        /// reference in the current state and asks for a second pass.
        /// </summary>
        protected virtual void HandleLambdaUseParam(LambdaFunctionExpr lambda, FormalParam p)
        {
            if (p.PassedByRef)
            {
                Requires2ndPass = true;
                State.SetVarRef(p.Name.Name);
            }
        }

        /// <summary>
        /// Default return type of a lambda is AnyType. A derived class may use the expected
        /// callable mask to refine it.
        /// </summary>
        protected virtual TypeRefMask HandleLambdaReturnType(LambdaFunctionExpr lambda, TypeRefMask expectedTypeMask)
        {
            return TypeRefMask.AnyType;
        }

        protected virtual void HandleEchoStmt(EchoStmt echo)
        {
            // nop
        }

        #endregion

        #region DirectFcnCall, DirectStMtdCall

        /// <summary>
        /// Visits the class expression and the constructor arguments, then types the new-expression
        /// as an instance of the named class, resolved in the routine's context.
        /// </summary>
        protected virtual TypeRefMask HandleNewEx(NewEx x)
        {
            x.ClassNameRef.VisitMe(this);

            VisitCallSignature(x.CallSignature);

            return TypeRefContext.AsObjectTypeMask(x.ClassNameRef, Routine);
        }

        protected virtual TypeRefMask HandleFieldUse(DirectStFldUse field, Access access)
        {
            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// Resolves a local variable for the given access. Writes delegate to
        /// HandleLocalVarAssignment. For everything else the state lookup uses forceExisting for
        /// checks, ensure-array and ensure-ref, and reports uninitialized use for plain reads and
        /// checks, but not for $a[] = writes.
        /// </summary>
        private TypeRefMask HandleLocalVarUse(DirectVarUse varuse, Access access)
        {
            if (access.IsWrite)
            {
                return HandleLocalVarAssignment(varuse, access.RValueType, access.RValueSpan);
            }

            var vartype = State.GetVarType(varuse.VarName, forceExisting: access.IsCheck || access.IsEnsureArray || access.IsEnsureRef, uninitialized: (access.IsRead && !access.IsEnsureArray) || access.IsCheck);
            // Auto-creation of an array ($x[] = v or list()) may widen the variable's type to
            // include an array of the expected elements.
            if (access.IsEnsureArray)
            {
                vartype = HandleLocalVarEnsureArray(varuse.VarName, varuse.NameSpan, vartype, access.RValueType);
            }
            else if (!access.IsEnsureHasProperty && access.IsEnsureRef)
            {
                State.SetVarRef(varuse.VarName);
            }

            // $this without an inferred type gets the routine's self type, but only when the
            // routine actually has $this.
            if (varuse.VarName.IsThisVariableName && vartype.IsVoidOrAnyType && Routine.HasThisVariable())
            {
                // Use class type for $this
                vartype = Routine.GetSelfTypeRef(TypeRefContext);
            }

            return vartype;
        }

        protected virtual TypeRefMask HandleFieldUse(DirectVarUse varuse, TypeRefMask ofType, Access access)
        {
            return TypeRefMask.AnyType;
        }

        protected virtual TypeRefMask HandleGlobalVar(VariableName varname, Text.Span span)
        {
            // Assign variable from global scope, default = mixed.
            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// A plain local assignment records the value type as the variable's new type in the
        /// current flow state and returns it.
        /// </summary>
        protected virtual TypeRefMask HandleLocalVarAssignment(DirectVarUse varuse, TypeRefMask valueType, Text.Span valueSpan)
        {
            // Assign variable in current scope
            return SetVar(varuse.VarNameRef(), valueType);
        }

        /// <summary>
        /// Makes sure the variable's type includes an array able to hold expectedElementType, and
        /// returns the possibly widened type. Unknown (AnyType) and object-typed variables only get
        /// marked initialized and are returned unchanged, since they may already accept array
        /// access.
        /// </summary>
        protected virtual TypeRefMask HandleLocalVarEnsureArray(VariableName varname, Text.Span span, TypeRefMask vartype,
            TypeRefMask expectedElementType)
        {
            // NOTE: $x[key] or list expressions always assumes the variable is an array
            State.SetVarInitialized(varname, true);

            if (vartype.IsAnyType == false)
            {
                if (TypeRefContext.IsObject(vartype) == false)
                {
                    var arrType = TypeRefContext.GetArraysFromMask(vartype);

                    // recheck empty array type (e.g. resolved from constant value)
                    // this case is special because of empty array type always returns AnyType as element type
                    if (arrType.IsVoidOrAnyType || arrType.IsEmptyArray(TypeRefContext))
                    {
                        vartype = TypeRefContext.GetArrayTypeMask(expectedElementType);

                        SetVar(new VariableNameRef(span, varname), vartype);
                    }
                    else
                    {
                        // For example, a variable typed array<int> and expected int|string: the
                        // loop removes int, leaving string, so array<string> is appended and the
                        // variable becomes array<int>|array<string>. With expected int the
                        // remainder is void and the type is returned unchanged.
                        TypeRefMask combinedExpectedElementType = expectedElementType;

                        // reduce combinedExpectedElementType by the values the array handles already
                        foreach (var arr in TypeRefContext.GetTypes(arrType))
                        {
                            if (combinedExpectedElementType.IsVoid)
                            {
                                break;  // nothing left
                            }

                            // An expected AnyType cannot be reduced bit by bit. It counts as
                            // covered only when some existing array already has mixed elements;
                            // otherwise the loop keeps looking.
                            if (combinedExpectedElementType.IsAnyType)
                            {
                                // special full case for elements containing mixed
                                if (TypeRefContext.IsMixed(arr.ElementType))
                                {
                                    combinedExpectedElementType = default;
                                    break;
                                }
                                else
                                {
                                    continue;
                                }
                            }

                            // very basic intersection (e.g. the expectedElementType can contain arrays too)
                            if (!arr.ElementType.IsAnyType)
                            {
                                // Bits already held by an array's element type are removed from
                                // the remainder. Arrays with unknown element types do not reduce
                                // it.
                                combinedExpectedElementType &= ~arr.ElementType;
                            }
                        }

                        // the array already handles all the expected element types
                        if (combinedExpectedElementType.IsVoid)
                        {
                            return vartype;
                        }

                        // we need only non-array elements to attach elsewhere
                        if (TypeRefContext.IsArray(combinedExpectedElementType))
                        {
                            combinedExpectedElementType &= ~TypeRefContext.GetArraysFromMask(combinedExpectedElementType);
                            combinedExpectedElementType |= TypeRefContext.GetArrayTypeMask();
                        }

                        // Attach new unresolved array to the end of the variable type's array types
                        vartype |= TypeRefContext.GetArrayTypeMask(combinedExpectedElementType);
                        SetVar(new VariableNameRef(span, varname), vartype);
                    }
                }
            }

            return vartype;
        }

        /// <summary>
        /// Returns true only when neither mask is AnyType, the value type is not a hint, and both
        /// masks are equal. In every other case it returns null (unknown). It never returns false.
        /// </summary>
        protected virtual bool? HandleIsAssignable(TypeRefMask type, TypeRefMask ofType, TypeRef ofTypeRef)
        {
            var toType = type | ofType;
            if (!toType.IsAnyType && !type.IsHint)
            {
                return type == ofType ? true : null;
            }

            return null;
        }

        /// <summary>
        /// Type of a + b. Both unknown gives AnyType. Array parts of either side are merged, with a
        /// generic array added when either side is unknown. Double and int are each added if either
        /// side may be one. For example int + double gives int|double, while string + string adds
        /// nothing and falls back to AnyType.
        /// </summary>
        protected virtual TypeRefMask HandlePlusOperator(TypeRefMask lValType, Text.Span lValSpan, TypeRefMask rValType, Text.Span rValSpan)
        {
            // both is not maybeArray - can only add number types
            if (lValType.IsAnyType && rValType.IsAnyType)
            {
                return TypeRefMask.AnyType;
            }

            var result = default(TypeRefMask);
            var arrayResult = TypeRefContext.GetArraysFromMask(lValType) | TypeRefContext.GetArraysFromMask(rValType);
            if (arrayResult != default)
            {
                result |= arrayResult;  // merge existing array types
                result |= (lValType | rValType).IsAnyType ? TypeRefContext.GetArrayTypeMask() : default;   // add array if at least one of them is "maybe"
            }

            if (TypeRefContext.IsDouble(lValType) || TypeRefContext.IsDouble(rValType))
            {
                result |= TypeRefContext.GetDoubleTypeMask();
            }

            if (TypeRefContext.IsInteger(lValType) || TypeRefContext.IsInteger(rValType))
            {
                result |= TypeRefContext.GetIntTypeMask();
            }

            return !result.IsVoid ? result : TypeRefMask.AnyType;
        }


        /// <summary>
        /// Each concatenated part is visited normally. Derived analyses can override this to
        /// inspect string conversions.
        /// </summary>
        protected virtual void HandleConcatExpression(ConcatEx x, Expression expression)
        {
            VisitElement(expression);
        }

        protected virtual void HandleExpressionThatCannotBeUsedByRef(ICommonErrorSink sink, IExpression expression, Access access)
        {
        }

        /// <summary>
        /// Default accepts every match arm, so VisitMatchEx merges each arm's state and type.
        /// </summary>
        protected virtual bool HandleMatchArm(IMatchArm arm) => true;

        /// <summary>
        /// The pipe operator's result comes from the callable type of the right-hand side. By
        /// default the callable-result hook returns a mask with every bit set.
        /// </summary>
        protected virtual TypeRefMask HandlePipeOperation(Expression leftExpr, Expression rightExpr) => HandleCallableResultTypeRefMask(rightExpr.TypeRefMask());

        protected virtual TypeRefMask HandleCallableResultTypeRefMask(TypeRefMask tmask) => (TypeRefMask)ulong.MaxValue;

        protected virtual void HandleEncapsedExpression(EncapsedExpression expr)
        {
        }
        
        #endregion

        #region Literals

        /// <summary>
        /// Every string literal is a string. Without strict types a literal that parses as an int
        /// also gets int ("42" gives string|int), and one that parses only as an invariant-culture
        /// float gets double ("1.5" or "1e3" gives string|double).
        /// </summary>
        public override void VisitStringLiteral(StringLiteral x)
        {
            x.TypeInfoValue = (ulong)TypeRefContext.GetStringTypeMask();

            // Simulate PHP conversion of strings to numbers
            if (!HasStrictTypes)
            {
                if (int.TryParse(x.Value, out var intValue))
                {
                    x.TypeInfoValue |= (ulong)TypeRefContext.GetIntTypeMask();
                }
                else if (double.TryParse(x.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var doubleValue))
                {
                    x.TypeInfoValue |= (ulong)TypeRefContext.GetDoubleTypeMask();
                }
            }
        }

        public override void VisitNullLiteral(NullLiteral x)
        {
            x.TypeInfoValue = (ulong)TypeRefContext.GetNullTypeMask();
        }

        public override void VisitLongIntLiteral(LongIntLiteral x)
        {
            x.TypeInfoValue = (ulong)TypeRefContext.GetIntTypeMask();
        }

        public override void VisitBinaryStringLiteral(BinaryStringLiteral x)
        {
            x.TypeInfoValue = (ulong)TypeRefContext.GetStringTypeMask();
        }

        public override void VisitDoubleLiteral(DoubleLiteral x)
        {
            x.TypeInfoValue = (ulong)TypeRefContext.GetDoubleTypeMask();
        }

        public override void VisitBoolLiteral(BoolLiteral x)
        {
            x.TypeInfoValue = (ulong)TypeRefContext.GetBooleanTypeMask();
        }

        #endregion

        #region ArrayEx, NewEx

        /// <summary>
        /// The type of a new-expression comes entirely from HandleNewEx.
        /// </summary>
        public sealed override void VisitNewEx(NewEx x)
        {
            x.TypeInfoValue = (ulong)HandleNewEx(x);
        }

        /// <summary>
        /// Builds an array shape type from an array literal. Items with string-literal keys keep
        /// their key name so later $a['key'] reads can return that item's type. Other items are
        /// added without a key.
        /// </summary>
        public override void VisitArrayEx(ArrayEx x)
        {
            var items = x.Items;
            // [] gets an array type whose element mask is empty.
            if (items.Length == 0)
            {
                // empty array
                x.TypeInfoValue = (ulong)TypeRefContext.GetArrayTypeMask(default(TypeRefMask));
                return;
            }

            using (var itemTypes = ListPool<NameElementPair<TypeRefMask>>.Scoped(out var types))
            {
                // evaluate expression types of all the array items
                foreach (var item in items)
                {
                    // Default items are skipped. These are the holes in list-style literals such
                    // as [, $b].
                    if (item.IsDefault == false)
                    {
                        var itemType = HandleArrayItem(item);

                        // Nested array values are flattened to the generic array mask when the
                        // item's own elements are arrays, or when this literal is itself inside
                        // another array literal. Only one level of shape detail is kept.
                        if (!itemType.IsVoidOrAnyType && TypeRefContext.IsArray(itemType))
                        {
                            var etype = TypeRefContext.GetElementType(itemType);
                            // NOTE: In the following case, we simplify the expression for performance
                            // 0 => [ 'key' => [ 'nested' => [] ] ]
                            // instead of
                            // 0 => [ 'key' => [ 'nested' => [] ], ]
                            if (!etype.IsVoidOrAnyType && TypeRefContext.IsArray(etype) || x.ContainingElement is ArrayEx) // is nested item
                                itemType = TypeRefContext.GetArrayTypeMask();
                        }

                        // add item
                        types.Add(item.Index is StringLiteral itemKey
                            ? new NameElementPair<TypeRefMask>(
                                    itemKey.Value,
                                    itemKey.Span,
                                    itemType)
                            : new NameElementPair<TypeRefMask>(
                                    itemType)
                            );
                    }
                }

                // The collected entries become a single array type mask in the type context. The
                // pooled list is returned when the using block ends.
                x.TypeInfoValue = (ulong)TypeRefContext.GetArrayTypeMask(types.ToArray());
            }
        }

        #endregion

        #region AssertEx

        /// <summary>
        /// After assert(cond) the analysis continues as if cond were true, so the condition narrows
        /// variable types.
        /// </summary>
        public override void VisitAssertEx(AssertEx x)
        {
            VisitCondition(x.CodeEx, ConditionBranch.ToTrue);
        }

        #endregion

        #region ConcatEx, ConditionalEx

        /// <summary>
        /// Each part is visited through the hook, and the result is always string no matter what
        /// the parts are.
        /// </summary>
        public override void VisitConcatEx(ConcatEx x)
        {
            // accepts everything that can be implicitly converted to string
            // analyze all expressions
            foreach (var expr in x.Expressions)
            {
                HandleConcatExpression(x, expr);
            }

            x.TypeInfoValue = (ulong)TypeRefContext.GetStringTypeMask();
        }

        /// <summary>
        /// Types cond ? a : b and cond ?: b. The true and false branches each run on their own copy
        /// of the state with the condition narrowed, and their end states are then merged. The
        /// result type is the union of the two branch types.
        /// </summary>
        public override void VisitConditionalEx(ConditionalEx x)
        {
            Expression trueExpr;
            LocalsState afterTrueState;

            // Full ternary: the condition is visited before the true branch. A short ternary (?:)
            // takes the other path.
            if (x.TrueExpr != null && x.TrueExpr != x.CondExpr)
            {
                var initialState = _state.Clone();
                trueExpr = x.TrueExpr;
                // When VisitCondition returns true, the true branch runs in the narrowed state.
                // The state is then reset to a clone of the entry state, and the condition is
                // visited again for the false path so the false branch sees the negated narrowing.
                if (VisitCondition(x.CondExpr, ConditionBranch.ToTrue))
                {
                    x.TrueExpr.VisitMe(this);
                    afterTrueState = _state;

                    // re-evaluate false branch:
                    _state = initialState.Clone();
                    this.VisitCondition(x.CondExpr, ConditionBranch.ToFalse);
                }
                else
                {
                    // Otherwise the true branch runs on the state left by the condition, and the
                    // false branch then starts from a copy of that same state.
                    initialState = _state.Clone();

                    x.TrueExpr.VisitMe(this);
                    afterTrueState = _state;

                    _state = initialState.Clone();
                }
            }
            else
            {
                // In cond ?: b the condition's own value is the true result, so its type is used
                // and the state after it is saved as the true path.
                trueExpr = x.CondExpr;
                x.CondExpr.VisitMe(this);
                afterTrueState = _state.Clone();
            }

            x.FalseExpr.VisitMe(this);
            // The states after the true and false branches are merged so that code after the
            // ternary sees both possibilities.
            _state = _state.Merge(afterTrueState);

            x.TypeInfoValue = trueExpr.TypeInfoValue | x.FalseExpr.TypeInfoValue;
        }

        #endregion

        #region StaticVarDecl, GlobalStmt

        /// <summary>
        /// static $x = init always asks for a second pass. The first pass assigns the initializer
        /// type. The second pass re-applies the type stored in the state's table, so the static
        /// variable keeps the type it had at the end of the first pass.
        /// </summary>
        public override void VisitStaticVarDecl(StaticVarDecl x)
        {
            Requires2ndPass = true;

            if ((_pass & PassState.Is2ndPass) == 0)
            {
                // declare variable with initializer on 1st pass
                if (x.Initializer != null)
                {
                    VisitAssignEx(DirectVarUse.Create(x.NameSpan, x.Variable), x.Initializer, Operations.AssignValue);
                }
            }
            else
            {
                // untouch variable on 2nd pass
                SetVar(new VariableNameRef(x.NameSpan, x.Variable), State.Table.GetVarType(x.Variable));
            }
        }

        /// <summary>
        /// global $a, $b: each plain variable takes the type HandleGlobalVar supplies, is marked as
        /// a reference to the global, and is marked unused.
        /// </summary>
        public sealed override void VisitGlobalStmt(GlobalStmt x)
        {
            var varlist = x.VarList;
            for (var i = 0; i < varlist.Count; i++)
            {
                if (AstUtils.IsLocalVarUse(varlist[i], out var lvaruse))
                {
                    var vartype = HandleGlobalVar(lvaruse.VarName, lvaruse.NameSpan);
                    int lindex = State.Common.GetVarIndex(lvaruse.VarName);
                    State.SetVarInternal(lindex, vartype);
                    State.SetVarRef(lindex);
                    State.Common.SetUnused(lindex);
                }
            }
        }

        #endregion

        #region LambdaFunctionExpr

        /// <summary>
        /// A lambda visited without context gets AnyType as its expected callable type.
        /// </summary>
        public sealed override void VisitLambdaFunctionExpr(LambdaFunctionExpr x) => VisitLambdaFunctionExpr(x, TypeRefMask.AnyType);

        /// <summary>
        /// Lets the base visitor handle the lambda, processes its captured use parameters, and then
        /// types the expression as a lambda type reference. The return type of that reference comes
        /// from HandleLambdaReturnType.
        /// </summary>
        protected void VisitLambdaFunctionExpr(LambdaFunctionExpr x, TypeRefMask expectedTypeMask)
        {
            base.VisitLambdaFunctionExpr(x);
            var uses = x.UseParams;

            if (uses != null)
            {
                for (var i = 0; i < uses.Count; i++)
                {
                    var p = uses[i];
                    if (p != null)
                        HandleLambdaUseParam(x, p);
                }
            }

            var tmask = TypeRefContext.GetTypeMask(
                LambdaTypeRef.FromLambdaExpression(TypeRefContext, Routine, HandleLambdaReturnType(x, expectedTypeMask), x));

            x.TypeInfoValue = (ulong)tmask;
        }

        #endregion

        #region Assignment Operations

        /// <summary>
        /// Analyzes an assignment such as $a = v, $a .= v or $a =&amp; v. For compound operators
        /// the target is read first so that its current type is on TypeInfoValue before
        /// HandleAssignmentOperation combines it with the value type. The value is then read, by
        /// reference for =&amp;.
        /// </summary>
        protected virtual TypeRefMask VisitAssignEx(VarLikeConstructUse lValue, Expression rValue, Operations op)
        {
            if (op != Operations.AssignValue && op != Operations.AssignRef)
                VisitWithAccess(lValue, Access.Read);

            // visit value
            VisitWithAccess(rValue, op == Operations.AssignRef ? Access.ReadByRef : Access.Read);

            // The target variable's name is used to look up a @var type in doc blocks.
            var lvarinfo = lValue.VariableNameOrDefault();    // what varname we use to query doc block types

            Operations assignOp = op;

            TypeRefMask ltype;
            // Doc-block types are searched in order on the target itself, then on the enclosing
            // statement, then on the enclosing if statement. The first one found overrides the
            // value's inferred type.
            if (!TryGetTypeFromDocBlock(lValue, lvarinfo, false, out ltype) &&
                !TryGetTypeFromDocBlock(lValue.LookupContainingElement<IStatement>(), lvarinfo, !(lValue.ContainingElement?.ContainingElement is IStatement), out ltype) &&
                !TryGetTypeFromDocBlock(lValue.LookupContainingElement<IfStmt>(), lvarinfo, true, out ltype)
                )
            {
                // otherwise use expression type

                ltype = TypeRefContext.WithTypeArgumentsConstraints((TypeRefMask)rValue.TypeInfoValue, true);
            }
            else
            {
                // assign ltype
                lValue.TypeInfoValue = (ulong)ltype;  // lhs will have the same type as the variable assigned (part of doc block or not)
            }

            // The value's constant, if known, is passed along so that plain assignments to locals
            // can record it.
            return HandleAssignmentOperation(lValue, ltype, rValue.Span, assignOp, ExpressionValue.GetValue(rValue));
        }

        /// <summary>
        /// Computes the type the target holds after the operator and then performs the assignment.
        /// Every compound operator drops the constant value, because only plain = and =&amp; carry
        /// a known value through.
        /// </summary>
        private TypeRefMask HandleAssignmentOperation(VarLikeConstructUse lValue, TypeRefMask rValueType, Text.Span rValueSpan, Operations op, object? value)
        {
            TypeRefMask retType;

            switch (op)
            {
                case Operations.AssignValue:
                case Operations.AssignRef:
                    retType = rValueType;
                    // An assignment from a void-typed value stores AnyType instead, so the
                    // variable does not end up with no possible type.
                    if (retType.IsVoid)
                        retType = TypeRefMask.AnyType;
                    break;

                case Operations.AssignAdd:
                    retType = HandlePlusOperator((TypeRefMask)lValue.TypeInfoValue, lValue.Span, rValueType, rValueSpan);
                    value = ExpressionValue.UnknownValue;
                    break;

                case Operations.AssignSub:
                case Operations.AssignMul:
                case Operations.AssignPow:
                    retType = GetNumberOperationType((TypeRefMask)lValue.TypeInfoValue, rValueType);
                    value = ExpressionValue.UnknownValue;
                    break;
                case Operations.AssignDiv:
                    retType = TypeRefContext.GetNumberTypeMask();
                    value = ExpressionValue.UnknownValue;
                    break;
                case Operations.AssignMod:
                    retType = TypeRefContext.GetIntTypeMask();
                    value = ExpressionValue.UnknownValue;
                    break;

                case Operations.AssignAnd:
                case Operations.AssignOr:
                case Operations.AssignXor:
                    retType = GetBitOperationType((TypeRefMask)lValue.TypeInfoValue, rValueType);
                    value = ExpressionValue.UnknownValue;
                    break;
                case Operations.AssignShiftLeft:
                case Operations.AssignShiftRight:
                    retType = TypeRefContext.GetIntTypeMask();
                    value = ExpressionValue.UnknownValue;
                    break;
                case Operations.AssignAppend:
                case Operations.AssignPrepend:
                    retType = TypeRefContext.GetStringTypeMask();
                    value = ExpressionValue.UnknownValue;
                    break;
                case Operations.AssignCoalesce:
                    // $a ??= v keeps $a's non-null types and merges in v's type, since v is used
                    // only when $a is null.
                    retType = TypeRefContext.MergeMixedAware(TypeRefContext.WithoutNull((TypeRefMask)lValue.TypeInfoValue), rValueType);
                    value = ExpressionValue.UnknownValue;
                    break;
                default:
                    retType = rValueType;
                    value = ExpressionValue.UnknownValue;
                    break;
            }


            return HandleAssignment(lValue, retType, rValueSpan, value);
        }

        /// <summary>
        /// Result type of -, * and ** (also used for -=, *= and **=). For example int * int gives
        /// int and int * double gives double|int. When either side is unknown, or neither is int or
        /// double (say string * string), the general number mask is added.
        /// </summary>
        private TypeRefMask GetNumberOperationType(TypeRefMask lValType, TypeRefMask rValType)
        {
            TypeRefMask result = default;

            if (TypeRefContext.IsDouble(lValType) || TypeRefContext.IsDouble(rValType))
                result |= TypeRefContext.GetDoubleTypeMask();

            if (TypeRefContext.IsInteger(lValType) || TypeRefContext.IsInteger(rValType))
                result |= TypeRefContext.GetIntTypeMask();

            if (lValType.IsAnyType || rValType.IsAnyType || result.IsVoid)
                result |= TypeRefContext.GetNumberTypeMask();

            return result;
        }

        /// <summary>
        /// Result type of &amp;, | and ^. The result is always int, with string added when both
        /// sides are strings (bitwise operators on two strings give a string) or both are unknown.
        /// For example "abc" | "abd" gives string|int and 1 | 2 gives int.
        /// </summary>
        private TypeRefMask GetBitOperationType(TypeRefMask lValType, TypeRefMask rValType)
        {
            // mix of two strings => string (e.g "abc" | "abd")
            var result = (
                (lValType.IsAnyType && rValType.IsAnyType) ||
                (TypeRefContext.IsString(lValType) && TypeRefContext.IsString(rValType)))
                ? TypeRefContext.GetStringTypeMask()
                : default;

            result |= TypeRefContext.GetIntTypeMask();

            return result;
        }

        /// <summary>
        /// The target is cast to VarLikeConstructUse for VisitAssignEx, and the result type is
        /// stored on the assignment expression.
        /// </summary>
        public override void VisitValueAssignEx(ValueAssignEx x)
        {
            x.TypeInfoValue = (ulong)VisitAssignEx(
                x.LValue as VarLikeConstructUse, x.RValue, x.Operation
            );
        }

        /// <summary>
        /// After the typed assignment, both sides of $a =&amp; $b are marked as references when
        /// they are local variables, so later writes through either one are not treated as
        /// independent.
        /// </summary>
        public override void VisitRefAssignEx(RefAssignEx x)
        {
            x.TypeInfoValue = (ulong)VisitAssignEx(
                x.LValue as VarLikeConstructUse, x.RValue, x.Operation
            );

            // force variable as reference
            if (AstUtils.IsLocalVarUse(x.LValue, out var lvaruse))
            {
                State.SetVarRef(lvaruse.VarName);
            }

            if (AstUtils.IsLocalVarUse(x.RValue, out lvaruse))
            {
                State.SetVarRef(lvaruse.VarName);
            }
        }

        #endregion

        #region Binary, Unary, Incremental, Conditional operators

        /// <summary>
        /// Visits a &amp;&amp; b or a || b while keeping the state for each path the operator can
        /// take. A copy of the entry state is rented so that each alternative can restart from the
        /// point before a is evaluated. The paths are visited separately and merged with MergeFrom.
        /// </summary>
        private void VisitShortCircuitOp(Expression lExpr, Expression rExpr, bool isAndOp, ConditionBranch branch)
        {
            var initialState = RentLocalsState(_state);

            switch (branch)
            {
                // Result unknown: for && one path has a true and b evaluated, the other has a
                // false and b skipped. For || one path has a false and b evaluated, the other has
                // a true. The two paths are merged.
                case ConditionBranch.AnyResult:

                    // (lExpr AND rExpr)

                    if (isAndOp)
                    {
                        VisitCondition(lExpr, ConditionBranch.ToTrue);
                        VisitCondition(rExpr, ConditionBranch.AnyResult);

                        var condTrueBlockState = _state.Clone();
                        _state.CopyFrom(initialState);

                        VisitCondition(lExpr, ConditionBranch.ToFalse);

                        _state.MergeFrom(condTrueBlockState);
                    }
                    // (lExpr OR rExpr)
                    else
                    {
                        VisitCondition(lExpr, ConditionBranch.ToFalse);
                        VisitCondition(rExpr, ConditionBranch.AnyResult);

                        var condFalseBlockState = _state.Clone();
                        _state.CopyFrom(initialState);

                        VisitCondition(lExpr, ConditionBranch.ToTrue);

                        _state.MergeFrom(condFalseBlockState);
                    }

                    break;
                case ConditionBranch.ToTrue:

                    // (lExpr AND rExpr) is TRUE: lExpr is TRUE AND rExpr is TRUE

                    if (isAndOp)
                    {
                        VisitCondition(lExpr, ConditionBranch.ToTrue);
                        VisitCondition(rExpr, ConditionBranch.ToTrue);
                    }
                    // (lExpr OR rExpr) is TRUE: lExpr is TRUE OR (lExpr is FALSE AND rExpr is TRUE)

                    else
                    {
                        // (a || b) is true either when a is false and b is true, or when a is
                        // true. Both alternatives are visited from the entry state and merged.
                        VisitCondition(lExpr, ConditionBranch.ToFalse);
                        VisitCondition(rExpr, ConditionBranch.ToTrue);

                        var secondCondition = _state.Clone();

                        _state.CopyFrom(initialState);  // the state at this offset (entry of lExpr)

                        VisitCondition(lExpr, ConditionBranch.ToTrue);

                        _state.MergeFrom(secondCondition);
                    }

                    break;
                case ConditionBranch.ToFalse:

                    // (lExpr AND rExpr) is FALSE: lExpr is TRUE AND rExpr is FALSE OR (lExpr is FALSE)

                    if (isAndOp)
                    {
                        // (a && b) is false either when a is true and b is false, or when a is
                        // false. Both alternatives are visited from the entry state and merged.
                        VisitCondition(lExpr, ConditionBranch.ToTrue);
                        VisitCondition(rExpr, ConditionBranch.ToFalse);

                        var secondCondition = _state.Clone();

                        _state.CopyFrom(initialState);  // the state at this offset (entry of lExpr)

                        VisitCondition(lExpr, ConditionBranch.ToFalse);

                        _state.MergeFrom(secondCondition);
                    }
                    // (lExpr OR rExpr) is FALSE: lExpr is FALSE AND rExpr is FALSE

                    else
                    {
                        VisitCondition(lExpr, ConditionBranch.ToFalse);
                        VisitCondition(rExpr, ConditionBranch.ToFalse);
                    }

                    break;
            }

            // Gives the rented entry-state copy back to the pool. It must not be used after this
            // call.
            ReturnLocalsState(ref initialState);
        }

        /// <summary>
        /// Visits a binary expression and resolves its type. &amp;&amp; and || get path-sensitive
        /// handling, and ?? checks its left side without reporting an undefined variable. Other
        /// operators use a shallow recursive visit when neither operand is itself binary. Otherwise
        /// an explicit stack is used so long chains like a . b . c . d do not recurse deeply.
        /// </summary>
        protected sealed override void VisitBinaryEx(BinaryEx expression, ConditionBranch branch)
        {
            if (expression.Operation == Operations.Or ||
                expression.Operation == Operations.And)
            {
                VisitShortCircuitOp(expression.LeftExpr, expression.RightExpr, expression.Operation == Operations.And, branch);

                ResolveBinaryEx(expression, branch);
                return;
            }

            if (expression.Operation == Operations.Coalesce)
            {
                // The left side of ?? is visited with Check access, so a missing variable or key
                // is not reported as an uninitialized read.
                VisitWithAccess(expression.LeftExpr, Access.Check);
                expression.RightExpr.VisitMe(this);

                ResolveBinaryEx(expression, branch);
                return;
            }

            {
                // fast path for balanced expressions
                // we can save lots of memory by disabling the stack below
                var isBalanced = expression.LeftExpr is not BinaryEx && expression.RightExpr is not BinaryEx;

                if (isBalanced)
                {
                    base.VisitBinaryEx(expression, branch);
                    ResolveBinaryEx(expression, branch);
                    return;
                }
            }

            // Non-recursive visit
            var stack = StackPool<BinaryEx>.Allocate();
            using (var pooledStack = StackPool<Expression>.Scoped(out var exprStack))
            {
                exprStack.Push(expression);
                do
                {
                    var elem = exprStack.Pop();

                    if (elem is BinaryEx binaryEx)
                    {
                        exprStack.Push(binaryEx.RightExpr);
                        exprStack.Push(binaryEx.LeftExpr);
                        stack.Push(binaryEx);
                    }
                    else
                    {
                        elem.VisitMe(this);
                    }
                } while (exprStack.Count != 0);
            }

            while (stack.Count != 0)
            {
                var binaryEx = stack.Pop();

                if (binaryEx.Operation == Operations.Or ||
                    binaryEx.Operation == Operations.And)
                {
                    // Only the outermost expression, popped last when the stack becomes empty,
                    // gets the caller's branch. Nested && and || inside the chain are evaluated
                    // with AnyResult.
                    VisitShortCircuitOp(binaryEx.LeftExpr, binaryEx.RightExpr, binaryEx.Operation == Operations.And, stack.Count == 0 ? branch : ConditionBranch.AnyResult);
                }

                ResolveBinaryEx(binaryEx, stack.Count == 0 ? branch : ConditionBranch.AnyResult);
            }

            // Returns the pooled stack of binary nodes. The expression stack is returned by its
            // using block.
            StackPool<BinaryEx>.Free(ref stack);
        }

        /// <summary>
        /// Sets the result type and constant value of a binary expression whose operands have
        /// already been visited. For a condition branch it also narrows the state through
        /// BinaryExEvaluator, for example after $x === null.
        /// </summary>
        private void ResolveBinaryEx(BinaryEx x, ConditionBranch branch)
        {
            TypeRefMask retType;

            // evaluate expression type
            switch (x.Operation)
            {
                case Operations.Add:
                    retType = HandlePlusOperator((TypeRefMask)x.LeftExpr.TypeInfoValue, x.LeftExpr.Span, (TypeRefMask)x.RightExpr.TypeInfoValue, x.RightExpr.Span);
                    break;

                // number x number
                case Operations.Sub:
                case Operations.Mul:
                case Operations.Pow:
                    retType = GetNumberOperationType((TypeRefMask)x.LeftExpr.TypeInfoValue, (TypeRefMask)x.RightExpr.TypeInfoValue);
                    break;

                // number or double for strings a,b => a/b i.e "4" / "2" = 2
                case Operations.Div:
                    retType = TypeRefContext.GetNumberTypeMask();
                    break;

                case Operations.ShiftLeft:
                case Operations.ShiftRight:
                case Operations.Mod:
                    retType = TypeRefContext.GetIntTypeMask();
                    break;

                // bool operators
                case Operations.And:
                case Operations.Or:
                case Operations.Xor:
                    retType = TypeRefContext.GetBooleanTypeMask();
                    break;

                case Operations.BitAnd:
                case Operations.BitOr:
                case Operations.BitXor:
                    retType = GetBitOperationType((TypeRefMask)x.LeftExpr.TypeInfoValue, (TypeRefMask)x.RightExpr.TypeInfoValue);
                    break;

                case Operations.Equal:
                case Operations.NotEqual:
                case Operations.Identical:
                case Operations.NotIdentical:
                case Operations.LessThan:
                case Operations.GreaterThan:
                case Operations.LessThanOrEqual:
                case Operations.GreaterThanOrEqual:
                    retType = TypeRefContext.GetBooleanTypeMask();
                    break;

                case Operations.Spaceship:
                    retType = TypeRefContext.GetIntTypeMask();
                    break;
                case Operations.Concat:
                    retType = TypeRefContext.GetStringTypeMask();
                    break;

                case Operations.Coalesce:
                    // a ?? b takes a's non-null types together with b's type.
                    retType = TypeRefContext.WithoutNull((TypeRefMask)x.LeftExpr.TypeInfoValue) | x.RightExpr.TypeInfoValue;
                    break;

                case Operations.PipeOp:
                    retType = HandlePipeOperation(x.LeftExpr, x.RightExpr);
                    break;

                default:
                    retType = TypeRefMask.AnyType;
                    break;
            }

            // Narrowing is applied only when the expression is used as a condition, so a
            // comparison in ordinary value position does not change variable types.
            if (branch != ConditionBranch.AnyResult)
            {
                BinaryExEvaluator.UpdateState(TypeRefContext, State, x, branch);
            }

            // Any constant produced by BinaryExEvaluator is stored together with the type.
            SetType(x, retType, BinaryExEvaluator.Evaluate(TypeRefContext, State, x));
        }

        /// <summary>
        /// Types unary operators and casts and folds the constant value of !. In a condition, ! and
        /// ~ visit their operand with the opposite branch, so !isset($x) narrows like isset($x)
        /// being false.
        /// </summary>
        protected override void VisitUnaryEx(UnaryEx x, ConditionBranch branch)
        {
            if (branch != ConditionBranch.AnyResult)
            {
                if (x.Operation == Operations.LogicNegation || x.Operation == Operations.BitNegation)
                {
                    this.VisitCondition(x.Expr, branch.NegativeBranch());
                }
                else
                {
                    base.VisitUnaryEx(x, branch);
                }
            }
            else
            {
                base.VisitUnaryEx(x, branch);
            }

            // evaluate expression type
            var xType = (TypeRefMask)x.Expr.TypeInfoValue;

            var constValue = ExpressionValue.GetValue(x.Expr);
            var retType = xType;
            object? retConst = ExpressionValue.UnknownValue;

            switch (x.Operation)
            {
                case Operations.Plus:
                case Operations.Minus:
                    {
                        // Unary plus or minus keeps the operand's numeric part when it has one;
                        // otherwise the result is the general number mask.
                        if (TypeRefContext.IsNumber(xType, out var number))
                        {
                            retType = number;
                        }
                        else
                        {
                            retType = TypeRefContext.GetNumberTypeMask();
                        }
                        break;
                    }

                case Operations.ObjectCast:
                    retType = TypeRefContext.GetObjectTypeMask();
                    break;
                case Operations.ArrayCast:
                    retType = TypeRefContext.GetArrayTypeMask();
                    break;
                case Operations.BoolCast:
                    retType = TypeRefContext.GetBooleanTypeMask();
                    break;

                // Every integer-width cast and the decimal cast map to PHP int.
                case Operations.Int8Cast:
                case Operations.Int16Cast:
                case Operations.Int32Cast:
                case Operations.Int64Cast:
                case Operations.UInt8Cast:
                case Operations.UInt16Cast:
                case Operations.UInt32Cast:
                case Operations.UInt64Cast:
                case Operations.DecimalCast:
                    retType = TypeRefContext.GetIntTypeMask();
                    break;
                case Operations.DoubleCast:
                case Operations.FloatCast:
                    retType = TypeRefContext.GetDoubleTypeMask();
                    break;
                case Operations.StringCast:
                case Operations.BinaryCast:
                case Operations.UnicodeCast:
                    retType = TypeRefContext.GetStringTypeMask();
                    break;

                case Operations.LogicNegation:
                    // !expr is folded when the operand's constant converts to a boolean. For
                    // example a known value of 0 gives the constant true.
                    var compareResult = ExpressionValue.ObjectToBool(constValue);
                    if (compareResult.HasValue)
                    {
                        retConst = ExpressionValue.GetBoolObj(!compareResult.Value);
                    }
                    retType = TypeRefContext.GetBooleanTypeMask();
                    break;

                // print always returns 1
                case Operations.Print:
                    retConst = ExpressionValue.OneObj;
                    retType = TypeRefContext.GetIntTypeMask();
                    break;

                // The (unset) cast always produces null, so its constant is null.
                case Operations.UnsetCast:
                    retConst = null;
                    retType = TypeRefContext.GetNullTypeMask();
                    break;

                // silenced expression keeps its value and type
                case Operations.AtSign:
                    retConst = constValue;
                    break;

                case Operations.Clone:
                    retType = IntrinsicFcnEvaluator.HandleClone(TypeRefContext, x.Expr);
                    break;
            }

            // Folded constants are stored only outside condition branches.
            if (!ExpressionValue.IsUnknown(retConst) && branch == ConditionBranch.AnyResult)
            {
                ExpressionValue.SetValue(x, retConst);
            }

            x.TypeInfoValue = (ulong)retType;
        }

        public override void VisitEvalEx(EvalEx x)
        {
            base.VisitEvalEx(x);

            x.TypeInfoValue = (ulong)TypeRefMask.AnyType;
            State.FlowThroughEval(x.Span);
        }

        public override void VisitExitEx(ExitEx x)
        {
            base.VisitExitEx(x);

            ExpressionValue.SetValue(x, null);

            x.TypeInfoValue = (ulong)TypeRefContext.GetNullTypeMask();
        }

        /// <summary>
        /// Types ++ and --. The variable is read first, and then its new type is assigned back with
        /// no known constant. For unknown or int variables the new type is int. Incrementing a
        /// string-only variable keeps string, because PHP increments strings (for example "a"
        /// becomes "b"). Every other case becomes the general number mask.
        /// </summary>
        public override void VisitIncDecEx(IncDecEx x)
        {
            // get actual value of variable
            x.Variable.VisitMe(this);
            // check value type of variable
            TypeRefMask lValType = (TypeRefMask)x.Variable.TypeInfoValue;
            // Int if mixed or integer, Number if integer or number, String if string only (
            TypeRefMask rValType = lValType.IsVoidOrAnyType || TypeRefContext.IsInteger(lValType)
                ? TypeRefContext.GetIntTypeMask()
                : (x.Inc && lValType.IsStringOnly(TypeRefContext)
                    // cannot decrement non-numeric strings
                    ? lValType
                    : TypeRefContext.GetNumberTypeMask());
            // return value depends on whether we post-incrementing or not
            var retType = lValType;

            // The post form ($i++) yields the old value and type, so the variable's known
            // constant, if any, is copied to the expression. The pre form yields the new type.
            if (x.Post)
            {
                object? value;
                if (ExpressionValue.TryGetValue(x.Variable, out value))
                {
                    ExpressionValue.SetValue(x, value);
                }
            }
            else
            {
                retType = rValType;
            }

            HandleAssignment(x.Variable, rValType, Text.Span.Invalid, ExpressionValue.UnknownValue);
            x.TypeInfoValue = (ulong)retType;
        }

        #endregion

        #region Complex Intrinsic Operations

        /// <summary>
        /// Types instanceof as bool and narrows the tested expression in conditions. When the
        /// expression is an assignment, such as ($x = f()) instanceof C, the narrowing applies to
        /// the assignment's target.
        /// </summary>
        protected override void VisitInstanceOfEx(InstanceOfEx x, ConditionBranch branch)
        {
            base.VisitInstanceOfEx(x, branch);

            TypeRefMask ofTypeMask = TypeRefContext.AsObjectTypeMask(x.ClassNameRef, Routine);

            // type check
            if (!ofTypeMask.IsVoidOrAnyType)
            {
                TypeRefMask xType = (TypeRefMask)x.Expression.TypeInfoValue;

                if (branch != ConditionBranch.AnyResult)
                {
                    IExpression varuse = (x.Expression as IAssignmentEx)?.Target ?? x.Expression;

                    // On the true path the expression's type becomes whatever
                    // MergeInstanceOfToTrue returns for the current and tested types. The default
                    // returns the tested class type.
                    if (branch == ConditionBranch.ToTrue)
                    {
                        State.SetExpressionType(
                            varuse,
                            MergeInstanceOfToTrue(xType, ofTypeMask)
                        );
                    }
                    else if (branch == ConditionBranch.ToFalse && !xType.IsAnyType)
                    {
                        // remove ofTypeMask from varType if what remains should be only type values

                        if (x.ClassNameRef is INamedTypeRef namedTypeRef)
                        {
                            // On the false path the tested class is removed from the type. Other
                            // object types that IsAssignableFromHelper confirms as assignable to
                            // the tested class are removed too. The result is marked as a hint so
                            // it does not flow as a definite type.
                            var remainingType = xType & ~ofTypeMask;

                            foreach (var type in TypeRefContext.GetTypes(remainingType))
                            {
                                if (type.IsObject)
                                {
                                    if (IsAssignableFromHelper(namedTypeRef.ClassName, type.QualifiedName) == true)
                                    {
                                        remainingType &= ~TypeRefContext.GetTypeMask(type);
                                    }
                                }
                            }

                            State.SetExpressionType(varuse, remainingType.WithHintFlag);
                        }
                    }
                }

            }

            x.TypeInfoValue = (ulong)TypeRefContext.GetBooleanTypeMask();
        }

        #region list, array, [], isset, unset, empty, exit, print, eval, include, shell_exec, var_dump

        /// <summary>
        /// A plain visit of $a[k] is a read.
        /// </summary>
        public sealed override void VisitItemUse(ItemUse x)
        {
            VisitItemUse(x, Access.Read);
        }

        /// <summary>
        /// Assigns each target of list(...) or [...] = value from the matching part of the value's
        /// type. Keys are derived the way PHP does: a string index uses its text, an integer index
        /// uses its number, and a missing index uses a running counter. For example, list($a, $b) =
        /// ['x', 1] looks up keys 0 and 1.
        /// </summary>
        protected override void VisitListEx(ArrayEx list, Access access)
        {
            HandleExpressionThatCannotBeUsedByRef(this, list, access);

            var valueElementType = TypeRefContext.GetElementType(access.RValueType);

            // rvaltypes maps known keys of the value's array shapes to their types. If a key is
            // missing, the value's general element type is used instead.
            TypeHelpers.CollectArrayItems(TypeRefContext, access.RValueType, out var rvaltypes);

            long nextIdx = 0;
            foreach (var item in list.Items)
            {
                if (!item.IsDefault)
                {
                    if (item.Index is LongIntLiteral longIndex)
                    {
                        nextIdx = longIndex.Value;
                    }

                    TypeRefElementKey key;
                    if (item.Index is StringLiteral strIndex)
                    {
                        key = (TypeRefElementKey)strIndex.Value;
                    }
                    else
                    {
                        // Indexes that are neither literals nor missing get the default key, which
                        // then normally resolves through the element type.
                        key = (item.Index is null || item.Index is LongIntLiteral) ? (TypeRefElementKey)Text.TextUtils.GetNumeral((int)nextIdx) : default(TypeRefElementKey);
                    }

                    TypeRefMask itemLtype = rvaltypes != null && rvaltypes.TryGetValue((TypeRefElementKey)key.StringKey, out var varRightType) ? varRightType : valueElementType;

                    switch (item.Value)
                    {
                        // Targets are assigned without checking that the variable exists, since
                        // list() itself creates them.
                        case SimpleVarUse varUse:
                            // do not check variable existence as we are using the var in LHS where it may not exist
                            HandleAssignmentOperation(varUse, itemLtype, access.RValueSpan, Operations.AssignValue, ExpressionValue.UnknownValue);
                            break;

                        // A nested list(...) is analyzed as a write of the item's type.
                        case ArrayEx nestedArray:
                            VisitListEx(nestedArray, Access.Write(itemLtype, Text.Span.Invalid));
                            break;
                    }

                    // Only items without an explicit index advance the positional counter.
                    if (item.Index is null)
                        nextIdx++;
                }
            }

            // The list expression itself evaluates to the assigned value, so it takes the value's
            // type.
            list.TypeInfoValue = (ulong)access.RValueType;
        }

        /// <summary>
        /// After the base handling, a return with a value passes its type into the state's return
        /// flow.
        /// </summary>
        public override void VisitJumpStmt(JumpStmt x)
        {
            base.VisitJumpStmt(x);

            // inspect the returned type
            if (x.Type == JumpStmt.Types.Return && x.Expression != null)
            {
                TypeRefMask retType = (TypeRefMask)x.Expression.TypeInfoValue;

                // return static if signature says so and we're dealing with traits
                TypeDecl? typeCtx;
                // In a trait method, a return type that contains the trait's own type is recorded
                // with ReturnsStaticTag on the routine, and the returned type itself becomes
                // object.
                if (!retType.IsVoidOrAnyType && IsInTrait(out typeCtx))  // trait method with return type
                {
                    var tself = TypeRefContext.GetTypeMask(typeCtx!.QualifiedName, Routine);   // trait type mask
                    if (!tself.IsAnyType && (retType & tself) == tself)  // retType contains tself
                    {
                        // return type is subset of or equal to the given trait method return type mask
                        // set the signature to say we are returning "static" (instead of object)

                        Helpers.ReturnsStaticTag.Set(Routine.Element);

                        // object for traits
                        retType = TypeRefContext.GetObjectTypeMask();
                    }
                }

                State.FlowThroughReturn(retType);
            }
        }

        public override void VisitShellEx(ShellEx x)
        {
            base.VisitShellEx(x);
            // Backtick shell execution is typed as string or null.
            x.TypeInfoValue = (ulong)(TypeRefContext.GetStringTypeMask() | TypeRefContext.GetNullTypeMask());
        }

        public override void VisitStringLiteralDereferenceEx(StringLiteralDereferenceEx x)
        {
            base.VisitStringLiteralDereferenceEx(x);
            // Indexing into a string literal gives a string.
            x.TypeInfoValue = (ulong)TypeRefContext.GetStringTypeMask();
        }
        /// <summary>
        /// include and require evaluate unknown code, so the result is AnyType and the state is
        /// passed through FlowThroughEval, just as for eval.
        /// </summary>
        public override void VisitIncludingEx(IncludingEx x)
        {
            base.VisitIncludingEx(x);
            x.TypeInfoValue = (ulong)TypeRefMask.AnyType;
            State.FlowThroughEval(x.Span);
        }

        /// <summary>
        /// Types isset(...) as bool. Every argument is visited with Check so that missing variables
        /// are not reported. In conditions, local variables are narrowed: on the true path to
        /// initialized and non-null, on the false path to uninitialized and null.
        /// </summary>
        public override void VisitIssetEx(IssetEx x, ConditionBranch branch)
        {
            x.TypeInfoValue = (ulong)TypeRefContext.GetBooleanTypeMask();

            for (int i = 0; i < x.VarList.Count; i++)
            {
                VisitWithAccess(x.VarList[i], Access.Check);
            }

            // Any constant value on the isset expression is removed.
            ExpressionValue.RemoveValue(x);

            for (int i = 0; i < x.VarList.Count; i++)
            {
                // Analysis in if node
                if (x.VarList[i] is Expression expr)
                {
                    TypeRefMask varType = (TypeRefMask)expr.TypeInfoValue;
                    if (expr.IsLocalVarUse(out var varUse))
                    {
                        var vidx = State.Common.GetVarIndex(varUse.VarName);
                        if (vidx >= 0)
                        {
                            // A global variable with no known value, or with only null, is treated
                            // as unknown before narrowing, since another scope may have set it.
                            if (varType.IsVoid || (varType.IsSingleType && TypeRefContext.IsNull(varType)))
                            {
                                // uninit var use isset => typeref := Any
                                if (varType.IsUninitialized &&
                                    State.Common.Table.LocalVariables[vidx].Type == LocalVariable.VarType.GlobalVariable)
                                {
                                    varType = TypeRefMask.AnyType;
                                }
                            }

                            if (branch == ConditionBranch.ToTrue)
                            {
                                State.SetVarInitialized(vidx, true);
                                varType = TypeRefContext.WithoutNull(varType);

                                // When removing null leaves nothing, for example for a variable
                                // known only as null, the empty mask is flagged as a hint instead
                                // of standing as a definite type.
                                if (varType.IsVoid) varType.SetIsHint();
                            }
                            else if (branch == ConditionBranch.ToFalse)
                            {
                                State.SetVarInitialized(vidx, false);
                                varType = TypeRefContext.GetNullTypeMask();
                            }

                            if (branch != ConditionBranch.AnyResult)
                            {
                                State.SetVarInternal(vidx, varType);
                            }
                        }
                    }
                    else
                    {
                        // For non-variable arguments such as $a['k'] or $o->p, the true path
                        // records AnyType for that exact expression when its type was void or
                        // unknown. VisitItemUse picks this recorded type up later.
                        if (branch == ConditionBranch.ToTrue && varType.IsVoidOrAnyType)
                        {
                            State.SetExpressionType(expr, TypeRefMask.AnyType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Types empty(...) as bool. A variable argument is visited with Check so that a missing
        /// variable is not reported. On the false path (the value is not empty) the local variable
        /// is marked initialized.
        /// </summary>
        public override void VisitEmptyEx(EmptyEx x, ConditionBranch branch)
        {
            if (x.Expression is VarLikeConstructUse rvaruse)
            {
                VisitWithAccess(rvaruse, Access.Check);
            }
            else
            {
                VisitElement(x.Expression);
            }

            if (branch == ConditionBranch.ToFalse && x.Expression.IsLocalVarUse(out var lvaruse))
            {
                State.SetVarInitialized(lvaruse.VarName, true);
            }

            x.TypeInfoValue = (ulong)TypeRefContext.GetBooleanTypeMask();
        }

        /// <summary>
        /// Parentheses pass the condition branch through to the inner expression, so (isset($x))
        /// narrows just as isset($x) does.
        /// </summary>
        public override void VisitEncapsedExpression(EncapsedExpression x, ConditionBranch branch)
        {
            VisitCondition(x.Expression, branch);

            HandleEncapsedExpression(x);

            x.TypeInfoValue = x.Expression.TypeInfoValue;
        }

        #region EchoStmt

        public override void VisitEchoStmt(EchoStmt x)
        {
            base.VisitEchoStmt(x);

            HandleEchoStmt(x);
        }

        #endregion

        #region UnsetStmt

        /// <summary>
        /// Each unset target is visited with Check. Local variables then get the empty mask (0), so
        /// later reads see them as possibly uninitialized.
        /// </summary>
        public override void VisitUnsetStmt(UnsetStmt x)
        {
            var varlist = x.VarList;
            for (int i = 0; i < varlist.Count; i++)
            {
                if (varlist[i] is IExpression varuse)
                {
                    VisitWithAccess(varuse, Access.Check);

                    // Potentially Uninitialized vars need to be marked as unset
                    if (varuse.IsLocalVarUse(out var lvaruse))
                    {
                        State.SetVar(lvaruse.VarName, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Records that the routine is a generator. Each yield with a value sends its key type
        /// (empty when there is no key) and its value type to the state's yield flow.
        /// </summary>
        public override void VisitYieldEx(YieldEx x)
        {
            _pass |= PassState.HasYield;

            base.VisitYieldEx(x);

            if (x.ValueExpr != null)
            {
                State.FlowThroughYield(x.KeyExpr != null ? (TypeRefMask)x.KeyExpr.TypeInfoValue : default, (TypeRefMask)x.ValueExpr.TypeInfoValue);
            }
            x.TypeInfoValue = (ulong)TypeRefMask.AnyType;
        }

        public override void VisitYieldFromEx(YieldFromEx x)
        {
            // yield from contributes the element type of its source with an empty key type.
            _pass |= PassState.HasYield;

            base.VisitYieldFromEx(x);

            State.FlowThroughYield(0, TypeRefContext.GetElementType((TypeRefMask)x.ValueExpr.TypeInfoValue));
            x.TypeInfoValue = (ulong)TypeRefMask.AnyType;
        }

        #endregion

        #endregion

        /// <summary>
        /// Parses the annotated expression and assigns it the type given by the doc block.
        /// </summary>
        protected virtual void VisitTypeAnnotation(IDocBlock x, string typename, string expression)
        {
            // The annotation text is parsed as a one-statement PHP script with a trailing
            // semicolon. If it is a single expression statement, the documented type is recorded
            // for that expression in the state. The parsed expression is detached from its
            // temporary tree so that matching against real expressions does not depend on it.
            var unit = CodeSourceUnit.ParseCode(expression + ";", Routine.SourceUnit.FilePath, null, null, LanguageFeatures.Latest, Syntax.Lexer.LexicalStates.ST_IN_SCRIPTING, 0);
            if (unit.Ast != null && unit.Ast.Statements.Length == 1 && unit.Ast.Statements[0] is ExpressionStmt exprStmt)
            {
                var expr = exprStmt.Expression;
                var tmask = PHPDoc.GetTypeMask(TypeRefContext, typename, NameUtils.GetNamingContext(x), Routine);
                expr.ContainingElement = null;
                _state.SetExpressionType(expr, tmask);
            }
        }

        /// <summary>
        /// Analyses PHP doc block.
        /// Lookups the following tags: var, global, type-cast, trace, ignore
        /// </summary>
        /// <param name="x"></param>
        public override void VisitPHPDocBlock(IDocBlock? x)
        {
            // Applies a doc block: attaches it to the statement it documents, then reads its tags
            // to set variable types, ignore marks and summaries. The variable the block refers to
            // is guessed from the next statement: an assigned local or global, a single global
            // declaration, or the target of an assignment inside the next branch condition.
            if (x == null) return;

            PhpDocVariable docVar = default;
            bool ignoreCurrentStatement = false;

            // Inspect the code following the PHPDoc node:
            var nstmt = this.NextStatement;
            if (nstmt is ExpressionStmt exprstmt && exprstmt.Expression is AssignEx assignex)
            {
                // # check for direct assignment
                if (assignex.LValue.IsLocalVarUse(out var v))
                {
                    docVar.Name = v.VarName;
                }
                else if (NameUtils.TryGetGlobalVarName(assignex.LValue as ItemUse, out var varName))
                {
                    docVar.Name = varName;
                }
            }
            else if (nstmt is GlobalStmt globalstmt)
            {
                // # global x$
                if (globalstmt.VarList.Count == 1)
                {
                    docVar.Name = globalstmt.VarList[0].VariableNameOrDefault();
                }
            }
            else if (nstmt is null)
            {
                // With no following statement, the block may come just before a branch. An
                // assignment inside the condition, such as if ($x = f()), is unwrapped from any
                // parentheses and supplies the variable name.
                if (CurrentBlock.NextEdge is ConditionalEdge condEdge)
                {
                    // maybe this is a guaranteeminstanceof PHPDoc ...
                    var cond =  condEdge.Condition;
                    while (cond is EncapsedExpression enc)
                    {
                        cond = enc.Expression;
                    }

                    if (cond is IAssignmentEx ass && ass.Target.IsLocalVarUse(out var dvarUse))
                    {
                        docVar.Name = dvarUse.VarName; 
                    }
                }
            }

            // name is the variable guessed from the next statement. Tags for it are skipped
            // further down, because VisitAssignEx finds its type from the doc block attached to
            // that statement.
            var name = docVar.Name;

            // the PHPDoc Block belongs to the current Statement:
            if (nstmt != null)
            {
                // The block is attached to the next statement, or else to the next block's target,
                // or else to the statement containing the next branch condition.
                nstmt.SetPHPDoc(x);
            }
            else if (CurrentBlock.NextEdge is SimpleEdge simple)
            {
                simple.Target?.SetPHPDoc(x);
            }
            else if (CurrentBlock.NextEdge is ConditionalEdge conditionalEdge)
            {
                conditionalEdge.Condition.LookupContainingElement<IStatement>()?.SetPHPDoc(x);
            }

            // analyze the doc entries
            using (ListPool<PhpDocVariable>.Scoped(out var assignedVars))
            {
                foreach (var t in x)
                {
                    // A var tag whose text starts with $ but whose variable part did not resolve
                    // is treated as a type annotation on an arbitrary expression and parsed by
                    // VisitTypeAnnotation.
                    if (t is TypeVarDescTag tvarTag && tvarTag is VarTag varTag && !string.IsNullOrEmpty(varTag.TypeName) && !varTag.Variable.HasValue && !string.IsNullOrEmpty(varTag.Text) && varTag.Text[0] == '$')
                    {
                        // properly handled "var" tag

                        VisitTypeAnnotation(x, varTag.TypeName, varTag.Text);
                    }
                    else if (t is VarTag || t is GlobalTag)
                    {
                        // var and global tags each add an entry whose name, if resolved, comes
                        // without the $ sign. Their type and description become defaults for the
                        // block-wide docVar when those are not set yet.
                        if (!NameUtils.TryResolveVarName(((TypeVarDescTag)t), out var varName))
                        {
                            varName = default;
                        }

                        var newVar = new PhpDocVariable()
                        {
                            Name = varName,
                            TypeName = ((TypeVarDescTag)t).TypeName,
                            Summary = string.IsNullOrWhiteSpace(((TypeVarDescTag)t).Description) ? null : ((TypeVarDescTag)t).Description,
                        };

                        assignedVars.Add(newVar);

                        if (docVar.TypeName == null) docVar.TypeName = ((TypeVarDescTag)t).TypeName;
                        if (string.IsNullOrEmpty(docVar.Summary)) docVar.Summary = ((TypeVarDescTag)t).Description;
                        if (string.IsNullOrEmpty(docVar.Name.Value)) docVar.Name = newVar.Name;  // without $ sign
                    }
                    else if (t is NameTag nametag && nametag.HasVariableName(out var varname))
                    {
                        // only when referring to a PHP variable:
                        docVar.Name = varname.Name;

                        // Summary text
                        if (!string.IsNullOrWhiteSpace(nametag.Text) && docVar.Summary == null)
                        {
                            docVar.Summary = nametag.Text;
                        }
                    }
                    else if (t is IgnoreTag ignore)
                    {
                        // @ignore
                        ignoreCurrentStatement = true;

                        // If the doc block is standing alone:
                        if (string.IsNullOrEmpty(docVar.Name.Value) && !string.IsNullOrEmpty(ignore.Text) && ignore.Text[0] == '$')
                        {
                            // e.g. @ignore $_GET - we don't want to change the type of $_GET
                            var varText = ignore.Text.AsSpan(1);
                            // The name runs from after $ up to the first space, dot, colon,
                            // hyphen, tab or newline. For example, @ignore $foo.bar takes foo.
                            var varEnd = varText.IndexOfAny(" .:-\t\n".AsSpan());
                            var varSpan = varEnd < 0 ? varText : varText.Slice(0, varEnd);
                            docVar.Name = new VariableName(varSpan.ToString());
                        }
                    }
                    else if (t is TraceTag trace && trace.Expression != null)
                    {
                        // A trace expression is parented to the doc block and visited. Its type is
                        // then flagged as a hint so that it does not flow to later expressions.
                        trace.Expression.ContainingElement = x;
                        VisitElement(trace.Expression);
                        if (trace.Expression is Expression expression)
                        {
                            // Pretend that the expression had a hint type - do not flow the type to following expressions
                            expression.TypeInfoValue = (ulong)(((TypeRefMask)expression.TypeInfoValue).WithHintFlag);
                        }
                    }
                }

                // when not set from a tag, use doc block summary or raw text:
                if (string.IsNullOrEmpty(docVar.Summary)) docVar.Summary = x.GetSummary();

                // With no var or global tags, the block still applies to the variable found from
                // the next statement or a name tag.
                if (assignedVars.Count == 0 && !string.IsNullOrEmpty(docVar.Name.Value))
                {
                    assignedVars.Add(docVar);
                }

                foreach (var newVar in assignedVars)
                {
                    // Each entry fills its missing name, type or summary from the block-wide
                    // docVar, and entries left without a name are skipped.
                    var newVarWithDefaults = newVar.WithDefaults(docVar);
                    if (string.IsNullOrEmpty(newVarWithDefaults.Name.Value))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(newVarWithDefaults.TypeName) && newVarWithDefaults.Name != name)
                    {
                        var type = PHPDoc.GetTypeMask(TypeRefContext, newVarWithDefaults.TypeName, x.GetNamingContext(), Routine);
                        // Only documented types that resolve to something other than void or
                        // AnyType are stored as the variable's type.
                        if (!type.IsVoidOrAnyType)
                        {
                            _state.SetVar(newVarWithDefaults.Name, type);
                        }
                    }

                    if (ignoreCurrentStatement)
                    {
                        State.Common.SetIgnored(newVarWithDefaults.Name);
                    }

                    // Attach summary:
                    if (!string.IsNullOrWhiteSpace(newVarWithDefaults.Summary))
                    {
                        State.SetVarSummary(newVarWithDefaults.Name, newVarWithDefaults.Summary!);
                    }
                }
            }
        }

        /// <summary>
        /// Types of pseudo constants such as __LINE__ come from the hook, which defaults to
        /// AnyType.
        /// </summary>
        public sealed override void VisitPseudoConstUse(PseudoConstUse x)
        {
            HandlePseudoConstUse(x);
        }

        public sealed override void VisitPseudoClassConstUse(PseudoClassConstUse x)
        {
            // The class expression of a pseudo class constant such as X::class is visited before
            // the hook types the expression.
            x.TargetType.VisitMe(this);

            HandlePseudoClassConstUse(x);
        }

        public override void VisitIndirectClassConstUse(IndirectClassConstUse x)
        {
            base.VisitIndirectClassConstUse(x);
            // A constant accessed through a computed class name is AnyType.
            x.TypeInfoValue = (ulong)TypeRefMask.AnyType;
        }

        public override void VisitDirectClassConstUse(DirectClassConstUse x)
        {
            base.VisitDirectClassConstUse(x);

            x.TypeInfoValue = (ulong)HandleClassConstant(x);
        }

        public sealed override void VisitGlobalConstUse(GlobalConstUse x)
        {
            base.VisitGlobalConstUse(x);

            // true/false/null is not treated as a constant use
            if (x.Name.IsSimpleName)
            {
                if (x.Name == QualifiedName.Null)
                {
                    SetType(x, TypeRefContext.GetNullTypeMask(), null);
                    return;
                }
                else if (x.Name == QualifiedName.True)
                {
                    SetType(x, TypeRefContext.GetBooleanTypeMask(), ExpressionValue.TrueObj);
                    return;
                }
                else if (x.Name == QualifiedName.False)
                {
                    SetType(x, TypeRefContext.GetBooleanTypeMask(), ExpressionValue.FalseObj);
                    return;
                }
            }

            x.TypeInfoValue = (ulong)HandleGlobalConstant(x);
        }

        /// <summary>
        /// Types a function or method call. For a chain like $a-&gt;b()-&gt;c()-&gt;d(), the inner
        /// calls c() and b() are stacked, $a is visited, and then b() and c() are resolved in that
        /// order before d(). This keeps long fluent chains from recursing deeply. Chain links are
        /// resolved as plain reads with AnyResult.
        /// </summary>
        protected sealed override void VisitDirectFcnCall(DirectFcnCall x, ConditionBranch branch, Access access)
        {
            if (x.IsMemberOf != null)
            {
                if ((x.IsMemberOf as DirectFcnCall)?.IsMemberOf != null)
                {
                    var stack = StackPool<DirectFcnCall>.Allocate();
                    var nestedCall = x.IsMemberOf;
                    while (nestedCall is DirectFcnCall d)
                    {
                        stack.Push(d);
                        nestedCall = d.IsMemberOf;
                    }

                    if (nestedCall != null) nestedCall.VisitMe(this);

                    while (stack.Count != 0)
                    {
                        VisitDirectFnCallWithoutMemberOf(stack.Pop(), ConditionBranch.AnyResult, Access.Read);
                    }

                    StackPool<DirectFcnCall>.Free(stack);
                }
                else
                {
                    // *calculate* target type
                    x.IsMemberOf.VisitMe(this);
                }
            }

            VisitDirectFnCallWithoutMemberOf(x, branch, access);
        }

        /// <summary>
        /// Assigns the call's result type from the hook, and adds null when the call is null-safe
        /// (?-&gt;).
        /// </summary>
        private void VisitDirectFnCallWithoutMemberOf(DirectFcnCall x, ConditionBranch branch, Access access)
        {
            x.TypeInfoValue = (ulong)HandleFunctionCall(x, branch, access);
            HandleVarLikeConstructUse(x);
        }

        public sealed override void VisitDirectStFldUse(DirectStFldUse x)
        {
            VisitDirectStFldUse(x, Access.Read);
        }

        /// <summary>
        /// The class expression is visited first, and then the hook supplies the result type of the
        /// static call.
        /// </summary>
        protected sealed override void VisitDirectStMtdCall(DirectStMtdCall x, ConditionBranch branch, Access access)
        {
            x.TargetType.VisitMe(this);

            x.TypeInfoValue = (ulong)HandleFunctionCall(x, branch, access);
        }

        public sealed override void VisitIndirectStFldUse(IndirectStFldUse x)
        {
            VisitIndirectStFldUse(x, Access.Read);
        }

        public sealed override void VisitIndirectFcnCall(IndirectFcnCall x)
        {
            // The base visit handles the name expression and arguments, and the hook supplies the
            // result type. Only the instance form adds null for ?->.
            base.VisitIndirectFcnCall(x);
            x.TypeInfoValue = (ulong)HandleIndirectFunctionCall(x);
            HandleVarLikeConstructUse(x);
        }

        public override void VisitIndirectStMtdCall(IndirectStMtdCall x)
        {
            base.VisitIndirectStMtdCall(x);
            x.TypeInfoValue = (ulong)HandleIndirectFunctionCall(x);
        }

        public sealed override void VisitIndirectVarUse(IndirectVarUse x)
        {
            VisitIndirectVarUse(x, Access.Read);
        }

        /// <summary>
        /// Types a match expression as the union of its arms' result types. Each arm starts from a
        /// copy of the state before the arms. The resulting state merges the state before the arms
        /// with each accepted arm's end state. Arms rejected by HandleMatchArm contribute neither
        /// state nor type.
        /// </summary>
        public override void VisitMatchEx(MatchEx x)
        {
            VisitElement(x.MatchValue);

            TypeRefMask buildTmask = default;

            bool allArmsAreTrue = x.MatchValue.IsTrueConstant();
            var initialState = _state;
            var finalState = _state;

            // Analyse each match arm
            foreach (var item in x.MatchItems)
            {
                _state = initialState.Clone();
                // In match (true), an arm with a single condition is visited as that condition
                // being true, so the condition narrows types inside the arm's result expression.
                if (allArmsAreTrue && item.ConditionList.Length == 1)
                {
                    VisitCondition(item.ConditionList[0], ConditionBranch.ToTrue);
                    VisitElement(item.Expression);
                }
                else
                {
                    VisitMatchItem(item);
                    // For 'match normal', the arms are analysed without the markers
                    if (!HandleMatchArm(item))
                    {
                        continue;
                    }
                }

                finalState = finalState.Merge(_state);

                buildTmask |= item.Expression.TypeInfoValue;
            }

            _state = finalState;
            x.TypeInfoValue = (ulong)buildTmask;
        }

        #endregion

        #region Helper classes

        /// <summary>
        /// Carries phpdoc data.
        /// </summary>
        struct PhpDocVariable
        {
            /// <summary>
            /// Collects one variable's data from a doc block: its name (without $), type name and
            /// summary text.
            /// </summary>
            public VariableName Name;
            public IExpression? Expression;
            public string? TypeName;
            public string? Summary;

            /// <summary>
            /// Returns a copy where each empty or null member is taken from other. Name, type name
            /// and summary count as missing when empty, and the expression only when null.
            /// </summary>
            public PhpDocVariable WithDefaults(PhpDocVariable other)
            {
                return new PhpDocVariable()
                {
                    Name = string.IsNullOrEmpty(Name.Value) ? other.Name : Name,
                    TypeName = string.IsNullOrEmpty(TypeName) ? other.TypeName : TypeName,
                    Summary = string.IsNullOrEmpty(Summary) ? other.Summary : Summary,
                    Expression = Expression ?? other.Expression,
                };
            }
        }

        #endregion
    }
}
