/*
 * Lists the installed Composer packages of the root project's composer nodes as compact rows for
 * an MCP tool call, optionally narrowed by a case-insensitive name pattern. CallAsync builds one
 * matcher from the filter up front. It then walks each composer node that has installed data,
 * joins its regular and dev packages, and emits a row for each package that passes the matcher.
 * The input and output JSON metadata come from the RpcContext reader and writer through the two
 * overridden properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.LanguageServer.MCP.Protocol;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Composer;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Project;

namespace Renvilia.PHP.LanguageServer.MCP.Tools.Context
{
    /// <summary>
    /// Returns Composer dependencies from the installed workspace vendor packages.
    /// </summary>
    internal class GetComposerDependenciesTool(IMcpToolProvider host) : CommonMcpTool<GetComposerDependenciesTool.GetComposerDependenciesArguments, IList<GetComposerDependenciesTool.GetComposerDependenciesNode>>(host)
    {
        /// <inheritdoc />
        public override async ValueTask<IList<GetComposerDependenciesNode>> CallAsync(GetComposerDependenciesArguments arguments, List<TextContentModel> outputContent, CancellationToken ct)
        {
            // Rows are collected across all composer nodes. Output order is node order, then each
            // node's regular packages before its dev packages.
            var packages = new List<GetComposerDependenciesNode>();

            var nameFilter = arguments?.NameFilter;
            SubPathMatchCallback? nameFilterCallback = string.IsNullOrWhiteSpace(nameFilter)
                ? null
                : (SubPathMatchFactory.TryCreateMatcher(nameFilter.ToLowerInvariant().AsSpan(), out var cb)
                    ? cb
                    : null);

            var project = Host.RootProject;

            // A null collection is reported by throwing rather than by returning an empty list, so
            // the caller can tell "integration off" apart from "no packages".
            if (project.ComposerNodesCollection is null)
            {
                throw new NotSupportedException("Composer integration is not enabled in this language server.");
            }

            // Iterate over all composer.json files in the project
            foreach (var node in project.ComposerNodesCollection.Nodes)
            {
                var composerModel = node.InstalledModel;
                // Nodes without installed data add nothing to the result.
                if (composerModel is null)
                {
                    continue;
                }

                // Collect all packages (regular and dev dependencies)
                var allPackages = (composerModel.Packages).ConcatSafe(composerModel.PackagesDev) ?? [];

                // The `?? []` fallback makes this loop run zero times when ConcatSafe yields null.
                // A package listed under several composer nodes appears once per node, since
                // nothing removes duplicates.
                foreach (var package in allPackages)
                {
                    // Null entries inside the package lists are skipped.
                    if (package is null)
                    {
                        continue;
                    }
                    // The original-case name is what goes into the row. Only the comparison uses
                    // the lowercased copy.
                    if (nameFilterCallback is not null && !nameFilterCallback(package.Name.ToLowerInvariant().AsSpan()))
                    {
                        continue;
                    }

                    packages.Add(new GetComposerDependenciesNode
                    {
                        PackageName = package.Name,
                        PackageVersion = package.Version,
                        Description = package.Description,
                    });
                }
            }

            // When nothing matches, the result is an empty list, not null.
            return packages;
        }

        protected override JsonTypeInfo<GetComposerDependenciesArguments> InputTypeInfo => RpcContext.Reader.GetComposerDependenciesArguments;

        protected override JsonTypeInfo<IList<GetComposerDependenciesNode>> OutputTypeInfo => RpcContext.Writer.IListGetComposerDependenciesNode;

        /// <summary>
        /// Arguments for the GetComposerDependencies tool.
        /// </summary>
        public class GetComposerDependenciesArguments
        {
            /// <summary>
            /// Optional filter for package names, case-insensitive.
            /// Can contain wildcard characters (e.g. "phpunit/*", "symfony/console").
            /// </summary>
            [JsonPropertyName("nameFilter"), Description("Optional filter for package names, case-insensitive. Can contain wildcard characters (e.g. \"phpunit/*\", \"symfony/console\").")]
            public string? NameFilter { get; set; }
        }

        /// <summary>
        /// Compact package row from composer installed data.
        /// </summary>
        public class GetComposerDependenciesNode
        {
            /// <summary>
            /// The package name.
            /// </summary>
            [JsonPropertyName("packageName")]
            public required string PackageName { get; set; }

            /// <summary>
            /// The resolved package version.
            /// </summary>
            [JsonPropertyName("packageVersion")]
            public required string PackageVersion { get; set; }

            /// <summary>
            /// The package description, if available.
            /// </summary>
            [JsonPropertyName("description")]
            public string? Description { get; set; }
        }
    }
}
