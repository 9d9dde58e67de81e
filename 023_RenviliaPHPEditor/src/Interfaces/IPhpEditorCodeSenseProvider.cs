/*
 * Factory that creates tooltip and help-URL handlers for one project and file name.
 */
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Editor.Interfaces
{
    public interface IPhpEditorCodeSenseProvider
    {
        IPhpEditorToolTipHandler CreateToolTipHandler(IProject project, string fname);
        IPhpEditorHelpUrlHandler CreateHelpUrlHandler(IProject project, string fname);
    }
}
