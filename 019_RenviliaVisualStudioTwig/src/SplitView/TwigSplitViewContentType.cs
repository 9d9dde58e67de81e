using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Renvilia.VisualStudio.Twig.Editor;
using Renvilia.VisualStudio.Twig.Analysis;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    /// <summary>
    /// Represent a content type for a read-only view for generated PHP code.
    /// </summary>
    public sealed class TwigSplitViewContentType
    {
        /// <summary>
        /// Exported through MEF so the editor can find the read-only content type for the generated
        /// PHP preview, built on the "Phalanger" content type.
        /// </summary>
        [Export(typeof(ContentTypeDefinition))]
        [BaseDefinition("Phalanger")]
        [Name("GeneratedPhp")]
        public ContentTypeDefinition GeneratedPhpContentType { get; set; }
    }
}
