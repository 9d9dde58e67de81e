/*
 * Supplies profiler launch profiles.
 */
using System.Collections.Generic;

namespace PHP.Project.Immutable.Profiler
{
    public interface IPhpProfilerLaunchProfileProvider
    {
        /// <summary>
        /// Returns an enumerable of launch profiles.
        /// </summary>
        IEnumerable<PhpProfilerLaunchProfile> GetLaunchProfiles();
    }
}
