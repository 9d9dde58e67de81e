using System.Collections.Generic;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// A Composer package known to a project.
    /// </summary>
    public interface IPackage
    {
        /// <summary>
        /// Package name, "vendor/name".
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Package version as Composer reports it, e.g. "1.2.3" or "dev-master".
        /// </summary>
        string Version { get; }

        PackageFlags Flags { get; }

        /// <summary>The version constraint the parent's composer.json requests, or null when it does not list the package.</summary>
        string RequestedVersionRange { get; }

        string Description { get; }

        IEnumerable<string> Keywords { get; }

        /// <summary>The authors' names; null when the package names none.</summary>
        IEnumerable<string> Authors { get; }

        /// <summary>The folder the package is installed in.</summary>
        string TargetPath { get; }

        /// <summary>The path of the package's composer.json.</summary>
        string Path { get; }

        bool IsListedInParentPackageJson { get; }

        /// <summary>Listed in composer.json but not installed.</summary>
        bool IsMissing { get; }

        /// <summary>Listed under require-dev.</summary>
        bool IsDevDependency { get; }

        /// <summary>Listed under suggest.</summary>
        bool IsSuggestedDependency { get; }

        /// <summary>Replaced by another installed package.</summary>
        bool IsReplaced { get; }
    }
}
