/*
 * Browse object for project reference nodes that adds nothing to ProjectReferencesProperties and
 * is made COM-visible for automation clients.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Project;
namespace PHP.Project.Phalanger
{
    [ComVisible(true)]
    public class PhalangerProjectReferenceNodeProperties : ProjectReferencesProperties 
    {
        internal PhalangerProjectReferenceNodeProperties(ProjectReferenceNode node)
            : base(node)
        {
        }
    }

}
