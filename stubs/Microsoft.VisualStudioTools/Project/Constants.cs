// Stand-in for the shared Visual Studio tools helpers (Microsoft.VisualStudioTools): the project
// constants. The parts name the class (a using alias in 036) but call none of its members.
namespace Microsoft.VisualStudioTools.Project
{
    public static class Constants
    {
    }
}
