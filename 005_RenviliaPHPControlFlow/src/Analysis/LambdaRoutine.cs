/*
 * Wraps a closure or arrow-function expression as a routine nested in an enclosing routine. Its
 * body is analyzed with the outer routine's type declaration and naming context, plus an optional
 * new scope. The constructor builds the statement body once. A block-bodied lambda reuses its
 * statements, while an arrow function's single expression is turned into one synthetic statement.
 * Self and parent are resolved from the enclosing routine's type declaration, and template
 * arguments from the lambda element itself.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Nodes.TypeRef;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    internal sealed class LambdaRoutine : ILambdaRoutine, ITypeContext
    {
        /// <summary>
        /// Lambda node.
        /// </summary>
        public LambdaFunctionExpr Code { get; set; }

        /// <summary>
        /// Optional.
        /// </summary>
        public IRoutine RoutineCtx { get; }

        /// <summary>
        /// When the lambda has no use clause, a shared empty list is returned rather than null.
        /// </summary>
        public IList<FormalParam> UseParams => Code.UseParams ?? EmptyArray<FormalParam>.Instance;

        /// <summary>
        /// Gets value indicating whether the routine is an arrow function.
        /// </summary>
        public bool IsArrowFunction => Element is ArrowFunctionExpr;

        /// <param name="code">Source code.</param>
        /// <param name="routineCtx">Context of called routine where the lambda was declared.</param>
        /// <param name="newScopeFQN">If the routine has a scope.</param>
        public LambdaRoutine(LambdaFunctionExpr code, IRoutine routineCtx, QualifiedName ?newScopeFQN = default)
        {
            Code = code;
            RoutineCtx = routineCtx;
            NewScope = newScopeFQN;

            Statement[] body;
            // An arrow function has no statement block, so a one-statement body is synthesized.
            // Its ContainingElement is set to the lambda so that walks up from the synthetic
            // statement reach the lambda.
            if (code.Operation == Operations.ArrowFunc)
            {
                Statement stmt;
                // A thrown expression is wrapped as an expression statement so the body ends by
                // throwing. Any other expression becomes a return, e.g. `fn($x) => $x * 2` becomes
                // `return $x * 2;`.
                if (code.Expression is ThrowEx throwEx)
                {
                    stmt = new ExpressionStmt(throwEx.Span, throwEx) { ContainingElement = code };
                }
                else
                {
                    stmt = new JumpStmt(code.Expression.Span, JumpStmt.Types.Return, code.Expression) { ContainingElement = code };
                }

                body = new Statement[] { stmt };
            }
            else
            {
                body = code.Body.Statements;
            }

            // Body is computed only here, so assigning a new Code later through its setter leaves
            // Body unchanged.
            Body = body;
        }

        public LangElement Element => Code;

        /// <summary>
        /// The type context comes from the enclosing routine, so a closure inside a method sees
        /// that method's class.
        /// </summary>
        public TypeDecl ?TypeCtx => RoutineCtx.TypeCtx;

        public QualifiedName ?NewScope { get; internal set; }

        public Syntax.Ast.Signature Signature => Code.Signature;

        public Statement[] Body { get; }

        /// <summary>
        /// Arrow functions have no Body node, so the span falls back to the expression's span.
        /// </summary>
        public Text.Span BodySpan => Code.Body != null ? Code.Body.Span : Code.Expression.Span;

        public Syntax.Ast.TypeRef ?ReturnType => Code.ReturnType;

        /// <summary>
        /// Every lambda gets the same lambda name, and lambdas are told apart only by their heading
        /// span.
        /// </summary>
        public QualifiedNameRef Name => new QualifiedNameRef(Code.HeadingSpan, QualifiedName.Lambda);

        public Syntax.NamingContext NamingCtx => RoutineCtx.NamingCtx;

        public SourceUnit SourceUnit => Code.ContainingSourceUnit;

        #region ITypeContext

        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx)
        {
            // Self is the enclosing class. Inside a trait, or with no enclosing type, it is any
            // type.
            if (RoutineCtx.TypeCtx is { } tdecl && !tdecl.MemberAttributes.IsTrait())
            {
                return ctx.GetTypeMask(tdecl.QualifiedName, this);
            }

            return TypeRefMask.AnyType;
        }

        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx)
        {
            // Parent is the enclosing type's declared base class, otherwise any type.
            if (RoutineCtx.TypeCtx is { } tdecl && tdecl.BaseClass != null)
            {
                return ctx.GetTypeMask(tdecl.BaseClass.ClassName, this);
            }

            return TypeRefMask.AnyType;
        }

        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext ?binding, out TypeRefMask tmask)
        {
            if (TypeRef.Helpers.TemplateTypeHelpers.TryGetTemplateVar(Element, name, out var type))
            {
                TypeAliasRef alias = TypeAliasRef.Create(type.Tag, NamingCtx, this);
                tmask = alias.IsImportedType
                    ? ctx.GetImportedTypeMask(SourceUnit.PropertyCollection.GetProperty<PHP.Nodes.Project.IProject>()?.Tables, alias, null)
                    : ctx.GetTypeMask(alias, null);
                return true;
            }

            tmask = default;
            return false;
        }

        #endregion
    }
}
