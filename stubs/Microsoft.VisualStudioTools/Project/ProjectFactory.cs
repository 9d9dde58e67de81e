// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: the factory the shell asks for a project, written from the PHP project package's calls and overrides.
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using MSBuild = Microsoft.Build.Evaluation;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>
    /// Loads the project file with MSBuild, lets the derived factory make the project node, and
    /// hands the node to the shell.
    /// </summary>
    public abstract class ProjectFactory : IVsProjectFactory
    {
        private readonly IServiceProvider _site;

        protected ProjectFactory(IServiceProvider serviceProvider)
        {
            _site = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        protected IServiceProvider Site => _site;

        /// <summary>The MSBuild project being opened, while the factory creates its node.</summary>
        protected MSBuild.Project BuildProject { get; private set; }

        /// <summary>Makes the project node for <see cref="BuildProject"/>.</summary>
        internal abstract ProjectNode CreateProject();

        /// <summary>The project type GUIDs of the file: its ProjectTypeGuids property, else this factory's GUID.</summary>
        protected virtual string ProjectTypeGuids(string file)
        {
            var guids = BuildProject?.GetPropertyValue(ProjectFileConstants.ProjectTypeGuids);
            return string.IsNullOrEmpty(guids) ? GetType().GUID.ToString("B") : guids;
        }

        /// <summary>Opens the file (or the template, when cloning) and returns the project node's IUnknown.</summary>
        protected virtual void CreateProject(string fileName, string location, string name, uint flags, ref Guid projectGuid, out IntPtr project, out int canceled)
        {
            project = IntPtr.Zero;
            canceled = 0;
            BuildProject = MSBuild.ProjectCollection.GlobalProjectCollection.LoadProject(fileName);
            try
            {
                var node = CreateProject();
                if ((flags & (uint)__VSCREATEPROJFLAGS.CPF_CLONEFILE) != 0 && !string.IsNullOrEmpty(location))
                {
                    var target = System.IO.Path.Combine(location, (name ?? System.IO.Path.GetFileNameWithoutExtension(fileName)) + System.IO.Path.GetExtension(fileName));
                    BuildProject.Save(target);
                    MSBuild.ProjectCollection.GlobalProjectCollection.UnloadProject(BuildProject);
                    fileName = target;
                }
                else
                {
                    MSBuild.ProjectCollection.GlobalProjectCollection.UnloadProject(BuildProject);
                }
                node.Load(fileName);
                project = Marshal.GetIUnknownForObject(node);
            }
            finally
            {
                BuildProject = null;
            }
        }

        #region IVsProjectFactory

        public int CanCreateProject(string pszFilename, uint grfCreateFlags, out int pfCanCreate)
        {
            pfCanCreate = 1;
            return VSConstants.S_OK;
        }

        int IVsProjectFactory.CreateProject(string pszFilename, string pszLocation, string pszName, uint grfCreateFlags, ref Guid iidProject, out IntPtr ppvProject, out int pfCanceled)
        {
            CreateProject(pszFilename, pszLocation, pszName, grfCreateFlags, ref iidProject, out ppvProject, out pfCanceled);
            return VSConstants.S_OK;
        }

        public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp) => VSConstants.S_OK;

        public int Close() => VSConstants.S_OK;

        #endregion
    }
}
