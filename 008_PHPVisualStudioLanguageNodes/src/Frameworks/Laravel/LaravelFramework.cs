using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Generators;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    /// <summary>
    /// Represents a Laravel framework instance associated with a project.
    /// Finds loaded configs and services.
    /// </summary>
    sealed partial class LaravelFramework
        : BasePhpFramework,
        ICfgAnalysisExtension,
        IProjectFrameworks,
        ILaravelFramework,
        IExpectedArgumentsProvider,
        IWellKnownSemanticProvider,
        IBladeComponentsProvider,
        IBladeDirectivesProvider,
        ISerializablePhpFramework,
        IPhpCodeGeneratorsProvider,
        IDisposable
    {
        readonly IProject _project;

        readonly IdeJsonCollection _ide_json;

        readonly KnownServicesCache _services;
        readonly KnownConfigCache _configs;
        readonly LaravelPathCache _paths;
        readonly RoutesCache _routes;
        readonly ModelAttributesCache _modelAttributesCache;

        /// <summary>Zero if rule files haven't been populated yet.</summary>
        int _ideJsonRulesPopulated;

        /// <summary>Zero if non-rule files haven't been populated yet.</summary>
        int _ideJsonDirectoryFilesPopulated;

        /// <summary>
        /// Gets the list of known services.
        /// </summary>
        IEnumerable<string> ILaravelFramework.Services => _services.EnumerateNodes().Select(node => node.ServiceName);

        /// <summary>
        /// Try to resolve the service definition.
        /// </summary>
        /// <param name="serviceName">The name of the service.</param>
        /// <param name="serviceClass">Resolved service class or <see cref="QualifiedName.Empty"/>.</param>
        /// <param name="serviceAlias">Remapped service alias name or <c>null</c>.</param>
        /// <returns><c>True</c> if any definition was resolved.</returns>
        bool ILaravelFramework.TryResolveServiceDefinition(string serviceName, out QualifiedName serviceClass, out string? serviceAlias)
        {
            serviceClass = default;
            serviceAlias = null;

            // The cast to ServiceKey lets the service name be used as the cache lookup key.
            var node = _services.GetNode((ServiceKey)serviceName);
            // Follows at most 8 links through merged instances so that a chain of merged nodes
            // cannot loop forever; if no concrete instance or alias is reached within that bound,
            // the lookup fails.
            for (int i = 0; node != null && i < 8; i++)
            {
                if (node is ServiceInstance si)
                {
                    serviceClass = si.ServiceClass;
                    return true;
                }

                if (node is ServiceAlias sa)
                {
                    serviceAlias = sa.TargetServiceName;
                    return true;
                }

                // Any other node kind ends the walk without a result.
                if (node is not MergedServiceInstances mi)
                {
                    break;
                }

                // A merged node is resolved by its first instance only; an empty Instances array
                // would throw here.
                node = mi.Instances[0];
            }

            return false;
        }

        /// <summary>
        /// Try to resolve a service name to a method return type.
        /// </summary>
        /// <param name="serviceName">A name of the service.</param>
        /// <param name="serviceClass">The resolved service name.</param>
        /// <returns><c>True</c> if <paramref name="serviceName"/> was resolved to a class name.</returns>
        public bool TryResolveServiceClass(string serviceName, out QualifiedName serviceClass)
        {
            return TryResolveServiceClass(serviceName, out serviceClass, 0);
        }

        bool TryResolveServiceClass(string serviceName, out QualifiedName serviceClass, int recursion)
        {
            return TryResolveServiceClass(_services.GetNode((ServiceKey)serviceName), out serviceClass, recursion);
        }

        bool TryResolveServiceClass(IServiceInstance? instance, out QualifiedName serviceClass, int recursion)
        {
            if (instance is not null)
            {
                if (instance is ServiceInstance si)
                {
                    serviceClass = si.ServiceClass;
                    return true;
                }

                // Aliases are followed at most two levels deep, which bounds alias cycles; a
                // deeper alias chain yields false.
                if (instance is ServiceAlias sa && recursion < 2)
                {
                    return TryResolveServiceClass(sa.TargetServiceName, out serviceClass, recursion + 1);
                }

                if (instance is MergedServiceInstances sm)
                {
                    // Recursion is not incremented for merged instances, so only alias hops count
                    // toward the depth limit.
                    return TryResolveServiceClass(sm.Instances[0], out serviceClass, recursion);
                }
            }

            // On failure the out value is a name with an empty base name, not the default
            // QualifiedName returned by the interface method above.
            serviceClass = new QualifiedName(Name.EmptyBaseName);
            return false;
        }

        /// <summary>
        /// Tries to resolve the type of a named config key from loaded and detected configurations.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <param name="value">Returns the original expression that was found.</param>
        /// <returns><c>True</c> if the value was found.</returns>
        public bool TryGetConfigValue(string key, [NotNullWhen(true)] out IExpression? value)
        {
            // A missing config cache or a missing entry both yield false rather than throwing.
            var entry = _configs?.GetNode(new ConfigKey(key));

            value = entry?.Value;
            return value is not null;
        }

        /// <summary>
        /// Gets the list of known configurations.
        /// </summary>
        public IEnumerable<string> Configs
        {
            get
            {
                var cache = _configs;

                return cache.EnumerateNodes().Select(config => config.Key);
            }
        }

        /// <summary>
        /// Gets the list of paths
        /// </summary>
        public IEnumerable<LaravelPathData> Paths
        {
            get
            {
                // Only the view folder paths are returned; a null Paths value becomes an empty
                // array so callers can always enumerate.
                return _paths.GetNode(new LaravelPathKey(LaravelPathKey.PathType.Views)).Paths ?? LaravelPathData.EmptyArray;
            }
        }

        bool ILaravelFramework.TryGetModelAttributes(QualifiedName modelQN, out IReadOnlyList<(string column, string type)>? attributes)
        {
            // A model with no cached entry reports false and a null list.
            var value = _modelAttributesCache?.GetNode(modelQN);
            if (value is not null)
            {
                var columns = value.Columns;

                // Columns are folded in array order, so a later entry with the same name replaces
                // an earlier one, and ordinal comparison keeps names that differ only in case
                // distinct.
                Dictionary<string, string?> dict = new Dictionary<string, string?>(columns.Length, StringComparer.Ordinal);
                foreach (var col in columns.AsSpan())
                {
                    if (col.name is not null)
                    {
                        // An overwritten entry drops any type gathered so far for that name; a
                        // later entry for the same name can add it back.
                        if (col.overwritten)
                        {
                            dict.Remove(col.name);
                        }
                        else
                        {
                            var type = col.type;
                            // When the type is unknown, a cast is tried first and then the last
                            // type stored for the name, so a later entry without a type does not
                            // erase an earlier known type.
                            if (type is null)
                            {
                                // We don't know the accessor, but we know how to cast this.
                                if (col.castTo is not null)
                                {
                                    type = LaravelFrameworkExtensions.TranslateCastToColumnType(_project.Tables, col.castTo);
                                }

                                // We don't have a way to derive the column type, so let's re-use some previous type.
                                if (type is null && dict.TryGetValue(col.name, out var previousType))
                                {
                                    type = previousType;
                                }
                            }

                            // The stored type can still be null when neither a cast nor a previous
                            // type supplied one; the name is kept so the attribute is listed.
                            dict[col.name] = type;
                        }
                    }
                }

                // A model whose columns were all nameless or overwritten reports false, the same
                // as a model with no cache entry.
                if (dict.Count != 0)
                {
                    // The null-forgiving operator only silences the compiler; column types in the
                    // list may still be null.
                    attributes = dict.Select(pair => (pair.Key, pair.Value!)).ToList();
                    return true;
                }
            }

            attributes = null;
            return false;
        }

        /// <summary>
        /// Try to add a json IDE entry.
        /// </summary>
        /// <returns><c>True</c> if was able to add an entry.</returns>
        /// <remarks>
        /// This method should be called after the framework has been initialized with the project.
        /// </remarks>
        bool ILaravelFramework.AddIdeJson(string path, string content)
        {
            // Returns false when the IDE json collection is absent instead of throwing.
            return _ide_json?.AddIdeJson(path, content) ?? false;
        }

        readonly Dictionary<FunctionKey, ReturnTypeCallback> _returnTypeOverrides;
    }
}
