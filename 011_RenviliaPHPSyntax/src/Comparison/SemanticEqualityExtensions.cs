using System;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Syntax.Comparison
{
    /// <summary>
    /// Utilities for semantically comparing expressions.
    /// </summary>
    public static class SemanticEqualityExtensions
    {
        /// <summary>
        /// Gets value indicating the two objects are semantically the same.
        /// </summary>
        /// <param name="self">Language element to compare. Cannot be <c>null</c> reference.</param>
        /// <param name="other">Another element. Cannot be <c>null</c> reference.</param>
        public static bool IsSame(this ILangElement self, ILangElement other)
        {
            return SemanticComparer.Instance.Equals(self, other);
        }

        /// <summary>
        /// Gets value indicating the two signatures has the same <see cref="CallSignature.Parameters"/>.
        /// </summary>
        public static bool IsSame(this CallSignature call, CallSignature other)
        {
            // Two empty signatures are equal unless only one is a first-class callable "f(...)".
            // An empty one never equals a non-empty one, so Parameters is read only when both are
            // non-empty.
            if (call.IsEmpty)
            {
                return other.IsEmpty && call.IsCallableConvert == other.IsCallableConvert;
            }
            else if (other.IsEmpty)
            {
                return false;
            }
            else
            {
                // Arguments are compared by position, so the same arguments in a different order
                // do not match.
                if (call.Parameters.Length != other.Parameters.Length)
                    return false;

                for (int i = 0; i < call.Parameters.Length; i++)
                {
                    var p = call.Parameters[i];
                    var q = other.Parameters[i];
                    // Besides the expression, each argument must agree on callable conversion,
                    // unpacking and by-reference marking. Otherwise "f(...$a)" would match
                    // "f($a)".
                    if (!p.Expression.IsSame(q.Expression) ||
                        p.IsCallableConvert != q.IsCallableConvert ||
                        p.IsUnpack != q.IsUnpack ||
                        p.Ampersand != q.Ampersand)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Matches only a global constant use whose name equals qname. Literals are handled by the
        /// callers that also check for them.
        /// </summary>
        public static bool IsConstantUse(this ILangElement self, QualifiedName qname)
        {
            return self is GlobalConstUse c && c.Name == qname;
        }

        /// <summary>
        /// Gets value indicating the element represents a constant <c>null</c> (either global constant or a literal).
        /// </summary>
        public static bool IsNullConstant(this ILangElement self)
        {
            // A null element returns false instead of throwing. The literal and the global
            // constant forms both count.
            return self != null && (
                self is NullLiteral ||
                IsConstantUse(self, QualifiedName.Null));
        }

        /// <summary>
        /// Gets value indicating the element represents a constant <c>false</c> (either global constant or a literal).
        /// </summary>
        public static bool IsFalseConstant(this ILangElement self)
        {
            return self != null && (
                (self is BoolLiteral l && l.Value == false) ||
                IsConstantUse(self, QualifiedName.False));
        }

        /// <summary>
        /// Gets value indicating the element represents a constant <c>true</c> (either global constant or a literal).
        /// </summary>
        public static bool IsTrueConstant(this ILangElement self)
        {
            return self != null && (
                (self is BoolLiteral l && l.Value == true) ||
                IsConstantUse(self, QualifiedName.True));
        }

        /// <summary>
        /// Gets value indicating the element represents a constant <c>true</c> or <c>false</c>.
        /// </summary>
        public static bool IsBoolLiteral(this ILangElement self, out bool value)
        {
            if (self is BoolLiteral l)
            {
                value = l.Value;
                return true;
            }
            // A global constant named true or false counts as a bool literal. Any other constant
            // name falls through to the failure result.
            if (self is GlobalConstUse g)
            {
                if (g.Name == QualifiedName.True)
                {
                    value = true;
                    return true;
                }
                if (g.Name == QualifiedName.False)
                {
                    value = false;
                    return true;
                }
            }

            // value is false on failure and must not be read as a result.
            value = default;
            return false;
        }

        /// <summary>
        /// Gets value indicating the element represents a string literal.
        /// </summary>
        public static bool IsStringLiteral(this ILangElement self, out string value)
        {
            if (self is StringLiteral l)
            {
                value = l.Value;
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Gets value indicating the element represents a string literal.
        /// </summary>
        public static bool IsStringLiteral(this ILangElement self, string value)
        {
            return self is StringLiteral l && l.Value == value;
        }

        /// <summary>
        /// Gets value indicating the element represents an int literal.
        /// </summary>
        public static bool IsInteger(this ILangElement self, out long value)
        {
            if (self is LongIntLiteral l)
            {
                value = l.Value;
                return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Gets value indicating the element represents direct variable use.
        /// </summary>
        public static bool IsLocalVarUse(this ILangElement self, string name)
        {
            // IsMemberOf must be null, so property access like "$o->x" is never taken for a local
            // variable.
            return self is DirectVarUse v && v.IsMemberOf == null && v.VarName.Equals(name);
        }

        /// <summary>
        /// Gets value indicating the element represents direct variable use.
        /// </summary>
        public static bool IsLocalVarUse(this ILangElement self, VariableName name)
        {
            return self is DirectVarUse v && v.IsMemberOf == null && v.VarName.Equals(name);
        }

        /// <summary>
        /// Gets value indicating the expression is some form of logic negation.
        /// Returns the negation.
        /// </summary>
        public static bool IsLogicNegation(this IExpression expr, out IExpression negation)
        {
            // Unlike IsBinaryEx, a null expr here throws instead of returning false.
            if (expr == null)
                throw new ArgumentNullException(nameof(expr));

            // Only a unary node carrying LogicNegation counts here; any other node type with this
            // operation falls through to the comparison checks below.
            if (expr.Operation == Operations.LogicNegation)
            {
                if (expr is UnaryEx ue)
                {
                    negation = ue.Expr;
                    return true;
                }
            }

            // Equal and Identical are treated alike, so loose and strict comparisons against false
            // both match.
            if (expr.Operation == Operations.Equal ||
                expr.Operation == Operations.Identical)
            {
                if (expr is BinaryEx be)
                {
                    // "x == false" and "x === false" read as negation of x. The right operand is
                    // tried first, so "false == false" yields the left side.
                    if (be.RightExpr.IsFalseConstant()) { negation = be.LeftExpr; return true; }
                    if (be.LeftExpr.IsFalseConstant()) { negation = be.RightExpr; return true; }
                }
            }

            if (expr.Operation == Operations.NotEqual ||
                expr.Operation == Operations.NotIdentical)
            {
                if (expr is BinaryEx be)
                {
                    // "x != true" and "x !== true" are treated as negation of x. Only the true
                    // constant is matched here; "x != false" is not a negation.
                    if (be.RightExpr.IsTrueConstant()) { negation = be.LeftExpr; return true; }
                    if (be.LeftExpr.IsTrueConstant()) { negation = be.RightExpr; return true; }
                }
            }

            negation = null;
            return false;
        }

        /// <summary>
        /// Gets value indicating the element represents expression on left and right side.
        /// </summary>
        public static bool IsBinaryEx(this IExpression expr, Operations op, out IExpression lValue, out IExpression rValue)
        {
            if (expr != null)
            {
                // Wrappers of type EncapsedExpression are unwrapped recursively before the
                // operation is tested, so "(a + b)" matches like "a + b".
                if (expr is EncapsedExpression enc)
                    return IsBinaryEx(enc.Expression, op, out lValue, out rValue);

                if (expr.Operation == op)
                {
                    if (expr is IBinaryExpression be)
                    {
                        lValue = be.Left;
                        rValue = be.Right;
                        return true;
                    }
                }
            }

            // Both outputs are null on any miss, including a null expr, so callers must check the
            // return value first.
            lValue = rValue = null;
            return false;
        }

        /// <summary>
        /// Gets value indicating the element represents a &gt;= assertion.
        /// </summary>
        public static bool IsGte(this IExpression expr, out IExpression lValue, out IExpression rValue)
        {
            // "a <= b" is reported as "b >= a" by swapping the out arguments, so callers always
            // receive the larger side in lValue.
            return
                expr.IsBinaryEx(Operations.GreaterThanOrEqual, out lValue, out rValue) ||
                expr.IsBinaryEx(Operations.LessThanOrEqual, out rValue, out lValue);
        }

        /// <summary>
        /// Gets value indicating the element represents a &gt; assertion.
        /// </summary>
        public static bool IsGt(this IExpression expr, out IExpression lValue, out IExpression rValue)
        {
            // Same swap as IsGte, so "a < b" comes back as lValue b and rValue a.
            return
                expr.IsBinaryEx(Operations.GreaterThan, out lValue, out rValue) ||
                expr.IsBinaryEx(Operations.LessThan, out rValue, out lValue);
        }

        /// <summary>
        /// Gets value indicating the element represents a call to a global function.
        /// </summary>
        public static bool IsFunctionCall(this IExpression expr, QualifiedName fn_name, out ActualParam[] fn_args)
        {
            // Only calls with no IsMemberOf target are global; the name is compared with
            // OriginalName as it was written.
            if (expr is DirectFcnCall fn && fn.IsMemberOf == null)
            {
                if (fn.FullName.OriginalName.Equals(fn_name))
                {
                    // A missing parameter array becomes an empty array. On success fn_args is
                    // never null.
                    fn_args = fn.CallSignature.Parameters ?? EmptyArray<ActualParam>.Instance;
                    return true;
                }
            }

            fn_args = null;
            return false;
        }

        /// <summary>
        /// Gets value indicating the expression is an instance method call with a given name.
        /// </summary>
        public static bool IsInstanceMethodCall(this IExpression expr, Name fn_name, out ActualParam[] fn_args, out IExpression memberOf)
        {
            if (expr is DirectFcnCall fn && fn.IsMemberOf != null)
            {
                // Only the simple method name is compared; the object the method is called on is
                // returned in memberOf and is not checked.
                if (fn.SimpleName.Equals(fn_name))
                {
                    fn_args = fn.CallSignature.Parameters ?? EmptyArray<ActualParam>.Instance;
                    memberOf = fn.IsMemberOf;
                    return true;
                }
            }

            fn_args = null;
            memberOf = null;
            return false;
        }

        /// <summary>
        /// Gets value indicating the element represents a direct static method call, <c>CLASS::METHOD(ARGS, ...)</c>.
        /// </summary>
        /// <param name="expr">The expression to check. Cannot be a <c>null</c> reference.</param>
        /// <param name="tname">Expected <see cref="INamedTypeRef.ClassName"/>.</param>
        /// <param name="fname">Expected <see cref="DirectStMtdCall.MethodName"/>.</param>
        /// <param name="fn_args">Arguments of the method call.</param>
        public static bool IsStMtdCall(this ILangElement expr, QualifiedName tname, Name fname, out ActualParam[] fn_args)
        {
            if (expr is DirectStMtdCall m)
            {
                // Only a named target type can match; a type given by an expression never matches.
                if (m.TargetType is INamedTypeRef type)
                {
                    if (type.ClassName.Equals(tname))
                    {
                        // The class name and the method name must both be equal. On success the
                        // arguments are non-null as in IsFunctionCall.
                        if (m.MethodName.Name.Equals(fname))
                        {
                            fn_args = m.CallSignature.Parameters ?? EmptyArray<ActualParam>.Instance;
                            return true;
                        }
                    }
                }
            }

            fn_args = null;
            return false;
        }

        /// <summary>
        /// Gets value indicating the expression is a call to a direct constructor.
        /// </summary>
        public static bool IsNewCall(this IExpression expr, QualifiedName qname, out ActualParam[] ctor_args)
        {
            if (expr is NewEx newex)
            {
                // Object creation only matches when the class is given by name; "new $cls" never
                // matches.
                if (newex.ClassNameRef is INamedTypeRef type)
                {
                    if (type.ClassName.Equals(qname))
                    {
                        ctor_args = newex.CallSignature.Parameters ?? EmptyArray<ActualParam>.Instance;
                        return true;
                    }
                }
            }

            ctor_args = null;
            return false;
        }
    }
}
