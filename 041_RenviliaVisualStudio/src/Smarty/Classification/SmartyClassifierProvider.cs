/*
 * Exports the Smarty classifier through MEF for the "Smarty" content type, ordered after the HTML
 * classification provider. Each GetClassifier call builds a new SmartyClassifier from the imported
 * registry, and the text buffer argument is not used.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.VisualStudio.Smarty.Classification
{
    [Export(typeof(IClassifierProvider))]
    [Order(After = "Microsoft.WebTools.Languages.Html.Editor.Classification.HtmlClassificationProvider")]
    [ContentType("Smarty")]
    public class SmartyClassifierProvider : IClassifierProvider
    {
        [Import]
        public IClassificationTypeRegistryService Registry
        {
            get;
            set;
        }

        public IClassifier GetClassifier(ITextBuffer textBuffer)
        {
            return new SmartyClassifier(Registry);
        }

    }
}
