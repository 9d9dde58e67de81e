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
    class Php70Analysis : Php71Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "7.1";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php70Analysis"/>.
        /// </summary>
        public Php70Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region AstVisitor

        /// <summary>
        /// Every nullable type reference is reported, wherever it appears: parameters, returns or
        /// properties.
        /// </summary>
        public override void VisitNullableTypeRef(NullableTypeRef x)
        {
            // Nullable Types
            UnsupportedConstruct(x.Span, "nullable type", SupportingVersion);
            base.VisitNullableTypeRef(x);
        }

        public override void VisitCatchItem(CatchItem x)
        {
            // Multi-catch exception handling
            if (x.TargetType is MultipleTypeRef)
            {
                UnsupportedConstruct(x.TargetType.Span, "multi-type catch", SupportingVersion);
            }
            base.VisitCatchItem(x);
        }

        /// <summary>
        /// Any modifier at all counts as visibility here, so a const list that is only final is
        /// also reported at this level.
        /// </summary>
        public override void VisitConstDeclList(ConstDeclList x)
        {
            // Class Constant Visibility Modifiers
            if (x.Modifiers != PhpMemberAttributes.None)
            {
                // The span runs from the start of the list to the first constant, so it covers
                // just the modifier keywords. For "public const A = 1;" at offset 10, with A at
                // offset 23, the span is 10 to 23. Min throws if Constants is empty.
                UnsupportedConstruct(
                    Span.FromBounds(x.Span.Start, x.Constants.Min(c => c.Span.Start)),
                    "class constant visibility", SupportingVersion);
            }
            base.VisitConstDeclList(x);
        }

        #endregion
    }
}
