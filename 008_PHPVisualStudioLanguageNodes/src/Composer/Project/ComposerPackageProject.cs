using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Composer.Model;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Composer.Project
{
    /// <summary>
    /// One installed Composer package referenced by a project. Its declarations come from the package cache
    /// when a cached stub of the same name and version exists, otherwise from its PHP files, parsed into a
    /// <see cref="ComposerPackageFolder"/>; those are then serialized into a model that can be cached.
    /// </summary>
    sealed class ComposerPackageProject : IReference, IDisposable
    {
        readonly IProject _project;
        readonly PackageModel _package;

        /// <summary>Declarations read from the package cache.</summary>
        LibraryNode? _library;

        /// <summary>Declarations parsed from the package files.</summary>
        ComposerPackageFolder? _folder;

        /// <summary>The serializable model of the declarations, from the cache or from <see cref="TrySerializeAstToContentModel"/>.</summary>
        LibraryNodeContent? _model;

        /// <summary>Packages this one requires.</summary>
        IReference[] _references = EmptyArray<IReference>.Instance;

        /// <summary>Files changed since they were read.</summary>
        readonly HashSet<string> _dirtyFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ComposerPackageProject(IProject project, ComposerNode node, PackageModel package, LibraryNodesProvider provider)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _package = package ?? throw new ArgumentNullException(nameof(package));
            if (node == null) throw new ArgumentNullException(nameof(node));
            if (provider == null) throw new ArgumentNullException(nameof(provider));

            ProjectDir = ResolveFullPackagePath(node, package);
        }

        /// <summary>
        /// Full path of the package directory: the "install-path" of Composer 2 (relative to vendor/composer),
        /// or vendor/{name} for older installed.json files.
        /// </summary>
        public static string ResolveFullPackagePath(ComposerNode node, PackageModel package)
        {
            if (!string.IsNullOrEmpty(package.InstallPath))
            {
                return Path.GetFullPath(Path.Combine(node.VendorPath, "composer", package.InstallPath));
            }

            return Path.GetFullPath(Path.Combine(node.VendorPath, package.Name.Replace('/', Path.DirectorySeparatorChar)));
        }

        public string PackageName => _package.Name;

        public string PackageVersion => _package.Version;

        public string ProjectName => _package.Name;

        public string ProjectDir { get; }

        /// <summary>
        /// Whether the declarations came from the package cache.
        /// </summary>
        public bool IsCached => _library != null;

        /// <summary>
        /// A released version is the same everywhere, so it can be looked up in and stored to the cache;
        /// development versions ("dev-main", "2.x-dev") are not.
        /// </summary>
        public bool IsCacheableVersion =>
            !string.IsNullOrEmpty(_package.Version) &&
            _package.Version.IndexOf("dev", StringComparison.OrdinalIgnoreCase) < 0;

        /// <summary>
        /// When the package files were last read.
        /// </summary>
        public DateTime LastReadFileTime { get; private set; }

        public StubId AsStubId() => new StubId { name = PackageName, version = PackageVersion };

        /// <summary>
        /// Loads the declarations from the local package cache.
        /// </summary>
        public bool TryGetComposerPackageFromCache(LibraryNodesProvider provider)
        {
            if (_library != null)
            {
                return true;
            }

            if (IsCacheableVersion &&
                provider.TryGetCachedStub(_project.TryGetProjectLogger(), _project.Tables, ProjectDir, PackageName, PackageVersion, ProjectContainerSerializer.NodesVersion, out var library, out var model))
            {
                _library = library;
                _model = model;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the package's PHP files (unless the package came from the cache).
        /// </summary>
        /// <param name="provider">The package cache.</param>
        /// <param name="packagesByName">All the packages of the installation, to resolve the required ones.</param>
        public async Task ReadFilesAsync(LibraryNodesProvider provider, IReadOnlyDictionary<string, ComposerPackageProject> packagesByName)
        {
            _references = (_package.Require ?? new Dictionary<string, string>())
                .Keys
                .Select(name => packagesByName.TryGetValue(name, out var dependency) && dependency != this ? dependency : null)
                .Where(dependency => dependency != null)
                .ToArray<IReference>();

            if (TryGetComposerPackageFromCache(provider))
            {
                return;
            }

            var folder = _folder ??= new ComposerPackageFolder(this, _references);

            await Task.Run(() =>
            {
                foreach (var path in Directory.EnumerateFiles(ProjectDir, "*.php", SearchOption.AllDirectories))
                {
                    ReadFile(folder, path);
                }
            });

            LastReadFileTime = DateTime.UtcNow;
        }

        void ReadFile(ComposerPackageFolder folder, string path)
        {
            if (!File.Exists(path))
            {
                folder.RemoveNode(path);
                return;
            }

            var code = File.ReadAllText(path);
            // parsed as the project parses its files, so the unit records its declared types
            var errors = new ErrorSink();
            AstHelpers.CreateUnit(folder, code, path, errors, Lexer.LexicalStates.INITIAL, out var unit, out var factory);
            unit.Parse(factory, errors);
            AstHelpers.FinalizeSourceUnitProperties(unit, folder, factory, null);
            factory.Dispose();
            if (unit.Ast != null)
            {
                folder.UpdateNode(GlobalCodeNode.GetNode(unit.Ast), code, ContainerUpdateFlags.Added);
                _model = null; // the declarations changed
            }
        }

        /// <summary>
        /// Notes a change of a file within the package directory.
        /// </summary>
        public void OnFileChanged(string path)
        {
            if (path != null && path.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
            {
                lock (_dirtyFiles)
                {
                    _dirtyFiles.Add(path);
                }
            }
        }

        /// <summary>
        /// Reads the files changed since they were read.
        /// </summary>
        /// <returns>Whether there were any.</returns>
        public bool UpdateDirtyFiles()
        {
            string[] dirty;
            lock (_dirtyFiles)
            {
                dirty = _dirtyFiles.ToArray();
                _dirtyFiles.Clear();
            }

            var folder = _folder;
            if (dirty.Length == 0 || folder == null)
            {
                return false;
            }

            foreach (var path in dirty)
            {
                ReadFile(folder, path);
            }

            LastReadFileTime = DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// Serializes the declarations parsed from the files into the model.
        /// </summary>
        public bool TrySerializeAstToContentModel()
        {
            var folder = _folder;
            if (_model == null && folder != null)
            {
                _model = folder.Serialize();
            }

            return _model != null;
        }

        /// <summary>
        /// Gets the serializable model of the declarations.
        /// </summary>
        public bool HasModel(out LibraryNodeContent model)
        {
            model = _model;
            return model != null;
        }

        public void Dispose()
        {
            _folder?.Dispose();
            _folder = null;
        }

        #region IReference

        /// <summary>The declarations: from the cache, from the files, or none yet.</summary>
        INodesCollection Source => (INodesCollection)_library ?? _folder;

        IReference[] IReference.References => _references;

        public IEnumerable<ITypeNode> Types => Source?.Types ?? Enumerable.Empty<ITypeNode>();

        public IEnumerable<IFunctionNode> Functions => Source?.Functions ?? Enumerable.Empty<IFunctionNode>();

        public IEnumerable<IConstantNode> Constants => Source?.Constants ?? Enumerable.Empty<IConstantNode>();

        public IEnumerable<IVariableNode> GlobalVars => Source?.GlobalVars ?? Enumerable.Empty<IVariableNode>();

        public int Version => Source?.Version ?? 0;

        public ITableType GetClass(QualifiedName name) => Source?.GetClass(name);

        public ITableFunction GetFunction(QualifiedName name) => Source?.GetFunction(name);

        public ITableConstant GetConstant(QualifiedName name) => Source?.GetConstant(name);

        public ITableVar GetGlobalVar(VariableName name) => Source?.GetGlobalVar(name);

        public IFileInfo GetFile(string fname) => Source?.GetFile(fname);

        #endregion
    }
}
