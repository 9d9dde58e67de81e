/*
 * Turns a PHP literal node into a CLR value by double dispatch: GetValue resets a per-thread
 * visitor to the unknown marker, lets the literal call its matching Visit method, and returns what
 * that method stored. Unhandled literal kinds, over-long strings and byte strings that are not
 * valid UTF-8 leave the unknown marker as the result.
 */
using System;
using System.Text;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    /// <summary>
    /// Visits <see cref="Literal"/> expression to determine its value.
    /// </summary>
    internal sealed class LiteralValueVisitor : TreeVisitor
    {
        /// <summary>
        /// Strings longer than this are left unknown; a string of exactly 256 characters is still
        /// returned.
        /// </summary>
        private const int MaxValueLength = 256;

        /// <summary>
        /// Each thread lazily gets its own reused instance, so calls on different threads never
        /// share Value.
        /// </summary>
        [ThreadStatic]
        private static LiteralValueVisitor ThreadInstance;

        public static object GetValue(Literal literal)
        {
            var visitor = ThreadInstance ?? (ThreadInstance = new LiteralValueVisitor());
            // The reset is required because the instance is reused; otherwise a previous literal's
            // value would be returned for one with no handler.
            visitor.Value = ExpressionValue.UnknownValue;
            literal.VisitMe(visitor);
            return visitor.Value;
        }

        /// <summary>
        /// Current value of the expression in CLR.
        /// </summary>
        public object Value { get; private set; }

        private LiteralValueVisitor()
        {

        }

        public override void VisitNullLiteral(NullLiteral x)
        {
            // A PHP null maps to a CLR null, which is distinct from the unknown marker.
            this.Value = null;
        }

        public override void VisitLongIntLiteral(LongIntLiteral x)
        {
            // use cached instances for commonly used values:
            switch (x.Value)
            {
                case 0: this.Value = ExpressionValue.ZeroObj; return;
                case 1: this.Value = ExpressionValue.OneObj; return;
                case 7: this.Value = ExpressionValue.SevenObj; return;
                case 8: this.Value = ExpressionValue.EightObj; return;
            }

            // long to object:
            this.Value = x.Value;
        }

        public override void VisitStringLiteral(StringLiteral x)
        {
            // avoid "very long" strings
            if (x.Value.Length <= MaxValueLength)
            {
                this.Value = x.Value;
            }
        }

        public override void VisitBoolLiteral(BoolLiteral x)
        {
            this.Value = ExpressionValue.GetBoolObj(x.Value);
        }

        public override void VisitBinaryStringLiteral(BinaryStringLiteral x)
        {
            try
            {
                // The second argument makes invalid UTF-8 throw, and the catch then leaves Value
                // as unknown instead of yielding replacement characters.
                this.Value = new UTF8Encoding(false, true).GetString(x.Value);
            }
            catch
            {
                // pass;
            }
        }

        public override void VisitDoubleLiteral(DoubleLiteral x)
        {
            this.Value = x.Value;
        }
    }
}
