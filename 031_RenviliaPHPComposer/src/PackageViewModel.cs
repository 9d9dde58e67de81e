/*
 * Presents Composer packages for display and pages search results into a list WPF can bind.
 * PackageViewModel wraps one IPackage with optional repository metadata and passes most properties
 * straight through. PackageViewModelVirtualizingCollection reads its count from an
 * IPackagesProvider once. On the first read of an index it blocks while it fetches the whole page
 * holding that index. It then caches a view model for each package on that page, keyed by absolute
 * index, under a lock on the cache. Its IList side is read-only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Composer.Repositories;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// A package as the package list of the Composer window shows it.
    /// </summary>
    public class PackageViewModel
    {
        public PackageViewModel(IPackage package, IPackageMetadata metadata, IRootPackage rootPackage)
        {
            // The package is required. Metadata and the root package may be null, and the getters
            // below fall back when metadata is missing.
            Package = package ?? throw new ArgumentNullException(nameof(package));
            Metadata = metadata;
            RootPackage = rootPackage;
        }

        protected IPackage Package { get; }

        protected IPackageMetadata Metadata { get; }

        /// <summary>The project the package would be installed in, or null.</summary>
        protected IRootPackage RootPackage { get; }

        public string Name => Package.Name;

        public string Description => Package.Description;

        public string Version => Package.Version;

        public string Homepage => Metadata?.Homepage;

        public string License => Metadata?.License;

        /// <summary>
        /// An empty array rather than null when there is no metadata, so bindings can always
        /// enumerate the versions.
        /// </summary>
        public IReadOnlyList<SemverVersion> Versions => Metadata?.Versions ?? new SemverVersion[0];

        public override string ToString() => Name;
    }

    /// <summary>
    /// The full description of one package, shown beside the list.
    /// </summary>
    public class ReadOnlyPackageViewModel : PackageViewModel
    {
        public ReadOnlyPackageViewModel(IPackage package, IPackageMetadata metadata, IRootPackage rootPackage)
            : base(package, metadata, rootPackage)
        {
        }

        public IEnumerable<string> Keywords => Package.Keywords;

        public IEnumerable<string> Authors => Package.Authors;
    }

    /// <summary>
    /// The results of a search as a list that fetches each page from the provider when an item
    /// of it is first read. The list can be bound in WPF, which reads it through <see cref="IList"/>.
    /// </summary>
    public class PackageViewModelVirtualizingCollection : IReadOnlyList<PackageViewModel>, IList
    {
        readonly IPackagesProvider _provider;
        readonly IRootPackage _rootPackage;
        /// <summary>
        /// Cache of view models by absolute index. It is also the object the indexer locks and the
        /// SyncRoot the IList side exposes.
        /// </summary>
        readonly Dictionary<int, PackageViewModel> _items = new Dictionary<int, PackageViewModel>();
        /// <summary>
        /// Fixed at construction, so later changes to the provider's Count are not seen.
        /// </summary>
        readonly int _count;

        public PackageViewModelVirtualizingCollection(IPackagesProvider provider, IRootPackage rootPackage)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _rootPackage = rootPackage;
            // the provider may count more than it gives when it pages nothing
            _count = provider.PageSize > 0 ? provider.Count : 0;
        }

        public int Count => _count;

        public PackageViewModel this[int index]
        {
            get
            {
                if (index < 0 || index >= _count) throw new ArgumentOutOfRangeException(nameof(index));
                // The lock is held across the fetch, so readers of the same page wait for one
                // request instead of each issuing their own.
                lock (_items)
                {
                    if (!_items.TryGetValue(index, out var item))
                    {
                        // Rounds down to the first index of the page. With PageSize 15, index 37
                        // gives 37 - 7 = 30, and items 30 to 44 are fetched. A _count above zero
                        // implies PageSize was positive at construction.
                        var start = index - index % _provider.PageSize;
                        var page = _provider.GetPackagesAsync(start, _provider.PageSize).GetAwaiter().GetResult();
                        for (int i = 0; i < page.Count; i++)
                        {
                            // A package that is not also an IPackageMetadata gets null metadata,
                            // so its Homepage and License read as null.
                            _items[start + i] = new PackageViewModel(page[i], page[i] as IPackageMetadata, _rootPackage);
                        }
                        // Reached when the page came back short and the requested index is still
                        // absent from the cache.
                        if (!_items.TryGetValue(index, out item))
                        {
                            throw new InvalidOperationException("The repository gave fewer packages than it counted.");
                        }
                    }
                    return item;
                }
            }
        }

        /// <summary>
        /// Enumerating reads every index, which fetches every page of the results.
        /// </summary>
        public IEnumerator<PackageViewModel> GetEnumerator()
        {
            for (int i = 0; i < _count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object IList.this[int index] { get => this[index]; set => throw new NotSupportedException(); }
        bool IList.IsReadOnly => true;
        bool IList.IsFixedSize => true;
        /// <summary>
        /// The same object the indexer locks, so outside code that locks SyncRoot excludes page
        /// fetches.
        /// </summary>
        object ICollection.SyncRoot => _items;
        bool ICollection.IsSynchronized => false;
        bool IList.Contains(object value) => ((IList)this).IndexOf(value) >= 0;

        /// <summary>Looks among the items already fetched only.</summary>
        int IList.IndexOf(object value)
        {
            lock (_items)
            {
                // Matches by reference, so only instances this collection has created are found,
                // and items not yet fetched give -1.
                return _items.Where(p => ReferenceEquals(p.Value, value)).Select(p => p.Key).DefaultIfEmpty(-1).First();
            }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            // Reads every item through the indexer, fetching any pages not yet cached.
            foreach (var item in this) array.SetValue(item, index++);
        }

        int IList.Add(object value) => throw new NotSupportedException();
        void IList.Clear() => throw new NotSupportedException();
        void IList.Insert(int index, object value) => throw new NotSupportedException();
        void IList.Remove(object value) => throw new NotSupportedException();
        void IList.RemoveAt(int index) => throw new NotSupportedException();
    }
}
