using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Exposes the comment-related parts of a parsed PHP document. Each open tag is a pair of spans
    /// in global document coordinates, and line and block comments are listed separately.
    /// </summary>
    public interface ICodeComments
    {
        /// <summary>
        /// Gets the global spans of the PHP open tags.
        /// </summary>
        Tuple<Span, Span>[] PhpOpenTags { get; }

        /// <summary>
        /// Gets list of parsed PHP Doc blocks in the document.
        /// </summary>
        IReadOnlyList<PHPDocBlock> PhpDocBlocks { get; }

        /// <summary>
        /// Gets the list of all line comments in PHP code.
        /// </summary>
        IReadOnlyList<Span> PhpLineComments { get; }

        /// <summary>
        /// Gets the list of all block comments in PHP code.
        /// </summary>
        IReadOnlyList<Span> PhpBlockComments { get; }
    }
}
