/*
 * Gives static, lazily cached access to components looked up from the editor's component model.
 * There are extension collections for reference providers, framework resolvers, PHP environment
 * providers and language server resolvers, and single services for project management, node
 * factories and PHP environment resolution. Each getter queries EditorParts.ComponentModel on
 * first use and stores the result in its private static field, so later calls reuse that object. A
 * null result is not kept, so the lookup runs again on the next access. Some collection getters
 * put an empty array in place of a null result or filter out null entries, and others return the
 * lookup result unchanged.
 */
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Providers;
using System.Collections.Generic;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes
{
    /// <summary>
    /// MEF provider access.
    /// </summary>
    internal static class NodesParts
    {
        #region Nullable Providers

        /// <summary>
        /// Gets collection of all project dependency providers in current context.
        /// </summary>
        /// <returns>A collection of providers.</returns>
        public static IEnumerable<IReferencesProvider> ReferenceProviders
        {
            get
            {
                // The ?? assignment stores the lookup once, and the empty-array fallback means a
                // failed lookup is cached as empty rather than repeated. The Where filter is
                // applied lazily on every enumeration, so null extensions are skipped each time.
                return (_referenceProviders ?? (_referenceProviders = EditorParts.ComponentModel.GetExtensions<IReferencesProvider>() ?? ArrayUtils<IReferencesProvider>.Empty))
                    .Where(x => x != null);
            }
        }
        private static IEnumerable<IReferencesProvider> _referenceProviders;

        /// <summary>
        /// Gets collection of all framework resolvers in current context.
        /// </summary>
        /// <returns>A collection of resolvers.</returns>
        public static IEnumerable<IPhpFrameworkResolver> FrameworkResolvers
        {
            get
            {
                // Follows the same pattern as ReferenceProviders: the lookup is cached once with
                // an empty fallback, and null entries are dropped on every enumeration.
                return (_frameworkResolvers ?? (_frameworkResolvers = EditorParts.ComponentModel.GetExtensions<IPhpFrameworkResolver>() ?? ArrayUtils<IPhpFrameworkResolver>.Empty))
                    .Where(x => x != null);
            }
        }
        private static IEnumerable<IPhpFrameworkResolver> _frameworkResolvers;

        /// <summary>
        /// Gets collection of all PHP environment providers in current context.
        /// </summary>
        /// <returns>A collection of providers.</returns>
        public static IEnumerable<IPhpEnvironmentProvider> PhpEnvironmentProviders
        {
            get
            {
                // There is no empty fallback here, so a null lookup result is returned as is and
                // the lookup repeats on the next access; entries are not filtered for null either.
                return _phpEnvironmentProvider ?? (_phpEnvironmentProvider = EditorParts.ComponentModel.GetExtensions<IPhpEnvironmentProvider>());
            }
        }
        private static IEnumerable<IPhpEnvironmentProvider> _phpEnvironmentProvider;

        #endregion

        #region Non-OPT

        /// <summary>
        /// Gets project nodes factory service.
        /// </summary>
        public static IProjectManagerService ProjectManagerService
        {
            get
            {
                // A null service is returned to the caller and, because null leaves the field
                // empty, looked up again on the next access.
                return _projectManagerService ?? (_projectManagerService = EditorParts.ComponentModel.GetService<IProjectManagerService>());
            }
        }
        private static IProjectManagerService _projectManagerService;

        /// <summary>
        /// Gets nodes factory service.
        /// </summary>
        public static INodesFactoryService NodesFactoryService
        {
            get
            {
                // The field is read once into a local so the null check, the assignment and the
                // return all work on the same value.
                var service = _nodesFactoryService;
                if (service == null)
                {
                    _nodesFactoryService = service = EditorParts.ComponentModel.GetService<INodesFactoryService>();
                    if (service == null)
                    {
                        // Because a null result leaves the field empty, every access that finds
                        // the component missing repeats both the lookup and this log entry.
                        ExceptionUtils.LogEntry(true, "INodesFactoryService component not found!");
                    }
                }
                return service;
            }
        }
        private static INodesFactoryService _nodesFactoryService;

        public static IPhpEnvironmentResolverService PhpEnvironmentResolverService
        {
            get
            {
                var service = _phpEnvironmentResolverService;
                if (service == null)
                {
                    // Uses the same lookup, cache and log pattern as NodesFactoryService.
                    _phpEnvironmentResolverService = service = EditorParts.ComponentModel.GetService<IPhpEnvironmentResolverService>();
                    if (service == null)
                    {
                        ExceptionUtils.LogEntry(true, "IPhpEnvironmentResolverService component not found!");
                    }
                }
                return service;
            }
        }
        private static IPhpEnvironmentResolverService _phpEnvironmentResolverService;

        /// <summary>
        /// Gets collection of all language server resolvers in current context.
        /// </summary>
        /// <returns>A collection of resolvers.</returns>
        public static IEnumerable<ILanguageServerResolver> LanguageServerResolvers
        {
            get
            {
                // Cached with an empty-array fallback like ReferenceProviders, but null entries
                // are not filtered out.
                return (_lsResolvers ?? (_lsResolvers = EditorParts.ComponentModel.GetExtensions<ILanguageServerResolver>() ?? ArrayUtils<ILanguageServerResolver>.Empty));
            }
        }
        private static IEnumerable<ILanguageServerResolver> _lsResolvers;

        #endregion

    }
}
