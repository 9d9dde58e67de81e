using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// An output stream for building PHP source code.
    /// </summary>
    internal class PrintingComposer : IFormattingComposer, ITokenComposer
    {
        /// <summary>
        /// A string that is formed from what has been parsed until the current state.
        /// </summary>
        protected StringBuilder _builder = new StringBuilder();

        string IFormattingComposer.GetSourceCode() => _builder.ToString();

        int IFormattingComposer.SourceCodeLength => _builder.Length;

        /// <summary>
        /// An invalid span means the output is not tied to any selected range.
        /// </summary>
        public virtual Span SourceCodeSpan => Span.Invalid;


        /// <summary>
        /// Appends the text as given. The position is never used, so every token is written in
        /// arrival order.
        /// </summary>
        public virtual void ConsumeToken(Tokens token, string text, Span position)
        {
            _builder.Append(text);
        }
    }
}
