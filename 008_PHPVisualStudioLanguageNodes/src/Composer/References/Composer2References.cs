using System.Collections.Generic;
using System;

namespace PHP.VisualStudio.Language.Nodes.Composer.References
{
    /// <summary>
    /// Returns references only for projects that provide a Composer nodes collection, and null
    /// otherwise.
    /// </summary>
    public sealed class ComposerReferencesProvider : Renvilia.PHP.Nodes.Providers.IReferencesProvider
    {
        public Renvilia.PHP.Nodes.Providers.IProjectReferences GetReferences(Renvilia.PHP.Nodes.Project.IProject project)
        {
            //
            if (project?.GetService<IComposerNodesCollection>() is IComposerNodesCollection col)
            {
                return new ComposerReferences(project);
            }

            //
            return null;
        }
    }

    public static class ComposerReferencesSetup
    {
        /// <summary>
        /// Count of background workers processing references at the moment.
        /// </summary>
        public static int PendingWorkers => _pendingWorkers;
        /// <summary>
        /// An internal field, so Interlocked can update it from ComposerReferences.
        /// </summary>
        internal static int _pendingWorkers = 0;

        public static bool EnableOnlineCache = true;

        public static HashSet<string> NonCacheableVersions => s_noncacheable_versions;

        /// <summary>
        /// Ordinal comparison means the match is case-sensitive: "Master" is not treated as
        /// non-cacheable.
        /// </summary>
        private static readonly HashSet<string> s_noncacheable_versions = new HashSet<string>(StringComparer.Ordinal) { "dev-main", "main", "dev-master", "master", "dev-development", "dev" };

        /// <summary>
        /// Poll frequency for file changes if references are still being updated.
        /// </summary>
        public static TimeSpan CoolDownTime = TimeSpan.FromSeconds(2);

        /// <summary>
        /// We want to avoid polling for file changes in packages being analysed.
        /// Once references have been loaded fully, simply cool down for a time for file changes.
        /// </summary>
        public static TimeSpan FileChangeCoolDownTime = TimeSpan.FromSeconds(1 * 60 /* once per minute */);
    }
}
