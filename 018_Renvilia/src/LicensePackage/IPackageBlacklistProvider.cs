namespace Renvilia.LicensePackage
{
    /// <summary>
    /// Used to refuse licence keys that are blacklisted.
    /// </summary>
    public interface IPackageBlacklistProvider
    {
        /// <summary>
        /// Checks whether the given key is blacklisted.
        /// </summary>
        bool IsKeyBlacklisted(string licenseKey);
    }
}
