/*
 * Builds a library node from a parsed content model. The constructor turns the content's
 * functions, constants and types into library node objects, appends whatever the overridable hooks
 * supply, resolves class aliases against the collected types, and keeps service definitions,
 * config values and Blade components for later lookups. The Laravel and Blade interface members
 * answer queries from those stored tables and return empty results when the content carried none.
 * Phar archives under a Composer package root are opened on first request and cached per path in a
 * dictionary shared by all callers.
 */
using System.Collections.Concurrent;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Manual.Model;
using Renvilia.Php.Manual.Model.Specialized;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Phar;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    public class LibraryNodeFromContent : LibraryNode, IProjectWithPharFiles, ILaravelFramework, IBladeComponentsProvider
    {
        /// <summary>
        /// Service definitions keyed case-insensitively by service name; stays null when the
        /// content declares no services, so every lookup checks for null first.
        /// </summary>
        readonly Dictionary<string /* Service name */, ServiceDefinition> _services;
        /// <summary>
        /// Config key to string value map taken from LibraryNodeContent; null for any other Content
        /// type.
        /// </summary>
        readonly Dictionary<string, string> _configs;
        readonly List<BladeComponentMeta> _blade_components;

        public LibraryNodeFromContent(Content root, string name, string lang, ILibraryNodeLocation location, INodesCollection tables = null)
            : base(name, lang, location, tables)
        {
            // Nodes are gathered in local lists first so hook results and alias types can be
            // appended before the arrays are published.
            var functions = new List<IFunctionNode>();
            var types = new List<ITypeNode>();
            var constants = new List<IConstantNode>();

            if (root.Functions != null)
            {
                foreach (var m in root.Functions)
                    functions.Add(new LibraryFunctionNode(m, this));
            }

            if (root.Constants != null)
            {
                foreach (var item in root.Constants)
                {
                    // null, true and false become builtin constant nodes instead of ordinary
                    // library constants.
                    if (IsMagicConstant(item))
                    {
                        constants.Add(new BuiltinConstantNode(item, this));
                    }
                    else
                    {
                        constants.Add(new LibraryConstantNode(item, this));
                    }
                }
            }

            if (root.Types != null)
            {
                foreach (var m in root.Types)
                {
                    // skip declarations named as reserved types
                    if (!NameHelpers.IsReservedTypeName(m.Name))
                    {
                        types.Add(new LibraryTypeNode(m, this));
                    }
                }
            }

            // Hooks run after the content's own members, so subclasses append rather than replace;
            // the default hooks return empty arrays.
            functions.AddRange(GetAdditionalFunctions());
            types.AddRange(GetAdditionalTypes());
            constants.AddRange(GetAdditionalConstants());

            // library with class aliases
            if (root.ClassAliases != null && root.ClassAliases.Count > 0)
            {
                //create dicitonary from the declared tipes
                var namedTypes = types.ToDictionarySafe();

                // Each entry takes one of three paths: a target class found among the collected
                // types gives an aliased type node, plus a primitive extension node when the alias
                // is a primitive type name; an unknown target with a different name records a name
                // mapping; an alias equal to its unknown target is dropped.
                foreach (var entry in root.ClassAliases)
                {
                    //find if the entry is really alias
                    var aliasName = QualifiedName.Parse(entry.Alias, true);
                    var className = QualifiedName.Parse(entry.ClassName, true);

                    ITypeNode origClass;
                    if (namedTypes.TryGetValue(className, out origClass))
                    {
                        if (aliasName.IsPrimitiveTypeName)
                        {
                            var extension = new PrimitiveTypeExtensionNode(origClass);
                            if (extension != null) types.Add(extension);
                        }

                        //creates the aliType
                        types.Add(new AliasedTypeNode(origClass, aliasName));
                    }
                    else if (aliasName != className)  // alias to other class
                    {
                        // A later entry with the same alias overwrites an earlier one.
                        _aliases[aliasName] = className;
                    }
                }
            }

            if (root.Services != null && root.Services.Count != 0)
            {
                _services = new Dictionary<string, ServiceDefinition>(StringComparer.OrdinalIgnoreCase);
                foreach (var service in root.Services)
                {
                    // A duplicate service name keeps the last definition.
                    _services[service.ServiceName] = service;
                }
            }

            if (root is LibraryNodeContent content)
            {
                _configs = content.configs;
                _blade_components = content.Components;
            }

            // Published only now, after hook and alias nodes have been appended.
            Functions = functions.ToArray();
            Types = types.ToArray();
            Constants = constants.ToArray();

            FreeStringTable();
        }

        private static bool IsMagicConstant(ConstantOrProperty c)
        {
            return
                string.Equals(c.Name, "null", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Name, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Name, "false", StringComparison.OrdinalIgnoreCase);
        }

        protected virtual IEnumerable<IFunctionNode> GetAdditionalFunctions() => EmptyArray<IFunctionNode>.Instance;

        protected virtual IEnumerable<ITypeNode> GetAdditionalTypes() => EmptyArray<ITypeNode>.Instance;

        protected virtual IEnumerable<IConstantNode> GetAdditionalConstants() => EmptyArray<IConstantNode>.Instance;

        #region ILaravelFramework

        /// <summary>
        /// Follows alias targets until a definition carrying a class is found, with at most three
        /// lookups, so a cycle such as a to b to a ends without a result. Example: a aliases b and
        /// b has class X; hop 0 finds a with no class and moves to b, hop 1 returns X.
        /// </summary>
        bool ILaravelFramework.TryResolveServiceClass(string serviceName, out QualifiedName serviceClass)
        {
            if (_services != null)
            {
                // cap the number of alias hops
                for (int hops = 0; hops < 3 && serviceName != null && _services.TryGetValue(serviceName, out var service); hops++)
                {
                    if (service.ServiceClass != null)
                    {
                        serviceClass = QualifiedName.Parse(service.ServiceClass, true);
                        return true;
                    }
                    if (service.ServiceAliasTarget == null)
                    {
                        break;
                    }
                    serviceName = service.ServiceAliasTarget;
                }
            }

            serviceClass = default;
            return false;
        }

        /// <summary>
        /// Single lookup that does not follow aliases; returns the stored class and alias target as
        /// they are.
        /// </summary>
        bool ILaravelFramework.TryResolveServiceDefinition(string serviceName, out QualifiedName serviceClass, out string serviceAlias)
        {
            if (_services != null && _services.TryGetValue(serviceName, out var service))
            {
                serviceClass = QualifiedName.Parse(service.ServiceClass, true);
                serviceAlias = service.ServiceAliasTarget;
                return true;
            }
            serviceClass = default;
            serviceAlias = null;
            return false;
        }

        /// <summary>
        /// The cast gives both operands of ?? the same type; with no services an empty array is
        /// returned.
        /// </summary>
        IEnumerable<string> ILaravelFramework.Services => (IEnumerable<string>)_services?.Keys ?? EmptyArray<string>.Instance;

        bool ILaravelFramework.TryGetConfigValue(string key, out IExpression value)
        {
            // A key mapped to null counts as missing.
            if (_configs != null && _configs.TryGetValue(key, out var str) && str != null)
            {
                // The value becomes a string literal expression with an invalid span, since it has
                // no source position.
                value = StringLiteral.Create(Renvilia.PHP.Text.Span.Invalid, str);
                return true;
            }

            value = null;
            return false;
        }

        IEnumerable<string> ILaravelFramework.Configs => (_configs == null || _configs.Count == 0) ? (IEnumerable<string>)EmptyArray<string>.Instance : _configs.Keys;

        /// <summary>
        /// Paths, model attributes and ide json are not backed by the content, so these members
        /// report nothing.
        /// </summary>
        IEnumerable<LaravelPathData> ILaravelFramework.Paths => LaravelPathData.EmptyArray;

        bool ILaravelFramework.TryGetModelAttributes(QualifiedName modelQN, out IReadOnlyList<(string column, string type)> attributes)
        {
            attributes = null;
            return false;
        }

        bool ILaravelFramework.AddIdeJson(string path, string content)
        {
            return false;
        }

        /// <summary>
        /// Filters the stored Blade components by kind into a new array on every call; the three
        /// provider properties below differ only in the kind passed.
        /// </summary>
        IEnumerable<BladeComponentMeta> EnumerateBladeViews(BladeComponentMeta.BladeComponentType type)
        {
            if (_blade_components == null || _blade_components.Count == 0)
            {
                return BladeComponentMeta.EmptyArray;
            }

            var result = new ValueList<BladeComponentMeta>(_blade_components.Count);
            foreach (var component in _blade_components)
            {
                if (component.Type == type)
                    result.Add(component);
            }

            return result.ToArray();
        }

        IEnumerable<BladeComponentMeta> IBladeComponentsProvider.Views => EnumerateBladeViews(BladeComponentMeta.BladeComponentType.View);
        IEnumerable<BladeComponentMeta> IBladeComponentsProvider.Components => EnumerateBladeViews(BladeComponentMeta.BladeComponentType.ViewComponent);
        IEnumerable<BladeComponentMeta> IBladeComponentsProvider.LivewireViews => EnumerateBladeViews(BladeComponentMeta.BladeComponentType.LivewireView);

        #endregion

        #region IProjectContainingPharFiles

        private ConcurrentDictionary<string, IPharProject> _phar_files;

        /// <summary>
        /// Only paths under the package root of a Composer location are served; any other path, a
        /// missing file or a failure to open yields null. Example: root C:\pkg and path
        /// C:\pkg\tools\x.phar pass the case-insensitive subpath check; the first call opens and
        /// caches the archive, later calls return the cached project.
        /// </summary>
        IPharProject IProjectWithPharFiles.GetPharFile(string pharFilePath)
        {
            if (Location is ComposerNodesLocation loc && loc.PackageRoot != null &&
                PathUtils.IsSubPath(loc.PackageRoot.AsSpan(), pharFilePath.AsSpan(), out var _, StringComparison.InvariantCultureIgnoreCase))
            {
                if (_phar_files != null && _phar_files.TryGetValue(pharFilePath, out var phar))
                {
                    return phar;
                }
                else if (File.Exists(pharFilePath))
                {
                    if (_phar_files == null)
                    {
                        // CompareExchange installs the dictionary only while the field is still
                        // null, so concurrent first calls end up sharing one instance.
                        Interlocked.CompareExchange(ref _phar_files, new ConcurrentDictionary<string, IPharProject>(), null);
                    }
                    try
                    {
                        // The assignment stores the new project and returns it; any exception
                        // while opening is swallowed and falls through to the null return.
                        return _phar_files[pharFilePath] = new PharProject(PharFile.OpenPharFile(pharFilePath));
                    }
                    catch
                    {
                        // pass through
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Minimal file info for a phar entry: it keeps only name, code and owning project and
        /// exposes no AST or declarations.
        /// </summary>
        sealed class PharEntryFileInfo : IFileInfo
        {
            public string Code { get; set; }
            public GlobalCode Ast => null;
            public IProject Project { get; set; }
            public IFunctionNode[] Functions => EmptyArray<IFunctionNode>.Instance;
            public IConstantNode[] Constants => EmptyArray<IConstantNode>.Instance;
            public ITypeNode[] Types => EmptyArray<ITypeNode>.Instance;
            public string FileName { get; set; }
        }

        sealed class PharProject : PharProjectContainer
        {
            public PharProject(PharFile file) : base(file)
            {
                this.Initialize(file);
            }

            /// <summary>
            /// Each entry is recorded under the fake full path given by the container, with its
            /// text held in memory.
            /// </summary>
            protected override IFileInfo CreateNode(string entryPath, string fakeFullPath, string code)
            {
                return new PharEntryFileInfo()
                {
                    FileName = fakeFullPath,
                    Code = code,
                    Project = this
                };
            }

            /// <summary>
            /// Returns null for file infos that CreateNode did not create.
            /// </summary>
            protected override string GetContent(IFileInfo node)
            {
                return (node as PharEntryFileInfo)?.Code;
            }
        }

        #endregion
    }
}
