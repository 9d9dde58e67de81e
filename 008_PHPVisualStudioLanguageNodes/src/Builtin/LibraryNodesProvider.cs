/*
 * Builds and caches LibraryNode models from two sources: manual books from ManualProvider and
 * package stubs stored as gzip-compressed JSON under a per-user cache directory. Book nodes are
 * kept in a dictionary keyed by library name and are rebuilt when CurrentLanguageId changes,
 * because the setter clears that dictionary and the combined all-books node. Package stubs are
 * written through the TryCacheStub overloads, which all end in the stream overload. They are read
 * back by TryGetCachedStub, which rejects models whose nodes_v is below the caller's minimum. The
 * ICacheWebApi methods post stub ids to a remote service and turn any failure into an empty
 * result.
 */
#nullable enable

using Renvilia.Php.Manual.Model.Specialized;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Manual;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Manual;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    /// <summary>
    /// The class provides <see cref="LibraryNode"/> instances for given library stubs.
    /// </summary>
    public class LibraryNodesProvider : ICacheWebApi
    {
        #region Fields & Properties

        /// <summary>
        /// A live instance of <see cref="LibraryNodesProvider"/>.
        /// </summary>
        public static readonly LibraryNodesProvider Instance = new LibraryNodesProvider();

        /// <summary>
        /// Gets the cache web API.
        /// </summary>
        public static ICacheWebApi CacheWebApi => Instance;

        /// <summary>
        /// Null means the language follows the current UI culture. Otherwise it holds a lower-cased
        /// identifier set through CurrentLanguageId.
        /// </summary>
        private string? _languageId;

        /// <summary>
        /// Evaluated once during type initialization, so a change to the cache root afterwards only
        /// takes effect through the CachePath setter.
        /// </summary>
        static string s_CachePath = System.IO.Path.Combine(GetCacheRoot(), "RENVILIA", "packages-cache");

        /// <summary>
        /// Gets or sets the path to the directory where the library stubs are cached.
        /// Directory is created automatically.
        /// </summary>
        public static string CachePath
        {
            get => s_CachePath;
            set => s_CachePath = value;
        }

        /// <summary>
        /// Deletes every *.json.gz file under the cache root, including subdirectories, and returns
        /// the number actually removed. Directories are left in place, and a file that cannot be
        /// deleted is logged and skipped.
        /// </summary>
        internal static int ClearCache(IProjectLogger? logger)
        {
            int deleted = 0;
            string root = CachePath;

            try
            {
                logger?.Log(false, $"Deleting {root} ...");

                // If the root directory does not exist, enumeration throws; the outer empty catch
                // absorbs that and the method returns 0.
                foreach (var f in System.IO.Directory.EnumerateFiles(root, "*.json.gz", System.IO.SearchOption.AllDirectories))
                {
                    try
                    {
                        System.IO.File.Delete(f);
                        deleted++;
                    }
                    catch (Exception ex)
                    {
                        logger?.Log(true, $"Failed to delete {f}. {ex.Message}");
                    }
                }
            }
            catch
            {
            }

            return deleted;
        }

        /// <summary>
        /// Key for the book cache. Equality and the hash ignore Language, so entries differing only
        /// by language share a key. The language setter clears the cache instead.
        /// </summary>
        [DebuggerDisplay("{Name,nq}@{Version,nq}")]
        struct LibraryName : IEquatable<LibraryName>
        {
            public string Prefix { get; set; }
            public string Name { get; set; }
            public string Version { get; set; }
            public string Language { get; set; }

            /// <summary>
            /// Manual books use the "ext" prefix and an empty version, so a manual book "x" never
            /// equals a package "x" with an empty version, whose prefix is empty.
            /// </summary>
            public static LibraryName Manual(string bookname, string language) => new LibraryName
            {
                Prefix = "ext",
                Name = bookname ?? string.Empty,
                Version = string.Empty,
                Language = language ?? string.Empty,
            };

            /// <summary>
            /// Unlike Manual, a null name or version is rejected here rather than turned into an
            /// empty string.
            /// </summary>
            public static LibraryName Package(string name, string version, string language) => new LibraryName
            {
                Prefix = string.Empty,
                Name = name ?? throw new ArgumentNullException(nameof(name)),
                Version = version ?? throw new ArgumentNullException(nameof(version)),
                Language = language ?? string.Empty,
            };

            /// <inheritdoc/>
            public bool Equals(LibraryName other)
                => string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(this.Version, other.Version, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(this.Prefix, other.Prefix, StringComparison.OrdinalIgnoreCase);

            /// <inheritdoc/>
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Version);

            /// <inheritdoc/>
            public override bool Equals(object? obj)
            {
                return obj is LibraryName n && Equals(n);
            }
        }

        /// <summary>
        /// Filled lazily by TryGetBook. A failed load is stored as null, so it is not retried until
        /// CurrentLanguageId changes and clears the dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<LibraryName, LibraryNode> _books = new ConcurrentDictionary<LibraryName, LibraryNode>();

        #endregion

        /// <summary>
        /// Protects from instantiation by inheritence.
        /// </summary>
        protected LibraryNodesProvider()
        {
        }

        /// <summary>
        /// Appends the lists of value into content, creating each target list only when the source
        /// has one, so untouched lists stay null. Duplicates are kept. For configs a later key
        /// overwrites an earlier one, e.g. merging {k:1} then {k:2} leaves k=2. Configs and blade
        /// components are copied only when value is a LibraryNodeContent.
        /// </summary>
        static void Add(LibraryNodeContent content, Content? value)
        {
            if (value == null)
            {
                return;
            }

            if (value.Functions != null)
            {
                content.Functions = content.Functions ?? new List<Function>();
                content.Functions.AddRange(value.Functions);
            }

            if (value.Types != null)
            {
                content.Types = content.Types ?? new List<Renvilia.PHP.Manual.Model.Type>();
                content.Types.AddRange(value.Types);
            }

            if (value.Constants != null)
            {
                content.Constants = content.Constants ?? new List<ConstantOrProperty>();
                content.Constants.AddRange(value.Constants);
            }

            if (value.ClassAliases != null)
            {
                content.ClassAliases = content.ClassAliases ?? new List<ClassAlias>();
                content.ClassAliases.AddRange(value.ClassAliases);
            }

            if (value.Services != null)
            {
                content.Services = content.Services ?? new List<ServiceDefinition>();
                content.Services.AddRange(value.Services);
            }

            if (value is LibraryNodeContent special)
            {
                if (special.configs != null && special.configs.Count != 0)
                {
                    content.configs ??= new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var kvp in special.configs)
                    {
                        content.configs[kvp.Key] = kvp.Value;
                    }
                }
                if (special.Components != null)
                {
                    content.Components ??= new List<Frameworks.Blade.BladeComponentMeta>();
                    content.Components.AddRange(special.Components);
                }
            }
        }

        /// <summary>
        /// Folds the contents in list order, so for a config key present in several entries the
        /// last entry wins. The merged model is wrapped with a composer location built from path.
        /// </summary>
        internal LibraryNode Merge(IList<Content> contents, string name, string path, INodesCollection tables)
        {
            var content = new LibraryNodeContent();
            for (int i = 0; i < contents.Count; i++)
            {
                Add(content, contents[i]);
            }
            return new LibraryNodeFromContent(content, name, CurrentLanguageId, new ComposerNodesLocation(path), tables);
        }

        #region Books

        public static string DefaultLanguageId => "en";

        public bool? FetchPackagesFromServer { get; set; }

        /// <summary>
        /// Gets or sets current language.
        /// </summary>
        public string CurrentLanguageId
        {
            // An explicitly set id wins. Otherwise the UI culture is reduced to its part before
            // the first hyphen and lower-cased, e.g. "en-US" becomes "en". An empty culture name,
            // as with the invariant culture, becomes DefaultLanguageId.
            get
            {
                if (_languageId != null)
                {
                    return _languageId;
                }

                var id = CultureInfo.CurrentUICulture.Name;

                if (string.IsNullOrEmpty(id))
                {
                    id = DefaultLanguageId;
                }
                else
                {
                    // reduce to first 2 chars:

                    int i = id.IndexOf('-');
                    if (i >= 0) id = id.Remove(i);

                    id = id.ToLowerInvariant();
                }

                return id;
            }
            set
            {
                // Null or empty resets to the culture-derived value, and "DE" is stored as "de".
                // Clearing happens only on a real change, so setting the same id again keeps
                // cached nodes.
                var id = string.IsNullOrEmpty(value) ? null : value.ToLowerInvariant();
                if (_languageId != id)
                {
                    _languageId = id;
                    // clear cache of books:
                    _books.Clear();
                    _allBooksNode = null;
                }
            }
        }

        /// <summary>
        /// Gets the default book name.
        /// </summary>
        public static string DefaultBookName => ManualProvider.DefaultBookName;

        /// <summary>
        /// Enumerates available book names (including standard empty book).
        /// </summary>
        public IEnumerable<string> GetBookNames()
        {
            // Enumerated lazily, so ManualProvider is queried only when the sequence is iterated.
            string[] books = ManualProvider.GetBookNames();
            foreach (var b in books)
                yield return b;
        }

        /// <summary>
        /// Loads the books in parallel and merges them into one model. Add mutates shared lists, so
        /// it runs under a lock on content, and the merge order can differ between runs. Books that
        /// fail to load are skipped. If any name is empty or equals DefaultBookName, the result is
        /// a PhpManualLibrary; otherwise it is a plain node with manual documentation references.
        /// </summary>
        public LibraryNode GetNodeForBooks(IEnumerable<string> booknames, string language)
        {
            var content = new LibraryNodeContent();
            bool standard = false;
            var name = "manual";

            if (booknames != null)
            {
                Parallel.ForEach(booknames, (name) =>
                {
                    if (string.IsNullOrEmpty(name) || string.Equals(name, DefaultBookName, StringComparison.OrdinalIgnoreCase))
                        standard = true;

                    if (TryGetContent(name, out var cnt))
                    {
                        lock (content)
                        {
                            Add(content, cnt);
                        }
                    }
                });
            }

            if (standard)
                return new PhpManualLibrary(content, name, language);
            else
                return new LibraryNodeFromContent(content, name, language, new PhpManualDocRefProvider(), null);
        }

        /// <summary>
        /// The default book is requested by passing null to ManualProvider. Any exception from
        /// loading is reported as false with content set to null.
        /// </summary>
        private static bool TryGetContent(string? bookname, [NotNullWhen(true)] out Content? content)
        {
            try
            {
                var name = (string.IsNullOrEmpty(bookname) || bookname == DefaultBookName) ? (string?)null : bookname;
                content = ManualProvider.GetManual(name);
                return content != null;
            }
            catch
            {
                content = null;
                return false;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against three stub names that AllReferencedExtensionsNames
        /// leaves out.
        /// </summary>
        internal static bool IsSpecialStub(string stub) => stub == "wordpress" || stub == "composer" || stub == "php-amqp";

        /// <summary>
        /// Gets a <see cref="LibraryNode"/> instance of given <paramref name="bookname"/>.
        /// The instance is cached when used for the first time.
        /// </summary>
        public bool TryGetBook(string bookname, [NotNullWhen(true)] out LibraryNode? node)
        {
            // The key carries the current language. Only an empty name produces the
            // PhpManualLibrary called "standard". Any other name, DefaultBookName included,
            // produces a LibraryNodeFromContent, even though TryGetContent loads the default book
            // for it.
            node = _books.GetOrAdd(LibraryName.Manual(bookname, CurrentLanguageId), _name =>
            {
                try
                {
                    if (TryGetContent(_name.Name, out var content))
                    {
                        return string.IsNullOrEmpty(_name.Name)
                            ? new PhpManualLibrary(content, "standard", _name.Language)
                            : new LibraryNodeFromContent(content, _name.Name, _name.Language, new PhpManualDocRefProvider(), null);
                    }
                }
                catch (Exception)
                {
                }

                // Null is returned through the non-nullable factory so that the failure is cached
                // and the method reports false.
                return null!;
            });
            return node != null;
        }

        /// <summary>
        /// Creates and caches special module that contains extensions from composer.json.
        /// </summary>
        public bool TryGetComposerBook([NotNullWhen(true)] out LibraryNode? node) => TryGetBook("composer", out node);

        /// <summary>
        /// Returns names of all referenced but not special books.
        /// </summary>
        public IEnumerable<string> AllReferencedExtensionsNames => GetBookNames().Where(name => !IsSpecialStub(name));

        /// <summary>
        /// Cleared by the CurrentLanguageId setter; rebuilt on the next read of
        /// AllReferencedExtensionsNode.
        /// </summary>
        LibraryNode? _allBooksNode;

        /// <summary>
        /// Library node combining all books being referenced.
        /// </summary>
        public LibraryNode AllReferencedExtensionsNode
        {
            get
            {
                // Double-checked creation: the unlocked test avoids taking the lock once the node
                // exists. The second test inside the lock keeps a concurrent caller from building
                // the merged node twice.
                if (_allBooksNode == null)
                {
                    lock (this)
                    {
                        if (_allBooksNode == null)
                        {
                            // CompareExchange stores the new node only if the field is still null,
                            // and it publishes the reference atomically to readers outside the
                            // lock.
                            Interlocked.CompareExchange(ref _allBooksNode, GetNodeForBooks(AllReferencedExtensionsNames, CurrentLanguageId), null);
                        }
                    }
                }

                return _allBooksNode!;
            }
        }

        #endregion

        #region Cache

        /// <summary>
        /// Base for the service endpoints, combined as {base}/cache/{kind}/check and
        /// {base}/cache/{kind}/get.
        /// </summary>
        public static string CacheUriBase { get; set; } = "https://cacheweb.example/api";

        /// <summary>
        /// Tries local application data first, then roaming application data, then the user
        /// profile. Each GetFolderPath failure in the first two is swallowed so the next fallback
        /// runs.
        /// </summary>
        static string GetCacheRoot()
        {
            // CommonApplicationData is shared between users and gets lost after sign out/in
            // %LOCALAPPDATA% = UserProfile\AppData\Local
            string path = string.Empty;
            try { path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create); } catch { }

            if (string.IsNullOrEmpty(path))
            {
                // fallback location for older windows
                try { path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create); } catch { }
            }

            if (string.IsNullOrEmpty(path))
            {
                // fallback location for linux and mac
                path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            Debug.Assert(!string.IsNullOrEmpty(path));

            return path;
        }

        /// <summary>
        /// For example, name "foo" with version "1.2" maps to foo.1.2.json.gz under CachePath, and
        /// an empty version gives foo.json.gz. A name containing a slash places the file in a
        /// subdirectory.
        /// </summary>
        static string PackageCachePath(string name, string version)
        {
            string storage = CachePath;
            return Path.Combine(storage, new StubId { name = name, version = version }.ToJsonGzFileName());
        }

        /// <summary>
        /// Serializes with the write options, so output is compact and null properties are omitted.
        /// A null model caches nothing and returns false.
        /// </summary>
        internal bool TryCacheStub(string name, string version, LibraryNodeContent? content)
        {
            if (content != null)
            {
                var stream = new MemoryStream();
                // Disposing the writer flushes its buffered bytes into the stream before the
                // position is rewound. Without the rewind, nothing would be copied.
                using (var writer = new System.Text.Json.Utf8JsonWriter(stream))
                {
                    System.Text.Json.JsonSerializer.Serialize(writer, content, LibraryNodeContent.s_JsonWriteOptions);
                }
                stream.Position = 0;

                return TryCacheStub(name, version, stream);
            }

            return false;
        }

        public bool TryCacheStub(string name, string version, string? json)
        {
            if (!string.IsNullOrEmpty(json))
            {
                var stream = new MemoryStream();
                // leaveOpen is true so that disposing the writer flushes the text without closing
                // the MemoryStream that is read next.
                using (var writer = new StreamWriter(stream, Encoding.UTF8, 1024, true))
                {
                    writer.Write(json);
                }
                stream.Position = 0;

                return TryCacheStub(name, version, stream);
            }

            return false;
        }

        /// <summary>
        /// Overwrites any existing file for the same name and version and compresses the stream
        /// from its current position. The directory is created first because the name may contain
        /// subdirectories. Failures from File.Create or the copy propagate to the caller, and the
        /// given stream is not disposed.
        /// </summary>
        public bool TryCacheStub(string name, string version, Stream jsonstream)
        {
            if (jsonstream != null)
            {
                string path = PackageCachePath(name, version);

                try { Directory.CreateDirectory(Path.GetDirectoryName(path)); } catch { }

                using var gz = new GZipStream(File.Create(path), CompressionMode.Compress);
                jsonstream.CopyTo(gz);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the cached file exists, deserializes, and has nodes_v at least
        /// minimalNodesVersion. For example, a file with nodes_v 3 read with a minimum of 4 yields
        /// false with node and model null. Read and parse errors are logged, not thrown.
        /// </summary>
        internal bool TryGetCachedStub(
            IProjectLogger? logger, INodesCollection tables, string physicalPath,
            string name, string version, int minimalNodesVersion,
            [NotNullWhen(true)] out LibraryNode? node, out LibraryNodeContent? model)
        {
            string? json = null;

            try
            {
                string path = PackageCachePath(name, version);
                if (File.Exists(path))
                {
                    // The reader owns the GZip stream, which owns the file stream, so one using
                    // statement closes all three.
                    using var rd = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress), Encoding.UTF8);
                    json = rd.ReadToEnd();
                }
            }
            catch (System.Net.WebException)
            {
            }
            catch (Exception ex)
            {
                logger?.Log(true, $"Error getting cached package {name}@{version}: {ex.Message}");
            }

            if (json != null)
            {
                try
                {
                    model = JsonSerializer.Deserialize<LibraryNodeContent>(json, LibraryNodeContent.s_JsonReadOptions);

                    // A null result, such as from the JSON literal null, falls through to the
                    // failure path just like an outdated version.
                    if (model != null && model.nodes_v >= minimalNodesVersion)
                    {
                        node = new LibraryNodeFromContent(model, name, CurrentLanguageId, new ComposerNodesLocation(physicalPath), tables);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    logger?.Log(true, $"Error deserializing package {name}@{version}: {ex.Message}");
                }
            }

            node = null;
            model = null;
            return false;
        }

        /// <summary>
        /// Posts the stub ids as JSON and returns the list the service sends back. A 3-second
        /// timeout, a non-success status, an empty body, or any exception all yield an empty array.
        /// </summary>
        async Task<IList<StubId>> ICacheWebApi.CheckAsync(string kind, IList<StubId> stubs, System.Threading.CancellationToken cancellation)
        {
            try
            {
                using var httpclient = new HttpClient();
                httpclient.Timeout = TimeSpan.FromSeconds(3.0);

                var response = await httpclient.PostAsync($"{CacheUriBase}/cache/{kind}/check",
                    new StringContent(JsonSerializer.Serialize(stubs), Encoding.UTF8, "application/json"),
                    cancellation);

                if (response.IsSuccessStatusCode)
                {
                    string? json = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(json))
                    {
                        return JsonSerializer.Deserialize<IList<StubId>>(json)!;
                    }
                }
            }
            catch { }

            // A shared empty instance is returned rather than null, so callers can always
            // enumerate the result.
            return Renvilia.PHP.Syntax.EmptyArray<StubId>.Instance;
        }

        /// <summary>
        /// Gets stub contents.
        /// </summary>
        async Task<IList<(StubId, string)>> ICacheWebApi.GetAsync(string kind, IList<StubId> stubs, System.Threading.CancellationToken cancellation)
        {
            // Same protocol as CheckAsync with a 30-second timeout. Each returned entry pairs a
            // stub id with its raw JSON text, the form TryCacheStub(name, version, json) accepts.
            try
            {
                using var httpclient = new HttpClient();
                httpclient.Timeout = TimeSpan.FromSeconds(30.0);

                var response = await httpclient.PostAsync($"{CacheUriBase}/cache/{kind}/get",
                    new StringContent(JsonSerializer.Serialize(stubs), Encoding.UTF8, "application/json"),
                    cancellation);

                if (response.IsSuccessStatusCode)
                {
                    string? json = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var content = JsonSerializer.Deserialize<IList<StubContent>>(json)!;
                        return content.SelectToArray(x => (x.stub, x.content));
                    }
                }
            }
            catch { }

            return Renvilia.PHP.Syntax.EmptyArray<(StubId, string)>.Instance;
        }

        #endregion
    }
}
