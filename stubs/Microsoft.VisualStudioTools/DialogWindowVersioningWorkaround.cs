// Stand-in: only the members that the project calls.
using Microsoft.VisualStudio.PlatformUI;

namespace Microsoft.VisualStudioTools
{
    /// <summary>
    /// The shell's dialog window under a name of this library, so that XAML roots name this class
    /// rather than the shell's, whose assembly changes with each Visual Studio version.
    /// </summary>
    public class DialogWindowVersioningWorkaround : DialogWindow
    {
    }
}
