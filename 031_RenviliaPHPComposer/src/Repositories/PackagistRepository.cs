/*
 * Reads a packagist-style repository over HTTP and turns its JSON into RepositoryPackage objects.
 * GetJsonAsync is the single fetch path: it resolves a relative URL against the base address, maps
 * a 404 to an undefined element and returns a parsed copy of the body. GetPackageAsync builds a
 * package from its versions map, taking details from the newest stable release. A search goes
 * through SearchPackagesProvider, which loads page 1 up front to learn the page size and total,
 * then serves item ranges by mapping each index to a cached page. Str and Long return null for
 * missing or wrongly typed values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Renvilia.PHP.Composer.Repositories
{
    /// <summary>
    /// Client of a packagist-style repository: <c>search.json?q=</c> for the search and
    /// <c>packages/vendor/name.json</c> for a package with its versions.
    /// </summary>
    sealed class PackagistRepository : IRepository
    {
        /// <summary>
        /// One HttpClient shared by every repository instance and every request.
        /// </summary>
        static readonly HttpClient s_client = new HttpClient();

        readonly Uri _baseAddress;

        public PackagistRepository(Uri baseAddress)
        {
            _baseAddress = baseAddress ?? throw new ArgumentNullException(nameof(baseAddress));
        }

        internal async Task<JsonElement> GetJsonAsync(string relativeUrl)
        {
            using (var response = await s_client.GetAsync(new Uri(_baseAddress, relativeUrl)).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // The default JsonElement has ValueKind Undefined. Callers check ValueKind, so
                    // a missing package yields null and a missing search page yields an empty
                    // page.
                    return default;
                }
                // Any other failing status throws HttpRequestException instead of returning.
                response.EnsureSuccessStatusCode();
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using (var doc = JsonDocument.Parse(text))
                {
                    // Clone detaches the element from the document, which is disposed when the
                    // using block ends.
                    return doc.RootElement.Clone();
                }
            }
        }

        public async Task<IPackagesProvider> GetPackageInfosAsync(string filter)
        {
            var provider = new SearchPackagesProvider(this, filter);
            // Loading page 1 here sets PageSize and Count, so they are ready as soon as the caller
            // reads them.
            await provider.GetPageAsync(1).ConfigureAwait(false);
            return provider;
        }

        public async Task<IPackage> GetPackageAsync(string name)
        {
            var root = await GetJsonAsync("packages/" + name + ".json").ConfigureAwait(false);
            // Null for a 404, for a body that is not an object, or for a body without a package
            // property.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("package", out var package))
            {
                return null;
            }

            // Package-level fields come first. The chosen version's data below overrides the
            // description and fills in the rest. Downloads falls back to 0 when total is absent.
            var result = new RepositoryPackage
            {
                Name = Str(package, "name") ?? name,
                Description = Str(package, "description"),
                Favers = Long(package, "favers"),
                Downloads = package.TryGetProperty("downloads", out var downloads) ? Long(downloads, "total") ?? 0 : 0,
            };

            // The package tells the metadata of its newest release; a package with no release
            // (only branches) tells that of its first version listed.
            var versions = new List<(SemverVersion Version, JsonElement Data)>();
            // Keeps the first entry in JSON order, whatever its name, for packages whose versions
            // are all branches such as dev-main, which do not parse.
            JsonElement? first = null;
            if (package.TryGetProperty("versions", out var versionsElement) && versionsElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var v in versionsElement.EnumerateObject())
                {
                    first = first ?? v.Value;
                    if (SemverVersion.TryParse(v.Name, out var semver))
                    {
                        versions.Add((semver, v.Value));
                    }
                }
            }
            // Descending order, newest first, as IPackageMetadata.Versions promises.
            versions.Sort((a, b) => b.Version.CompareTo(a.Version));
            result.Versions = versions.Select(v => v.Version).ToList();

            // Chooses the newest stable release, else the newest pre-release, else the first
            // entry. With 2.0.0-beta1, 1.5.0 and dev-main, sorting gives 2.0.0-beta1 then 1.5.0,
            // so 1.5.0's data is used. With only dev-main, the first entry is used.
            var latest = versions.Where(v => !v.Version.IsPrerelease).Select(v => (JsonElement?)v.Data).FirstOrDefault()
                ?? versions.Select(v => (JsonElement?)v.Data).FirstOrDefault()
                ?? first;
            if (latest is JsonElement data)
            {
                result.Version = Str(data, "version");
                result.Description = Str(data, "description") ?? result.Description;
                result.Homepage = Str(data, "homepage");
                // A version without a type falls back to the package-level type.
                result.Type = Str(data, "type") ?? Str(package, "type");
                result.Released = Str(data, "time");
                // A single license or an array of them is joined: ["MIT", "GPL-2.0"] gives "MIT,
                // GPL-2.0". With no license key the value stays null.
                result.License = data.TryGetProperty("license", out var license) ? string.Join(", ", Strings(license)) : null;
                // Keywords become an empty list rather than null when absent.
                result.Keywords = data.TryGetProperty("keywords", out var keywords) ? Strings(keywords).ToList() : new List<string>();
                // Authors stay null unless an authors array exists, and entries without a string
                // name are dropped.
                if (data.TryGetProperty("authors", out var authors) && authors.ValueKind == JsonValueKind.Array)
                {
                    result.Authors = authors.EnumerateArray().Select(a => Str(a, "name")).Where(a => a != null).ToList();
                }
                if (data.TryGetProperty("require", out var require) && require.ValueKind == JsonValueKind.Object)
                {
                    // Each require key becomes a bare package that carries its constraint as
                    // RequestedVersionRange. Without a require object, Dependencies stays null.
                    result.Dependencies = require.EnumerateObject()
                        .Select(r => new RepositoryPackage { Name = r.Name, RequestedVersionRange = r.Value.GetString(), IsListedInParentPackageJson = true })
                        .ToList();
                }
            }

            return result;
        }

        internal static string Str(JsonElement element, string name)
        {
            // Null unless the element is an object and the property is a JSON string, so a number
            // or a null value also gives null.
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        internal static long? Long(JsonElement element, string name)
        {
            // Null unless the property exists on an object and is a JSON number.
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : (long?)null;
        }

        /// <summary>A string, or the strings of an array.</summary>
        static IEnumerable<string> Strings(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.String)
            {
                return new[] { element.GetString() };
            }
            return element.ValueKind == JsonValueKind.Array
                ? element.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()).ToList()
                : Enumerable.Empty<string>();
        }

        /// <summary>
        /// The results of one search, fetched a page at a time and kept.
        /// </summary>
        sealed class SearchPackagesProvider : IPackagesProvider
        {
            readonly PackagistRepository _repository;
            readonly string _filter;
            /// <summary>
            /// Keyed by 1-based page number and holds empty pages too, so a stored page is not
            /// requested again.
            /// </summary>
            readonly ConcurrentDictionary<int, IList<IPackage>> _pages = new ConcurrentDictionary<int, IList<IPackage>>();

            public SearchPackagesProvider(PackagistRepository repository, string filter)
            {
                _repository = repository;
                _filter = filter;
            }

            public int PageSize { get; private set; }

            public int Count { get; private set; }

            /// <summary>Page numbers start at 1, as the repository counts them.</summary>
            internal async Task<IList<IPackage>> GetPageAsync(int page)
            {
                if (_pages.TryGetValue(page, out var packages))
                {
                    return packages;
                }

                // The filter is escaped, and a null filter searches for an empty string. For
                // example, "monolog logger" on page 2 requests
                // search.json?q=monolog%20logger&page=2.
                var root = await _repository.GetJsonAsync("search.json?q=" + Uri.EscapeDataString(_filter ?? string.Empty) + "&page=" + page).ConfigureAwait(false);
                packages = new List<IPackage>();
                // A missing or malformed body leaves an empty page, which is cached like any
                // other.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
                {
                    foreach (var r in results.EnumerateArray())
                    {
                        packages.Add(new RepositoryPackage
                        {
                            Name = Str(r, "name"),
                            Description = Str(r, "description"),
                            Homepage = Str(r, "url"),
                            Downloads = Long(r, "downloads") ?? 0,
                            Favers = Long(r, "favers"),
                        });
                    }
                    if (page == 1)
                    {
                        // The first page's length becomes the page size. The total becomes the
                        // count, falling back to that length when total is missing.
                        PageSize = packages.Count;
                        Count = (int)(Long(root, "total") ?? packages.Count);
                    }
                }
                return _pages[page] = packages;
            }

            public async Task<IList<IPackage>> GetPackagesAsync(int start, int count)
            {
                var list = new List<IPackage>();
                // PageSize 0 means page 1 had no results, so nothing can be served.
                if (PageSize == 0)
                {
                    return list;
                }

                for (int i = start; i < start + count && i < Count; i++)
                {
                    // Maps an index to its page. With PageSize 15, start 30 and count 15 read i =
                    // 30 to 44, all on page 30 / 15 + 1 = 3 at offsets 0 to 14.
                    var page = await GetPageAsync(i / PageSize + 1).ConfigureAwait(false);
                    // Stops at the first missing item, so the list can be shorter than requested.
                    if (i % PageSize >= page.Count)
                    {
                        break; // the repository gave fewer than it counted
                    }
                    list.Add(page[i % PageSize]);
                }
                return list;
            }
        }
    }

    /// <summary>
    /// A package as the repository describes it.
    /// </summary>
    sealed class RepositoryPackage : IPackage, IPackageInfo, IPackageMetadata, IComposerJson
    {
        public string Name { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// A repository package belongs to no project, so the project-state members return fixed
        /// values: no flags, no paths, and false for missing, dev, suggested and replaced.
        /// </summary>
        public PackageFlags Flags => PackageFlags.None;
        public string RequestedVersionRange { get; set; }
        public string Description { get; set; }
        public IEnumerable<string> Keywords { get; set; } = new List<string>();
        public IEnumerable<string> Authors { get; set; }
        public string TargetPath => null;
        public string Path => null;
        public bool IsListedInParentPackageJson { get; set; }
        public bool IsMissing => false;
        public bool IsDevDependency => false;
        public bool IsSuggestedDependency => false;
        public bool IsReplaced => false;
        public long Downloads { get; set; }
        public string Homepage { get; set; }
        public string License { get; set; }
        public string Type { get; set; }
        public string Released { get; set; }
        public long? Favers { get; set; }
        public IReadOnlyList<SemverVersion> Versions { get; set; } = new SemverVersion[0];
        public IEnumerable<IPackage> Dependencies { get; set; }
    }
}
