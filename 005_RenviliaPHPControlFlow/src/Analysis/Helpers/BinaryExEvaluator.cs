/*
 * Folds binary PHP expressions to constants and narrows local variable state on condition branches
 * for flow analysis. Evaluate reads operand values through ExpressionValue and returns a boxed
 * bool, a concatenated string or UnknownValue. It hands And/Or to short-circuit helpers that
 * follow PHP truthiness. UpdateState first narrows the type of a compared local variable. Then,
 * when exactly one side has a known value and the other side is a local, it records that value,
 * type or non-null fact in the variable's LocalsState slot.
 */
using Renvilia.PHP.ControlFlow.Analysis.Visitors;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    internal static class BinaryExEvaluator
    {
        /// <summary>
        /// Maximal length of reconstructed string.
        /// </summary>
        const int MaxEvaluatedStringLength = 32;

        /// <summary>
        /// Evaluates given binary expression if possible.
        /// Returns value or <see cref="ExpressionValue.UnknownValue"/>.
        /// </summary>
        public static object Evaluate(TypeRefContext ctx, LocalsState state, BinaryEx expr)
        {
            // Literals and expressions with an attached value yield that value; anything else
            // yields UnknownValue, which is distinct from a known PHP null.
            var lValue = ExpressionValue.GetValue(expr.LeftExpr);
            var rValue = ExpressionValue.GetValue(expr.RightExpr);

            if (ExpressionValue.IsUnknown(lValue) && ExpressionValue.IsUnknown(rValue))
            {
                return ExpressionValue.UnknownValue;
            }

            if (!ExpressionValue.IsUnknown(lValue) && !ExpressionValue.IsUnknown(rValue))
            {
                // Only these three operations are folded from two known values; any other
                // operation with two known operands drops through to the second switch.
                switch (expr.Operation)
                {
                    case Operations.Equal:
                        // The boxed operands are compared by reference, so only the same object on
                        // both sides gives true; any other pair gives unknown, not false.
                        return (lValue == rValue) ? ExpressionValue.TrueObj : ExpressionValue.UnknownValue;

                    case Operations.NotEqual:
                        // Mirror of Equal: a reference match makes the inequality false; otherwise
                        // the result stays unknown.
                        return (lValue == rValue) ? ExpressionValue.FalseObj : ExpressionValue.UnknownValue;

                    case Operations.Concat:
                        if (lValue is string leftString && rValue is string rightString)
                        {
                            // Value propagation over 32 chars is not significant, but can cause long lasting value processing operations.
                            // Pseudo constants are concatenated always.
                            if (leftString.Length + rightString.Length < MaxEvaluatedStringLength || expr.LeftExpr is PseudoConstUse)
                                return leftString + rightString;
                        }
                        // Reached when an operand is not a string, or when the combined length is
                        // 32 or more without a pseudo constant on the left, e.g. 20 + 12
                        // characters.
                        return ExpressionValue.UnknownValue;
                }
            }

            // And/Or can be decided with one side known, and (not)identical from types alone, so
            // these run even when a value is missing.
            switch (expr.Operation)
            {
                case Operations.And:
                    var o = EvaluateAnd(lValue, rValue);
                    if (o != null) return ExpressionValue.GetBoolObj(o.Value);
                    break;
                case Operations.Or:
                    o = EvaluateOr(lValue, rValue);
                    if (o != null) return ExpressionValue.GetBoolObj(o.Value);
                    break;
                case Operations.Identical:
                case Operations.NotIdentical:
                    {
                        var left = ctx.GetTypes(expr.LeftExpr.TypeInfoValue);
                        var right = ctx.GetTypes(expr.RightExpr.TypeInfoValue);
                        // Two operands that each have one type, with different type codes, can
                        // never be identical: int against string makes === false and !== true;
                        // anything else stays unknown.
                        if (left.IsSingle && right.IsSingle && left.FirstOrDefault().TypeCode != right.FirstOrDefault().TypeCode)
                        {
                            return ExpressionValue.GetBoolObj(expr.Operation != Operations.Identical);
                        }
                    }
                    break;
            }

            //Unknown
            return ExpressionValue.UnknownValue;
        }

        /// <summary>
        /// Narrows the locals state for one branch of a comparison. The four ordering operators
        /// skip type narrowing and then return at the value step's default; any other unsupported
        /// operation returns at once.
        /// </summary>
        public static void UpdateState(TypeRefContext ctx, LocalsState state, BinaryEx expr, ConditionBranch branch)
        {
            DirectVarUse dstVar;
            switch (expr.Operation)
            {
                case Operations.Equal:
                case Operations.NotEqual:
                case Operations.Identical:
                case Operations.NotIdentical:
                    // Negated forms hold in the opposite branch, so the XOR below is true exactly
                    // where the comparison holds: the true branch of == or ===, or the false
                    // branch of != or !==.
                    var negate = expr.Operation == Operations.NotEqual || expr.Operation == Operations.NotIdentical;

                    if (AstUtils.IsLocalVarUse(expr.LeftExpr, out dstVar)
                        && !ctx.IsMixed(expr.RightExpr.TypeInfoValue))
                    {
                        // AnyType means no refinement: in the branch where the comparison fails it
                        // stays AnyType, and the check below leaves the variable untouched.
                        var type = TypeRefMask.AnyType;
                        if (branch == ConditionBranch.ToTrue ^ negate)
                        {
                            type = ctx.MergeMixedAware(dstVar.TypeInfoValue, expr.RightExpr.TypeInfoValue);
                        }
                        // refine types:
                        if (!type.IsVoidOrAnyType)
                        {
                            state.SetVar(dstVar.VarName, type);
                        }
                    }

                    // Same narrowing with the operands swapped, so $x == expr and expr == $x
                    // behave alike; if both sides are locals, both are refined.
                    if (AstUtils.IsLocalVarUse(expr.RightExpr, out dstVar)
                        && !ctx.IsMixed(expr.LeftExpr.TypeInfoValue))
                    {
                        var type = TypeRefMask.AnyType;

                        if (branch == ConditionBranch.ToTrue ^ negate)
                        {
                            type = ctx.MergeMixedAware(dstVar.TypeInfoValue, expr.LeftExpr.TypeInfoValue);
                        }
                        // refine types:
                        if (!type.IsVoidOrAnyType)
                        {
                            state.SetVar(dstVar.VarName, type);
                        }
                    }
                    break;
                case Operations.LessThan:
                case Operations.GreaterThan:
                case Operations.LessThanOrEqual:
                case Operations.GreaterThanOrEqual:
                    break;
                default:
                    return; // unsupported operation
            }

            // Value step: exactly one side must have an unknown value and be a local variable, and
            // the other side supplies the known value.
            var lValue = ExpressionValue.GetValue(expr.LeftExpr);
            var rValue = ExpressionValue.GetValue(expr.RightExpr);
            object value;
            IExpression valueExpression;
            if (ExpressionValue.IsUnknown(lValue))
            {
                if (!AstUtils.IsLocalVarUse(expr.LeftExpr, out dstVar))
                {
                    return; // nothing known
                }
                value = rValue;
                valueExpression = expr.RightExpr;
            }
            else if (ExpressionValue.IsUnknown(rValue))
            {
                if (!AstUtils.IsLocalVarUse(expr.RightExpr, out dstVar))
                {
                    return; // nothing known
                }
                value = lValue;
                valueExpression = expr.LeftExpr;
            }
            else
            {
                return; // nothing known
            }

            if (ExpressionValue.IsUnknown(value))
            {
                return; // nothing known
            }

            switch (expr.Operation)
            {
                case Operations.Equal:
                case Operations.NotEqual:

                    // Slot of the variable in the locals state; the internal setters below write
                    // by this index.
                    var index = state.Common.GetVarIndex(dstVar.VarName);
                    if (branch == ConditionBranch.ToTrue ^ expr.Operation == Operations.NotEqual)
                    {
                        // Loose equality fixes the variable's value only for integer constants
                        // compared with a variable already of the same type; other values leave the state alone.
                        if ((value is int || value is long) && AstUtils.TypeRefMask(dstVar).Equals(AstUtils.TypeRefMask(valueExpression)))
                        {
                            state.SetVarInternal(index, AstUtils.TypeRefMask(valueExpression));
                            state.SetVarValueInternal(index, value);
                        }
                    }
                    else
                    {
                        // force non-null:
                        if (value == null)
                        {
                            // In the branch where the variable is known not to equal null, null is
                            // removed from its type mask.
                            state.SetVarInternal(index, ctx.WithoutNull(dstVar.TypeInfoValue));
                        }
                    }

                    state.SetVarInitialized(index, true);
                    break;

                case Operations.Identical:
                case Operations.NotIdentical:

                    index = state.Common.GetVarIndex(dstVar.VarName);
                    // True where strict identity holds: the true branch of === or the false branch
                    // of !==.
                    if (branch == ConditionBranch.ToTrue ^ expr.Operation == Operations.NotIdentical)
                    {
                        // The exact value is recorded only on the true branch of ===; the false
                        // branch of !== narrows the type alone.
                        if (branch == ConditionBranch.ToTrue)
                        {
                            state.SetVarValueInternal(index, value);
                        }

                        // const value
                        if (SyntaxFacts.IsClassConstUse(valueExpression, out var ctype)
                            && ctype is INamedTypeRef ctypens)
                        {
                            // A class constant use on a named class narrows the variable to a
                            // ClassStringTypeRef built from that class name, not to the value
                            // expression's own mask.
                            state.SetVarInternal(index, ctx.GetTypeMask(new ClassStringTypeRef(ctx.GetTypeMask(ctypens.ClassName, valueExpression.Create()))));
                        }
                        else
                        {
                            state.SetVarInternal(index, AstUtils.TypeRefMask(valueExpression));
                        }
                    }
                    else
                    {
                        // force non-null:
                        if (value == null && ctx.IsNull(dstVar.TypeInfoValue))
                        {
                            state.SetVarInternal(index, ctx.WithoutNull(dstVar.TypeInfoValue));
                        }
                    }

                    state.SetVarInitialized(index, true);
                    break;
                default:
                    return; // unsupported operation
            }
        }

        /// <summary>
        /// Evaluates value of AND two expressions. Returns true, false or <c>null</c> if value is undetermined.
        /// </summary>
        static bool? EvaluateAnd(object lValue, object rValue)
        {
            bool? boolLeft = ExpressionValue.ObjectToBool(lValue);
            bool? boolRight = ExpressionValue.ObjectToBool(rValue);

            if (boolLeft.HasValue)
            {
                if (!boolLeft.Value) return false;
                if (boolRight.HasValue) return boolRight.Value;
            }
            else
            {
                if (boolRight.HasValue && !boolRight.Value) return false;
            }

            return null;
        }

        /// <summary>
        /// Evaluates value of OR two expressions. Returns true, false or <c>null</c> if value is undetermined.
        /// </summary>
        static bool? EvaluateOr(object lValue, object rValue)
        {
            bool? boolLeft = ExpressionValue.ObjectToBool(lValue);
            bool? boolRight = ExpressionValue.ObjectToBool(rValue);

            if (boolLeft.HasValue)
            {
                if (boolLeft.Value) return true;
                if (boolRight.HasValue) return boolRight.Value;
            }
            else
            {
                if (boolRight.HasValue && boolRight.Value) return true;
            }

            return null;
        }
    }
}
