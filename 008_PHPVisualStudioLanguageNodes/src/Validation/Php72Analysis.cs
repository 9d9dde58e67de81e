/*
 * Flags syntax that first appeared in PHP 7.3 and reports each hit through UnsupportedConstruct
 * with that version. It checks for literals on the left of instanceof, trailing commas in call
 * arguments, isset() and unset(), and by-reference items in list(). Each override runs its check
 * first and then calls its base visitor, so the checks in Php73Analysis and the classes above it
 * still run on the same node.
 */
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    /// <summary>
    /// Reports unsupported constructs by configured Core language version based on environment configuration file.
    /// Check for supported constructs usage by configured version and report a warning if violated and the construct is not supported.
    /// </summary>
    class Php72Analysis : Php73Analysis
    {
        #region Fields & Properties

        /// <summary>PHP in which the feature was introduced</summary>
        const string SupportingVersion = "7.3";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="Php72Analysis"/>.
        /// </summary>
        public Php72Analysis(ClassRefGraph graph, bool reportUnknown) : base(graph, reportUnknown) { }

        #endregion

        #region AstVisitor

        public override void VisitInstanceOfEx(InstanceOfEx x)
        {
            // Only a literal operand is reported. Variables and other expressions on the left of
            // instanceof pass.
            if (x.Expression is Literal)
            {
                // Literals cannot be used with instanceof
                UnsupportedConstruct(x.Expression.Span, "'instanceof' with literals", SupportingVersion);
            }
            base.VisitInstanceOfEx(x);
        }

        #endregion

        #region Trailing commas

        /// <summary>
        /// A null last element marks a trailing comma, and a list of one element is never reported.
        /// For [a, b, null] the span runs from the end of b to one before span.End, so it covers
        /// the comma but not the closing parenthesis. The method returns whether it reported.
        /// </summary>
        private bool CheckTrailingComma<TElement>(Span span, IReadOnlyList<TElement> args)
            where TElement : class, ILangElement
        {
            if (args != null && args.Count > 1 && args[args.Count - 1] == null)
            {
                var start = args[args.Count - 2].Span.End;
                var end = span.End - 1; // pointing at `)`
                UnsupportedConstruct(Span.FromBounds(start, end), "trailing comma", SupportingVersion);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Call arguments follow the same rule, except that the trailing entry is an ActualParam
        /// whose Exists is false rather than a null.
        /// </summary>
        private bool CheckTrailingComma(Span span, ActualParam[] args)
        {
            if (args != null && args.Length > 1 && !args[args.Length - 1].Exists)
            {
                var start = args[args.Length - 2].Span.End;
                var end = span.End - 1; // pointing at `)`
                UnsupportedConstruct(Span.FromBounds(start, end), "trailing comma", SupportingVersion);
                return true;
            }

            return false;
        }

        public override void VisitFunctionCall(FunctionCall x)
        {
            CheckTrailingComma(x.CallSignature.Span, x.CallSignature.Parameters);
            base.VisitFunctionCall(x);
        }

        public override void VisitIssetEx(IssetEx x)
        {
            // The variable list is copied to an array so that the generic overload can index its
            // last two entries.
            CheckTrailingComma(x.Span, x.VarList.ToArray());
            base.VisitIssetEx(x);
        }

        public override void VisitUnsetStmt(UnsetStmt x)
        {
            CheckTrailingComma(x.Span, x.VarList);
            base.VisitUnsetStmt(x);
        }

        #endregion

        #region Unsupported Intrinsics

        public override void VisitUseStatement(UseStatement x)
        {
            base.VisitUseStatement(x);
        }

        public override void VisitListEx(ArrayEx x)
        {
            // "&" in list() items
            foreach (var item in x.Items)
            {
                if (item.IsByRef)
                {
                    // Marks the single character just before the item's value, where the & is. A
                    // value starting at offset 10 gives the span (9, 1).
                    UnsupportedConstruct(new Span(item.Value.Span.Start - 1, 1), "list() reference assignment", SupportingVersion);
                }
            }
            base.VisitListEx(x);
        }

        #endregion
    }
}
