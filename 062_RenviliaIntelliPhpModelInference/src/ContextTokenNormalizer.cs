using System;
using System.Collections.Generic;
using System.Text;
using Renvilia.IntelliPhp.Context;
using Renvilia.PHP.Syntax;

namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// Writes the context in the form the model was trained on. The model's normalizer value is a
    /// set of flags: <see cref="EndOfLines"/> writes whitespace with a line break as the
    /// end-of-line token, <see cref="TopLiteralsOnly"/> writes a string literal that is not among
    /// the top literals as an empty literal with the same quotes.
    /// </summary>
    internal sealed class ContextTokenNormalizer : ITokenNormalizer
    {
        public const int EndOfLines = 1;

        public const int TopLiteralsOnly = 2;

        private readonly int _normalizer;

        private readonly ISet<string> _topLiterals;

        public ContextTokenNormalizer(int normalizer, ISet<string> topLiterals)
        {
            _normalizer = normalizer;
            _topLiterals = topLiterals;
        }

        public void NormalizeToken(StringBuilder sb, Tokens token, Func<string> value)
        {
            if (token == Tokens.T_WHITESPACE && (_normalizer & EndOfLines) != 0)
            {
                sb.Append(value().IndexOf('\n') >= 0 ? ModelInference.EndOfLine : " ");
            }
            else if (token == Tokens.T_CONSTANT_ENCAPSED_STRING && (_normalizer & TopLiteralsOnly) != 0)
            {
                var text = value();
                sb.Append(_topLiterals.Contains(text) || text.Length < 2 ? text : text.Substring(0, 1) + text.Substring(text.Length - 1));
            }
            else
            {
                sb.Append(value());
            }
        }
    }
}
