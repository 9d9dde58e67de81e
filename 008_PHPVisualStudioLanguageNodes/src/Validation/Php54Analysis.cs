using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    /// <summary>
    /// Reports unsupported constructs by configured Core language version based on environment configuration file.
    /// Check for supported constructs usage by configured version and report a warning if violated and the construct is not supported.
    /// </summary>
    class Php54Analysis : Php55Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "5.5";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php54Analysis"/>.
        /// </summary>
        public Php54Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region AstVisitor

        /// <summary>
        /// Reported when the target is 5.4 or older, because this class sits below the 5.5 analysis
        /// in the chain and every override calls base, so checks for later versions still run.
        /// </summary>
        public override void VisitYieldEx(YieldEx x)
        {
            // PHP 5.5: Generators
            UnsupportedConstruct(x.Span, "yield", SupportingVersion);
            // Calling base keeps the newer-version checks and the walk into child nodes, so a
            // nested construct is reported by each level that knows it.
            base.VisitYieldEx(x);
        }

        public override void VisitFinallyItem(FinallyItem x)
        {
            // PHP 5.5: try-finally
            UnsupportedConstruct(x.Span, "finally", SupportingVersion);
            base.VisitFinallyItem(x);
        }

        public override void VisitForeachStmt(ForeachStmt x)
        {
            // List construct inside foreach construct
            if (x.ValueVariable.List != null)
            {
                // The value side is checked before the key side, so the same foreach can get two
                // reports.
                UnsupportedConstruct(x.ValueVariable.Span, "list in foreach", SupportingVersion);
            }
            if (x.KeyVariable?.List != null)
            {
                // The key variable is optional, which is why this test uses the null-conditional
                // operator.
                UnsupportedConstruct(x.KeyVariable.Span, "list in foreach", SupportingVersion);
            }
            base.VisitForeachStmt(x);
        }

        /// <summary>
        /// Covers constructs such as "abc"[0] or [1,2][0], where the indexed expression is an
        /// indirect variable use wrapping a literal.
        /// </summary>
        public override void VisitItemUse(ItemUse x)
        {
            // String literal dereferencing and array dereferencing
            if (x.Array is IndirectVarUse iuse)
            {
                // A string literal and an array literal exclude each other, so at most one report
                // is made per item use.
                if (iuse.VarNameEx is StringLiteral)
                    UnsupportedConstruct(iuse.VarNameEx.Span, "string literal dereferencing", SupportingVersion);
                else if (iuse.VarNameEx is ArrayEx)
                    UnsupportedConstruct(iuse.VarNameEx.Span, "array dereferencing", SupportingVersion);
            }
            base.VisitItemUse(x);
        }

        #endregion
    }
}
