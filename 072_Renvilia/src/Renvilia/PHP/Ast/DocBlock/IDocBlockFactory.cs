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

namespace Renvilia.PHP.Ast.DocBlock
{
    /// <summary>
    /// Creates doc blocks of doc comments, with positions of type <typeparamref name="TSpan"/>.
    /// </summary>
    public interface IDocBlockFactory<TSpan>
    {
        /// <summary>
        /// Builds the documentation block from a comment's source span and raw text.
        /// </summary>
        IDocBlock CreateDocBlock(TSpan span, string source);
    }
}
