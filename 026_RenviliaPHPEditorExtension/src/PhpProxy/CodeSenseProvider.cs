/*
 * Exported through MEF as the code-sense provider. It creates one ApiProxyManager per project on
 * the first tooltip or help-URL request and returns that manager's proxy as the handler. A
 * project's Closed event removes and disposes its manager. The resolver service comes from a
 * composition import and must be set before the first request, because the manager constructor
 * uses it.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Renvilia.PHP.Editor.Extension;
using Renvilia.PHP.Editor.Interfaces;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;

namespace Renvilia.PHP.Editor.Extension.PhpProxy
{
    [Export(typeof(IPhpEditorCodeSenseProvider))]
    internal class CodeSenseProvider : IPhpEditorCodeSenseProvider
    {
        /// <summary>
        /// Active managers for projects.
        /// </summary>
        readonly Dictionary<IProject, ApiProxyManager> _managers = new Dictionary<IProject, ApiProxyManager>();

        /// <summary>
        /// Composition import.
        /// </summary>
        [Import]
        internal IPhpEnvironmentResolverService EnvironmentResolverService { get; set; }

        /// <summary>
        /// fname is not used, so all files of a project share one proxy. No output sink is passed,
        /// so messages from the PHP side are discarded.
        /// </summary>
        IPhpEditorExtensions GetEditorExtension(IProject project, string fname)
        {
            ApiProxyManager manager;
            if (!_managers.TryGetValue(project, out manager))
            {
                project.Closed += Project_Closed;
                _managers[project] = manager = new ApiProxyManager(project, EnvironmentResolverService, outputMessage: null);
            }

            return manager.Proxy;
        }

        /// <summary>
        /// After removal, a later request for the same project object creates a new manager and
        /// subscribes again.
        /// </summary>
        private void Project_Closed(object sender, System.EventArgs e)
        {
            var project = (IProject)sender;
            ApiProxyManager manager;
            if (_managers.TryGetValue(project, out manager))
            {
                _managers.Remove(project);
                manager.Dispose();
            }

            project.Closed -= Project_Closed;
        }

        #region IPhpEditorCodeSenseProvider Members

        public IPhpEditorHelpUrlHandler CreateHelpUrlHandler(IProject project, string fname)
            => GetEditorExtension(project, fname);

        public IPhpEditorToolTipHandler CreateToolTipHandler(IProject project, string fname)
            => GetEditorExtension(project, fname);

        #endregion
    }
}
