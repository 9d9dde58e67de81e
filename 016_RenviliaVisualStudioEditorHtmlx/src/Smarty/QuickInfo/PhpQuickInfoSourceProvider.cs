/*
 * Registers through MEF, for the "smarty" content type, a factory that gives each text buffer one
 * SmartyQuickInfoSource, ordered before the default Quick Info presenter. Like the completion
 * factory, it hands the source a getter that finds the buffer's HtmlClassifier on first use and
 * keeps it. Every call then reads the classifier's current artifact collection, so hover info
 * follows edits. The imported project service and Smarty provider are passed straight to the
 * source's base class.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.WebTools.Languages.Html.Editor.Classification;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.Nodes.Project;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using Microsoft.WebTools.Languages.Shared.Editor.Tree;
using Microsoft.WebTools.Languages.Shared.Editor.Tree.Expressions;
using System;

using System.ComponentModel.Composition;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Microsoft.WebTools.Languages.Html.Tree;
using Microsoft.WebTools.Languages.Html.Tree.Nodes;
using Renvilia.PHP.Syntax;

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty.QuickInfo
{
    [Export(typeof(IQuickInfoSourceProvider))]
    [Order(Before = "Default Quick Info Presenter")]
    [Name("Smarty QuickInfo Provider")]
    [ContentType("smarty")]
    internal sealed class PhpQuickInfoSourceProvider : IQuickInfoSourceProvider
    {
        [Import]
        private IProjectManagerService _service { get; set; }

        [Import]
        private SmartyServiceProvider _smarty { get; set; }

        public IQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            HtmlClassifier classifier = null;
            Func<Microsoft.WebTools.Languages.Html.Artifacts.ArtifactCollection> artifactsGetter = () => (classifier ?? (classifier = ServiceManager.GetService<HtmlClassifier>(textBuffer))).ArtifactCollection;
            // One source per buffer, held in the buffer's properties; later calls return the
            // stored instance.
            return textBuffer.Properties.GetOrCreateSingletonProperty<SmartyQuickInfoSource>(() => new SmartyQuickInfoSource(artifactsGetter, _service, _smarty));
        }
    }
}
