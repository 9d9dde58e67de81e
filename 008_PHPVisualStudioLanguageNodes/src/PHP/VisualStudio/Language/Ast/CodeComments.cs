using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Comments of a source unit that provides none: every list is empty.
    /// </summary>
    public sealed class CodeComments : ICodeComments
    {
        /// <summary>
        /// The shared empty set of comments.
        /// </summary>
        public static CodeComments Empty { get; } = new CodeComments();

        private CodeComments()
        {
        }

        public (Span, Span)[] PhpOpenTags => EmptyArray<(Span, Span)>.Instance;

        public IReadOnlyList<Span> PhpLineComments => EmptyArray<Span>.Instance;

        public IReadOnlyList<CodeCommentDirective> Directives => EmptyArray<CodeCommentDirective>.Instance;

        public IReadOnlyList<Span> PhpBlockComments => EmptyArray<Span>.Instance;

        public IReadOnlyList<IDocBlock> PhpDocBlocks => EmptyArray<IDocBlock>.Instance;
    }
}
