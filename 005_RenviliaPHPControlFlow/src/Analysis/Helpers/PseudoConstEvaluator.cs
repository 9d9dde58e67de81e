using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System.Diagnostics;
using System.IO;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    /// <summary>
    /// Helper class for evaluating pseudo constant constructs.
    /// </summary>
    internal static class PseudoConstEvaluator
    {
        /// <summary>
        /// Null paths pass through unchanged, so callers can use the result directly even when a
        /// unit has no path.
        /// </summary>
        static string RemoveScheme(string path) => path == null ? null : PathUtils.TrimFileScheme(path);

        /// <summary>
        /// Handle <see cref="PseudoConstUse"/> element.
        /// </summary>
        /// <param name="constant">Target <see cref="PseudoConstUse"/> element.</param>
        /// <param name="typeCtx">Instance of <see cref="TypeRefContext"/> of current source unit.</param>
        /// <param name="routine"></param>
        /// <returns><bool>True</bool> if construct has been handled.</returns>
        public static bool HandlePseudoConstUse(PseudoConstUse constant, TypeRefContext typeCtx, IRoutine routine)
        {
            // Types without a case here fall through and report the construct as not handled.
            switch (constant.Type)
            {
                //Predefined constants
                case PseudoConstUse.Types.Line:
                    return HandleLineConst(constant, typeCtx, routine);
                case PseudoConstUse.Types.File:
                    return HandleFileConst(constant, typeCtx, routine);
                case PseudoConstUse.Types.Class:
                    return HandleClassConst(constant, typeCtx, routine);
                case PseudoConstUse.Types.Trait:
                    return HandleTraitConst(constant, typeCtx, routine);
                case PseudoConstUse.Types.Function:
                    return HandleFunctionConst(constant, typeCtx, routine);
                case PseudoConstUse.Types.Method:
                    return HandleMethodConst(constant, typeCtx, routine);
                case PseudoConstUse.Types.Property:
                    return HandlePropertyConst(constant, typeCtx, routine);
                case PseudoConstUse.Types.Namespace:
                    return HandleNamespaceConst(constant, typeCtx, routine);
                case PseudoConstUse.Types.Dir:
                    return HandleDirConst(constant, typeCtx, routine);
            }

            return false;
        }

        /// <summary>
        /// Handle <see cref="PseudoConstUse"/> element of <see cref="PseudoConstUse.Types.File"/>.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="typeCtx"></param>
        /// <param name="routine"></param>
        /// <returns><bool>True</bool> if construct has been handled.</returns>
        public static bool HandleFileConst(PseudoConstUse x, TypeRefContext typeCtx, IRoutine routine)
        {
            // Without a source unit no value is recorded, but the string type is still assigned
            // and the call counts as handled.
            var unit = routine.SourceUnit;
            if (unit != null)
            {
                ExpressionValue.SetValue(x, RemoveScheme(unit.FilePath));
            }

            x.TypeInfoValue = (ulong)(typeCtx.GetStringTypeMask());
            return true;
        }

        /// <summary>
        /// Gets constant text value or <c>__DIR__</c> expression.
        /// </summary>
        public static bool TryGetDirConst(SourceUnit unit, out string value)
        {
            // Only a null unit fails; a path with no directory part still returns true with
            // whatever GetDirectoryName yields.
            if (unit != null)
            {
                value = Path.GetDirectoryName(RemoveScheme(unit.FilePath));
                return true;
            }

            value = null; return false;
        }

        /// <summary>
        /// Handle <see cref="PseudoConstUse"/> element of <see cref="PseudoConstUse.Types.Dir"/>.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="typeCtx"></param>
        /// <param name="routine"></param>
        /// <returns><bool>True</bool> if construct has been handled.</returns>
        public static bool HandleDirConst(PseudoConstUse x, TypeRefContext typeCtx, IRoutine routine)
        {
            // Only the type is set here; the directory text itself comes from TryGetDirConst.
            x.TypeInfoValue = (ulong)(typeCtx.GetStringTypeMask());
            return true;
        }

        /// <summary>
        /// Handle <see cref="PseudoConstUse"/> element of <see cref="PseudoConstUse.Types.Line"/>.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="typeCtx"></param>
        /// <param name="routine"></param>
        /// <returns><bool>True</bool> if construct has been handled.</returns>
        public static bool HandleLineConst(PseudoConstUse x, TypeRefContext typeCtx, IRoutine routine)
        {
            // Only the type is known at this point; no line value is recorded.
            x.TypeInfoValue = (ulong)(typeCtx.GetIntTypeMask());
            return true;
        }

        /// <summary>
        /// Handle <see cref="PseudoConstUse"/> element of <see cref="PseudoConstUse.Types.Namespace"/>.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="typeCtx"></param>
        /// <param name="routine"></param>
        /// <returns><bool>True</bool> if construct has been handled.</returns>
        public static bool HandleNamespaceConst(PseudoConstUse x, TypeRefContext typeCtx, IRoutine routine)
        {
            var ns = x.LookupContainingElement<NamespaceDecl>();
            // Code outside any namespace, or in a namespace with no qualified name, yields the
            // empty string rather than null.
            var nsValue = ns == null || !ns.QualifiedName.HasValue
                ? string.Empty
                : ns.QualifiedName.QualifiedName.NamespacePhpName;

            ExpressionValue.SetValue(x, nsValue);
            x.TypeInfoValue = (ulong)(typeCtx.GetStringTypeMask());

            return true;
        }

        /// <summary>
        /// Handle <see cref="PseudoConstUse"/> element of <see cref="PseudoConstUse.Types.Function"/>.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="typeCtx"></param>
        /// <param name="routine"></param>
        /// <returns><bool>True</bool> if construct has been handled.</returns>
        public static bool HandleFunctionConst(PseudoConstUse x, TypeRefContext typeCtx, IRoutine routine)
        {
            // The type is set before the routine kind is checked, so even the unhandled branch
            // leaves a string type on the node.
            x.TypeInfoValue = (ulong)(typeCtx.GetStringTypeMask());

            string value;
            if (routine.Element is FunctionDecl f)
            {
                value = f.Name.Name.Value;
            }
            else
            {
                if (routine.Element is MethodDecl m)
                {
                    value = m.Name.Name.Value;
                }
                else
                {
                    // Lambdas are handled without recording a value.
                    if (routine.Element is LambdaFunctionExpr)
                        return true; // return empty string
                    // Any other routine kind is unexpected; in release builds it just reports the
                    // construct as not handled.
                    Debug.Fail("Unknown.");
                    return false;
                }
            }

            ExpressionValue.SetValue(x, value);

            return true;
        }

        /// <summary>
        /// Handle <see cref="PseudoConstUse"/> element of <see cref="PseudoConstUse.Types.Method"/>.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="typeCtx"></param>
        /// <param name="routine"></param>
        /// <returns><bool>True</bool> if construct has been handled.</returns>
        public static bool HandleMethodConst(PseudoConstUse x, TypeRefContext typeCtx, IRoutine routine)
        {
            x.TypeInfoValue = (ulong)(typeCtx.GetStringTypeMask());

            string value;
            // A method with no containing type context falls through to the function and lambda
            // checks below.
            if (RoutineHelpers.IsMethod(routine, out var method) && routine.TypeCtx != null)
            {
                // The value is "Type::method", for example "A::run" for method run in type A.
                value = routine.TypeCtx.QualifiedName + "::" + method.Name.Name.Value;
            }
            else
            {
                if (routine.Element is FunctionDecl f)
                {
                    value = f.Name.Name.Value;
                }
                else
                {
                    if (RoutineHelpers.IsLambda(routine))
                        return true; // return empty string
                    Debug.Fail("Unknown.");
                    return false;
                }
            }

            ExpressionValue.SetValue(x, value);

            return true;
        }

        /// <summary>
        /// Handle <see cref="PseudoConstUse"/> element of <see cref="PseudoConstUse.Types.Property"/>.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="typeCtx"></param>
        /// <param name="routine"></param>
        /// <returns><bool>True</bool> if construct has been handled.</returns>
        public static bool HandlePropertyConst(PseudoConstUse x, TypeRefContext typeCtx, IRoutine routine)
        {
            x.TypeInfoValue = (ulong)(typeCtx.GetStringTypeMask());

            // Only property hooks whose property can be resolved produce a name; anywhere else the
            // construct is reported as not handled.
            if (routine.Element is PropertyHookDecl p && SyntaxFacts.TryGetPropertyDesc(p, out var name, out _))
            {
                ExpressionValue.SetValue(x, name.Name.Value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handle <see cref="PseudoConstUse"/> element of <see cref="PseudoConstUse.Types.Class"/>.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="typeCtx"></param>
        /// <param name="routine"></param>
        /// <returns><bool>True</bool> if construct has been handled.</returns>
        public static bool HandleClassConst(PseudoConstUse x, TypeRefContext typeCtx, IRoutine routine)
        {
            x.TypeInfoValue = (ulong)(typeCtx.GetStringTypeMask());

            if (routine.TypeCtx != null)
            {
                // Inside a trait no value is recorded, yet the call still reports the construct as
                // handled because a type context exists.
                if ((routine.TypeCtx.MemberAttributes & PhpMemberAttributes.Trait) == 0) // __CLASS__ is not valid inside traits
                {
                    var typeName = routine.TypeCtx.QualifiedName.ToString();
                    ExpressionValue.SetValue(x, typeName);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Handle <see cref="PseudoConstUse"/> element of <see cref="PseudoConstUse.Types.Trait"/>.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="typeCtx"></param>
        /// <param name="routine"></param>
        /// <returns><bool>True</bool> if construct has been handled.</returns>
        public static bool HandleTraitConst(PseudoConstUse x, TypeRefContext typeCtx, IRoutine routine)
        {
            x.TypeInfoValue = (ulong)(typeCtx.GetStringTypeMask());

            // Only trait members get a value; inside a class or outside any type this returns
            // false.
            if (routine.TypeCtx != null && (routine.TypeCtx.MemberAttributes & PhpMemberAttributes.Trait) != 0)
            {
                var typeName = routine.TypeCtx.QualifiedName.ToString();
                ExpressionValue.SetValue(x, typeName);
                return true;
            }

            return false;
        }
    }
}
