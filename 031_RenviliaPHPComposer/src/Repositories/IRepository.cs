using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvilia.PHP.Composer.Repositories
{
    /// <summary>
    /// A Composer package repository.
    /// </summary>
    public interface IRepository
    {
        /// <summary>Searches the repository; the results come page by page from the provider.</summary>
        Task<IPackagesProvider> GetPackageInfosAsync(string filter);

        /// <summary>The package with its metadata (<see cref="IPackageMetadata"/>, <see cref="IComposerJson"/>), or null when the repository has none of that name.</summary>
        Task<IPackage> GetPackageAsync(string name);
    }

    /// <summary>
    /// The packages a search found.
    /// </summary>
    public interface IPackagesProvider
    {
        /// <summary>How many packages the repository gives a page; 0 when it found none.</summary>
        int PageSize { get; }

        /// <summary>How many packages the search found in all.</summary>
        int Count { get; }

        /// <summary>The packages from <paramref name="start"/> on, at most <paramref name="count"/>; each is also an <see cref="IPackageInfo"/> and an <see cref="IPackageMetadata"/>.</summary>
        Task<IList<IPackage>> GetPackagesAsync(int start, int count);
    }

    /// <summary>
    /// What a repository tells of a package beside its composer.json.
    /// </summary>
    public interface IPackageMetadata
    {
        string Homepage { get; }

        string License { get; }

        /// <summary>Composer package type ("library", "project", ...).</summary>
        string Type { get; }

        /// <summary>Release time of the version described.</summary>
        string Released { get; }

        /// <summary>Number of users that starred the package, when the repository tells.</summary>
        long? Favers { get; }

        /// <summary>The released versions, newest first.</summary>
        IReadOnlyList<SemverVersion> Versions { get; }
    }

    /// <summary>
    /// The composer.json of a package.
    /// </summary>
    public interface IComposerJson
    {
        /// <summary>The "require" entries; <see cref="IPackage.RequestedVersionRange"/> holds each constraint.</summary>
        IEnumerable<IPackage> Dependencies { get; }
    }
}
