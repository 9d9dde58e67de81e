/*
 * Implements the PHP configuration operations by delegating each one to the ConfigHelper a
 * subclass supplies, turning known exception types into PhpConfigurationException with a resource
 * message id. RaiseException always throws, so each method's result variable is returned only
 * after the helper call succeeded. Apart from AddExtension, exceptions of other types pass through
 * unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvilia.PHP.Nodes.Environments.Config;
using Web.Management.PHP.Config;

namespace PHP.VisualStudio.Configuration
{
    public abstract class PhpBaseConfiguration : IPhpConfiguration
    {
        /// <summary>
        /// Subclasses create their helper on first access; every member here reaches it through
        /// this property.
        /// </summary>
        protected abstract PhpBaseConfigHelper ConfigHelper { get; }

        #region IPhpConfiguration Members

        /// <summary>
        /// Only FileNotFoundException is translated here; other failures reach the caller as
        /// thrown.
        /// </summary>
        public string PhpIniFilePath
        {
            get
            {
                string phpIni = null;
                try
                {
                    phpIni = ConfigHelper.PhpIniFilePath;
                }
                catch (FileNotFoundException)
                {
                    RaiseException("ErrorPHPIniNotFound");
                }

                return phpIni;
            }
        }

        /// <summary>
        /// No exception translation here: helper failures propagate as they are.
        /// </summary>
        public string ExtensionsDirFullPath
        {
            get
            {
                return ConfigHelper.PhpExtensionDirectory;
            }
        }

        public string PhpVersion
        {
            get
            {
                return ConfigHelper.PhpVersion;
            }
        }

        /// <summary>
        /// Names are grouped with the default string comparer, so names that differ only in case
        /// become separate entries; failures are not translated.
        /// </summary>
        public Dictionary<string, string> UserSettings
        {
            get
            {
                // The php.ini settings by name; the last of a repeated name wins, as PHP reads them.
                return ConfigHelper.GetPHPIniFile().Settings.GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.Last().GetTrimmedValue());
            }
        }

        /// <summary>
        /// Looks up the message by id in the resource table and always throws; an id missing from
        /// the resources gives a null message.
        /// </summary>
        protected static void RaiseException(string id)
        {
            var message = Renvilia.PHP.Nodes.Environments.Config.Resources.ResourceManager.GetString(id);
            throw new PhpConfigurationException(id, message);
        }

        public IList<PHPConfigIssue> GetConfigIssues()
        {
            IList<PHPConfigIssue> configIssues = null;
            try
            {
                configIssues = ConfigHelper.ValidateConfiguration();
            }
            catch (FileNotFoundException)
            {
                RaiseException("ErrorPHPIniNotFound");
            }
            catch (InvalidOperationException)
            {
                RaiseException("ErrorPHPIsNotRegistered");
            }
            return configIssues;
        }

        /// <summary>
        /// Every item of configIssueIndexes must be a boxed int; otherwise Cast throws
        /// InvalidCastException, which is not translated.
        /// </summary>
        public void ApplyRecommendedSettings(ArrayList configIssueIndexes)
        {
            try
            {
                // No elevated host: php.ini is written by this process.
                ConfigHelper.ApplyRecommendedSettings(configIssueIndexes.Cast<int>().ToList(), null);
            }
            catch (FileNotFoundException)
            {
                RaiseException("ErrorPHPIniNotFound");
            }
            catch (InvalidOperationException)
            {
                RaiseException("ErrorPHPIsNotRegistered");
            }
        }

        /// <summary>
        /// FileNotFoundException derives from IOException, so its handler must stay before the
        /// IOException one, or a missing php.ini would be reported as an existing extension file.
        /// The final handler maps every other exception to ErrorCannotAddExtension.
        /// </summary>
        public string AddExtension(string extensionPath)
        {
            string result = null;
            try
            {
                result = ConfigHelper.AddExtension(extensionPath, null);               
            }
            catch (FileNotFoundException)
            {
                RaiseException("ErrorPHPIniNotFound");
            }
            catch (IOException)
            {
                RaiseException("ErrorExtensionFileAlreadyExists");
            }
            catch (InvalidOperationException)
            {
                RaiseException("ErrorPHPIsNotRegistered");
            }
            catch (Exception)
            {
                RaiseException("ErrorCannotAddExtension");
            }
            return result;
        }

        public void UpdateExtensions(IList<PHPIniExtension> extensions)
        {
            try
            {
                ConfigHelper.UpdateExtensions(extensions, null);
            }
            catch (FileNotFoundException)
            {
                RaiseException("ErrorPHPIniNotFound");
            }
            catch (InvalidOperationException)
            {
                RaiseException("ErrorPHPIsNotRegistered");
            }
        }

        /// <summary>
        /// Returns the parsed php.ini; UserSettings reads the same helper call but without this
        /// translation.
        /// </summary>
        public PHPIniFile GetPHPIniSettings()
        {
            PHPIniFile result = null;
            try
            {
                result = ConfigHelper.GetPHPIniFile();
            }
            catch (FileNotFoundException)
            {
                RaiseException("ErrorPHPIniNotFound");
            }
            catch (InvalidOperationException)
            {
                RaiseException("ErrorPHPIsNotRegistered");
            }
            return result;
        }

        public void AddOrUpdateSettings(IList<PHPIniSetting> settings)
        {
            try
            {
                ConfigHelper.AddOrUpdatePHPIniSettings(settings, null);
            }
            catch (FileNotFoundException)
            {
                RaiseException("ErrorPHPIniNotFound");
            }
            catch (InvalidOperationException)
            {
                RaiseException("ErrorPHPIsNotRegistered");
            }
        }

        public void RemovePHPIniSetting(PHPIniSetting setting)
        {
            try
            {
                ConfigHelper.RemovePHPIniSetting(setting, null);
            }
            catch (FileNotFoundException)
            {
                RaiseException("ErrorPHPIniNotFound");
            }
            catch (InvalidOperationException)
            {
                RaiseException("ErrorPHPIsNotRegistered");
            }
        }

        #endregion
    }
}
