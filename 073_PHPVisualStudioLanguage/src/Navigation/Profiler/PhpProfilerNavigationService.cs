/*
 * Opens the requested file as a provisional document at the given line, column zero, when profiler
 * results ask to navigate to source.
 */
using System.ComponentModel.Composition;
using PHP.Project.Immutable.Profiler;

namespace PHP.VisualStudio.Language.Navigation.Profiler
{
    [Export(typeof(IPhpProfilerNavigationService))]
    class PhpProfilerNavigationService : IPhpProfilerNavigationService
    {
        public void NavigateTo(string path, int line)
        {
            ShellUtils.OpenDocumentAsProvisional(path, line, 0);
        }
    }
}
