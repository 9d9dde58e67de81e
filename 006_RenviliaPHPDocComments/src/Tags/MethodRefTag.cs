/*
 * Base for tags whose text begins with a method name: Parse reads the first word and keeps it with
 * its start offset, and FunctionName turns both into a NameRef.
 */
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    public abstract class MethodRefTag : CommonTag
    {
        string _functionName;
        int _functionNamePos;

        /// <summary>
        /// Gets optional function name reference.
        /// </summary>
        public NameRef FunctionName => new NameRef(new PHP.Text.Span(_functionNamePos, _functionName.Length), _functionName);

        internal override void Parse(DocParser parser)
        {
            // When no word can be read, the name is empty and its position falls back to the tag's
            // own start, giving a zero-length reference there.
            if (parser.TryReadWord(out var word, out var span))
            {
                (_functionName, _functionNamePos) = (word.ToString(), span.Start);
            }
            else
            {
                (_functionName, _functionNamePos) = (string.Empty, Span.Start);
            }
        }

        /// <summary>
        /// Unlike CommonTag, this prints the function name between the tag name and Text even when
        /// either is empty.
        /// </summary>
        public override string ToString() => $"{'@'}{this.Name} {_functionName} {this.Text}";
    }
}
