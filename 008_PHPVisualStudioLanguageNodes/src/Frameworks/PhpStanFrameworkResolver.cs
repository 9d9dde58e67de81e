/*
 * Supplies PHPStan configuration to the PHP project model. The resolver hands each project a
 * PhpStanFramework, which finds, parses and caches phpstan NEON files per directory. A
 * configuration context made for a source directory walks from that directory up toward a project
 * root and takes the first directory that holds one of the standard config names. It follows that
 * file's includes and merges every parameters section into one dictionary, whose typeAliases
 * entries become type alias tags. The directory cache is shared by all contexts of one framework;
 * file events drop affected directories and bump a version counter, and each context re-reads when
 * it sees the counter move.
 */
using Renvilia.Neon;
using Renvilia.Neon.Model;
using Renvilia.Neon.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    /// <summary>
    /// Holds no state of its own; each ResolveFrameworks call builds a fresh PhpStanFramework, so
    /// every returned framework has its own cache and file subscription.
    /// </summary>
    sealed class PhpStanFrameworkResolver : IPhpFrameworkResolver
    {
        /// <summary>
        /// Pairs the full path of a NEON file that was found with its parsed root value, as stored
        /// in the per-directory cache.
        /// </summary>
        [DebuggerDisplay("neon: {FullPath,nq}")]
        class NeonFile
        {
            public string FullPath { get; }
            public INeonValue Node { get; }

            public NeonFile(string fullPath, INeonValue node)
            {
                this.FullPath = fullPath;
                this.Node = node;
            }
        }

        IProjectFrameworks IPhpFrameworkResolver.ResolveFrameworks(Renvilia.PHP.Nodes.Project.IProject project)
        {
            return new PhpStanFramework(project);
        }

        sealed class PhpStanFramework : BasePhpFramework, IPhpStanFramework, IProjectFrameworks, IDisposable
        {
            #region Properties

            /// <summary>
            /// The project.
            /// </summary>
            Renvilia.PHP.Nodes.Project.IProject Project { get; }

            #endregion

            #region Configuration

            /// <summary>
            /// Cache keyed by directory, compared with the invariant-culture ignore-case comparer.
            /// A null value marks a directory where none of the standard names was found. Otherwise
            /// the inner map goes from file name (ordinal) to the parsed file, with null for a name
            /// known to be missing.
            /// </summary>
            private readonly ConcurrentDictionary<ReadOnlyMemory<char>, ConcurrentDictionary<string, NeonFile>> _dirs = new(MemoryCharComparer.InvariantCultureIgnoreCase);

            /// <summary>
            /// Checked in this order, so when several exist the earliest name in the list wins.
            /// </summary>
            static readonly string[] s_phpstanNeonFileNames = new[] {
                "phpstan.neon", "phpstan.neon.dist", "phpstan.dist.neon"
            };

            /// <summary>
            /// Looks up the standard config names in one directory, answering from the negative
            /// cache when the directory is already marked as having none.
            /// </summary>
            bool TryGetPhpStanNeonFileAt(ReadOnlyMemory<char> dir, out INeonValue node)
            {
                // known to not exist
                if (_dirs.TryGetValue(dir, out var files) && files == null)
                {
                    node = null;
                    return false;
                }

                if (TryGetPhpStanNeonFile(dir, s_phpstanNeonFileNames.AsSpan(), out node))
                {
                    return true;
                }
                else
                {
                    // cache failure too, keeping names already cached for this directory:
                    _dirs.TryAdd(dir, null);

                    node = null;
                    return false;
                }
            }

            /// <summary>
            /// Returns the parsed file for the first of fnames that exists in dir, in fnames order,
            /// but still visits every name so each file that is read gets cached. An empty dir is
            /// rejected at once.
            /// </summary>
            bool TryGetPhpStanNeonFile(ReadOnlyMemory<char> dir, ReadOnlySpan<string> fnames, out INeonValue node)
            {
                node = null;

                if (dir.IsEmpty)
                {
                    return false;
                }

                // A directory cached as null has none of the standard names; a name included
                // from another config is still looked up.
                _dirs.TryGetValue(dir, out var files);

                foreach (var fname in fnames)
                {
                    INeonValue file;
                    // A cached entry answers without touching the disk, whether it holds a file or
                    // not; a null NeonFile yields a null node.
                    if (files != null && files.TryGetValue(fname, out var nf))
                    {
                        file = nf?.Node;
                        // cache
                    }
                    else
                    {
                        var path = Path.Combine(dir.ToString(), fname);

                        if ((file = TryReadNeonFile(path)) != null)
                        {
                            if (files == null)
                            {
                                // The inner map is created only once a file actually parses, so a
                                // miss in a directory without a map is not remembered here. The
                                // assignment also overwrites a null marker left for this
                                // directory.
                                _dirs[dir] = files = new(1, 1, StringComparer.Ordinal);
                            }

                            files[fname] = new NeonFile(path, file);
                        }
                        else
                        {
                            if (files != null)
                            {
                                // Misses are recorded only in a map that already exists.
                                files[fname] = null;
                            }
                        }
                    }

                    // Keeps the first hit; later names still run through the cache logic above.
                    node ??= file;
                }

                return node != null;
            }

            /// <summary>
            /// Returns null for a missing file or on any failure. Parse errors are logged as
            /// messages with their line, other exceptions as errors, so a broken config does not
            /// throw to the caller.
            /// </summary>
            INeonValue TryReadNeonFile(string path)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        Project.LogMessage($"Reading NEON file '{path}' ...");
                        return NeonParser.Parse(File.ReadAllText(path).AsSpan());
                    }
                }
                catch (NeonParseException ex)
                {
                    Project.LogMessage($"Couldn't parse NEON file '{path}' at line {ex.Line}: {ex.Message}");
                }
                catch (Exception ex)
                {
                    Project.LogError($"Error reading NEON file '{path}': {ex.Message}");
                }

                return null;
            }

            /// <summary>
            /// Per-directory view that computes the type aliases lazily and recomputes them when
            /// the owning framework's cache version moves.
            /// </summary>
            class ConfigurationContext : IPhpStanConfigurationContext
            {
                readonly PhpStanFramework _self;
                readonly ReadOnlyMemory<char> _dir;

                /// <summary>
                /// Files on the current include chain.
                /// </summary>
                readonly HashSet<INeonValue> _reading = new HashSet<INeonValue>();

                private TypeAliasTag[] _typeDefs;
                public TypeAliasTag[] TypeDefs
                {
                    get
                    {
                        // The version is sampled before reading, so a cache change that lands
                        // during ReadConfiguration leaves the stored version behind and forces
                        // another read on the next access. After the first read _typeDefs is never
                        // null, so from then on only a version change triggers a re-read.
                        var version = _self._dirs_version;
                        if (version != _dirs_version || _typeDefs == null)
                        {
                            ReadConfiguration();
                            _dirs_version = version;
                        }

                        return _typeDefs ?? EmptyArray<TypeAliasTag>.Instance;
                    }
                }

                /// <summary>
                /// Starts at -1, which differs from the framework's starting 0, so the first access
                /// reads.
                /// </summary>
                int _dirs_version = -1;

                public ConfigurationContext(PhpStanFramework self, ReadOnlyMemory<char> dir)
                {
                    _self = self ?? throw new ArgumentNullException(nameof(self));
                    _dir = dir;
                }

                /// <summary>
                /// Tries each project root that contains the directory; the first root under which
                /// a config is found on the way up wins. If no root yields one, the aliases become
                /// empty.
                /// </summary>
                void ReadConfiguration()
                {
                    foreach (var phproot in _self.Project.ProjectRootDirectories(true))
                    {
                        var root = phproot.AsSpan().TrimFileScheme();
                        var dir = _dir.TrimFileScheme();
                        if (PathUtils.IsSubPath(root, dir.Span, out var subpath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // try read in current and parent directories going up until relative path length is longer than project root
                            for (; !dir.IsEmpty && dir.Length + 1 >= root.Length; dir = dir.GetDirectoryName())
                            {
                                // The loop climbs while dir.Length + 1 >= root.Length, so a root
                                // written with a trailing separator is still checked. For root
                                // "C:\proj\" (8 chars), "C:\proj" (7 chars) passes since 8 >= 8,
                                // while "C:\" (3 chars) ends the walk.
                                if (_self.TryGetPhpStanNeonFileAt(dir, out var node))
                                {
                                    // Top-level parameter names ignore case; nested dictionaries
                                    // use the default comparer.
                                    var parameters = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

                                    // _reading holds the current include chain; seeding it with
                                    // the root node keeps a file that includes the root from
                                    // reading it again.
                                    _reading.Clear();
                                    _reading.Add(node);
                                    ReadParameters(dir.Span, node, parameters);
                                    _reading.Remove(node);
                                    ApplyParameters(parameters);
                                    return;
                                }
                            }
                        }
                    }

                    ApplyParameters(null);
                }

                /// <summary>
                /// Walks a config map. Each includes entry is resolved relative to this file's
                /// directory and read recursively into the same dictionary, and each parameters
                /// section is merged in. Keys are handled in the map's order, so later assignments
                /// overwrite earlier ones.
                /// </summary>
                void ReadParameters(ReadOnlySpan<char> dir, INeonValue node, Dictionary<string, object> parameters)
                {
                    if (node is INeonArray map && map.Values != null)
                    {
                        foreach (var pair in map.Values)
                        {
                            if (pair.Key is INeonLiteral key && key.Value is string propKey)
                            {
                                if (propKey.Equals("includes", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (pair.Value is INeonArray includes && includes.Values != null)
                                    {
                                        foreach (var ipair in includes.Values)
                                        {
                                            if (ipair.Value is INeonLiteral lit && lit.Value is string include)
                                            {
                                                // include relative path to current file

                                                if (!include.StartsWith("phar:", StringComparison.Ordinal) &&
                                                    !include.EndsWithOrdinal(".php"))
                                                {
                                                    // Includes starting with phar: or ending in .php are
                                                    // skipped. If GetFullPath throws, path stays null,
                                                    // GetFileName returns null and the include is
                                                    // ignored.
                                                    string path = null;
                                                    try { path = Path.GetFullPath(Path.Combine(dir.ToString(), include)); } catch { }

                                                    var nd = PathUtils.GetDirectoryName(path.AsMemory());
                                                    var fn = Path.GetFileName(path);

                                                    if (!string.IsNullOrEmpty(fn) &&
                                                        _self.TryGetPhpStanNeonFile(nd, new[] { fn }, out var inode) &&
                                                        inode != node &&   // remove self
                                                        _reading.Add(inode))
                                                    {
                                                        // The include leaves the chain once its subtree is
                                                        // read. A file may then be included again from
                                                        // another branch, while an include back onto the
                                                        // current chain is refused.
                                                        ReadParameters(nd.Span, inode, parameters);
                                                        _reading.Remove(inode);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (propKey.Equals("parameters", StringComparison.OrdinalIgnoreCase))
                                {
                                    ReadParameters(pair.Value, parameters);
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Merges one NEON map into parameters. Nested maps merge into an existing nested
                /// dictionary, replacing a value that is not a dictionary, and literals are stored
                /// as strings, with null kept as null. For example, typeAliases {Foo: int} from an
                /// include and {Bar: string} from the main file end up as one typeAliases map
                /// holding Foo and Bar.
                /// </summary>
                static void ReadParameters(INeonValue value, Dictionary<string, object> parameters)
                {
                    if (value is INeonArray array && array.Values != null)
                    {
                        foreach (var pair in array.Values)
                        {
                            if (pair.Key is INeonLiteral key && key.Value is string propKey)
                            {
                                if (pair.Value is INeonArray propValue)
                                {
                                    var nested = parameters.TryGetValue(propKey, out var nestedObj) ? (nestedObj as Dictionary<string, object>) : null;
                                    nested = nested ?? new Dictionary<string, object>();
                                    parameters[propKey] = nested;

                                    ReadParameters(propValue, nested);
                                }
                                else if (pair.Value is INeonLiteral val)
                                {
                                    parameters[propKey] = val.Value?.ToString();
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Turns parameters.typeAliases into tags; a null dictionary or a missing or empty
                /// section gives an empty array. Values that are nested maps come through as null
                /// strings, and tags whose TypeName comes out null or empty are dropped.
                /// </summary>
                void ApplyParameters(Dictionary<string, object> parameters)
                {
                    var typeDefs = EmptyArray<TypeAliasTag>.Instance;

                    if (parameters != null && parameters.TryGetValue("typeAliases", out var aliasesObj))
                    {
                        if (aliasesObj is Dictionary<string, object> aliases && aliases.Count != 0)
                        {
                            typeDefs = aliases
                                .Select(pair => new TypeTag(pair.Key, pair.Value as string))
                                .Where(tag => !string.IsNullOrEmpty(tag.TypeName))
                                .ToArray();
                        }
                    }

                    _typeDefs = typeDefs;
                }
            }

            /// <summary>
            /// Bumped whenever a cached directory is dropped or the framework is disposed; contexts
            /// compare against it to know their aliases may be stale.
            /// </summary>
            int _dirs_version = 0;

            #endregion

            public PhpStanFramework(Renvilia.PHP.Nodes.Project.IProject project)
            {
                this.Project = project ?? throw new ArgumentNullException(nameof(project));

                // The content service may be absent; then no file events are watched and cached
                // files stay until disposal.
                _contentService = project.GetService<IProjectFolderContentService>();
                Init();
            }

            void Init()
            {
                if (_contentService != null)
                {
                    _contentService.FileEvent += Content_FileEvent;
                }
            }

            /// <summary>
            /// Detaches the handler attached in Init, using the stored service field.
            /// </summary>
            void Free(IProjectFolderContentService content)
            {
                if (_contentService != null)
                {
                    _contentService.FileEvent -= Content_FileEvent;
                }
            }

            /// <summary>
            /// Any path containing "phpstan" (case-sensitive) evicts its directory's whole cache
            /// entry, including a negative one. The version moves only if an entry was actually
            /// removed.
            /// </summary>
            void Content_FileEvent(object contentObj, FolderContentChangedEventArgs e)
            {
                if (e.FullPath.IndexOf("phpstan", StringComparison.Ordinal) >= 0)
                {
                    var dir = PathUtils.GetDirectoryName(e.FullPath.AsMemory());

                    if (_dirs.TryRemove(dir, out _))
                    {
                        _dirs_version++;
                    }
                }
            }

            #region IProjectFramework

            /// <summary>
            /// The framework reports itself as the project's only framework.
            /// </summary>
            IEnumerable<IPhpFramework> IProjectFrameworks.Frameworks => new[] { this };

            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

            void RaiseFrameworksChanged()
            {
                FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(Project));
            }

            /// <summary>
            /// Unhooks the file handler and empties the cache; the version bump makes any live
            /// context re-read on its next TypeDefs access.
            /// </summary>
            void IDisposable.Dispose()
            {
                Free(_contentService);
                _dirs.Clear();
                _dirs_version++;
            }

            #endregion

            #region IPhpStanFramework

            /// <summary>
            /// Builds a new context on each call; the NEON cache behind it is shared, but each
            /// context keeps its own computed aliases.
            /// </summary>
            IPhpStanConfigurationContext IPhpStanFramework.GetContext(ReadOnlyMemory<char> dir)
            {
                return new ConfigurationContext(this, dir);
            }

            #endregion

            readonly IProjectFolderContentService _contentService;
        }
    }
}
