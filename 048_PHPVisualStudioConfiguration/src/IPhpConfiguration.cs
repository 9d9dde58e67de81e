using System.Collections;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Environments.Config;

namespace PHP.VisualStudio.Configuration
{
	/// <summary>
	/// Runtime configuration for one PHP setup: php.ini location, extensions directory, version and
	/// settings.
	/// </summary>
	public interface IPhpConfiguration
	{
		string PhpIniFilePath { get; }
		string ExtensionsDirFullPath { get; }
		string PhpVersion { get; }

		Dictionary<string, string> UserSettings { get; }

		/// <summary>
		/// Gets the list of server configuration issues.
		/// </summary>
		/// <returns>List of server configuration issues.</returns>
		IList<PHPConfigIssue> GetConfigIssues();

		/// <summary>
		/// Applies the recommended php.ini settings.
		/// </summary>
		void ApplyRecommendedSettings(ArrayList configIssueIndexes);


		/// <summary>
		/// Gets the current php.ini file content.
		/// </summary>
		/// <returns>The current php.ini file content.</returns>
		PHPIniFile GetPHPIniSettings();

		/// <summary>
		/// Update php.ini settings.
		/// </summary>
		/// <param name="settings">php.ini settings to add or update.</param>
		void AddOrUpdateSettings(IList<PHPIniSetting> settings);

		/// <summary>
		/// Remove PHP ini setting.
		/// </summary>
		/// <param name="setting">setting to remove.</param>
		void RemovePHPIniSetting(PHPIniSetting setting);

		/// <summary>
		/// Returns a string produced from adding the extension at the given path.
		/// </summary>
		string AddExtension(string extensionPath);

		void UpdateExtensions(IList<PHPIniExtension> extensions);
	}
}
