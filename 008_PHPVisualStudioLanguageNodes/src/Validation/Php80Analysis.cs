/*
 * Flags syntax that first appeared in PHP 8.1: explicit octal literals, readonly properties and
 * promoted parameters, final class constants, new in parameter and property defaults, first-class
 * callable syntax and intersection types. Each hit goes through UnsupportedConstruct with version
 * 8.1. Each override then calls its base, so the checks for later versions in Php81Analysis and
 * above still run on the same node.
 */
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
    class Php80Analysis : Php81Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "8.1";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php80Analysis"/>.
        /// </summary>
        public Php80Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region AstVisitor

        public override void VisitLongIntLiteral(LongIntLiteral x)
        {
            // The test needs every OctalNotationEx bit to be set. Other number flags on the
            // literal do not affect the result.
            if ((x.Flags & NumberLiteralFlags.OctalNotationEx) == NumberLiteralFlags.OctalNotationEx)
            {
                UnsupportedConstruct(x.Span, "explicit octal notation", SupportingVersion);
            }
            base.VisitLongIntLiteral(x);
        }

        public override void VisitFieldDeclList(FieldDeclList x)
        {
            if (x.Modifiers.IsReadOnly())
            {
                // The span runs from the start of the declaration to the first field, so it covers
                // the modifiers but not the property names. It reads Fields[0], so the list needs
                // at least one field.
                var span = Span.FromBounds(x.Span.Start, x.Fields[0].Span.Start);
                UnsupportedConstruct(span, "read-only properties", SupportingVersion);
            }
            base.VisitFieldDeclList(x);
        }

        public override void VisitConstDeclList(ConstDeclList x)
        {
            // Any set IsFinal bit is enough, whatever other modifiers the list carries.
            if ((x.Modifiers & PhpMemberAttributes.IsFinal) != 0)
            {
                UnsupportedConstruct(x.Span, "final const", SupportingVersion);
            }
            base.VisitConstDeclList(x);
        }

        public override void VisitFormalParam(FormalParam x)
        {
            // Readonly flags are checked only on promoted constructor parameters, and the whole
            // parameter is highlighted.
            if (x.IsConstructorProperty && x.ConstructorPropertyFlags.IsReadOnly())
            {
                UnsupportedConstruct(x.Span, "read-only properties", SupportingVersion);
            }
            // Only a default that is itself a new expression is reported. A new nested deeper
            // inside the default is not caught here.
            if (x.InitValue is NewEx)
            {
                UnsupportedConstruct(x.InitValue.Span, "new in initializers", SupportingVersion);
            }
            base.VisitFormalParam(x);
        }

        public override void VisitFieldDecl(FieldDecl x)
        {
            if (x.Initializer is NewEx)
            {
                UnsupportedConstruct(x.Initializer.Span, "new in initializers", SupportingVersion);
            }
            base.VisitFieldDecl(x);
        }

        public override void VisitActualParam(ActualParam x)
        {
            // Arguments marked as a callable conversion are reported over the whole argument span.
            if (x.IsCallableConvert)
            {
                UnsupportedConstruct(x.Span, "first-class callable syntax", SupportingVersion);
            }
            base.VisitActualParam(x);
        }

        /// <summary>
        /// Every intersection type is reported, wherever it appears, before its parts are visited.
        /// </summary>
        public override void VisitIntersectionTypeRef(IntersectionTypeRef x)
        {
            UnsupportedConstruct(x.Span, "intersection types", SupportingVersion);
            base.VisitIntersectionTypeRef(x);
        }

        #endregion
    }
}
