using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    /// <summary>Interface to be implemented by elements that can have extend to PhpDoc block.</summary>
    internal interface IPhpDocExtent
    {
        /// <summary>PhpDoc comment block associated with the element.</summary>
        IDocBlock DocComment { get; }

        /// <summary>
        /// Gets or sets element syntax extent.
        /// </summary>
        Span Extent { get; set; }
    }
}
