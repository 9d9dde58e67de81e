using System.Linq;

namespace Renvilia.PHP.Composer.Repositories
{
    /// <summary>
    /// Represents package information returned in search queries from repositories.
    /// </summary>
    public interface IPackageInfo
    {
        string Name { get; }

        string Description { get; }

        /// <summary>
        /// Download count as reported by the repository; long allows counts beyond int range.
        /// </summary>
        long Downloads { get; }
    }
}
