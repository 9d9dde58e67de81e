using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.ControlFlow.Analysis.Visitors;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    using TypeRef = Renvilia.PHP.Syntax.Ast.TypeRef;

    /// <summary>
    /// Semantic utilities.
    /// </summary>
    public static class SemanticUtils
    {
        /// <summary>
        /// Whether <c>new</c> can create an instance of the type: a class that is not abstract
        /// (interfaces, traits and enums cannot be instantiated).
        /// </summary>
        public static bool IsInstantiable(ITableType type) =>
            type != null && !type.IsAbstract && !type.IsInterface && !type.IsTrait && !type.IsEnum;

        /// <summary>
        /// Whether the type can stand on the right side of <c>instanceof</c>: any type but a trait,
        /// of which no object is an instance.
        /// </summary>
        public static bool CanBeAnInstanceOf(ITableType type) => type != null && !type.IsTrait;

        /// <summary>
        /// Finds an attribute by its simple name.
        /// </summary>
        public static bool HasAttribute(this IReadOnlyList<IAttributeGroup> attributes, string simpleAttributeName, out IAttributeElement attribute)
        {
            if (attributes != null && !string.IsNullOrEmpty(simpleAttributeName))
            {
                for (int i = 0; i < attributes.Count; i++)
                {
                    foreach (var attr in attributes[i].Attributes)
                    {
                        // Only named class references are compared, by the last name segment
                        // alone, so any namespace matches the simple name.
                        if (attr.ClassRef is INamedTypeRef named)
                            if (named.ClassName.Name.Equals(simpleAttributeName))
                            {
                                attribute = attr;
                                return true;
                            }
                    }
                }
            }

            attribute = null;
            return false;
        }

        public static bool HasAttribute(this IReadOnlyList<IAttributeGroup> attributes, QualifiedName fqn, out IAttributeElement attribute)
        {
            if (attributes != null)
            {
                for (int i = 0; i < attributes.Count; i++)
                {
                    foreach (var attr in attributes[i].Attributes)
                    {
                        if (attr.ClassRef is INamedTypeRef named)
                            if (named.ClassName.Equals(fqn))
                            {
                                attribute = attr;
                                return true;
                            }
                    }
                }
            }

            attribute = null;
            return false;
        }

        /// <summary>
        /// Determines whether the element is maring as deprecated, either by the PHP Attribute or by phpdoc.
        /// </summary>
        public static bool IsDeprecated(this IAstNode element, out string reason)
        {
            if (element == null)
            {
                reason = null;
                return false;
            }

            // [\Deprecated]
            if (AstExtensions.GetAttributes(element).HasAttribute("Deprecated", out var attr))
            {
                // The reason is taken from the first positional argument or the named argument
                // "reason"; any non-string or unknown value leaves it null.
                var reasonExpr = SyntaxFacts.GetParamExpr(attr.CallSignature.Parameters, 0, "reason");
                reason = ExpressionValue.TryGetValue(reasonExpr, out var value) ? (value as string) : null;
                return true;
            }

            // @deprecated
            var deprecatedTag = element.GetPHPDoc()?.GetElementOfType<DeprecatedTag>();
            if (deprecatedTag != null)
            {
                // For the phpdoc tag the reported reason is the tag's version text.
                reason = deprecatedTag.Version;
                return true;
            }

            reason = null;
            return false;
        }

        /// <summary>
        /// Checks whether specified return type is <c>never</c>.
        /// </summary>
        public static bool NeverReturns(this TypeRef returnType) => returnType is PrimitiveTypeRef pt && pt.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.Never;

        /// <summary>
        /// Checks <see cref="ReservedTypeRef"/>.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="comparer">Reserved name.</param>
        /// <param name="lookupOriginalType">If <c>true</c> <see cref="TranslatedTypeRef"/> and <see cref="NullableTypeRef"/> is examined.</param>
        /// <param name="isNullable">If <c>true</c> reserved type is nullable.</param>
        public static bool IsReservedType(this TypeRef type, ReservedTypeRef.ReservedType comparer, bool lookupOriginalType, out bool isNullable)
        {
            isNullable = false;
            // Nullable and, when requested, translated wrappers are peeled off until a reserved
            // type or some other type is reached.
            while (true)
            {
                if (type is ReservedTypeRef special)
                {
                    // The first reserved type met decides the result; isNullable stays true if a
                    // nullable wrapper was passed on the way.
                    return special.Type == comparer;
                }
                else
                {
                    var nt = type as NullableTypeRef;
                    if (nt != null)
                    {
                        isNullable = true;
                        type = nt.TargetType;
                    }
                    else
                    {
                        if (lookupOriginalType && type is TranslatedTypeRef tt)
                        {
                            type = tt.OriginalType;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the type is <c>null</c>, <c>false</c> or <c>true</c> (pseudo types allowed in unions only).
        /// </summary>
        public static bool IsNullPseudoType(this TypeRef t) => t is PrimitiveTypeRef pt && pt.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.@null;

        public static bool IsFalsePseudoType(this TypeRef t) => t is PrimitiveTypeRef pt && pt.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.@false;

        public static bool IsTruePseudoType(this TypeRef t) => t is PrimitiveTypeRef pt && pt.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.@true;

        /// <summary>
        /// Span of the property name without the leading <c>$</c> (<c>A::$x</c> is written with it, <c>$a-&gt;x</c> without).
        /// </summary>
        public static Text.Span PropertyNameSpan(this VariableNameRef name)
        {
            var length = name.Name.Value?.Length ?? 0;
            return name.Span.IsValid && name.Span.Length == length + 1
                ? new Text.Span(name.Span.Start + 1, length)
                : name.Span;
        }

        /// <summary>
        /// Whether the method is declared <c>static</c>.
        /// </summary>
        public static bool IsStatic(this MethodDecl method) => method.Modifiers.IsStatic();

        /// <summary>
        /// Determines whether specified type is <c>static</c>.
        /// </summary>
        public static bool IsStatic(this TypeRef returnType) => returnType.IsReservedType(ReservedTypeRef.ReservedType.Static, lookupOriginalType: true, out _);

        /// <summary>
        /// Determines whether specified type is <c>self</c>.
        /// </summary>
        public static bool IsSelf(this TypeRef returnType) => returnType.IsReservedType(ReservedTypeRef.ReservedType.Self, lookupOriginalType: true, out _);

        /// <summary>
        /// Determines whether the type is a <see cref="PrimitiveTypeRef"/> , and returns it via the <paramref name="pt"/> parameter.
        /// </summary>
        public static bool IsPrimitiveType(this TypeRef type, out PrimitiveTypeRef pt) => (pt = type as PrimitiveTypeRef) != null;

        #region project semantic

        /// <summary>
        /// Determines whether the runtime is PHP and current runtime version is equal or higher than the provided one.
        /// </summary>
        /// <returns><c>null</c> if cannot be evaluated.</returns>
        public static bool? IsPhpVersionOrHigher(this PhpEnvironmentId id, int major, int minor)
        {
            var version = id.RuntimeVersion;
            // A missing version or a major version of 0 counts as unknown, so the result is null.
            if (version != null && version.Major != 0)
            {
                if (id.IsPhp)
                {
                    // Only major and minor are given, so 8.0 compared with runtime 8.0.5 still
                    // counts as equal or higher.
                    return Math.Sign(version.CompareTo(new Version(major, minor))) >= 0;
                }
            }

            return null;
        }

        /// <summary>
        /// Determines whether the runtime is PHP and current runtime version is equal or higher than the provided one.
        /// </summary>
        /// <returns><c>null</c> if cannot be evaluated.</returns>
        public static bool? IsPhpVersionOrHigher(this IPhpEnvironment env, int major, int minor)
        {
            return env == null ? null : env.Id.IsPhpVersionOrHigher(major, minor);
        }

        /// <summary>
        /// Determines whether the runtime is PHP and current runtime version is equal or higher than the provided one.
        /// </summary>
        /// <returns><c>null</c> if cannot be evaluated.</returns>
        public static bool? IsPhpVersionOrHigher(this IProject project, int major, int minor)
        {
            // A null project gives null; a null environment gives null through the environment
            // overload.
            return project?.Environment.IsPhpVersionOrHigher(major, minor);
        }

        #endregion

        #region phpdoc

        /// <summary>
        /// Determines whether element has <c>@return never</c> or throws exception.
        /// </summary>
        public static bool NeverReturns(this IDocBlock phpdoc)
        {
            if (phpdoc != null)
            {
                bool hasReturnTag = false;
                bool hasExceptionTag = false;

                foreach (var e in phpdoc)
                {
                    if (e is ReturnTag r)
                    {
                        hasReturnTag = true;
                        // Both the shared never type name and "never-return" count as never
                        // returning.
                        if (r.TypeName == ControlFlow.TypeRef.Helpers.PHPDoc.NeverTypeName || r.TypeName == "never-return")
                        {
                            return true;
                        }
                    }
                    else if (e is ExceptionTag)
                    {
                        hasExceptionTag = true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Determines whether element has <c>NoReturn</c> attribute.
        /// </summary>
        public static bool NeverReturns(this IReadOnlyList<IAttributeGroup> attributes)
        {
            // The attribute counts only when it is used with no arguments.
            return attributes.HasAttribute("NoReturn", out var attr) && attr.CallSignature.IsEmpty;
        }

        /// <summary>Determines if a returnType or phpdoc notates no returns</summary>
        public static bool NeverReturns(TypeRef returnType, IDocBlock phpdoc)
        {
            // A declared return type takes precedence; phpdoc is consulted only when there is no
            // return type.
            if (returnType == null)
                return NeverReturns(phpdoc);
            else
                return NeverReturns(returnType);
        }

        /// <summary>
        /// Determines whether element return method has returns only of keyword <c>static</c>.
        /// </summary>
        public static bool ReturnsStatic(IEnumerable<JumpStmt> returnStmts)
        {
            bool canReturnStatic = false;

            // Non-return jumps such as break or continue are skipped.
            foreach (var ret in returnStmts)
            {
                // returns_static tag allows "return $this;" or "return new static();"
                if (ret.Type == JumpStmt.Types.Return)
                {
                    canReturnStatic = true;

                    // A bare "return;" makes the whole method not returns_static.
                    if (ret.Expression == null)
                    {
                        return false;
                    }
                    // Each return must be "new static(...)" or "$this"; any other expression gives
                    // false.
                    if (!(ret.Expression is NewEx { ClassNameRef: { } classNameRef } && classNameRef.IsStatic()))
                    {
                        if (!AstUtils.IsThisVariable(ret.Expression))
                            return false;
                    }
                }
            }

            //returns a value suitable for the returns_static tag or no instance creation/return exists at all
            return canReturnStatic;
        }

        #endregion

        #region Params

        /// <summary>
        /// Determines the number of parameters declared.
        /// </summary>
        /// <param name="signature">Method signature.</param>
        /// <returns>
        /// The number of parameters, which equals to the last non-null parameter of the signature.
        /// In case we have an exhaustive signature of difference length (due to optional parameters).
        /// </returns>
        public static int GetParamsCount(this Signature signature)
        {
            return GetParamsCount(signature.FormalParams);
        }

        /// <summary>
        /// Determines the number of parameters declared.
        /// </summary>
        /// <param name="ps">An array of actual parameters.</param>
        /// <returns>
        /// The number of parameters, which equals to the last non-null parameter of the signature.
        /// In case we have an exhaustive signature of difference length (due to optional parameters).
        /// </returns>
        public static int GetParamsCount(this FormalParam[] ps)
        {
            if (ps != null)
            {
                // Scans from the end so trailing null slots are not counted; [p, null, q, null]
                // gives 3.
                for (int i = ps.Length; i > 0; i--)
                {
                    if (ps[i - 1] != null) return i;
                }
            }

            return 0;
        }

        public static int GetRealParamsCount(this FormalParam[] ps)
        {
            if (ps != null)
            {
                for (int i = ps.Length; i > 0; i--)
                {
                    // Like GetParamsCount, but slots whose parameter name is empty are also
                    // skipped.
                    if (ps[i - 1] != null && !string.IsNullOrEmpty(ps[i - 1].Name.Name.Value)) return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Gets ordinal number and corresponding <see cref="ActualParam"/> of the expression.
        /// </summary>
        /// <returns>The index of the parameter or <c>-1</c> if not found.</returns>
        public static int GetParamByExpression(this CallSignature call, IExpression arg, out ActualParam p)
        {
            var ps = call.Parameters;
            for (int i = 0; i < ps.Length; i++)
            {
                // The argument is matched by reference identity, not by structural equality.
                if (ReferenceEquals(ps[i].Expression, arg))
                {
                    p = ps[i]; return i;
                }
            }

            p = default;
            return -1;
        }

        /// <summary>
        /// Determines the number of parameters declared.
        /// </summary>
        /// <param name="ps">An array of actual parameters.</param>
        /// <returns>
        /// The number of parameters, which equals to the last non-null parameter of the signature.
        /// In case we have an exhaustive signature of difference length (due to optional parameters).
        /// </returns>
        public static int GetParamsCount(this ActualParam[] ps)
        {
            if (ps != null)
            {
                for (int i = ps.Length; i > 0; i--)
                {
                    // Trailing arguments that do not exist are ignored, so the result is one past
                    // the last existing argument.
                    if (ps[i - 1].Exists) return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Determines the number of required parameters.
        /// </summary>
        public static int GetRequiredParamsCount(this Signature signature)
        {
            return GetRequiredParamsCount(signature.FormalParams);
        }

        /// <summary>
        /// Determines the number of required parameters.
        /// </summary>
        public static int GetRequiredParamsCount(this FormalParam[] ps)
        {
            int i = 0;
            if (ps != null)
            {
                for (; i < ps.Length; i++)
                {
                    var p = ps[i];
                    // Counting stops at the first null, defaulted or variadic parameter; ($a, $b =
                    // 1, $c) gives 1.
                    if (p == null || p.InitValue != null || p.IsVariadic)
                        break;
                }
            }

            return i;
        }

        #endregion

        /// <summary>
		/// Determines whether function can be overriden,
		/// i.e. if it is not static or final or private.
		/// </summary>
        public static bool CanBeOverriden(this ITableFunction fn)
        {
            // Non-member functions never count as overridable.
            return fn is ITableTypeMember member
                && (member.MemberAttributes & (PhpMemberAttributes.Static
                | PhpMemberAttributes.Final
                | PhpMemberAttributes.Private)) == 0;
        }

        /// <summary>
        /// If a given <paramref name="statement"/> can be evaluated, i.e. should be yielded as reachable by the <paramref name="cfg"/>.
        /// </summary>
        /// <param name="cfg"></param>
        /// <param name="statement"></param>
        public static bool IsReachable(this ControlFlowGraph cfg, IStatement statement)
        {
            if (cfg == null)
            {
                throw new ArgumentNullException(nameof(cfg));
            }

            // Unreachable blocks are collected on every call, so repeated queries repeat the whole
            // traversal.
            UnreachableBlockVisitor.State state = UnreachableBlockVisitor.CollectUnreachableBlocks(cfg);
            foreach (Block block in state.UnreachableBlocks)
            {
                // The cast throws when the statement is not a Statement instance.
                if (block.Statements.Contains((Statement)statement))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Determines whether a parenthesis element is unnecessary and may be removed.
        /// </summary>
        public static bool IsUnnecessary(this EncapsedExpression.ParenthesisExpression expr, PHP.Nodes.Environments.PhpEnvironmentId environment)
        {
            bool IsArrowFunctionCallable()
            {
                // A "new" with a real argument list that is not a first-class callable conversion;
                // only then may the parentheses before member access go.
                return expr.Expression is NewEx { CallSignature.IsCallableConvert: false, CallSignature.Span.IsValid: true };
            }

            bool IsDynamicCall(IndirectFcnCall indirectFcnCall)
            {
                // ($foo)();
                // ($foo->bar)();
                if (indirectFcnCall.NameExpr == expr)
                {
                    // Parentheses around a member access or a lambda that is being called cannot
                    // be removed.
                    if (expr.Expression is DirectVarUse { IsMemberOf: { } })
                    {
                        return false;
                    }
                    if (expr.Expression is ILambdaExpression)
                    {
                        return false;
                    }
                }

                return true;
            }

            var destEle = expr.ContainingElement;
            switch (destEle)
            {
                case VarLikeConstructUse varLikeConstructUse when varLikeConstructUse.IsMemberOf == expr:
                    // Dropping parentheses around "new" before member access is only suggested for
                    // PHP 8.4 or higher.
                    return IsArrowFunctionCallable() && IsPhpVersionOrHigher(environment, 8, 4) == true;

                case IndirectFcnCall indirectFcnCall when !IsDynamicCall(indirectFcnCall):
                    return false;

                // (exit)(0);
                case ExitEx exitEx:
                    return false;

                // ($a)
                // (A::$a)
                // (123)
                // (isset($a))
                // (T_STRING)
                case var _ when expr.Expression is DirectVarUse || expr.Expression is DirectStFldUse || expr.Expression is Literal || expr.Expression is IssetEx:
                    return true;

                // (($a))
                // f(($a))
                // print (($a))
                // include ($a)';
                // return ($a);
                // if (($a)) {}
                // (T_ENCAPSED_AND_WHITESPACE) (T_ENCAPSED_AND_WHITESPACE | variable | "{"  | expr | StringVarname) ...
                case var _ when destEle is EncapsedExpression ||
                                destEle is FunctionCall ||
                                destEle is IncludingEx ||
                                destEle is EchoStmt ||
                                destEle is JumpStmt ||
                                destEle is IfStmt ||
                                expr.Expression is EncapsedExpression.StringEncapsedExpression:
                    return true;
            }

            // When neither the container nor the inner expression is a known operator, the
            // parentheses are kept.
            var destOp = OperationPrecedence(destEle, environment);
            if (destOp.HasValue)
            {
                var srcOp = OperationPrecedence(expr.Expression, environment);
                if (srcOp.HasValue)
                {
                    // (n > 0) && (m > 0) 
                    // (a) + (b)
                    // but not $a - ($b + $c), which differs from $a - $b + $c
                    if (srcOp.ReduceIfSame && destOp.ReduceIfSame && !(destEle is BinaryEx { Token: Tokens.T_MINUS } minus && minus.RightExpr == expr))
                        return srcOp.Priority >= destOp.Priority;
                    else
                        return srcOp.Priority > destOp.Priority;
                }
            }

            return false;

            // Gets reasonable operation precedence (grouping by priority, comparison, bitwise, logical, and arithmetic operators)
            OperationPrecedenceInfo OperationPrecedence(ILangElement t, PhpEnvironmentId id)
            {

                // Higher numbers bind tighter; a default value has priority 0 and HasValue false.
                if (t is IAssignmentEx)
                {
                    return new OperationPrecedenceInfo(priority: 40);
                }
                else if (t is BinaryEx be)
                {
                    switch (be.Token)
                    {
                        case Tokens.T_PERCENT:
                        case Tokens.T_MUL:
                        case Tokens.T_SLASH:
                            return new OperationPrecedenceInfo(100);
                        case Tokens.T_PLUS:
                        case Tokens.T_MINUS:
                            return new OperationPrecedenceInfo(90, reduceIfSame: true);
                        case Tokens.T_DOT:
                            // Concatenation ranks below + and - from PHP 8 on; when the version is
                            // unknown it uses the newer rank.
                            var isDz = id.IsPhpVersionOrHigher(8, 0);
                            return new OperationPrecedenceInfo(isDz == false ? 90 : 85);
                        case Tokens.T_LT:
                        case Tokens.T_GT:
                        case Tokens.T_IS_GREATER_OR_EQUAL:
                        case Tokens.T_IS_SMALLER_OR_EQUAL:
                            return new OperationPrecedenceInfo(80);
                        case Tokens.T_IS_NOT_EQUAL:
                        case Tokens.T_IS_EQUAL:
                            return new OperationPrecedenceInfo(70);
                        case Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG:
                        case Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG:
                            return new OperationPrecedenceInfo(67, reduceIfSame: true);
                        case Tokens.T_CARET:
                            return new OperationPrecedenceInfo(66, reduceIfSame: true);
                        case Tokens.T_PIPE:
                            return new OperationPrecedenceInfo(65, reduceIfSame: true);
                        case Tokens.T_BOOLEAN_AND:
                            return new OperationPrecedenceInfo(60, reduceIfSame: true);
                        case Tokens.T_BOOLEAN_OR:
                            return new OperationPrecedenceInfo(50, reduceIfSame: true);
                        case Tokens.T_LOGICAL_OR:
                        case Tokens.T_LOGICAL_XOR:
                        case Tokens.T_LOGICAL_AND:
                            return new OperationPrecedenceInfo(30);
                    }
                }

                return default;
            }
        }

        /// <summary>
        /// Returns info about the operation precedence of a Tokens operation.
        /// </summary>
        private readonly struct OperationPrecedenceInfo
        {
            /// <summary>
            /// The priority of the operation.
            /// </summary>
            public readonly int Priority;

            /// <summary>
            /// Whether the operation is right associative. I.e ($a || $b || $c) != (($a || $b) || $c).
            /// </summary>
            public readonly bool RightAssoc;

            /// <summary>
            /// Whether a parenthesized expression of the same priority can be removed. I.e ($a - $b) - $c = $a - $b - $c, but ($a / $b) * $c != $a / $b * $c.
            /// </summary>
            public readonly bool ReduceIfSame;

            /// <summary>
            /// Is the operation a valid operation.
            /// </summary>
            public bool HasValue => Priority > 0;

            public OperationPrecedenceInfo(int priority, bool rightAssoc = false, bool reduceIfSame = false)
            {
                Priority = priority;
                RightAssoc = rightAssoc;
                ReduceIfSame = reduceIfSame;
            }
        }
    }
}
