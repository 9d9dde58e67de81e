/*
 * Represents a reference from a Phalanger project to another project, built either from a stored
 * project element or from a component-selector choice, as PhalangerReferenceContainerNode shows.
 * Reference checks are left to the base class, and the node's browse object is a
 * PhalangerReferenceNodeProperties.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VSLangProj;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Project;
using System.Runtime.InteropServices;

namespace PHP.Project.Phalanger {
    internal class PhalangerProjectReferenceNode : ProjectReferenceNode {
        #region Constructors


        public PhalangerProjectReferenceNode(ProjectNode root, ProjectElement element)
            : base(root, element) {
        }


        /// <summary>
        /// Constructor for the PhalangerProjectReferenceNode
        /// </summary>
        /// <param name="project">Root of the hierarchy</param>
        /// <param name="referencedProjectName">Name of the referenced project</param>
        /// <param name="projectPath">Path to the project</param>
        /// <param name="projectReference">Reference string identifying the project</param>
        public PhalangerProjectReferenceNode(ProjectNode project, string referencedProjectName, string projectPath, string projectReference)
            : base(project, referencedProjectName, projectPath, projectReference) {
        }


        #endregion

        #region overridden methods
        protected override bool CanAddReference(out CannotAddReferenceErrorMessage errorHandler) {
            // Adds no rules of its own; the result and the error message come entirely from the
            // base check.
            return base.CanAddReference(out errorHandler);
        }

        private string GetProjectType(Guid projectGuid) {
            object var;
            // Finds the loaded project hierarchy with the given GUID and reads its root item's
            // type name.
            IVsHierarchy heirarchy = VsShellUtilities.GetHierarchy(this.ProjectMgr.Site, projectGuid);

            // A failing HRESULT is thrown as an exception here, and the next line turns a
            // non-string value into null.
            ErrorHandler.ThrowOnFailure(heirarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeName, out var));
            return var as string;
        }

        protected override NodeProperties CreatePropertiesObject() {
            // The browse object is the general reference properties type rather than the
            // project-reference one.
            return new PhalangerReferenceNodeProperties(this);
        }
        #endregion
    }
}
