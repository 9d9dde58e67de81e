using Renvilia.PHP.Profiler.Cachegrind.Model;
using PHP.Project.Immutable.Profiler;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Profiler.ViewWindow
{
    /// <summary>
    /// Service call back for the view control, representing a Details tool window.
    /// </summary>
    interface IFnDetailsHost
    {
        ICachegrindFile File { get; }

        /// <summary>
        /// Callers and callees come back as FnModel items, the same type NavigateTo accepts.
        /// </summary>
        IEnumerable<DetailsControl.FnModel> GetCallers(Fn fn);

        IEnumerable<DetailsControl.FnModel> GetCallees(Fn fn);

        DetailsControl.DetailsModel GetModel(Fn fn);

        IPhpProfilerNavigationService Navigation { get; }

        void NavigateTo(DetailsControl.FnModel fn);
    }
}
