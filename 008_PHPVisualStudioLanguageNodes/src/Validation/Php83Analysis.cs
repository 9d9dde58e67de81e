/*
 * Flags syntax that first appeared in PHP 8.4 and passes the version as a literal rather than a
 * constant. It checks for new used as a member target without wrapping parentheses, the
 * __PROPERTY__ constant of property hooks, and asymmetric visibility on properties. It also turns
 * off the implicit nullable parameter check from Php84Analysis for this class and the classes
 * derived from it.
 */
using System;
using System.Runtime.ExceptionServices;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.CodeGenerator;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    class Php83Analysis : Php84Analysis
    {
        public Php83Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        /// <inheritdoc />
        public override void VisitNewEx(NewEx x)
        {
            // Unsupported syntax "new (expr())"
            if (x.ContainingElement is VarLikeConstructUse x2 && x2.IsMemberOf == x)
            {
                // Stays null if regenerating the expression throws, so the construct is still
                // reported, just without a suggestion.
                string suggestion = null;

                try
                {
                    suggestion = "(" + x.GenerateCode(x.GetNamingContext()) + ")";
                }
                catch { }

                UnsupportedConstruct(x.Span, "'new' without parentheses", "8.4")
                    .WithSuggestion(suggestion);
            }

            base.VisitNewEx(x);
        }

        /// <inheritdoc />
        public override void VisitGlobalConstUse(GlobalConstUse x)
        {
            var name = x.FullName.OriginalName;
            // Only an unqualified name is compared, and the comparison is exact and
            // case-sensitive.
            if (name.IsSimpleName)
            {
                if (name.Name.Equals("__PROPERTY__"))
                {
                    UnsupportedConstruct(x.Span, "property hooks", "8.4");
                }
            }
        }

        /// <inheritdoc />
        public override void VisitFieldDeclList(FieldDeclList x)
        {
            // Any set bit of AllVisibility2 on the list reports the whole declaration.
            if ((x.Modifiers & PhpMemberAttributes.AllVisibility2) != 0)
            {
                UnsupportedConstruct(x.Span, "asymmetric visibility", "8.4");
            }

            base.VisitFieldDeclList(x);
        }

        /// <inheritdoc />
        protected override void CheckImplicitNullableParameter(FormalParam x)
        {
            // Unsupported since 8.4
        }
    }
}
