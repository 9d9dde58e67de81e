/*
 * Reference node for an assembly reference in a PHP project, built either from an assembly path or
 * from an existing project element. Its only added behavior is supplying
 * PhalangerAssemblyReferenceNodeProperties as its property object, which adds the reference's
 * HintPath metadata to the properties shown for it.
 */
#pragma warning disable 0618

using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using VSLangProj;
using VSLangProj2;
using VSLangProj80;
using MSBuild = Microsoft.Build.Evaluation;
using Microsoft.VisualStudioTools.Project;
using Microsoft.VisualStudioTools.Project.Automation;

namespace PHP.Project.Phalanger
{
    /// <summary>
    /// Represent a reference added by the user.
    /// </summary>
    internal class PhalangerAssemblyReferenceNode : AssemblyReferenceNode
    {
        #region ctors

        public PhalangerAssemblyReferenceNode(ProjectNode root, VSCOMPONENTTYPE type, string assemblyPath)
            : base(root, assemblyPath)
        {
        }

        public PhalangerAssemblyReferenceNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        #endregion

        #region overridden methods

        /// <summary>
        /// Called by the base node when it needs a properties object; returning the PHP-specific
        /// subclass is what makes the Hint Path entry appear.
        /// </summary>
        protected override NodeProperties CreatePropertiesObject()
        {
            return new PhalangerAssemblyReferenceNodeProperties(this);
        }

        #endregion
    }
}
