/*
 * MEF-exported factory that attaches the Twig split-view margin to the right margin container of
 * Twig template views with the DEBUGGABLE role, creating at most one margin per text view.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Utilities;

namespace Renvilia.VisualStudio.Twig.Code
{
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name(TwigSplitViewMargin.MarginName)]
    [Order(After = "RightControl")]
    [MarginContainer("Right")]
    [ContentType("Twig Templates")]
    [TextViewRole("DEBUGGABLE")]
    public class TwigSplitViewMarginProvider : IWpfTextViewMarginProvider
    {
        #region Imports

        /// <summary>
        /// MEF fills these imports before CreateMargin is called. All of them go to the margin's
        /// constructor except TextDocumentFactoryService, which only checks for a backing document.
        /// </summary>
        [Import]
        ITextDocumentFactoryService TextDocumentFactoryService
        {
            get;
            set;
        }

        [Import]
        ITextBufferFactoryService TextBufferFactoryService { get; set; }

        [Import]
        ITextEditorFactoryService TextEditorFactoryService { get; set; }

        [Import]
        IContentTypeRegistryService ContentTypeRegistryService { get; set; }

        [Import]
        IProjectManagerService ProjectManagerService { get; set; }

        [Import]
        IEditorOptionsFactoryService EditorOptionsFActoryService { get; set; }

        #endregion

        #region IWpfTextViewMarginProvider Members

        /// <summary>
        /// Checks whether the margin should be added to the given text view and adds it, if required.
        /// </summary>
        /// <param name="wpfTextViewHost">WpfTextViewHost controlling the text view to which to add the new margin</param>
        /// <param name="marginContainer">Margin to which to add the new margin</param>
        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
        {
            ITextDocument document;

            // Null when the package's options are not loaded, which disables the margin just like
            // the Hide setting.
            var splitViewEnabled = TwigPackage.AdvancedOptions?.EnableSplitView;

            // A view whose document buffer has no ITextDocument gets no margin, and returning null
            // adds nothing to the container.
            if (!splitViewEnabled.HasValue || splitViewEnabled.Value == SplitViewEnabled.Hide || !TextDocumentFactoryService.TryGetTextDocument(wpfTextViewHost.TextView.TextDataModel.DocumentBuffer, out document))
            {
                return null;
            }

            // The margin is stored as a singleton in the view's property bag, so repeated calls
            // for the same view return the existing instance instead of subscribing a second one.
            return wpfTextViewHost.TextView.Properties.GetOrCreateSingletonProperty(() => new TwigSplitViewMargin(wpfTextViewHost.TextView, document, TextBufferFactoryService, TextEditorFactoryService, ContentTypeRegistryService, EditorOptionsFActoryService, ProjectManagerService));
        }

        #endregion
    }
}
