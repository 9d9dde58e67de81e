using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using System.Linq;

namespace PHP.Project.Immutable.Profiler
{
    /// <summary>
    /// Service navigating to source locations. Used from plugin.
    /// </summary>
    public interface IPhpProfilerNavigationService
    {
        /// <summary>
        /// Opens the given source file at the given line; the interface itself places no rule on
        /// the line numbering.
        /// </summary>
        void NavigateTo(string path, int line);
    }
}
