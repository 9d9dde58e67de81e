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
    class Php71Analysis : Php72Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "7.2";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php71Analysis"/>.
        /// </summary>
        public Php71Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region Unsupported Intrinsics

        /// <inheritdoc />
        protected override void CheckUnsetCast(UnaryEx x)
        {
            // unset cast unsupported since 7.2.0 
        }

        #endregion
    }
}
