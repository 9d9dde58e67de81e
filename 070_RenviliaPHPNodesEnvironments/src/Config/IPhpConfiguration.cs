/*
 * Declares the contract for reading and editing a PHP installation's configuration: locating
 * php.ini, reporting the extensions directory and PHP version, listing config issues, and adding,
 * updating or removing ini settings and extensions. Each method that changes settings or
 * extensions takes an IElevatedHost, while SetRequirements receives an
 * IPhpConfigurationRequirements carrying an Xdebug port and extension names.
 */
using System.Collections.Generic;

namespace Renvilia.PHP.Nodes.Environments.Config
{
    public interface IPhpConfiguration
    {
        string TryGetPhpIniPath();

        string ExtensionsDirFullPath { get; }

        string PhpVersion { get; }

        #region Requirements

        void SetRequirements(IPhpConfigurationRequirements requirements);

        #endregion

        #region Configuration Manipulation

        IList<PHPConfigIssue> GetConfigIssues();

        void ApplyRecommendedSettings(IReadOnlyList<int> configIssueIndexes, IElevatedHost host);

        PHPIniFile GetPHPIniSettings();

        void AddOrUpdateSettings(IList<PHPIniSetting> settings, IElevatedHost host);

        void RemovePHPIniSetting(PHPIniSetting setting, IElevatedHost host);

        string AddExtension(string extensionPath, IElevatedHost host);
        void UpdateExtensions(IList<PHPIniExtension> extensions, IElevatedHost host);
        #endregion
    }

    public interface IPhpConfigurationRequirements
    {
        /// <summary>
        /// Nullable, so a set of requirements can leave the Xdebug port out entirely.
        /// </summary>
        int? XdebugPort { get; }

        IEnumerable<string> Extensions { get; }
    }
}
