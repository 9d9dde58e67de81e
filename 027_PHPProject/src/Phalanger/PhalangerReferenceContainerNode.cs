/*
 * Container node for a Phalanger project's references; it creates Phalanger-specific nodes for
 * project and assembly references.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project.Phalanger {
    internal class PhalangerReferenceContainerNode : ReferenceContainerNode {
        #region ctor

        public PhalangerReferenceContainerNode(PHPProjectNode project)
            : base(project) {
        }
        #endregion

        #region overridden methods
        protected override ProjectReferenceNode CreateProjectReferenceNode(ProjectElement element) {
            return new PhalangerProjectReferenceNode(this.ProjectMgr, element);
        }

        protected override ProjectReferenceNode CreateProjectReferenceNode(VSCOMPONENTSELECTORDATA selectorData) {
            // The selector's title, file and project reference string become the referenced
            // project's name, path and reference string.
            return new PhalangerProjectReferenceNode(this.ProjectMgr, selectorData.bstrTitle, selectorData.bstrFile, selectorData.bstrProjRef);
        }

        protected override AssemblyReferenceNode CreateAssemblyReferenceNode(ProjectElement element) {
            // Any exception from building the assembly reference node is swallowed, and null is
            // returned in place of a node.
            try {
                return new PhalangerAssemblyReferenceNode(this.ProjectMgr, element);
            }
            catch {
                return null;
            }
        }
        #endregion
    }
}
