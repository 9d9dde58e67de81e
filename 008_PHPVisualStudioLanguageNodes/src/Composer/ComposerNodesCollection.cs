using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.Text;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Composer.Model;
using PHP.VisualStudio.Language.Nodes.Composer.PSR;
using PHP.VisualStudio.Language.Nodes.Composer.References;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Composer
{
    /// <summary>
    /// Event arguments for when a node in the collection changes.
    /// </summary>
    public sealed class ComposerNodeChangeEventArgs : EventArgs
    {
        /// <summary>
        /// The node that was replaced with the new node.
        /// </summary>
        public ComposerNode OldNode
        {
            get;
            internal set;
        }

        /// <summary>
        /// The new node that replaced the old node.
        /// </summary>
        public ComposerNode NewNode
        {
            get;
            internal set;
        }
    }

    /// <summary>
    /// Event arguments for when a file in vendor directory changes.
    /// </summary>
    public readonly struct VendorFileChangeEventArgs
    {
        public ComposerNode Node
        {
            get;
        }

        /// <summary>
        /// The full path to the file changed.
        /// </summary>
        public string PathOrUri
        {
            get;
        }

        public VendorFileChangeEventArgs(ComposerNode node, string pathOrUri)
        {
            Node = node ?? throw new ArgumentNullException(nameof(node));
            PathOrUri = pathOrUri ?? throw new ArgumentNullException(nameof(pathOrUri));
        }
    }

    /// <summary>
    /// Provides a collection of composer nodes that is associated with a project.
    /// </summary>
    public class ComposerNodesCollection : IComposerNodesCollection, IDisposable
    {
        private static readonly string s_composer_json = "composer.json";
        private static readonly string s_installed_json = "installed.json";
        private static readonly string s_vendor = "vendor";
        private static readonly string s_vendor_bin = "vendor/bin";
        private static readonly string s_composer = "composer";
        private static string s_laravel_ide => LaravelFrameworkExtensions.s_laravel_ide;
        private static readonly string s_laravel_idea = "_laravel_idea";

        readonly IProject _project;

        private ValueList<ComposerNode> _nodes;

        /// <summary>
        /// An empty or whitespace relative path falls back to the default, e.g. dir "C:\p" with no
        /// vendor-dir gives "C:\p\vendor"; a rooted relative path replaces dir entirely through
        /// Path.Combine.
        /// </summary>
        static string GetFullPath(string dir, string relative, string @default)
        {
            string path = string.IsNullOrWhiteSpace(relative) ? @default : relative;
            return System.IO.Path.GetFullPath(Path.Combine(dir, path));
        }

        public ReadOnlySpan<ComposerNode> Nodes => _nodes.AsSpan();

        public DateTime LastWriteTimeUtc
        {
            get;
            private set;
        }

        private void Touch()
        {
            this.LastWriteTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Event triggered when one of the nodes in the collection has changed.
        /// </summary>
        public event EventHandler<ComposerNodeChangeEventArgs> OnComposerNodeChanged;

        /// <summary>
        /// Triggeres when the content at one of the folders was changed.
        /// </summary>
        public event EventHandler<VendorFileChangeEventArgs> OnVendorFileChanged;

        /// <summary>
        /// Represents <c>'composer.json'</c> file located in the directory.
        /// </summary>
        readonly struct ComposerJsonNode
        {
            /// <summary>
            /// Parsed composer.json. May be <c>null</c> if cannot read the file.
            /// </summary>
            public ComposerJsonModel Model
            {
                get;
            }

            /// <summary>
            /// Full path to the vendor direcotry considering <see cref="ComposerJsonModel.Config"/>.
            /// </summary>
            public string VendorPath
            {
                get;
            }

            /// <summary>
            /// Full path to the binaries directory.
            /// </summary>
            public string VendorBinPath
            {
                get;
            }

            /// <summary>
            /// Full path to the <c>'composer.json'</c> file.
            /// </summary>
            public string ComposerJsonPath
            {
                get;
            }

            /// <summary>
            /// Full path to the <c>'installed.json</c> file.
            /// </summary>
            public string InstalledJsonPath
            {
                get;
            }

            /// <summary>
            /// PSR autoload rules.
            /// </summary>
            public PsrRule[] PsrRules
            {
                get;
            }

            /// <summary>
            /// With a null model the paths stay null and PsrRules is an empty array, so callers can
            /// iterate the rules without a null check but must not assume VendorPath is set.
            /// </summary>
            public ComposerJsonNode(ComposerJsonModel model, string dir)
            {
                Model = model;
                ComposerJsonPath = Path.Combine(dir, s_composer_json);
                if (model != null)
                {
                    VendorPath = GetFullPath(dir, model.Config?.VendorDir, s_vendor);
                    VendorBinPath = GetFullPath(dir, model.Config?.BinDir, s_vendor_bin);
                    // installed.json always sits at {vendor}/composer/installed.json, following
                    // any custom vendor-dir from the config.
                    InstalledJsonPath = System.IO.Path.Combine(VendorPath, s_composer, s_installed_json);

                    PsrRules = model.EnumeratePsrAutoloadRules().ToArray();
                }
                else
                {
                    VendorPath = null;
                    VendorBinPath = null;
                    InstalledJsonPath = null;
                    PsrRules = EmptyArray<PsrRule>.Instance;
                }
            }
        }

        /// <summary>
        /// Keys are directory paths compared case-insensitively, so "C:\Proj" and "c:\proj" share
        /// one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, ComposerJsonNode> _composer_json_cache = new(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Initializes an new composer node collection.
        /// </summary>
        public ComposerNodesCollection(IProject project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
        }

        /// <summary>
        /// Adds file watcher for the workspace folder, so when <c>'installed.json'</c> changes, new packages will be parsed.
        /// </summary>
        internal void Initialize()
        {
            var watcher = _project.GetService<IProjectFolderContentService>();
            if (watcher != null)
            {
                watcher.FileEvent += FileEvent;

                if (!string.IsNullOrEmpty(_project.ProjectDir))
                {
                    // Handle initially
                    TryHandle(Path.Combine(_project.ProjectDir.TrimFileScheme(), s_vendor, s_composer, s_installed_json), false);
                }
            }
        }

        bool GetOrUpdateComposerJson(string dir, bool forceUpdate, out ComposerJsonNode result)
        {
            if (!string.IsNullOrEmpty(dir))
            {
                // The cached entry wins unless forceUpdate is set, so an edited composer.json is
                // only picked up through a change event.
                if (forceUpdate == false && _composer_json_cache.TryGetValue(dir, out result))
                {
                    return true;
                }

                if (TryParseJson(Path.Combine(dir, s_composer_json), out var model))
                {
                    // GetOrAdd keeps an entry another thread added first, so on a forced update an
                    // existing entry is not replaced by the newly parsed model.
                    result = _composer_json_cache.GetOrAdd(dir, _dir => new ComposerJsonNode(model, _dir));
                    return true;
                }
                else
                {
                    // remove cache
                    _composer_json_cache.TryRemove(dir, out _);
                }
            }

            result = default;
            return false;
        }

        /// <summary>
        /// Walks down from the root one segment at a time and stops at the first directory with a
        /// composer.json, so the outermost composer.json on the path wins.
        /// </summary>
        bool GetOrUpdateComposerJson(string path, ReadOnlySpan<char> subpath, out ComposerJsonNode result)
        {
            var dir = string.IsNullOrEmpty(path) ? string.Empty : System.IO.Path.GetFullPath(path.TrimFileScheme());

            foreach (var segment in subpath.EnumerateSegments())
            {
                // Checked before appending the segment, so the root itself is tried first and the
                // final directory of the path is never tried.
                if (GetOrUpdateComposerJson(dir, false, out result))
                {
                    return true;
                }

                dir = Path.Combine(dir, segment.ToString());
            }

            result = default;
            return false;
        }

        /// <summary>
        /// Checks whether <paramref name="path"/> (or <paramref name="workspace_root"/> as root) points to a file under <c>'vendor'</c> directory.
        /// </summary>
        public bool IsVendorFile(string workspace_root, string path, out string installed_json_path, out string vendor_path)
        {
            installed_json_path = vendor_path = null;

            // Paths outside this workspace root are rejected before any file access.
            if (workspace_root.AsSpan().IsSubPath(path.AsSpan(), out var subpath, StringComparison.InvariantCultureIgnoreCase))
            {
                // initialize cache from subpath
                GetOrUpdateComposerJson(workspace_root, subpath, out var json_node);

                // Every cached composer.json is checked, not only the one just found, so a file
                // can match a vendor directory that belongs to another folder.
                if (_composer_json_cache.Count != 0)
                {
                    foreach (var cached in _composer_json_cache)
                    {
                        json_node = cached.Value;

                        // A node whose model failed to parse has a null VendorPath, which must not
                        // match any path.
                        if (json_node.VendorPath.AsSpan().IsSubPath(path.AsSpan(), out var _, StringComparison.InvariantCultureIgnoreCase))
                        {
                            json_node = cached.Value;
                            vendor_path = json_node.VendorPath;
                            json_node = cached.Value;
                            installed_json_path = json_node.InstalledJsonPath;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks whether <paramref name="path"/> points to a file under <c>'vendor'</c> directory and updates <paramref name="installed_json_path"/> if so.
        /// </summary>
        public bool IsVendorFile(string path, out string installed_json_path, out string vendor_path)
        {
            var prj = _project as IProjectMultipleFolders;
            // A single-folder project is treated as one folder whose root is ProjectDir.
            var count = prj?.FoldersCount ?? 1;
            for (int i = 0; i < count; i++)
            {
                var wsroot = prj != null ? prj.GetFolder(i)?.ProjectDir : _project.ProjectDir;
                if (IsVendorFile(wsroot, path, out installed_json_path, out vendor_path))
                {
                    return true;
                }
            }

            installed_json_path = vendor_path = null;
            return false;
        }

        /// <summary>
        /// Checks whether given file contains composer cached deployment package,
        /// which should be ignored from indexing.
        /// </summary>
        public static bool IsComposerCachePath(string pathOrUri)
        {
            // check file is located within .docker/cache
            // ~/.docker/cache/repo/<guid>/vendor/composer
            // https://getcomposer.org/doc/06-config.md#cache-dir

            bool has_vendor = false, has_posibility = false;
            foreach (var segment in pathOrUri.AsSpan().EnumerateSegments())
            {
                // Only the segment right after a vendor/composer pair is tested, and it must be
                // exactly 8 lowercase hex characters; uppercase letters do not match.
                if (has_posibility && segment.Length == 8) // guid of 8 characters
                {
                    var i = 0;
                    for (; i < segment.Length; i++)
                    {
                        var ch = segment[i];
                        if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f'))
                        {
                            break;
                        }
                    }

                    if (i == segment.Length)
                    {
                        // winner!
                        return true;
                    }
                }

                // Any segment other than "vendor" or a "composer" that follows it resets the
                // state, so the three segments must be consecutive.
                if (segment.Equals(s_vendor.AsSpan(), StringComparison.Ordinal))
                {
                    has_vendor = true;
                }
                else if (has_vendor && segment.Equals(s_composer.AsSpan(), StringComparison.Ordinal))
                {
                    has_posibility = true;
                }
                else
                {
                    has_vendor = has_posibility = false;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the package stored at <paramref name="packagePath"/> is worth indexing.
        /// </summary>
        /// <returns>Returns <c>true</c> when the package can be indexed.</returns>
        public static bool IsPackageWorthHandling(string packagePath, ReadOnlySpan<char> org, ReadOnlySpan<char> name)
        {
            // ignore symlinks (should index the real target, same package may be referenced several times - e.g. both vendor and library,
            // may cause unnecessary conflicts when indexing _ide_helper.php)
            if (PathUtils.TryResolveLinkTarget(packagePath, out packagePath))
            {
                return false; // ignore
            }

            return true;
        }

        internal static bool IsInstallPathIgnored(IProject project, ReadOnlySpan<char> vendorPath, ReadOnlySpan<char> packageInstallPath)
        {
            // Install paths under the vendor directory are always reported as ignored; a path
            // outside vendor is kept only if it lies under one of the project roots.
            if (!vendorPath.IsSubPath(packageInstallPath, out var _, StringComparison.InvariantCultureIgnoreCase))
            {
                // indexing of the packages located next to the project
                // may cause break, e.g. indexing of Illuminate/Console from another place,
                // when we are indexing current project which contains this dependency
                foreach (var projectroot in project.ProjectRootDirectories())
                {
                    if (projectroot.AsSpan().IsSubPath(packageInstallPath, out var _, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Checks whether a package should be ignored by its name.
        /// </summary>
        public static bool IsPackageIgnored(ReadOnlySpan<char> org, ReadOnlySpan<char> name)
        {
            // Both names are compared ordinally, so differently cased names are not ignored.
            if (org.Equals("phpstan".AsSpan(), StringComparison.Ordinal) &&
                name.Equals("php-8-stubs".AsSpan(), StringComparison.Ordinal))
            {
                return true; // defines some wrong builtin class constants, let built PHP stubs to handle these values
            }

            return false;
        }

        /// <summary>
        /// Tries to find PSR rule which could be used to compute FQN from the path or URI.
        /// </summary>
        /// <param name="pathOrUri">Source file to relatively resolve to.</param>
        /// <param name="root">Root path from where the rule applies.</param>
        /// <param name="rule">PSR rule which should be used.</param>
        public bool TryGetPsrRule(string pathOrUri, out string root, out PsrRule rule)
        {
            if (_composer_json_cache.Count != 0)
            {
                // The walk never climbs above ProjectDir's length, so composer.json files above
                // the project are not consulted.
                var wsroot_length = _project.ProjectDir?.Length ?? 0;
                var subpath = pathOrUri.AsSpan().TrimFileScheme();

                while (subpath.Length >= wsroot_length)
                {
                    // Stops at the nearest cached composer.json above the file even if none of its
                    // rules match; outer composer.json files are not tried.
                    if (_composer_json_cache.TryGetValue(root = subpath.ToString(), out var json_node))
                    {
                        if (json_node.PsrRules is PsrRule[] rules &&
                            subpath.IsSubPath(pathOrUri.AsSpan(), out var childpath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            for (int i = 0; i < rules.Length; i++)
                            {
                                // Rules are tried in declaration order and the first whose path
                                // contains the file wins, so order decides between overlapping
                                // rules.
                                ref readonly var r = ref rules[i];
                                if (r.Path.AsSpan().IsSubPath(childpath, out var _, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Gotcha!
                                    rule = r;
                                    return true;
                                }
                            }
                        }

                        break;
                    }

                    var sep = subpath.LastIndexOfAny(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (sep < 0)
                    {
                        break;
                    }

                    subpath = subpath.Slice(0, sep);
                }
            }

            root = null;
            rule = default;
            return false;
        }

        /// <summary>
        /// Executed when a file has changed or should be handled after adding watch for folder containing it.
        /// It checks if the file is <c>installed.json</c> and handles it.
        /// </summary>
        void FileEvent(object sender, FolderContentChangedEventArgs e)
        {
            TryHandle(e.FullPath, true);
        }

        public bool TryHandle(string path, bool changeEvent)
        {
            var span = path.AsSpan().TrimFileScheme();

            // composer.json is reloaded before the vendor check so a changed vendor-dir setting
            // applies to this same event.
            if (changeEvent && span.GetFileName().Equals(s_composer_json, StringComparison.Ordinal))
            {
                // force update composer.json now
                GetOrUpdateComposerJson(span.GetDirectoryName().ToString(), true, out _);
            }

            var prj = _project as IProjectMultipleFolders;
            var count = prj?.FoldersCount ?? 1;
            for (int i = 0; i < count; i++)
            {
                var wsroot = prj != null ? prj.GetFolder(i)?.ProjectDir : _project.ProjectDir;
                if (IsVendorFile(wsroot, path, out var installed_json_path, out var vendor_path))
                {
                    Touch();
                    var file = span.GetFileName();
                    // A change to the vendor directory itself is treated like a change to
                    // installed.json, reloading the package list.
                    if (file.Equals(s_installed_json, StringComparison.Ordinal) || file.Equals(s_vendor, StringComparison.Ordinal))
                    {
                        HandleInstalledJsonChanged(installed_json_path, vendor_path);
                    }
                    else if (file.Equals(".phpstorm.meta.php".AsSpan(), StringComparison.Ordinal) || file.Equals("ide.json".AsSpan(), StringComparison.Ordinal))
                    {
                        // ignore
                        return false
                            ;
                    }
                    else
                    {
                        // vendor/{org}/{packagename}/{filename}.php
                        if (vendor_path.AsSpan().IsSubPath(span, out var vendorrelative, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // For vendor/{org}/{name}/..., the first two segments give org and
                            // name; either may be empty for shallow paths.
                            var vendorrelativesegments = vendorrelative.EnumerateSegments().GetEnumerator();
                            var org = vendorrelativesegments.MoveNext() ? vendorrelativesegments.Current : ReadOnlySpan<char>.Empty;
                            var name = vendorrelativesegments.MoveNext() ? vendorrelativesegments.Current : ReadOnlySpan<char>.Empty;

                            if (org.Equals(s_laravel_idea.AsSpan(), StringComparison.Ordinal) || org.Equals(s_laravel_ide.AsSpan(), StringComparison.Ordinal))
                            {
                                // ignore <project>/vendor/_laravel_ide/*
                                // ignore <project>/vendor/_laravel_idea/*
                                return false;
                            }

                            // Only a name containing a dot after its first character (such as a
                            // file in vendor/composer) is skipped; dot-less subfolders under
                            // composer still pass.
                            if (org.Equals(s_composer, StringComparison.OrdinalIgnoreCase) && name.IndexOf('.') > 0)
                            {
                                // ingore composer files such as vendor/composer/LICENSE
                                return false;
                            }

                            // ignore certain packages
                            if (name.Length != 0 && org.Length != 0 &&
                                !IsPackageWorthHandling(Path.Combine(vendor_path, org.ToString(), name.ToString()), org, name))
                            {
                                return false;
                            }
                        }
                    }

                    // The vendor-file event is raised only for change events and only when a node
                    // already exists for that installed.json.
                    if (changeEvent && OnVendorFileChanged != null && TryGetNode(installed_json_path, out var node))
                    {
                        try
                        {
                            this.OnVendorFileChanged?.Invoke(this, new VendorFileChangeEventArgs(node, path));
                        }
                        catch (Exception ex)
                        {
                            // Listener exceptions are logged so one failing subscriber does not
                            // stop file-event handling.
                            _project.LogError("Handling file change: " + ex.Message);
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        private void HandleInstalledJsonChanged(string installedJsonPath, string vendorPath)
        {
            ComposerNode oldnode;
            ComposerNode newnode = default;
            bool updated;

            // check the file exists, it is not possible to know if the last node
            // corresponds to the location of composer.json (not installed.json)
            var installed_exists = File.Exists(installedJsonPath);

            lock (this)
            {
                if (TryGetNode(installedJsonPath, out oldnode))
                {
                    // There was already a node for this file, but it maybe outdated. Checks the time stamp.
                    if (installed_exists && oldnode.LastWriteTime >= File.GetLastWriteTimeUtc(installedJsonPath))
                    {
                        return;
                    }
                }

                if (installed_exists)
                {
                    // Try create a new composer node with the installed file. If it fails, keep the old one if there was one.
                    if (!TryCreateNode(installedJsonPath, vendorPath, out newnode) && oldnode != null) return;
                }

                // Try updating the collection of composer nodes.
                updated = oldnode != null ? UpdateNodeNoLock(oldnode, newnode) : AddNodeNoLock(newnode);
            }

            // If something changed, this collection of nodes has changed. Fire an event with the corresponding parameters.
            if (updated)
            {
                FireNodeChanged(oldnode, newnode);
            }
        }

        /// <summary>
        /// Gets the node in the nodes collection that contains a composer with the path of the corresponding file.
        /// It returns null if no composer has such a path
        /// </summary>
        private bool TryGetNode(string installJsonPath, out ComposerNode node)
        {
            // Look through all nodes until the one with the corresponding path is found.
            var e = _nodes.GetEnumerator();
            while (e.MoveNext())
            {
                ComposerNode n = e.Current;
                // Paths are compared case-insensitively, so nodes differing only in case count as
                // one.
                if (PathUtils.IsEqual(n.InstalledJsonPath.AsSpan(), installJsonPath.AsSpan(), StringComparison.InvariantCultureIgnoreCase))
                {
                    node = n;
                    return true;
                }
            }

            node = null;
            return false;
        }

        bool TryParseJson(string jsonPath, out ComposerJsonModel model)
        {
            // Try to load the model. File might be used, loop until success
            int tries = 0;
            // Up to 3 attempts with a 10 ms pause cover a file still being written; a file that
            // disappears ends the loop at once.
            while (tries < 3 && File.Exists(jsonPath))
            {
                try
                {
                    // Read from installed.json whether it is not empty
                    var jsonContent = File.ReadAllText(jsonPath).TrimStart();
                    // A JSON array is read as a bare package list, the older installed.json
                    // layout; anything else is read as an object.
                    if (jsonContent.Length > 0 && jsonContent[0] == '[')
                    {
                        // List<PackageModel>, probably "installed.json" file:
                        model = new ComposerJsonModel()
                        {
                            Packages = JsonSerializer.Deserialize<IReadOnlyList<PackageModel>>(jsonContent, ComposerJsonModel.s_Options),
                        };
                    }
                    else
                    {
                        model = JsonSerializer.Deserialize<ComposerJsonModel>(jsonContent, ComposerJsonModel.s_Options);
                    }

                    // A literal "null" document yields no model and returns false without
                    // retrying.
                    return model != null;
                }
                catch (Exception e)
                {
                    _project.LogError("Parsing '" + jsonPath + "' errored: " + e.Message);

                    // Loop again after a wait.
                    Thread.Sleep(10);
                    tries++;
                }
            }

            model = null;
            return false;
        }

        /// <summary>
        /// Attempts to create a node and returns false if no node could be created. The created node is returned as an out parameter.
        /// </summary>
        private bool TryCreateNode(string installedJsonPath, string vendorPath, out ComposerNode node)
        {
            // Try to read composer from json
            if (TryParseJson(installedJsonPath, out var model))
            {
                // The timestamp is read after parsing, so a write during parsing can be recorded
                // as already seen and skipped later.
                var locktime = File.GetLastWriteTimeUtc(installedJsonPath);

                // Create a node
                node = new ComposerNode(installedJsonPath, vendorPath, locktime, model);
                return true;
            }

            // Otherwise we couldn't create a node
            node = null;
            return false;
        }

        /// <summary>
        /// Tries to update the collection of nodes. Returns true if oldnode was in nodes (and the newnode possibly added).
        /// </summary>
        private bool UpdateNodeNoLock(ComposerNode oldnode, ComposerNode newnode)
        {
            if (oldnode != null)
            {
                // Look through all nodes until the oldnode is found.
                for (int i = 0; i < this._nodes.Count; i++)
                {
                    // Compared by reference, not by path.
                    if ((object)this._nodes[i] == (object)oldnode)
                    {
                        // If found, remove it from the collection, dispose it and add newnode (if there is one).
                        oldnode.Dispose();
                        if (newnode == null)
                        {
                            _nodes.RemoveAt(i);
                        }
                        else
                        {
                            this._nodes[i] = newnode;
                        }
                        return true;
                    }
                }
            }

            // Otherwise no composer changing has occured.
            return false;
        }

        /// <summary>
        /// Tries to add the node to the nodes collection (fails if it is null). Returns true if it is added.
        /// </summary>
        private bool AddNodeNoLock(ComposerNode newnode)
        {
            if (newnode != null)
            {
                _nodes.Add(newnode);
                return true;
            }

            // Otherwise no composer has been added.
            return false;
        }

        /// <summary>
        /// Fires an event with the parameters oldnode and nwnode telling that newode has replaced oldnode in the collection.
        /// </summary>
        private void FireNodeChanged(ComposerNode oldnode, ComposerNode newnode)
        {
            // Checks if there are anyone subscripting the event. Creates an event args with the corresponding parameters and fires the event using this args
            OnComposerNodeChanged?.Invoke(this, new ComposerNodeChangeEventArgs() { OldNode = oldnode, NewNode = newnode });
        }

        /// <summary>
        /// Clears the library cache and triggers update of all references.
        /// </summary>
        public void ForceRefresh()
        {
            // Disables the online cache for the rest of the process, not just this refresh.
            ComposerReferencesSetup.EnableOnlineCache = false;
            LibraryNodesProvider.ClearCache(_project.TryGetProjectLogger());
            this.LastWriteTimeUtc = DateTime.UtcNow;

            // trigger reanalysis on current nodes:
            var e = _nodes.GetEnumerator();
            while (e.MoveNext())
            {
                var n = e.Current;
                // Old and new are the same instance, signalling listeners to reanalyse without any
                // node change.
                FireNodeChanged(n, n);
            }
        }

        /// <summary>
        /// Disposes the collection and the nodes in it.
        /// </summary>
        public void Dispose()
        {
            // Handlers are cleared first so disposing the nodes raises no further events.
            OnComposerNodeChanged = null;
            OnVendorFileChanged = null;

            var watcher = _project.GetService<IProjectFolderContentService>();
            if (watcher != null)
            {
                watcher.FileEvent -= FileEvent;
            }

            // dispose nodes:
            var e = _nodes.GetEnumerator(); while (e.MoveNext()) e.Current.Dispose();
            _nodes.Clear();

            _composer_json_cache.Clear();
        }
    }
}
