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
    }
}
