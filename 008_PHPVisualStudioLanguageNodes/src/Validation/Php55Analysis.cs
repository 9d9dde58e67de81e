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
    class Php55Analysis : Php56Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "5.6";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php55Analysis"/>.
        /// </summary>
        public Php55Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region Helpers

        /// <summary>
        /// Reports unsupported construct if <paramref name="kind"/> is <see cref="AliasKind.Function"/> or <see cref="AliasKind.Const"/> with specified message and span
        /// </summary>
        void ReportAlias(AliasKind kind, Span span)
        {
            // Plain class aliases produce no report, and neither does any kind other than function
            // or constant.
            if (kind == AliasKind.Function)
            {
                // PHP 5.6: use function declarations and use const declarations
                UnsupportedConstruct(span, "function alias", SupportingVersion);
            }
            else if (kind == AliasKind.Const)
            {
                // PHP 5.6: use function declarations and use const declarations
                UnsupportedConstruct(span, "constant alias", SupportingVersion);
            }
        }

        #endregion

        #region AstVisitor

        public override void VisitUseStatement(UseStatement x)
        {
            // The statement's own kind is checked first; group members are then checked one by
            // one, because a member of a group can carry its own alias kind.
            ReportAlias(x.Kind, x.Span);
            foreach (var item in x.Uses)
            {
                // Only grouped items are walked here, since simple items share the kind already
                // checked on the statement.
                if (item is GroupUse guse)
                {
                    foreach (var use in guse.Uses)
                    {
                        ReportAlias(use.Kind, use.Span);
                    }
                }
            }
            // The 5.6 analysis also overrides this visitor and reports the group syntax itself, so
            // a group use can raise both reports.
            base.VisitUseStatement(x);
        }

        public override void VisitFormalParam(FormalParam x)
        {
            // Variadics paramater
            if (x.IsVariadic)
            {
                UnsupportedConstruct(x.Span, "variadic paramter", SupportingVersion);
            }

            base.VisitFormalParam(x);
        }

        public override void VisitActualParam(ActualParam x)
        {
            // Paramater unpacking
            if (x.IsUnpack)
            {
                UnsupportedConstruct(x.Span, "unpack paramter", SupportingVersion);
            }

            base.VisitActualParam(x);
        }

        /// <summary>
        /// Both levels override CheckBinaryEx and chain to base, so the 5.6 analysis still checks
        /// for &lt;=&gt; and ?? after this one.
        /// </summary>
        protected override void CheckBinaryEx(BinaryEx x)
        {
            if (x.Operation == Operations.Pow)
            {
                // Pow
                ReportOperator(x, "**", SupportingVersion);
            }
            base.CheckBinaryEx(x);
        }

        public override void VisitValueAssignEx(ValueAssignEx x)
        {
            // Pow assignment
            if (x.Operation == Operations.AssignPow)
                ReportAssignOperator(x, "**=", SupportingVersion);

            base.VisitValueAssignEx(x);
        }

        /// <summary>
        /// Variable-like uses count as literal here, so a bare constant name in an initializer is
        /// accepted.
        /// </summary>
        private static bool IsLiteral(Expression x) => x is VarLikeConstructUse || x is Literal;

        /// <summary>
        /// Only a single unary plus or minus is allowed. -5 passes, but -(-5) or 1+2 is reported as
        /// a constant expression.
        /// </summary>
        private static bool IsUnaryOpLiteral(Expression x) => x is UnaryEx sx && (sx.Operation == Operations.Minus || sx.Operation == Operations.Plus) && IsLiteral(sx.Expr);

        private static bool IsConstLiteral(Expression x) => IsLiteral(x) || IsUnaryOpLiteral(x);

        /// <summary>
        /// Arrays are not literals under these rules, so an array initializer is reported as well.
        /// </summary>
        private void CheckConstLiteral(ConstantDecl x)
        {
            if (!IsConstLiteral(x.Initializer))
            {
                UnsupportedConstruct(x.Initializer.Span, "constant expression", SupportingVersion);
            }
        }

        /// <summary>
        /// This runs for every constant declaration. The Initializer is dereferenced without a null
        /// test, so it is assumed to be present.
        /// </summary>
        public override void VisitConstantDecl(ConstantDecl x)
        {
            // Constant expression in constants
            // Arrays in constants
            CheckConstLiteral(x);
            base.VisitConstantDecl(x);
        }

        public override void VisitGlobalConstantDecl(GlobalConstantDecl x)
        {
            // Constant expression in constants
            // Arrays in constants
            CheckConstLiteral(x);
            base.VisitGlobalConstantDecl(x);
        }

        #endregion
    }
}
