using System;
using Renvilia.PHP.ControlFlow.Analysis.Visitors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    /// <summary>
    /// Helper class providing methods for determination of expression's value. Used from flow analysis.
    /// </summary>
    public static class ExpressionValue
    {
        /// <summary>
        /// A special value (<see langword="null"/> would indicate an actual null value) returned by methods if their value is unknown.
        /// </summary>
        internal static readonly object UnknownValue = new UnknownValueClass();
        /// <summary>
        /// A private type ensures that no real expression value can be equal to the marker.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("[Unknown Value]")]
        private sealed class UnknownValueClass { }

        /// <summary>
        /// Boxed <b>true</b> value. Can be compared with reference equality.
        /// Use when returning object representation of <see cref="ObjectToBool"/>.
        /// </summary>
        internal static object TrueObj = true;

        /// <summary>
        /// Boxed <b>false</b> value. Can be compared with reference equality.
        /// Use when returning object representation of <see cref="ObjectToBool"/>.
        /// </summary>
        internal static object FalseObj = false;

        /// <summary>
        /// 0.
        /// </summary>
        internal static object ZeroObj = 0;

        /// <summary>
        /// 1.
        /// </summary>
        internal static object OneObj = 1;

        /// <summary>
        /// 7.
        /// </summary>
        internal static object SevenObj = 7;

        /// <summary>
        /// 8.
        /// </summary>
        internal static object EightObj = 8;

        #region Private constants

        /// <summary>
        /// Special object type which is used as object node property key for attaching value of this object.
        /// </summary>
        private static object ValuePropertyKey
        {
            // The type object is used as the key, so it cannot collide with keys that other
            // components attach.
            get { return typeof(ExpressionValue); }
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets boolean value representation (compatible with reference equality). Value is either <see cref="TrueObj"/> or <see cref="FalseObj"/>.
        /// </summary>
        public static object GetBoolObj(bool value)
        {
            return value ? TrueObj : FalseObj;
        }

        /// <summary>
        /// Whether the object represents an unknown value.
        /// </summary>
        public static bool IsUnknown(object value)
        {
            // Important! Use reference equality:
            return value == UnknownValue;
        }

        /// <summary>
        /// Returns <c>true</c> only in case given expression has a value and the value is <c>null</c>.
        /// </summary>
        public static bool IsNullValue(Expression expr)
        {
            // A plain "value == null" would be wrong here, since TryGetValue also gives null when
            // it fails.
            return TryGetValue(expr, out var value) && value == null;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets value of a given expression an additionaly processes <see cref="ValuePropertyKey"/> attached property for storage of previously computed or transient values.
        /// </summary>
        public static bool TryGetValue(this IExpression expr, out object value)
        {
            if (expr == null)
            {
                value = null;
                return false;
            }

            // Literals are evaluated again on every call and never cached; an unknown literal
            // gives false.
            if (expr is Literal lit)
            {
                // Literal, do not cache:
                value = LiteralValueVisitor.GetValue(lit);
                return IsUnknown(value) == false;
            }

            // A stored value may be null, which still counts as known.
            if (expr.Properties.TryGetProperty(ValuePropertyKey, out value))
            {
                // Already computed value
                return true;
            }

            if (expr is PseudoClassConstUse { Type: PseudoClassConstUse.Types.Class, TargetType: INamedTypeRef typeref })
            {
                // self/parent/static::class, no need to cache for static but dynamic typerefs matter to build value equivalent of the expression as a string
                value = typeref.ClassName.ToString();

                return true;
            }

            if (expr is PseudoConstUse { Type: PseudoConstUse.Types.Dir })
            {
                value = PseudoConstEvaluator.TryGetDirConst(AstUtils.GetContainingSourceUnit(expr), out var str)
                      ? str
                      : null;
                // Returns false when the directory cannot be determined.
                return value is object;
            }

            // we have not found a constant value in this expression
            value = null;
            return false;
        }

        /// <summary>
        /// Gets value of a given expression.
        /// </summary>
        public static object GetValue(this IExpression expr)
        {
            return TryGetValue(expr, out var value) ? value : UnknownValue;
        }

        /// <summary>
        /// Sets values of a given node or removes the value if equal <see cref="UnknownValue"/>.
        /// This is an intended way a <see cref="BinaryEx"/> node can get a value in AST.
        /// </summary>
        public static void SetValue(Expression expr, object value)
        {
            // SetValue on a literal is ignored, because TryGetValue always evaluates literals
            // directly.
            if (expr == null || expr is Literal)
            {
                return; // do not attach to compile-time constants
            }

            if (IsUnknown(value))
            {
                RemoveValue(expr);
            }
            else
            {
                expr.Properties.SetProperty(ValuePropertyKey, value);
            }
        }

        /// <summary>
        /// Removes attached value of a given node.
        /// </summary>
        public static void RemoveValue(Expression expr)
        {
            if (expr != null)
            {
                expr.Properties.RemoveProperty(ValuePropertyKey);
            }
        }

        /// <summary>
        /// Converts the object to a boolean following PHP rules.
        /// </summary>
        public static bool? ObjectToBool(object obj)
        {
            // not knowing results in unknown
            if (IsUnknown(obj))
            {
                return null;
            }

            // object representation:

            if (obj == null) return false;

            // Types are matched exactly, so other numeric types, e.g. short or decimal, give null
            // (unknown).
            var t = obj.GetType();
            if (t == typeof(bool)) return (bool)obj;
            if (t == typeof(int)) return (int)obj != 0;
            if (t == typeof(double)) return (double)obj != 0.0;
            if (t == typeof(long)) return (long)obj != 0;
            if (t == typeof(string)) return StringToBoolean((string)(obj));

            // type cannot be converted, unknown
            return null;
        }

        /// <summary>
        /// PHP string conversion to boolean.
        /// </summary>
        static bool StringToBoolean(string str)
        {
            // PHP rule: only "" and "0" are false; "0.0" and " " are true.
            return str != null && str.Length != 0 && (str.Length != 1 || str[0] != '0');
        }
        #endregion
    }
}
