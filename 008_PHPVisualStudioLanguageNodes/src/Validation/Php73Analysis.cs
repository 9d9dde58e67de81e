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
    class Php73Analysis : Php74Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "7.4";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php73Analysis"/>.
        /// </summary>
        public Php73Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region AstVisitor

        /// <summary>
        /// Only the "fn" form is reported. Closures built with "function" share this node and are
        /// left alone.
        /// </summary>
        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            if (x.Operation == Operations.ArrowFunction)
            {
                UnsupportedConstruct(x.HeadingSpan, "arrow function", SupportingVersion);
            }
            base.VisitLambdaFunctionExpr(x);
        }

        public override void VisitArrayItem(ArrayItem item)
        {
            // In a list construct a spread item can have no value, so the null test prevents a
            // dereference.
            if (item.IsSpreadItem && item.Value != null)    // Value can be null only in a list construct
            {
                UnsupportedConstruct(item.Value.Span, "spread array", SupportingVersion);
            }
            base.VisitArrayItem(item);
        }

        public override void VisitValueAssignEx(ValueAssignEx x)
        {
            if (x.Operation == Operations.AssignCoalesce)
                ReportAssignOperator(x, "??=", SupportingVersion);

            base.VisitValueAssignEx(x);
        }

        public override void VisitFieldDeclList(FieldDeclList x)
        {
            if (x.Type != null)
            {
                UnsupportedConstruct(x.Type.Span, "typed properties", SupportingVersion);
            }
            base.VisitFieldDeclList(x);
        }

        /// <summary>
        /// Only the UnderscoreInNumber bit is tested, so other flags on the literal do not matter.
        /// </summary>
        void CheckUnderscoreInNumber(Literal x, NumberLiteralFlags flags)
        {
            if ((flags & NumberLiteralFlags.UnderscoreInNumber) == NumberLiteralFlags.UnderscoreInNumber)
            {
                UnsupportedConstruct(x.Span, "underscores in numeric values", SupportingVersion);
            }
        }

        public override void VisitLongIntLiteral(LongIntLiteral x)
        {
            CheckUnderscoreInNumber(x, x.Flags);
            base.VisitLongIntLiteral(x);
        }

        public override void VisitDoubleLiteral(DoubleLiteral x)
        {
            CheckUnderscoreInNumber(x, x.Flags);
            base.VisitDoubleLiteral(x);
        }

        #endregion
    }
}
