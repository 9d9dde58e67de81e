/*
 * Supplies the editor, through a MEF export, with a type-name classifier for "Phalanger" buffers,
 * ordered after another classifier provider, and keeps one classifier per text buffer.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Classify;

namespace PHP.VisualStudio.Language.Editor.MEF
{
    /// <summary>
    /// Provides classification for buffers.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [ContentType("Phalanger")]
    [Name("Renvilia.PHP.Editor.Classify.PhpTypeNameClassifierProvider")]
    [Order(After = "Renvilia.PHP.Editor.Classify.PhpClassifierProvider")]
    internal sealed class PhpTypeNameClassifierProvider : IClassifierProvider
    {
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            // The buffer's property bag is keyed by the classifier type, so repeated calls for the
            // same buffer return the first instance rather than building another.
            return buffer.Properties.GetOrCreateSingletonProperty<PhpTypeNameClassifier>(() => new PhpTypeNameClassifier(buffer));
        }
    }
}
