using System;
using System.Linq;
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
    class Php56Analysis : Php70Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "7.0";

        /// <summary>Error: 'return type'.</summary>
        const string _returnType = "return type";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php56Analysis"/>.
        /// </summary>
        public Php56Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region AstVisitor

        /// <summary>
        /// One report covers the whole statement, however many groups it holds.
        /// </summary>
        public override void VisitUseStatement(UseStatement x)
        {
            // PHP 7.0: Group Use Declarations
            if (x.Uses.Any(alias => alias is GroupUse))
            {
                // The whole statement span is marked, not just the braces of each group.
                UnsupportedConstruct(x.Span, "group use declaration", SupportingVersion);
            }
            base.VisitUseStatement(x);
        }

        protected override void CheckBinaryEx(BinaryEx x)
        {
            if (x.Operation == Operations.Spaceship)
            {
                // Spaceship operator (combined comparison)
                ReportOperator(x, "<=>", SupportingVersion);
            }
            else if (x.Operation == Operations.Coalesce)
            {
                // Null Coalesce Operator
                ReportOperator(x, "??", SupportingVersion);
            }
            base.CheckBinaryEx(x);
        }

        public override void VisitAnonymousTypeDecl(AnonymousTypeDecl x)
        {
            // PHP 7.0: anonymous classes
            UnsupportedConstruct(x.HeadingSpan, "anonymous type", SupportingVersion);
            base.VisitAnonymousTypeDecl(x);
        }

        /// <summary>
        /// The Php74Analysis level also overrides this visitor to report a 'static' return type, so
        /// that check runs after this one through base.
        /// </summary>
        public override void VisitMethodDecl(MethodDecl x)
        {
            // Return type declarations
            if (x.ReturnType != null)
            {
                UnsupportedConstruct(x.ReturnType.Span, _returnType, SupportingVersion);
            }
            base.VisitMethodDecl(x);
        }

        public override void VisitFunctionDecl(FunctionDecl x)
        {
            // Return type declarations
            if (x.ReturnType != null)
            {
                UnsupportedConstruct(x.ReturnType.Span, _returnType, SupportingVersion);
            }
            base.VisitFunctionDecl(x);
        }

        public override void VisitYieldFromEx(YieldFromEx x)
        {
            // Generator Delegation
            UnsupportedConstruct(x.Span, "yield from", SupportingVersion);
            base.VisitYieldFromEx(x);
        }

        #endregion
    }
}
