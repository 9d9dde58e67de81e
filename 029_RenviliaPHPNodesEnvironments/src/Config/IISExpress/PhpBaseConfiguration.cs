/*
 * Forwards each php.ini operation to the helper that a subclass supplies and turns the helper's
 * failures into configuration errors that callers tell apart by resource id. Wrap maps
 * FileNotFoundException to "ErrorPHPIniNotFound" and InvalidOperationException to
 * "ErrorPHPIsNotRegistered"; other exceptions pass through it unchanged. AddExtension maps more
 * failures, including a catch-all, and TryGetPhpIniPath turns every failure into null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Environments.Config;
using IPhpConfiguration = Renvilia.PHP.Nodes.Environments.Config.IPhpConfiguration;

namespace Renvilia.PHP.Config.IISExpress
{
    /// <summary>
    /// The php.ini operations of a config helper; a missing php.ini or an unregistered PHP becomes a
    /// <see cref="PhpConfigurationException"/> with the id of its message.
    /// </summary>
    public abstract class PhpBaseConfiguration : IPhpConfiguration
    {
        /// <summary>
        /// Every member reads this on each call; nothing is cached here.
        /// </summary>
        protected abstract PhpBaseConfigHelper ConfigHelper { get; }

        /// <summary>
        /// Always throws; the message is the resource of the id.
        /// </summary>
        protected static void RaiseException(string id, Exception innerException)
        {
            throw new PhpConfigurationException(id, Resources.ResourceManager.GetString(id), innerException);
        }

        /// <summary>
        /// Runs the operation, turning the helper's known failures into configuration errors.
        /// </summary>
        T Wrap<T>(Func<T> operation)
        {
            try
            {
                return operation();
            }
            catch (FileNotFoundException ex)
            {
                RaiseException("ErrorPHPIniNotFound", ex);
            }
            catch (InvalidOperationException ex)
            {
                RaiseException("ErrorPHPIsNotRegistered", ex);
            }
            // Only there so the method has a return path: both catch branches call RaiseException,
            // which always throws, so default is never returned.
            return default;
        }

        /// <summary>
        /// Lets void operations share the same exception mapping by returning a dummy null.
        /// </summary>
        void Wrap(Action operation) => Wrap<object>(() => { operation(); return null; });

        public string TryGetPhpIniPath()
        {
            try
            {
                var path = ConfigHelper.PhpIniFilePath;
                // An empty path counts as missing, so callers only need to check for null.
                return string.IsNullOrEmpty(path) ? null : path;
            }
            catch (Exception)
            {
                // Any failure, an unregistered PHP included, yields null here instead of a
                // configuration error.
                return null;
            }
        }

        /// <summary>
        /// These properties skip Wrap, so helper failures reach the caller unmapped.
        /// </summary>
        public string ExtensionsDirFullPath => ConfigHelper.PhpExtensionDirectory;

        public string PhpVersion => ConfigHelper.PhpVersion;

        public void SetRequirements(IPhpConfigurationRequirements requirements) => ConfigHelper.Requirements = requirements;

        /// <summary>
        /// Exceptions other than the two mapped types propagate unchanged.
        /// </summary>
        public IList<PHPConfigIssue> GetConfigIssues() => Wrap(() => ConfigHelper.ValidateConfiguration());

        public void ApplyRecommendedSettings(IReadOnlyList<int> configIssueIndexes, IElevatedHost host) => Wrap(() => ConfigHelper.ApplyRecommendedSettings(configIssueIndexes, host));

        public PHPIniFile GetPHPIniSettings() => Wrap(() => ConfigHelper.GetPHPIniFile());

        public void AddOrUpdateSettings(IList<PHPIniSetting> settings, IElevatedHost host) => Wrap(() => ConfigHelper.AddOrUpdatePHPIniSettings(settings, host));

        public void RemovePHPIniSetting(PHPIniSetting setting, IElevatedHost host) => Wrap(() => ConfigHelper.RemovePHPIniSetting(setting, host));

        /// <summary>
        /// An existing extension file and any other failure get their own messages.
        /// </summary>
        public string AddExtension(string extensionPath, IElevatedHost host)
        {
            try
            {
                return ConfigHelper.AddExtension(extensionPath, host);
            }
            catch (FileNotFoundException ex)
            {
                // Caught before IOException, from which it derives.
                RaiseException("ErrorPHPIniNotFound", ex);
            }
            catch (IOException ex)
            {
                // Any other I/O failure is read as the extension file already existing.
                RaiseException("ErrorExtensionFileAlreadyExists", ex);
            }
            catch (InvalidOperationException ex)
            {
                RaiseException("ErrorPHPIsNotRegistered", ex);
            }
            catch (Exception ex)
            {
                // Comes last so that the more specific catches above take precedence.
                RaiseException("ErrorCannotAddExtension", ex);
            }
            // Never reached; every catch throws.
            return null;
        }

        public void UpdateExtensions(IList<PHPIniExtension> extensions, IElevatedHost host) => Wrap(() => ConfigHelper.UpdateExtensions(extensions, host));
    }
}
