/*
 * Exports a MEF classifier provider for the XPHP content type, ordered after the HTML
 * classification provider. It hands out one Classifier per buffer, built from the buffer's
 * IPhpEditorExtensions property and the imported classification type registry.
 */
using System.ComponentModel.Composition;
using Renvilia.PHP.Editor.Extension;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.VisualStudio.Editor.Htmlx.CustomLanguage
{
    /// <summary>
    /// Classifier for projections.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [Order(After = "Microsoft.WebTools.Languages.Html.Editor.Classification.HtmlClassificationProvider")]
    [ContentType("XPHP")]
    internal sealed class ClassifierProvider : IClassifierProvider
    {
        [Import]
        public IClassificationTypeRegistryService ClassificationTypeRegistryService { get; set; }

        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            // The classifier is cached in the buffer's property bag, so repeated calls for one
            // buffer reuse it. The factory returns null when the buffer has no non-null PHP editor
            // extensions property.
            return buffer.Properties.GetOrCreateSingletonProperty<Classifier>(() =>
            {
                if (buffer.Properties.TryGetProperty(typeof(IPhpEditorExtensions), out IPhpEditorExtensions ext) && ext != null)
                {
                    return new Classifier(ext, buffer, ClassificationTypeRegistryService);
                }

                return null;
            });
        }
    }
}
