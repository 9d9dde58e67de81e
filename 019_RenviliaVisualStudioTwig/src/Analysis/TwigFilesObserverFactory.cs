using Microsoft.VisualStudio.Text;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Project;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Twig.Analysis
{
    /// <summary>Factory for creating instance of process responsible for watching project files changes. In this case it detects template changes.</summary>
    [Export(typeof(IProjectFilesObserverFactory))]
    class TwigFilesObserverFactory : IProjectFilesObserverFactory
    {
        /// <summary>
        /// Import Text Document Factory service.
        /// </summary>
        [Import(typeof(ITextDocumentFactoryService))]
        private ITextDocumentFactoryService _documentFactory { get; set; }

        #region IProjectFilesObserverFactory Members

        /// <summary>Creates the observer for a given project.</summary>
        /// <param name="project">The project.</param>
        /// <returns>The project's observer.</returns>
        public IProjectFilesObserver CreateObserver(IProject project)
        {
            // The observer subscribes to document events in its constructor, so creating it here
            // is what starts tracking open templates for this project.
            var observer = new TwigFilesObserver(project, _documentFactory);
            ((IPropertyCollection)project).SetProperty<TwigFilesObserver>(observer);
            return observer;
        }

        #endregion
    }
}
