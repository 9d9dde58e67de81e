using System.Linq;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Renvilia.VisualStudio.Twig.Editor;
using System.Windows;
using System.Diagnostics;
using Microsoft.VisualStudio.Text;
using Renvilia.PHP.Nodes.Providers;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    /// <summary>
    /// Exports a <see cref="IWpfTextViewMarginProvider"/>, which returns an instance of the margin for the editor to use.
    /// </summary>
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name(TwigSplitViewMargin.MarginName)]
    [Order(After = PredefinedMarginNames.RightControl)]
    [MarginContainer(PredefinedMarginNames.Right)]
    [ContentType("Twigx")]
    [TextViewRole(PredefinedTextViewRoles.Debuggable)]
    public class TwigSplitViewMarginProvider : IWpfTextViewMarginProvider
    {
        /// <summary>
        /// Get the TextDocumentFactoryService for performance issues
        /// </summary>
        [Import]
        private ITextDocumentFactoryService TextDocumentFactoryService { get; set; }

        /// <summary>
        /// Textbuffer factory
        /// </summary>
        [Import]
        private ITextBufferFactoryService TextBufferFactoryService { get; set; }

        [Import]
        private ITextEditorFactoryService TextEditorFactoryService { get; set; }

        [Import]
        private IContentTypeRegistryService ContentTypeRegistryService { get; set; }

        [Import]
        private IProjectManagerService ProjectManagerService { get; set; }

        [Import]
        private IEditorOptionsFactoryService EditorOptionsFActoryService { get; set;}

        /// <summary>
        /// Triggered when the margin is displayed and pushes in a new <see cref="TwigSplitViewMargin"/>
        /// </summary>
        /// <param name="wpfTextViewHost"></param>
        /// <param name="marginContainer"></param>
        /// <returns></returns>
        public IWpfTextViewMargin CreateMargin(
            IWpfTextViewHost wpfTextViewHost,
            IWpfTextViewMargin marginContainer)
        {
            // Can be sourced from a configuration option
            var enableSplitView = TwigPackage.AdvancedOptions?.EnableSplitView;
            // No margin is created when the options are not loaded, when the split view is off, or
            // when the view has no backing file, which the constructor needs for the generated
            // path.
            if (!enableSplitView.HasValue || enableSplitView.Value == SplitViewEnabled.Hide ||
                !TextDocumentFactoryService.TryGetTextDocument(wpfTextViewHost.TextView.TextDataModel.DocumentBuffer, out var document))
            {
                return null;
            }

            // One margin per view. A second request for the same view returns the existing
            // instance, which keeps the buffer's AddProperty calls from running twice.
            return wpfTextViewHost.TextView.Properties.GetOrCreateSingletonProperty(
                () => new TwigSplitViewMargin(marginContainer, wpfTextViewHost, document, TextBufferFactoryService, TextEditorFactoryService, TextDocumentFactoryService, ContentTypeRegistryService, EditorOptionsFActoryService, ProjectManagerService));
        }
    }
}
