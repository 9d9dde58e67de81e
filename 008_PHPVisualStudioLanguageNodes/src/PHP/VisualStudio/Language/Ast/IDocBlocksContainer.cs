using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Holds the PHPDoc blocks of a source file.
    /// </summary>
    public interface IDocBlocksContainer
    {
        /// <summary>
        /// The PHPDoc blocks in the order they appear in the file.
        /// </summary>
        IReadOnlyList<IDocBlock> PhpDocBlocks { get; }
    }
}
