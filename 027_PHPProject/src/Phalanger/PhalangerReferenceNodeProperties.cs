/*
 * COM-visible browse object for reference nodes that adds nothing to ReferenceNodeProperties;
 * PhalangerProjectReferenceNode uses it.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project.Phalanger {
    [ComVisible(true)]
    public class PhalangerReferenceNodeProperties : ReferenceNodeProperties {
        internal PhalangerReferenceNodeProperties(HierarchyNode node)
            : base(node) {
        }
    }
}
