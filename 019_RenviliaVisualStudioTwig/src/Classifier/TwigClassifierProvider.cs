/*
 * Exports a MEF classifier provider for the Twigx content type, ordered after the HTML
 * classification provider. It creates a TwigClassifier for each buffer, passing the imported
 * classification type registry.
 */
namespace Renvilia.VisualStudio.Twig.Classifier
{
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Classification;
    using Microsoft.VisualStudio.Utilities;

    [Export(typeof(IClassifierProvider))]
    [ContentType("Twigx")]
    [Order(After = "Microsoft.WebTools.Languages.Html.Editor.Classification.HtmlClassificationProvider")]
    internal class TwigClassifierProvider : IClassifierProvider
    {
        [Import]
        public IClassificationTypeRegistryService Registry { get; set; }

        public IClassifier GetClassifier(ITextBuffer textBuffer) => new TwigClassifier(textBuffer, Registry);
    }
}
