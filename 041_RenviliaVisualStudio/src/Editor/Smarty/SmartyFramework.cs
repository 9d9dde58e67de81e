/*
 * Describes Smarty to the project system as a PHP framework: name and vendor "Smarty", no file
 * extensions, environments, icon or requirements, and the Smarty delimiter as its single project
 * property. Hooking a project subscribes SmartyVariableProvider to the session's analysis events
 * and then replays every file already in the project through the same handler. Files analysed
 * before the hook therefore still contribute variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Analysis;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Nodes.Project;
using System.ComponentModel.Composition;
using Renvilia.PHP.Nodes;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    /// <summary>
    /// Smarty PHP framework representation.
    /// </summary>
    internal class SmartyFramework : IPhpFramework, IEquatable<IPhpFramework>
    {
        private const string _name = "Smarty";

        public bool CanCreateNewProject { get { return true; } }

        public object IconImage { get { return null; } }

        public string Name { get { return _name; } }

        public string[] PhpFileExtensions { get { return Array.Empty<string>(); } }

        public object Requirements { get { return null; } }

        public IEnumerable<Renvilia.PHP.Nodes.Providers.PhpEnvironmentId> SupportedEnvironments { get { return Enumerable.Empty<Renvilia.PHP.Nodes.Providers.PhpEnvironmentId>(); } }

        public string Url { get { return "http://www.smarty.net/"; } }

        public IEnumerable<IPropertyKey> UsedProjectProperties
        {
            get { return new IPropertyKey[] { Renvilia.PHP.Nodes.Project.ProjectProperties.SmartyDelimiter }; }
        }

        public string Vendor { get { return _name; } }

        public System.Threading.Tasks.Task CreateNewProjectAsync(INewPhpProjectHost host)
        { return null; }

        /// <summary>
        /// Equality compares Name only, so any two SmartyFramework instances are equal; a null
        /// argument throws.
        /// </summary>
        public bool Equals(IPhpFramework other) { return this.Name.Equals(other.Name); }

        /// <summary>
        /// A session without a project is left unhooked.
        /// </summary>
        public void HookProject(IPhpFrameworkProjectSession session)
        {
            if (session.Project != null)
            {
                session.SourceFileAnalysed += new EventHandler<SourceFileAnalysedEventArgs>(SmartyVariableProvider.SourceFileAnalysed);

                // The handler is called directly with the session as sender, once per existing
                // file, in index order.
                for (int i = 0; i < session.Project.FilesCount; i++)
                {
                    SmartyVariableProvider.SourceFileAnalysed(session, new SourceFileAnalysedEventArgs { SourceFile = session.Project.Files[i] });
                }
            }
        }
    }
}
