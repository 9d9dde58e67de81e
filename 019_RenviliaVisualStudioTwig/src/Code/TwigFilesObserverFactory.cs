/*
 * A composition-exported factory creates one files observer per project and stores it on the
 * project, where TwigFilesObserver.GetObserver looks it up; it also registers a generated-PHP
 * content type.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Nodes.Project;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Twig.Code
{
    [Export(typeof(IProjectFilesObserverFactory))]
    class TwigFilesObserverFactory : IProjectFilesObserverFactory
    {
        /// <summary>
        /// Filled in by composition before CreateObserver is called, and passed on so the observer
        /// can subscribe to document events.
        /// </summary>
        [Import]
        ITextDocumentFactoryService _documentFactory { get; set; }

        public IProjectFilesObserver CreateObserver(Renvilia.PHP.Nodes.Project.IProject project)
        {
            var observer = new TwigFilesObserver(project, _documentFactory);
            ((Renvilia.PHP.Syntax.IPropertyCollection)project).SetProperty<TwigFilesObserver>(observer);
            return observer;
        }
    }

    public sealed class TwigSplitViewContentType
    {
        /// <summary>
        /// Registration comes from the attributes. The property value itself is not read in this
        /// code.
        /// </summary>
        [Export(typeof(ContentTypeDefinition))]
        [BaseDefinition("Phalanger")]
        [Name("GeneratedPhp")]
        public ContentTypeDefinition GeneratedPhpContentType { get; set; }
    }
}
