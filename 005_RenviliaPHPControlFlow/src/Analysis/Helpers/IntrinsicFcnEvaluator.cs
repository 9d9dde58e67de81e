/*
 * Infers result types and learns facts about the program for calls to a fixed set of PHP functions
 * during flow analysis. HandleFunction looks the called function's short name up in the static
 * s_checkroutines table. On a hit it first runs the visitor's call-signature analysis and then the
 * matching handler; otherwise it only special-cases file_get_contents and fopen. Handlers write a
 * type mask into the call expression's TypeInfoValue, may fold a constant result through
 * ExpressionValue.SetValue, and narrow local variable types or record existence facts in the flow
 * state, depending on which ConditionBranch is being analyzed. A handler returning true tells the
 * caller the call is fully analyzed, while false lets the normal call analysis run after it.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Visitors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    /// <summary>
    /// Holds only static members: the handler table, the HandleFunction entry point, the type-test
    /// helpers that several table entries share, and HandleClone.
    /// </summary>
    internal sealed class IntrinsicFcnEvaluator
    {
        /// <summary>
        /// Signature of a table handler. The visitor supplies the type context, the flow state and
        /// the routine. HandleFunction never passes a null parameters array. The handlers use
        /// branch to tell a known-true or known-false condition apart from ForBody, which they
        /// treat as giving no condition outcome to learn from.
        /// </summary>
        public delegate bool HandleFunctionDelegate(IAnalysisVisitor analysis, Expression expr, Name name, ActualParam[] parameters, ConditionBranch branch);

        /// <summary>
        /// Keyed by the unqualified PHP function name and built once, when the class is first used.
        /// Because the collection initializer calls Add, a duplicate key would throw during type
        /// initialization. Some entries, such as class_exists, defined, exit and die, record facts
        /// but return false, so the regular call analysis still runs after them.
        /// </summary>
        private static readonly Dictionary<Name, HandleFunctionDelegate> s_checkroutines = new Dictionary<Name, HandleFunctionDelegate>()
        {
            // SPECIAL

            { new Name("extract"), (state, expr, name, parameters, branch) =>
                {
                    // extract can create variables at run time, so the state is first marked as
                    // initialized as a whole, and the loop below then widens the existing locals.
                    state.State.SetAllInitialized();

                    // set all locals defined in the original table unknown
                    var locals = state.State.Common.Table.LocalVariables;
                    // The loop index is passed to SetVarInternal as the variable's slot, so state
                    // slots follow the order of the table's LocalVariables.
                    for (int i = 0; i < locals.Length; i++)
                    {
                        // Only Normal locals are widened to any type; locals of other kinds keep
                        // their current types.
                        if (locals[i].Type == LocalVariable.VarType.Normal)
                        {
                            state.State.SetVarInternal(i, TypeRefMask.AnyType);
                        }
                    }

                    // Returning true means the arguments are not analyzed again as a regular call,
                    // because this handler has already modeled the call's effect.
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetIntTypeMask();   // extracted count
                    return true;
                }
            },
            {
                new Name("compact"), (state, expr, name, parameters, branch) =>
                {
                    // compact reads variables by name at run time, so the handler marks every
                    // local in the common state as used.
                    state.State.Common.SetAllUsed();

                    // The result is an array mask with no element type given.
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetArrayTypeMask();
                    return true;
                }
            },

            // scalar

            { new Name("microtime"), (state, expr, name, parameters, branch) =>
                {
                    // With no argument PHP's default applies, and the result is a string.
                    if (parameters.Length == 0)
                    {
                        expr.TypeInfoValue = (ulong)state.TypeRefContext.GetStringTypeMask();   // format: "0.%08d %d"
                    }
                    else
                    {
                        // A first argument with a known constant value selects one type: a truthy
                        // value gives the double mask and a falsy one gives string. For example,
                        // microtime(true) is typed double.
                        if (ExpressionValue.TryGetValue(parameters[0].Expression, out var value))
                        {
                            var boolvalue = ExpressionValue.ObjectToBool(value);
                            // ObjectToBool returns null when the constant cannot be turned into a
                            // bool, which falls through to the union below.
                            if (boolvalue != null)
                            {
                                expr.TypeInfoValue = (ulong)(boolvalue.Value
                                    ? state.TypeRefContext.GetDoubleTypeMask()
                                    : state.TypeRefContext.GetStringTypeMask());
                                return true;
                            }
                        }

                        // If the flag is not known, either result is possible, so the mask is
                        // string|double.
                        expr.TypeInfoValue = (ulong)(state.TypeRefContext.GetStringTypeMask() | state.TypeRefContext.GetDoubleTypeMask());
                    }

                    return true;
                }
            },

            { new Name("min"), HandleMinMax },
            { new Name("max"), HandleMinMax },

            { new Name("get_parent_class"), (state, expr, name, parameters, branch) =>
                {
                    // we only understand get_parent_class() with no arguments, or an argument set to __CLASS__
                    bool understandable_arg0 = (parameters.Length == 0 || parameters[0].Expression == null || (parameters[0].Expression is PseudoConstUse pconstuse && pconstuse.Type == PseudoConstUse.Types.Class));

                    // Only no argument, an argument slot without an expression, or __CLASS__
                    // refers to the containing class. Any other argument returns false at the end,
                    // leaving the call to normal analysis.
                    if (understandable_arg0)
                    {
                        // ContainingType is null outside a class, and then nothing is inferred.
                        var type = expr.ContainingType;
                        if (type != null)
                        {
                            if (type.BaseClass != null)
                            {
                                // The parent's name is stored as the call's constant value, so
                                // later steps can treat the call as that string. For example,
                                // inside class B extends A the call folds to "A".
                                ExpressionValue.SetValue(expr, type.BaseClass.ClassName.ToString()); // inlining
                                expr.TypeInfoValue = (ulong)state.TypeRefContext.GetStringTypeMask();
                                return true;
                            }
                            else if (!type.MemberAttributes.IsTrait())
                            {
                                // A class with no base class makes get_parent_class return false.
                                // Traits are excluded because at run time their parent comes from
                                // the class that uses them.
                                ExpressionValue.SetValue(expr, ExpressionValue.FalseObj);
                                expr.TypeInfoValue = (ulong)state.TypeRefContext.GetBooleanTypeMask();
                                return true;
                            }
                        }
                    }
                    // Reached for traits, for code outside a class, and for arguments that are not
                    // understood.
                    return false;
                }
            },

            { NameUtils.SpecialNames.function_exists.Name, (state, expr, name, parameters, branch) =>
                {
                    // Facts are learned only when the call is a condition being branched on, and
                    // only for the one-argument form.
                    if (branch != ConditionBranch.ForBody && parameters.Length == 1)
                    {
                        if (parameters[0].Expression is StringLiteral literal)
                        {
                            // For a literal name, the true branch records the function as existing
                            // and the false branch records it as missing. A non-literal name
                            // records nothing.
                            state.State.SetFunctionExists(literal.Value, branch == ConditionBranch.ToTrue);
                        }
                    }

                    // The call itself is typed boolean whatever was learned.
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetBooleanTypeMask();
                    return true;
                }
            },
            { NameUtils.SpecialNames.method_exists.Name, (state, expr, name, parameters, branch) =>
                {
                    // Everything depends on the method name being a string literal, found at
                    // position 1 or by the named argument method. Otherwise only the boolean type
                    // is set.
                    if (SyntaxFacts.GetParamExpr(parameters, 1, "method").IsStringLiteral(out var methodName))
                    {
                        // First case: the object_or_class argument has a known constant value.
                        if (ExpressionValue.TryGetValue(parameters[0].Expression, out var objvalue))
                        {
                            // A constant class-name string records the method fact for that class
                            // on the true and false branches. An empty string records nothing.
                            if (objvalue is string typeName)
                            {
                                if (!string.IsNullOrEmpty(typeName))
                                {
                                    if (branch != ConditionBranch.ForBody)
                                    {
                                        state.State.SetMethodExists(typeName, methodName, branch == ConditionBranch.ToTrue);
                                    }
                                }
                            }
                            else
                            {
                                // A constant null or bool has no methods, so the call folds to
                                // constant false on any branch.
                                if (objvalue == null || objvalue is bool) // falsy
                                {
                                    ExpressionValue.SetValue(expr, ExpressionValue.FalseObj);
                                }
                            }
                        }
                        else
                        {
                            // Second case: with no constant value, the fact is recorded for every
                            // object type found in the argument's mask. For example, a mask A|B
                            // records the method on both A and B.
                            var objexpr = SyntaxFacts.GetParamExpr(parameters, 0, "object_or_class");
                            if (objexpr != null && branch != ConditionBranch.ForBody)
                            {
                                var objtypes = state.TypeRefContext.GetObjectTypes((TypeRefMask)objexpr.TypeInfoValue);
                                foreach (var t in objtypes)
                                {
                                    state.State.SetMethodExists(t.QualifiedName.ToString(), methodName, branch == ConditionBranch.ToTrue);
                                }
                            }
                        }
                    }

                    // This boolean typing is reached on every path through the handler.
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetBooleanTypeMask();
                    return true;
                }
            },
            { NameUtils.SpecialNames.property_exists.Name, (state, expr, name, parameters, branch) =>
                {
                    // Only property_exists($this, 'name') is understood. SetPropertyExists takes
                    // only the property name, so this check is what ties the fact to $this.
                    if (parameters.Length >= 2 && AstUtils.IsThisVariable(parameters[0].Expression))
                    {
                        if (parameters[1].Expression is StringLiteral literal)
                        {
                            if (branch != ConditionBranch.ForBody)
                            {
                                state.State.SetPropertyExists(literal.Value, branch == ConditionBranch.ToTrue);
                            }
                        }
                    }

                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetBooleanTypeMask();
                    return true;
                }
            },

            { new Name("date"), (state, expr, name, parameters, branch) =>
                {
                    // The Exists check rules out an omitted argument slot before the expression is
                    // inspected.
                    if (parameters.Length > 0 && parameters[0].Exists)
                    {
                        if (parameters[0].Expression is StringLiteral literal)
                        {
                            // Only a format of exactly one character from the listed set is
                            // handled, and the result is then typed string|int. Longer, empty or
                            // dynamic formats return false and are left to normal analysis.
                            if (literal.Value != null && literal.Value.Length == 1 && "djNwzWmntLoYyGhHisuvZU".IndexOf(literal.Value[0]) >= 0)
                            {
                                expr.TypeInfoValue = (ulong)(state.TypeRefContext.GetStringTypeMask() | state.TypeRefContext.GetIntTypeMask());
                                return true;
                            }
                        }
                    }

                    return false;
                }
            },

            { NameUtils.SpecialNames.class_exists.Name, (state, expr, name, parameters, branch) =>
                {
                    // A constant string class name is recorded as existing only on the true
                    // branch; the false branch learns nothing.
                    if (parameters.Length > 0 && ExpressionValue.TryGetValue(parameters[0].Expression, out var obj) && obj is string qname)
                    {
                        if (branch == ConditionBranch.ToTrue)
                        {
                            state.State.SetClassExists(qname, true);
                        }
                    }

                    // Returns false, so the regular call analysis still runs after the fact is
                    // recorded.
                    return false;
                }
            },
            { new Name("defined"), (state, expr, name, parameters, branch) =>
                {
                    // Mirrors class_exists for constant names: only a constant string learns
                    // anything, and only on the true branch.
                    if (parameters.Length > 0 && ExpressionValue.TryGetValue(parameters[0].Expression, out var obj) && obj is string qname)
                    {
                        if (branch == ConditionBranch.ToTrue)
                        {
                            state.State.SetConstantExists(qname, true);
                        }
                    }

                    return false;
                }
            },

            // arrays

            { new Name("array_pad"), (state, expr, name, parameters, branch) =>
                {
                    // Requires a first argument whose mask is an array. The padded array holds the
                    // old element types plus the type of the pad value.
                    if (parameters.Length >= 3 && parameters[0].Expression != null && state.TypeRefContext.IsArray((TypeRefMask)parameters[0].Expression.TypeInfoValue))
                    {
                        // A missing pad expression widens the element type to any.
                        var padvalue_type = parameters[2].Expression != null ? (TypeRefMask)parameters[2].Expression.TypeInfoValue : TypeRefMask.AnyType;
                        expr.TypeInfoValue = (ulong)state.TypeRefContext.GetArrayTypeMask(
                            state.TypeRefContext.GetElementType((TypeRefMask)parameters[0].Expression.TypeInfoValue) | padvalue_type);
                        return true;
                    }
                    return false;
                }
            },
            { new Name("array_fill"), (state, expr, name, parameters, branch) =>
                {
                    if (parameters.Length >= 3)
                    {
                        // The result is an array whose element type is the type of the fill value.
                        // The start and count arguments do not affect it.
                        var filltype = parameters[2].Expression != null ? (TypeRefMask)parameters[2].Expression.TypeInfoValue : TypeRefMask.AnyType;
                        expr.TypeInfoValue = (ulong)state.TypeRefContext.GetArrayTypeMask(filltype);
                        return true;
                    }
                    return false;
                }
            },
            { new Name("array_flip"), (state, expr, name, parameters, branch) =>
                {
                    if (parameters.Length >= 1 && parameters[0].Expression != null)
                    {
                        // NOTE: if the parameter is not an array, the parameter will be changes to array
                        var arraytype = (TypeRefMask)parameters[0].Expression.TypeInfoValue;
                        // Only the array parts of the argument mask are kept. For example, a mask
                        // of int|array keeps just its array part.
                        var retval_type = state.TypeRefContext.GetArraysFromMask(arraytype); // keep array types
                        // If there is no array part at all, a generic array is assumed.
                        if (retval_type.IsVoid)
                        {
                            retval_type |= state.TypeRefContext.GetArrayTypeMask();   // at least array
                        }
                        // If anything had to be dropped or added, null joins the result. An
                        // argument that was already only arrays keeps its mask unchanged.
                        if (retval_type != arraytype || retval_type.IsVoid)
                        {
                            retval_type |= state.TypeRefContext.GetNullTypeMask();
                        }
                        expr.TypeInfoValue = (ulong)retval_type;
                        return true;
                    }
                    return false;
                }
            },
            { new Name("array_unshift"), (state, expr, name, parameters, branch) =>
                {
                    if (parameters.Length >= 1)
                    {
                        // The first argument is passed by reference, so only a plain variable can
                        // have its type written back.
                        if (parameters[0].Expression is DirectVarUse dvar)
                        {
                            // set the resulting type to the array
                            var arraytype = state.TypeRefContext.GetArraysFromMask((TypeRefMask)dvar.TypeInfoValue);
                            // A void or any array part becomes a generic array, because the
                            // variable is known to be an array after the call.
                            if (arraytype.IsVoidOrAnyType)
                            {
                                arraytype = state.TypeRefContext.GetArrayTypeMask();   // we already know it's an array
                            }
                            // unshifted elements:
                            if (parameters.Length == 2 && parameters[1].Expression != null && state.TypeRefContext.IsArray((TypeRefMask)parameters[1].Expression.TypeInfoValue))
                            {
                                var pushelements = (TypeRefMask)parameters[1].Expression.TypeInfoValue;
                                // An empty-array argument adds nothing to the variable's type.
                                if (!TypeHelpers.IsEmptyArray(pushelements, state.TypeRefContext))
                                {
                                    arraytype |= state.TypeRefContext.GetArraysFromMask(pushelements);
                                }
                            }
                            else if (parameters.Length > 1)
                            {
                                // Each later argument becomes an element type. Spread arguments
                                // add their array types, and plain values are wrapped as arrays of
                                // their type. For example, array_unshift($a, 1, 'x') adds
                                // array-of-int and array-of-string to $a's mask.
                                for (int i = 1; i < parameters.Length; i++)
                                {
                                    var pushelem = parameters[i];
                                    if (pushelem.Expression != null)
                                    {
                                        if (pushelem.IsUnpack)
                                        {
                                            // this is rather ArraysFrom
                                            arraytype |= state.TypeRefContext.GetArraysFromMask((TypeRefMask)pushelem.Expression.TypeInfoValue);
                                        }
                                        else
                                        {
                                            arraytype |= state.TypeRefContext.GetArrayTypeMask((TypeRefMask)pushelem.Expression.TypeInfoValue);
                                        }
                                    }
                                }
                            }

                            // The widened type is written back to the variable in the flow state.
                            state.State.SetVar(dvar.VarName, arraytype);
                        }
                    }

                    // Returns true even when the first argument is not a plain variable, so the
                    // call is not analyzed further either way.
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetIntTypeMask();   // array count
                    return true;
                }
            },
            { new Name("array_pop"), (state, expr, name, parameters, branch) =>
                {
                    // Only the single-argument form is handled. The popped value has the element
                    // type, or is null for an empty array.
                    if (parameters.Length == 1 && parameters[0].Expression != null)
                    {
                        var popped = state.TypeRefContext.GetElementType((TypeRefMask)parameters[0].Expression.TypeInfoValue);
                        // A void element type, as for a non-array argument, leaves typing to
                        // normal analysis.
                        if (!popped.IsVoid)
                        {
                            expr.TypeInfoValue = (ulong)(popped | state.TypeRefContext.GetNullTypeMask());
                            return true;
                        }
                    }
                    return false;
                }
            },
            { new Name("array_rand"), (state, expr, name, parameters, branch) =>
                {
                    // Arguments are looked up by position, and the count is treated as one when it
                    // is absent.
                    var arg_array = SyntaxFacts.GetParamExpr(parameters, 0);
                    var arg_cnt = SyntaxFacts.GetParamExpr(parameters, 1); // int = 1
                    if (arg_array != null)
                    {
                        // An absent count or a literal 1 returns a single key.
                        if (arg_cnt is null || (arg_cnt is LongIntLiteral argcntvalue && argcntvalue.Value == 1))
                        {
                            // Unpack 1 and return: int|string
                            expr.TypeInfoValue = (ulong)(state.TypeRefContext.GetIntTypeMask() | state.TypeRefContext.GetStringTypeMask());
                            return true;
                        }
                        else if (arg_cnt is LongIntLiteral num && num.Value > 1)
                        {
                            // Unpack few and return: int[]|string[]
                            expr.TypeInfoValue = (ulong)state.TypeRefContext.GetArrayTypeMask(state.TypeRefContext.GetIntTypeMask() | state.TypeRefContext.GetStringTypeMask());
                            return true;
                        }
                    }

                    // A non-literal count, or a literal below 1, leaves typing to normal analysis.
                    return false;
                }
            },

            // sorts

            { new Name("sort"), (state, expr, name, parameters, branch) =>
                {
                    // These sort handlers only type the boolean result. Because they return true,
                    // the by-reference array argument is not reanalyzed, and it keeps the type it
                    // already had.
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetBooleanTypeMask();
                    return true;
                }
            },
            { new Name("ksort"), (state, expr, name, parameters, branch) =>
                {
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetBooleanTypeMask();
                    return true;
                }
            },
            { new Name("krsort"), (state, expr, name, parameters, branch) =>
                {
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetBooleanTypeMask();
                    return true;
                }
            },

            // strings

            { new Name("str_replace"), (state, expr, name, parameters, branch) =>
                {
                    // Only the subject, the third argument, decides the result type.
                    if (parameters.Length >= 3 && parameters[2].Expression != null)
                    {
                        var orig = (TypeRefMask)parameters[2].Expression.TypeInfoValue;
                        // A subject typed as string alone yields that same mask.
                        if (orig.IsSingleType && state.TypeRefContext.IsString(orig))
                        {
                            expr.TypeInfoValue = (ulong)orig;
                            return true;
                        }
                        else
                        {
                            // Otherwise the subject must be made only of arrays. Its array part
                            // must equal the mask with its two highest bits cleared, and it must
                            // not be zero. The result then reuses the subject mask.
                            var orig_arrays = state.TypeRefContext.GetArraysFromMask(orig);
                            if (orig_arrays == (TypeRefMask)((ulong)orig & 0x3FFFFFFFFFFFFFFFul) && orig_arrays != (TypeRefMask)0)  // there is at least one array
                            {
                                expr.TypeInfoValue = (ulong)(orig);
                                return true;
                            }
                        }
                    }
                    // Mixed or unknown subjects fall back to normal analysis.
                    return false;
                }
            },
            { new Name("var_export"), (state, expr, name, parameters, branch) =>
                {
                    // set the return value, use the parameter expression:
                    if (parameters.Length >= 2)
                    {
                        // The second argument is the return flag: a constant true gives string,
                        // and a constant false gives null.
                        if (ExpressionValue.TryGetValue(parameters[1].Expression, out var value))
                        {
                            var boolvalue = ExpressionValue.ObjectToBool(value);
                            if (boolvalue != null)
                            {
                                expr.TypeInfoValue = (ulong)(boolvalue.Value
                                    ? state.TypeRefContext.GetStringTypeMask()
                                    : state.TypeRefContext.GetNullTypeMask());
                                return true;
                            }
                        }

                        // If the flag is not known, either result is possible.
                        expr.TypeInfoValue = (ulong)(state.TypeRefContext.GetStringTypeMask() | state.TypeRefContext.GetNullTypeMask());
                        return true;
                    }

                    // With only one argument the output is printed, so the call is typed null.
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetNullTypeMask();
                    return true;
                }
            },
            {
                new Name("print_r"), (state, expr, name, parameters, branch) =>
                {
                    if (parameters.Length >= 2)
                    {
                        // The second argument is the return flag: a constant true gives string,
                        // and a constant false gives the boolean result.
                        if (ExpressionValue.TryGetValue(parameters[1].Expression, out var value))
                        {
                            var boolvalue = ExpressionValue.ObjectToBool(value);
                            if (boolvalue != null)
                            {
                                expr.TypeInfoValue = (ulong)(boolvalue.Value
                                    ? state.TypeRefContext.GetStringTypeMask()
                                    : state.TypeRefContext.GetBooleanTypeMask());
                                return true;
                            }
                        }

                        // If the flag is not known, the mask is string|bool.
                        expr.TypeInfoValue = (ulong)(state.TypeRefContext.GetStringTypeMask() | state.TypeRefContext.GetBooleanTypeMask());
                        return true;
                    }

                    // Without the flag, only the boolean type applies.
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetBooleanTypeMask();
                    return true;
                }
            },

            // is type

            { new Name("is_string"), (state, expr, name, parameters, branch) => HandleIsOfType(state.TypeRefContext, state.State, expr, state.TypeRefContext.GetStringTypeMask(), SyntaxFacts.GetParamExpr(parameters, 0), branch) },
            { new Name("is_int"), (state, expr, name, parameters, branch) => HandleIsOfType(state.TypeRefContext, state.State, expr, state.TypeRefContext.GetIntTypeMask(), SyntaxFacts.GetParamExpr(parameters, 0), branch) },
            { new Name("is_array"), (state, expr, name, parameters, branch) => HandleIsArray(state.TypeRefContext, state.State, expr, SyntaxFacts.GetParamExpr(parameters, 0), branch) },
            { new Name("is_numeric"), (state, expr, name, parameters, branch) =>
                {
                    // "value is numeric"
                    expr.TypeInfoValue = (ulong)state.TypeRefContext.GetBooleanTypeMask();

                    // learn the type of the variable
                    if (AstUtils.IsLocalVarUse(SyntaxFacts.GetParamExpr(parameters, 0, "value"), out var vx))
                    {
                        // vx is the local variable passed as value. Its current mask is read from
                        // the argument expression before narrowing.
                        var vartype = (TypeRefMask)vx.TypeInfoValue;
                        var newtype = vartype;
                        if (branch == ConditionBranch.ToTrue)
                        {
                            // With nothing known, the true branch narrows the variable to
                            // int|double|string.
                            if (vartype.IsVoidOrAnyType)
                            {
                                newtype = state.TypeRefContext.GetIntTypeMask() | state.TypeRefContext.GetDoubleTypeMask() | state.TypeRefContext.GetStringTypeMask();
                            }
                            else
                            {
                                // Otherwise only the numeric and string parts survive. For
                                // example, int|bool|string becomes int|string.
                                newtype = (TypeRefMask)0;
                                if (state.TypeRefContext.IsNumber(vartype, out var numeric)) newtype |= numeric;
                                if (state.TypeRefContext.IsString(vartype, out var strtype)) newtype |= strtype;
                            }
                        }
                        else if (branch == ConditionBranch.ToFalse && !vartype.IsVoidOrAnyType)
                        {
                            // The false branch removes only numeric parts, and strings stay. For
                            // example, int|string becomes string.
                            if (state.TypeRefContext.IsNumber(vartype, out var numeric)) newtype = (TypeRefMask)((ulong)newtype & ~(ulong)numeric);
                        }
                        else
                        {
                            // ForBody, or a false branch with an unknown type, learns nothing. The
                            // expression has already been typed boolean, and false lets normal
                            // analysis continue.
                            return false;
                        }

                        // If narrowing left nothing, int is used, so the variable never becomes
                        // void. For example, int alone on the false branch becomes void and then
                        // int.
                        newtype = newtype.IsVoid
                            ? state.TypeRefContext.GetIntTypeMask()
                            : newtype;

                        // set new type to the variable:
                        state.State.SetVar(vx.VarName, newtype);
                    }

                    return true;
                }
            },
            { new Name("is_float"), (state, expr, name, parameters, branch) => HandleIsOfType(state.TypeRefContext, state.State, expr, state.TypeRefContext.GetDoubleTypeMask(), SyntaxFacts.GetParamExpr(parameters, 0), branch) },
            { new Name("is_bool"), (state, expr, name, parameters, branch) => HandleIsOfType(state.TypeRefContext, state.State, expr, state.TypeRefContext.GetBooleanTypeMask(), SyntaxFacts.GetParamExpr(parameters, 0), branch) },
            { new Name("is_null"), (state, expr, name, parameters, branch) => HandleIsOfType(state.TypeRefContext, state.State, expr, state.TypeRefContext.GetNullTypeMask(), SyntaxFacts.GetParamExpr(parameters, 0), branch) },
            { new Name("is_object"), (state, expr, name, parameters, branch) => HandleIsObject(state.TypeRefContext, state.State, expr, SyntaxFacts.GetParamExpr(parameters, 0), branch) },
            { new Name("is_resource"), (state, expr, name, parameters, branch) => HandleIsOfType(state.TypeRefContext, state.State, expr, state.TypeRefContext.GetTypeMask(TypeRefContext.ResourceTypeRef), SyntaxFacts.GetParamExpr(parameters, 0), branch) },
            { NameUtils.SpecialNames.is_a.Name, (state, expr, name, parameters, branch) => HandleIsA(state.Routine, state.TypeRefContext, state.State, expr, parameters, branch) },
            { new Name("is_subclass_of"), (state, expr, name, parameters, branch) => HandleIsA(state.Routine, state.TypeRefContext, state.State, expr, parameters, branch) },

            // other

            { new Name("is_wp_error"), (state, expr, name, parameters, branch) => HandleIsOfType(state.TypeRefContext, state.State, expr, state.TypeRefContext.GetTypeMask(NameUtils.SpecialNames.WP_Error, TypeContextExtensions.EmptyTypeContext), SyntaxFacts.GetParamExpr(parameters, 0), branch)  },

            { new Name("exit"), (state, expr, name, parameters, branch) =>
                {
                    // mark this routine exits the script
                    NoReturnsFlagsProperty.GetOrAdd(state.Routine).NoReturnFlags |= NoReturnFlags.ExitOrDie;
                    // The routine is flagged as exiting the script, and the false return lets the
                    // call still be analyzed normally.
                    return false; // let normal analysis run
                }
            },
            { new Name("die"), (state, expr, name, parameters, branch) =>
                {
                    // mark this routine exits the script
                    NoReturnsFlagsProperty.GetOrAdd(state.Routine).NoReturnFlags |= NoReturnFlags.ExitOrDie;
                    return false; // let normal analysis run
                }
            },

            { WellKnown._is_callable,    (state, expr, name, parameters, branch) =>
                {
                    // Only a FunctionCall carries the call signature that HandleIsCallable reads
                    // its argument from.
                    if (expr is FunctionCall call)
                    {
                        HandleIsCallable(state.TypeRefContext, state.State, call, branch);
                    }

                    return false; // let the normal analysis run on arguments
                }
            },

            // From PHP version:

            // @since PHP 8.0
            { WellKnown._name_explode, (state, expr, name, parameters, branch) =>
                {
                    // Only a result equal to true enables this typing; any other result leaves the
                    // call to normal analysis.
                    if (state.EnvironmentId.IsPhpVersionOrHigher(8,0) == true)
                    {
                        var ctx = state.TypeRefContext;
                        // The result is typed as an array of strings.
                        expr.TypeInfoValue = (ulong)ctx.GetArrayTypeMask(ctx.GetStringTypeMask());
                        return true;
                    }

                    return false;
                }
            },

            // CLR intrinsic functions:

            {
                Name.CloneName,
                (state, expr, name, parameters, branch) =>
                {
                    // The object and optional withProperties arguments are found by position or by
                    // name.
                    var objexpr = SyntaxFacts.GetParamExpr(parameters, 0, "object");
                    var withexpr = SyntaxFacts.GetParamExpr(parameters, 1, "withProperties");

                    expr.TypeInfoValue = (ulong)HandleClone(state.TypeRefContext, objexpr, withexpr);
                    return true;
                }
            }
        };

        /// <summary>
        /// Performs some special handling of routines.
        /// Returns <c>true</c> in case the call is already analyzed and push of arguments and calling the routine should be skipped.
        /// </summary>
        public static bool HandleFunction(TablesAnalysisVisitor analysis, FunctionCall expr, QualifiedNameRef qname, ITableFunction fn, ConditionBranch branch)
        {
            // The lookup uses only the short name part, so any namespaced call with the same short
            // name matches the table too.
            var name = qname.QualifiedName.Name;
            // On a hit, HandleCallSignature first runs with a new FunctionCallContext, and then
            // the handler runs. A null parameter list is replaced by ActualParam.EmptyArray, so
            // handlers can count and index it without null checks.
            if (s_checkroutines.TryGetValue(name, out var action))
            {
                // analyze call signature first:
                analysis.HandleCallSignature(analysis, new FunctionCallContext(analysis.Tables, analysis.EnvironmentId, fn, analysis.TypeRefContext, expr.CallSignature.Parameters, null, null) { IsCallableConvert = expr.CallSignature.IsCallableConvert }, qname);

                // delegate
                return action(analysis, expr, name, expr.CallSignature.Parameters ?? ActualParam.EmptyArray, branch);
            }
            else
            {
                // functions defining $http_response_header variable in NS scope,
                // -> $http_response_header not unkown
                // see http://php.net/manual/en/reserved.variables.httpresponseheader.php
                if (name.Equals(WellKnown._name_file_get_contents) || name.Equals(WellKnown._name_fopen))
                {
                    // Both functions set $http_response_header in the calling scope, so the
                    // variable is typed as an array of strings instead of being left unknown.
                    var hrh = new VariableName("http_response_header");
                    analysis.State.SetVar(hrh, analysis.TypeRefContext.GetArrayTypeMask(analysis.TypeRefContext.GetStringTypeMask()));
                }

                // Returns false, so calls that are not in the table are always analyzed normally.
                return false;
            }
        }

        #region Type Handling

        /// <summary>
        /// Shared by is_a and is_subclass_of. The result is boolean, and on the true branch the
        /// checked local variable is narrowed toward the named class.
        /// </summary>
        private static bool HandleIsA(IRoutine routine, TypeRefContext ctx, LocalsState state, Expression expr, ActualParam[] parameters, ConditionBranch branch)
        {
            expr.TypeInfoValue = (ulong)ctx.GetBooleanTypeMask();

            // resolve type of checked variable
            if (parameters.Length >= 2 && parameters[1].Exists)
            {
                // resolve type of value expression
                var p1expr = parameters[0].Expression;
                // The class must be given as X::class with a named target, or as a non-empty
                // constant string.
                var typeexpr = parameters[1].Expression;

                QualifiedName typename;
                if (typeexpr is PseudoClassConstUse ctypeexpr && ctypeexpr.Type == PseudoClassConstUse.Types.Class && ctypeexpr.TargetType is INamedTypeRef namedTarget)
                {
                    typename = namedTarget.ClassName;
                }
                else if (ExpressionValue.TryGetValue(typeexpr, out var strval) && strval is string strvalue && strvalue.Length > 0) // value is string constant
                {
                    // A constant string is parsed into a qualified name, for example 'Foo\\Bar'.
                    typename = QualifiedName.Parse(strvalue, true);
                }
                else
                {
                    // Any other class argument teaches nothing; the boolean result is already set.
                    return true; // unknown
                }

                var istype = ctx.GetTypeMask(typename, routine);
                // An AnyType mask for the class gives nothing to narrow with.
                if (!istype.IsAnyType)
                {
                    var currenttype = (TypeRefMask)p1expr.TypeInfoValue;

                    // Narrowing happens only on the true branch, and only when the first argument
                    // is a local variable.
                    if (branch == ConditionBranch.ToTrue && AstUtils.IsLocalVarUse(p1expr, out var dvar))
                    {
                        // A value typed only as string is retyped as a class-string of the checked
                        // class.
                        if (TypeHelpers.IsStringOnly(currenttype, ctx))
                        {
                            state.SetVar(dvar.VarName, ctx.GetTypeMask(new ClassStringTypeRef(ctx.GetTypeMask(typename, routine))));
                        }
                        else if (!currenttype.IsAnyType)
                        {
                            // A known type is merged with the class type rather than replaced by
                            // it.
                            state.SetVar(dvar.VarName, ctx.MergeMixedAware(currenttype, istype));
                        }
                        else
                        {
                            // An unknown type simply becomes the class type.
                            state.SetVar(dvar.VarName, istype);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Types the call as boolean. On the true branch it can only fold
        /// is_callable('parent::name') to constant false, inside a class that has no parent.
        /// </summary>
        private static bool HandleIsCallable(TypeRefContext ctx, LocalsState state, FunctionCall expr, ConditionBranch branch)
        {
            expr.TypeInfoValue = (ulong)ctx.GetBooleanTypeMask();

            // value is callable
            if (branch == ConditionBranch.ToTrue )
            {
                if (SyntaxFacts.GetParamExpr(expr.CallSignature,0) is StringLiteral callargstring)
                {
                    // inside class we can deduct "parent::x" call is impossible
                    // is_callable("parent::foo")
                    var colons = callargstring.Value.IndexOf("::", StringComparison.Ordinal);
                    // Requires text on both sides of '::'. For example, 'parent::foo' has its
                    // colons at 6 with length 11, and 6 < 9 passes; for 'parent::' the test 6 < 6
                    // fails, so it is skipped.
                    if (colons > 0 && colons < callargstring.Value.Length - 2) // contains colons
                    {
                        var classpart = callargstring.Value.AsSpan(0, colons);
                        if (NameUtils.Equals(Name.ParentClassName, classpart))
                        {
                            var containingtype = expr.ContainingType;
                            // Traits are excluded because the class that uses them may have a
                            // parent.
                            if (containingtype != null && containingtype.BaseClass == null && !containingtype.MemberAttributes.IsTrait())
                            {
                                ExpressionValue.SetValue(expr, ExpressionValue.FalseObj); // does not contain parent, is not a callable
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// On the true branch, a local variable whose type is unknown or has no object part becomes
        /// a generic object. A type that already includes objects is left unchanged.
        /// </summary>
        private static bool HandleIsObject(TypeRefContext ctx, LocalsState state, Expression expr, Expression pexpr, ConditionBranch branch)
        {
            expr.TypeInfoValue = (ulong)ctx.GetBooleanTypeMask();

            // check the parameter and set new type
            if (branch == ConditionBranch.ToTrue && AstUtils.IsLocalVarUse(pexpr, out var dvar))
            {
                var vartype = (TypeRefMask)pexpr.TypeInfoValue;

                if (vartype.IsAnyType || !ctx.IsObject(vartype))
                {
                    state.SetVar(dvar.VarName, ctx.GetObjectTypeMask());
                }
            }

            return true;
        }

        /// <summary>
        /// A missing argument returns false and leaves typing to normal analysis.
        /// </summary>
        private static bool HandleIsArray(TypeRefContext ctx, LocalsState state, Expression expr, Expression pexpr, ConditionBranch branch)
        {
            if (pexpr is null) return false;

            var currenttype = (TypeRefMask)pexpr.TypeInfoValue;

            expr.TypeInfoValue = (ulong)ctx.GetBooleanTypeMask();

            // [isarray = true]: if (IsArray(x)) { .. }
            if (branch == ConditionBranch.ToTrue)
            {
                // On the true branch the argument keeps its array part, or becomes a generic array
                // if it has none. The new type is applied through SetExpressionType on the
                // argument expression.
                state.SetExpressionType(pexpr, ctx.IsArray(currenttype, out var arraypart) ? arraypart : ctx.GetArrayTypeMask());
            }
            else if (branch == ConditionBranch.ToFalse)
            {
                // The false branch narrows only local variables.
                if (AstUtils.IsLocalVarUse(pexpr, out var dvar))
                {
                    // Array parts are removed. For example, array|null becomes null, and a mask of
                    // only arrays becomes void, which is widened to any.
                    var vartype_noarrays = (TypeRefMask)((ulong)currenttype & ~(ulong)ctx.GetArraysFromMask(currenttype));
                    state.SetVar(dvar.VarName, vartype_noarrays.IsVoid ? TypeRefMask.AnyType : vartype_noarrays);
                }
            }

            return true;
        }

        /// <summary>
        /// Shared handler for single-type predicates, which receives the tested type as a mask.
        /// </summary>
        private static bool HandleIsOfType(TypeRefContext ctx, LocalsState state, Expression expr, TypeRefMask oftype, Expression pexpr, ConditionBranch branch)
        {
            if (pexpr is null) return false;

            var vartype = AstUtils.TypeRefMask(pexpr);

            if (branch == ConditionBranch.ForBody)
            {
                // Outside a condition, a type that is known, initialized, not a hint, and lies
                // entirely within the tested type folds the call to constant true. For example,
                // is_int($x) with $x typed int folds. With int|string it does not fold, because
                // int & (int|string) is int, not int|string.
                if (!vartype.IsAnyType && !vartype.IsUninitialized && !vartype.IsHint && ((TypeRefMask)((ulong)oftype & (ulong)vartype) == vartype))
                {
                    ExpressionValue.SetValue(expr, ExpressionValue.TrueObj);
                }
            }
            else if (branch == ConditionBranch.ToTrue)
            {
                if (AstUtils.IsLocalVarUse(pexpr, out var dvar))
                {
                    // On the true branch, a local variable is set to exactly the tested type,
                    // replacing what was known before.
                    state.SetVar(dvar.VarName, oftype);
                }
            }
            else if (branch == ConditionBranch.ToFalse && !vartype.IsVoidOrAnyType)
            {
                // On the false branch, the tested type is removed only when all of its bits are in
                // the variable's type. For example, int|null tested for null becomes int.
                if ((TypeRefMask)((ulong)vartype & (ulong)oftype) == oftype && AstUtils.IsLocalVarUse(pexpr, out var dvar))
                {
                    var newtype = (TypeRefMask)((ulong)vartype & ~(ulong)oftype);
                    state.SetVar(dvar.VarName, newtype);
                }
            }

            // The result is typed boolean and the call counts as handled, except when the argument
            // was missing.
            expr.TypeInfoValue = (ulong)ctx.GetBooleanTypeMask();
            return true;
        }

        #endregion
        #region PHP routines handling
        /// <summary>
        /// Computes the result type of both min and max; the name argument is not used, so the two
        /// are not told apart.
        /// </summary>
        private static bool HandleMinMax(IAnalysisVisitor state, Expression expr, Name name, ActualParam[] parameters, ConditionBranch branch)
        {
            var ctx = state.TypeRefContext;

            var paramslen = parameters.GetParamsCount();
            var resulttype = (TypeRefMask)0;
            if (paramslen > 1)
            {
                // With several arguments, the result merges every argument's type. For example,
                // min($i, 1.5) with $i typed int gives int|double.
                for (int i = 0; i < paramslen; i++)
                {
                    var p = parameters[i].Expression;
                    if (p != null)
                    {
                        resulttype = ctx.MergeMixedAware(resulttype, (TypeRefMask)p.TypeInfoValue);
                    }
                }
            }
            else if (paramslen == 1)
            {
                // A single argument is the array form, so the result is its element type.
                resulttype = ctx.GetElementType((TypeRefMask)parameters[0].Expression.TypeInfoValue);
            }

            // No arguments, or a void or any result, returns false so normal analysis types the
            // call.
            if (!resulttype.IsVoidOrAnyType)
            {
                expr.TypeInfoValue = (ulong)resulttype;
                return true;
            }

            return false;
        }
        #endregion

        #region CLR intrinsic functions

        /// <summary>
        /// Gets type of value returned by <c>clone</c> intrinsic key-word or <c>object::__clone</c>.
        /// </summary>
        public static TypeRefMask HandleClone(TypeRefContext ctx, Expression obj, IExpression arg = null)
        {
            // Keeps the object parts of the argument's mask. For example, Foo|null yields Foo.
            var result = ctx.GetObjectsFromMask((TypeRefMask)obj.TypeInfoValue);
            if (result.IsVoidOrAnyType)
            {
                // If no object part is known, the result is a generic object.
                result = ctx.GetObjectTypeMask(); // object
            }
            // If the source mask may include subclasses, the result is flagged the same way,
            // because the cloned object has the run-time class of the original.
            if (((TypeRefMask)obj.TypeInfoValue).IncludesSubclasses)
            { // we can't deduce the exact type,
              // clone preserves the type of object:
                result.SetIncludesSubclasses();
            }
            return result;
        }

        #endregion
    }
}
