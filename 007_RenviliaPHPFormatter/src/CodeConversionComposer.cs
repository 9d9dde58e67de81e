/*
 * Passes tokens on to the wrapped composer, re-casing the true, false and null constants to the
 * casing chosen in the settings. When WasLastItem() reports true and the incoming text holds a
 * line break, it first inserts a comma token.
 */
using System;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    internal partial class CodeConversionComposer : WrapperComposer
    {
        readonly IFormatSettings _settings;
        IAstNode _previousNode;

        public CodeConversionComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws) :
            base(composer, context, ws)
        {
            _settings = settings;
        }

        /// <summary>
        /// Any casing other than Uppercase or Lowercase returns the text unchanged. The invariant
        /// culture keeps the result independent of the machine's locale.
        /// </summary>
        string ApplyCasing(string text, Casing casing)
        {
            switch (casing)
            {
                case Casing.Uppercase:
                    return text.ToUpperInvariant();

                case Casing.Lowercase:
                    return text.ToLowerInvariant();
            }

            return text;
        }

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            IAstNode head = Context.Scope.FirstOrDefault();

            // The comma is sent ahead of the text, so it lands before the line break rather than
            // on the next line.
            if (WasLastItem() && text.ContainsNewLine())
            {
                base.ConsumeToken(Tokens.T_COMMA, ",", Span.Invalid);
            }

            // Only tokens whose innermost node is a global constant use or a bool or null literal
            // are considered, so matching words in other positions keep their case.
            if (head is GlobalConstUse || head is BoolLiteral || head is NullLiteral)
            {
                var trueConstant = QualifiedName.True;
                var falseConstant = QualifiedName.False;
                var nullConstant = QualifiedName.Null;

                // Names match whatever their case, so TRUE, True and true are all re-cased.
                if (trueConstant.Name.Equals(text) || falseConstant.Name.Equals(text))
                {
                    text = ApplyCasing(text, _settings.GetSettingValue<Casing>(KnownSettings.BooleanConstantCasing));
                }
                else if (nullConstant.Name.Equals(text))
                {
                    text = ApplyCasing(text, _settings.GetSettingValue<Casing>(KnownSettings.NullConstantCasing));
                }
            }

            _previousNode = head;

            base.ConsumeToken(token, text, position);
        }
    }
}
