namespace RENVILIA.LicensePackage {
    /// <summary>
    /// Optionally can be implemented by main package.
    /// Defines license key blacklist.
    /// </summary>
    public interface IPackageBlacklistProvider {
        /// <summary>
        /// Whether particular license key is blacklisted.
        /// </summary>
        /// <param name="licenseKey">The license key.</param>
        /// <returns>Whether particular license key is blacklisted.</returns>
        bool IsKeyBlacklisted(string licenseKey);
    }

    /// <summary>
    /// Optionally can be implemented by main package.
    /// Defines What's New content.
    /// </summary>
    public interface IPackageChangelogProvider {
        /// <summary>
        /// Changelog file.
        /// </summary>
        /// <value>The changelog file (xml), null if not available.</value>
        System.Xml.XmlDocument ChangeLogXml { get; }
    }
}
