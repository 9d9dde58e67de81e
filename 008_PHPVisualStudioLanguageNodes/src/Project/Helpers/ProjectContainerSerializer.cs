/*
 * Converts a project's nodes into a LibraryNodeContent package for caching, stamped with
 * NodesVersion. The package includes functions, non-anonymous types and constants that support
 * serialization, and data that frameworks and framework references add themselves. Each function
 * is trimmed by Cleanup, which drops type data that repeats the type hint or says mixed. Laravel
 * frameworks also add their resolved service definitions and config values.
 */
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using Type = Renvilia.PHP.Manual.Model.Type;

namespace PHP.VisualStudio.Language.Nodes.Project.Helpers
{
    public static class ProjectContainerSerializer
    {
        /// <summary>
        /// Written as nodes_v into every package that Serialize produces.
        /// </summary>
        public const int NodesVersion = 17;

        /// <summary>
        /// Serializes the project to package model.
        /// </summary>
        public static Content SerializeToCache(this IProjectContainer project)
        {
            // Returns the same LibraryNodeContent object that Serialize builds, typed as the
            // public Content.
            return Serialize(project);
        }

        /// <summary>
        /// Serializes the project to package model.
        /// </summary>
        internal static LibraryNodeContent Serialize(this IProjectContainer project)
        {
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }

            var content = new LibraryNodeContent()
            {
                nodes_v = NodesVersion,
                Constants = new List<ConstantOrProperty>(),
                Functions = new List<Function>(),
                Types = new List<Type>()
            };

            foreach (var node in project.Functions)
            {
                // Only FunctionNode instances are serialized. Functions marked as polyfills are
                // kept only when the project name contains "polyfill-", as with a project named
                // polyfill-ctype.
                if (node is FunctionNode fnode)
                {
                    //Filter out polyfill functions
                    if ((node.Kind & NodeKind.PolyfillFunc) == 0 || project.ProjectName.IndexOf("polyfill-", StringComparison.Ordinal) >= 0)
                    {
                        var f = fnode.Serialize();
                        content.Functions.Add(f.Cleanup());
                    }
                }
            }

            // Anonymous classes, and types that cannot serialize themselves, are skipped.
            foreach (var node in project.Types)
            {
                // Filter out anonymous classes
                if (node is ISerializableModel<Type> snode && node.IsAnonymous == false)
                {
                    content.Types.Add(snode.Serialize());
                }
            }

            foreach (var node in project.Constants)
            {
                if (node is ISerializableModel<ConstantOrProperty> snode)
                {
                    content.Constants.Add(snode.Serialize());
                }
            }

            // from Framework references
            foreach (var node in project.References)
            {
                // Framework references and frameworks that implement ISerializablePhpFramework
                // write their own data into the shared content.
                if (node is ISerializablePhpFramework f)
                {
                    f.SerializeTo(content);
                }
            }

            // from Frameworks
            foreach (var node in project.Frameworks)
            {
                if (node is ISerializablePhpFramework f) 
                {
                    f.SerializeTo(content);
                }

                // Laravel Services & co.
                if (node is ILaravelFramework lf)
                {
                    // Services whose definition does not resolve are skipped. The Services list is
                    // created on the first resolved service, so it stays null when there are none.
                    foreach (var s in lf.Services)
                    {
                        // ServiceClass is null when the resolved class name has an empty name
                        // part. The alias target is copied as it is.
                        if (lf.TryResolveServiceDefinition(s, out var ctypeName, out var aliasFor))
                        {
                            (content.Services ??= new List<Renvilia.Php.Manual.Model.Specialized.ServiceDefinition>())
                                .Add(new Renvilia.Php.Manual.Model.Specialized.ServiceDefinition
                                {
                                    ServiceName = s,
                                    ServiceClass = string.IsNullOrEmpty(ctypeName.Name.Value) ? null : ctypeName.ToString(),
                                    ServiceAliasTarget = aliasFor
                                });
                        }
                    }

                    // Every config key is recorded, but its value is kept only when it resolves to
                    // a string literal; otherwise null is stored. A repeated key overwrites the
                    // earlier value.
                    foreach (var c in lf.Configs)
                    {
                        (content.configs ??= new Dictionary<string, string>(StringComparer.Ordinal))[c] =
                            lf.TryGetConfigValue(c, out var v) && v is StringLiteral svalue ? svalue.Value : null;
                    }
                }
            }

            return content;
        }

        /// <summary>
        /// If data are seemingly needless or redundant (support for the old packages), clear them away.
        /// </summary>
        internal static Function Cleanup(this Function f)
        {
            // A null function is returned as null, unchanged.
            if (f != null)
            {
                // For example, a ReturnType of "int" with a ReturnTypeHint of "int" becomes null.
                // The same happens when the return type is empty or mixed.
                if (string.IsNullOrEmpty(f.ReturnType) || f.ReturnType == f.ReturnTypeHint || f.ReturnType == PHPDoc.MixedTypeName)
                {
                    // clear if the same
                    f.ReturnType = null;
                }

                var ps = f.Parameters;
                if (ps != null)
                {
                    for (int i = 0; i < ps.Length; i++)
                    {
                        // param
                        var p = ps[i];
                        if (p != null)
                        {
                            // if there is PhpDocumentatingd parameter type and it is seemingly redundant, do not serialize it:
                            if (p.Type == p.TypeHint || p.Type == PHPDoc.MixedTypeName)
                            {
                                p.Type = null;  // null means equals to TypeHint for optimization
                            }
                        }
                    }

                    // An empty array becomes null. A non-empty array is kept even if every one of
                    // its types was cleared.
                    if (ps.Length == 0)
                    {
                        f.Parameters = null;
                    }
                }
            }

            return f;
        }
    }
}
