using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    /// <summary>
    /// Reports unsupported constructs by configured Core language version based on environment configuration file.
    /// Check for supported constructs usage by configured version and report a warning if violated and the construct is not supported.
    /// </summary>
    class Php81Analysis : Php82Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "8.2";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php81Analysis"/>.
        /// </summary>
        public Php81Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region Overrides

        public override void VisitTypeDecl(TypeDecl tdecl)
        {
            if (tdecl.MemberAttributes.IsReadOnly())
            {
                UnsupportedConstruct(tdecl.HeadingSpan, "read-only classes", SupportingVersion);
            }

            base.VisitTypeDecl(tdecl);
        }

        /// <inheritdoc />
        public override void VisitClassConstantDecl(ClassConstantDecl x)
        {
            // ContainingType can be null, and then no trait report is made.
            var type = x.ContainingType;
            if (type != null && type.MemberAttributes.IsTrait())
            {
                // The trait heading is reported once for each constant, so a trait with several
                // constants gets repeated reports at the same span.
                UnsupportedConstruct(type.HeadingSpan, "constants in traits", SupportingVersion);
            }

            base.VisitClassConstantDecl(x);
        }

        #endregion
    }
}
