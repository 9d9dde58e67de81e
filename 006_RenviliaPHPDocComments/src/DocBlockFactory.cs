using Renvilia.PHP.DocComments;
using Renvilia.PHP.Text;
using System;
using System.Linq;

namespace Renvilia.PHP.DocComments
{
    using Renvilia.PHP.Ast.DocBlock;

    /// <summary>
    /// Factory which is able to create <see cref="IDocBlock"/> from source text.
    /// </summary>
    public sealed class DocBlockFactory:IDocBlockFactory<Span>
    {
        /// <summary>
        /// The constructor is private, so Instance is the only factory object.
        /// </summary>
        private DocBlockFactory()
        {            
        }

        /// <summary>
        /// Create <see cref="IDocBlock"/> from source text.
        /// </summary>
        /// <param name="span">Doc comment token position range in the source text.</param>
        /// <param name="source">Source text of the doc comment.</param>
        public IDocBlock CreateDocBlock(Span span, string source) => new DocBlock(span, source);

        /// <summary>
        /// Shared instance. It keeps no state, and each call builds a new, unparsed DocBlock.
        /// </summary>
        public static DocBlockFactory Instance = new DocBlockFactory();
    }
}
