// Stand-in for the project system core (Microsoft.VisualStudio.ProjectSystem), which no registry
// serves. The parts import this namespace but use none of its members.
namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    /// <summary>
    /// The properties of a project or item.
    /// </summary>
    public interface IProjectProperties
    {
    }
}
