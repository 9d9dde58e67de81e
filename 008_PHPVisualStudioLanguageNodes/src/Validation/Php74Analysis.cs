using System;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    /// <summary>
    /// Reports unsupported constructs by configured Core language version based on environment configuration file.
    /// Check for supported constructs usage by configured version and report a warning if violated and the construct is not supported.
    /// </summary>
    class Php74Analysis : Php80Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "8.0";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php74Analysis"/>.
        /// </summary>
        public Php74Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region Unsupported intrinsics

        /// <inheritdoc />
        protected override void CheckItemUseWithCurlyBraces(ItemUse x)
        {
            // unsupported since 7.4 
        }

        #endregion

        #region AstVisitor

        /// <summary>
        /// IsMemberOf is read without a null test, so a null-safe use is assumed to always have a
        /// target. The three-character span starts right after it, covering "?-&gt;".
        /// </summary>
        public override void VisitVarLikeConstructUse(VarLikeConstructUse x)
        {
            if (x.IsNullSafeObjectOperation)
            {
                UnsupportedConstruct(new Span(x.IsMemberOf.Span.End, 3), "null-safe object operator ?->", SupportingVersion);
            }
            base.VisitVarLikeConstructUse(x);
        }

        /// <inheritdoc />
        public override void VisitMatchEx(MatchEx x)
        {
            // Only the "match" keyword is marked, which assumes the node's span starts at that
            // keyword.
            UnsupportedConstruct(new Span(x.Span.Start, "match".Length), "match expression", SupportingVersion);

            base.VisitMatchEx(x);
        }

        public override void VisitCatchItem(CatchItem x)
        {
            // non-capturing catches unsupported since 7.4
            if (x.Variable == null)
            {
                UnsupportedConstruct(x.TargetType.Span, "non-capturing catch", SupportingVersion);
            }
            base.VisitCatchItem(x);
        }

        /// <summary>
        /// This is reported at Info severity, not as a warning. Base is not called, so the elements
        /// inside the group are not visited.
        /// </summary>
        public override void VisitAttributeGroup(AttributeGroup x)
        {
            UnsupportedConstruct(x.Span, "attribute", SupportingVersion)
                .WithSeverity(ErrorSeverity.Info);
        }

        public override void VisitAttribute(AttributeElement x)
        {
            // Unsupported construct in group
        }

        /// <summary>
        /// A name with an empty span is ignored and not treated as a named argument.
        /// </summary>
        public override void VisitActualParam(ActualParam x)
        {
            // Named arguments.
            if (x.Name is VariableNameRef name && name.Span.Length != 0)
            {
                UnsupportedConstruct(name.Span, "named argument", SupportingVersion);
            }
            base.VisitActualParam(x);
        }

        /// <summary>
        /// This runs before base, so union types get this message even though the type reference
        /// visitor also sees them.
        /// </summary>
        public override void VisitFormalParam(FormalParam x)
        {
            // Union types are also resolved inside VisitTypeRef, but we want a different error message
            if (x.TypeHint is MultipleTypeRef)
            {
                UnsupportedConstruct(x.TypeHint.Span, "union types", SupportingVersion);
            }
            base.VisitFormalParam(x);
        }

        public override void VisitClassConstUse(ClassConstUse x)
        {
            base.VisitClassConstUse(x);
        }

        /// <summary>
        /// The target must be an indirect type, as in $obj::class; a named class with ::class is
        /// not reported.
        /// </summary>
        public override void VisitPseudoClassConstUse(PseudoClassConstUse x)
        {
            // expr::class is supported only for object expressions, not string expressions
            if (x.TargetType is IndirectTypeRef && x.Type == PseudoClassConstUse.Types.Class)
            {
                UnsupportedConstruct(x.Span, "::class on objects", SupportingVersion);
            }
            base.VisitPseudoClassConstUse(x);
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            if (x.ReturnType is ReservedTypeRef tref && tref.Type == ReservedTypeRef.ReservedType.Static)
            {
                UnsupportedConstruct(tref.Span, "'static'", SupportingVersion);
            }
            base.VisitMethodDecl(x);
        }

        /// <inheritdoc />
        protected override void CheckSignature(Signature signature)
        {
            // When the trailing null is the only entry, as in f(,), the span starts just after the
            // opening parenthesis.
            if (signature.FormalParams.Length != 0 && signature.FormalParams[signature.FormalParams.Length - 1] == null)
            {
                // The parameter list is terminated with a comma token and a null item
                var lastParam = signature.FormalParams.LastOrDefault(p => p != null);
                var start = lastParam != null ? lastParam.Span.End : signature.Span.Start + 1;
                // The end is one less than the signature end, so the closing parenthesis is left
                // unmarked.
                var span = Span.FromBounds(start, signature.Span.End - 1); // Don't highlight the ')'
                UnsupportedConstruct(span, "trailing comma in parameter lists", SupportingVersion);
            }

            // Null entries from a trailing comma are skipped before IsConstructorProperty is read.
            foreach (var param in signature.FormalParams)
            {
                if (param != null && param.IsConstructorProperty)
                {
                    UnsupportedConstruct(param.Span, "constructor property promotion", SupportingVersion);
                }
            }

            base.CheckSignature(signature);
        }

        /// <summary>
        /// Only a throw that is the direct child of an expression statement is the plain statement
        /// form; a throw anywhere else is an expression.
        /// </summary>
        public override void VisitThrowEx(ThrowEx x)
        {
            // Support for `match` means throw expression is not directly parsed as ExpressionStatement
            if (!(x.ContainingElement is ExpressionStmt))
            {
                UnsupportedConstruct(x.Span, "throw expression", SupportingVersion);
            }
            base.VisitThrowEx(x);
        }

        #endregion
    }
}
