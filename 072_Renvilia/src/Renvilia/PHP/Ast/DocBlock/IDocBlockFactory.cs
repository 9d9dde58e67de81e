using System;

namespace Renvilia.PHP.Ast.DocBlock
{
    public interface IDocBlockFactory
    {
        /// <summary>
        /// Builds the documentation block from a comment's source span and raw text.
        /// </summary>
        IDocBlock CreateDocBlock(Renvilia.PHP.Text.Span span, string source);
    }
}
