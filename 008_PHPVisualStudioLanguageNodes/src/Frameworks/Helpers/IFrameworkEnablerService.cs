/*
 * Declares a single yes-or-no query for whether a given witness string is enabled.
 */
namespace PHP.VisualStudio.Language.Nodes.Frameworks.Helpers
{
    public interface IFrameworkEnablerService
    {
        bool IsEnabled(string witness);
    }
}
