/*
 * MEF exports a classifier provider for the "Smarty Templates" content type, ordered after the
 * HTML classification provider. Each text buffer gets a single SmartyClassifier stored in its
 * property bag, built with the imported registry and a delegate that returns the HTML classifier's
 * artifact collection for that buffer.
 */
using Renvilia.PHP.Analysis;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Nodes;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.WebTools.Languages.Html.Editor.Classification;
using Microsoft.WebTools.Languages.Html.Document;
using Microsoft.WebTools.Languages.Shared.Editor.Settings;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.Language.Persistance;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    [ContentType("Smarty Templates")]
    [Export(typeof(IClassifierProvider))]
    [Order(After = "Microsoft.WebTools.Languages.Html.Editor.Classification.HtmlClassificationProvider")]
    public class SmartyClassifierProvider : IClassifierProvider
    {
        /// <summary>
        /// Import the classification registry to be used for getting a reference
        /// to the custom classification type later.
        /// </summary>
        [Import]
        public IClassificationTypeRegistryService Registry { get; set; }

        public IClassifier GetClassifier(ITextBuffer textBuffer)
        {
            HtmlClassifier classifier = null;
            // The factory runs only the first time for a buffer; later calls return the stored
            // instance. The HtmlClassifier is looked up when the delegate first runs, not when the
            // classifier is created, and then reused from the captured local.
            return textBuffer.Properties.GetOrCreateSingletonProperty<SmartyClassifier>(
                () => new SmartyClassifier(() => (classifier ?? (classifier = ServiceManager.GetService<HtmlClassifier>(textBuffer))).ArtifactCollection, Registry));
        }
    }
}
