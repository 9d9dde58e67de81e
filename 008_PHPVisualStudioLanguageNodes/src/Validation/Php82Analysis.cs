using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    /// <summary>
    /// Reports unsupported constructs by configured Core language version based on environment configuration file.
    /// Check for supported constructs usage by configured version and report a warning if violated and the construct is not supported.
    /// </summary>
    class Php82Analysis : Php83Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "8.3";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php82Analysis"/>.
        /// </summary>
        public Php82Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region Overrides

        /// <inheritdoc />
        public override void VisitConstDeclList(ConstDeclList x)
        {
            // A typed constant list is reported at the type's own span.
            if (x.Type != null)
            {
                UnsupportedConstruct(x.Type.Span, "typed constants", SupportingVersion);
            }
            base.VisitConstDeclList(x);
        }

        #endregion
    }
}
