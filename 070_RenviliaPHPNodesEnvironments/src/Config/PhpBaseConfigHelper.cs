/*
 * Finds, checks and edits the php.ini of one PHP installation, whose executable, FastCGI mode,
 * name, registration check and server-chosen folder come from a subclass. The ini path is looked
 * up lazily, in turn from the server-set folder, the PHPRC variable, the registry and the
 * executable's folder, and the result is cached together with the PHP and extension folders. Each
 * public read or write first calls EnsurePHPIsRegistered, parses a fresh PHPIniFile, changes it in
 * memory and saves through the IElevatedHost only when a change was reported.
 * ValidateConfiguration reports PHPConfigIssue objects tagged with PHPConfigIssue.Indexes values.
 * ApplyRecommendedSettings takes such index values back and turns each one into a setting or
 * extension entry to write.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Renvilia.PHP.Nodes.Environments.Config
{
	public abstract class PhpBaseConfigHelper
	{
		/// <summary>
		/// Lazy cache for PhpExtensionDirectory; filled on first read from the parsed extension_dir
		/// value.
		/// </summary>
		private string _phpExtDirectory;
		/// <summary>
		/// Lazy cache for PhpDirectory; null means not yet computed.
		/// </summary>
		private string _phpDirectory;
		/// <summary>
		/// Lazy cache for PhpIniFilePath; it stays null while no ini file has been found, so the
		/// search repeats on each read until one is found.
		/// </summary>
		private string _phpIniFilePath;

		/// <summary>
		/// Path of the PHP binary; environment variables in it are expanded by PhpDirectory, and
		/// its file version supplies PhpVersion.
		/// </summary>
		public abstract string PhpExecutable { get; }

		/// <summary>
		/// Determines whether php is using fast cgi interface.
		/// </summary>
		public abstract bool IsFastCgi { get; }
		
		#region Actual config file names

		/// <summary>
		/// Both names are used by PreparePHPIniFile, TryGetPhpIniFromDirectory and
		/// IsValidPhpDirectory; each of them looks for the SAPI name only when IsFastCgi is true.
		/// </summary>
		internal static string PhpIniFileName
		{
			get { return "php.ini"; }
		}

		internal static string PhpSapiIniFileName
		{
			get { return "php-cgi-fcgi.ini"; }
		}
		#endregion

		/// <summary>
		/// Gets the name of the PHP configuration, usually distinguishable from other configurations within a certain context.
		/// </summary>
		public abstract string PhpName { get; }

		/// <summary>
		/// First source tried by GetPHPIniFilePath; it may return a folder, an .ini path or another
		/// file path, and null or empty makes the search move on.
		/// </summary>
		protected abstract string GetServerSetPHPDirectory();

		/// <summary>
		/// Optional; when null, the required-extension check and both Xdebug port checks and fixes
		/// report nothing.
		/// </summary>
		public IPhpConfigurationRequirements Requirements { get; set; }

		public string PhpDirectory
		{
			get
			{
				// cache of php directory does not have to be reseted, the runtime has to be reloaded if php executable changes
				if (_phpDirectory == null)
				{
					// Environment variables are expanded first, so for example
					// "%SystemDrive%\php\php-cgi.exe" gives the folder of that drive's php
					// directory; the result then goes through Utils.EnsureTrailingBackslash before
					// it is cached.
					var dir = Path.GetDirectoryName(System.Environment.ExpandEnvironmentVariables(this.PhpExecutable));
					_phpDirectory = Utils.EnsureTrailingBackslash(dir);
				}
				return _phpDirectory;
			}
		}

		public string PhpExtensionDirectory
		{
			get
			{
				// cache of php ext directory does not have to be reseted, the runtime has to be reloaded if php executable changes
				if (_phpExtDirectory == null)
				{
					// Starts null so that both a failed parse and a missing extension_dir fall
					// through to the default below.
					string phpDir = null;
					PHPIniSetting extSetting = null;
					// extension_dir = "ext"
					try
					{
						// Any exception while building or parsing the ini, including one caused by
						// an empty PhpIniFilePath, is swallowed by the catch below.
						PHPIniFile phpIni = new PHPIniFile(this.PhpIniFilePath, this.PhpVersion);
						phpIni.Parse();

						extSetting = phpIni.GetSetting("extension_dir");
					}
					catch { /* error reading the php.ini file */ }

					if (extSetting != null)
						phpDir = extSetting.Value;
					// The default is rooted, so the Path.Combine below returns it unchanged
					// instead of joining it to PhpDirectory.
					if (phpDir == null)
						phpDir = "c:\\php"; // by default
					// Quotes and whitespace are trimmed because ini values are often quoted; with
					// PhpDirectory "C:\php\" a value "\"ext\"" becomes "ext" and gives
					// "C:\php\ext", while an absolute value replaces PhpDirectory entirely.
					_phpExtDirectory = Path.Combine(this.PhpDirectory, phpDir.Trim('\"', '\'', ' ', '\t', '\n', '\r'));
				}
				return _phpExtDirectory;
			}
		}

		public string PhpIniFilePath
		{
			get
			{
				// cache of php.ini does not have to be reseted, the runtime has to be reloaded if php executable changes
				if ((_phpIniFilePath == null))
				{
					// The search runs again on every read that finds the cache still null.
					_phpIniFilePath = GetPHPIniFilePath();
				}
				// Callers get an empty string, never null, when no ini file was found.
				return _phpIniFilePath ?? string.Empty;
			}
		}

		protected virtual void PhpExeChanged()
		{
			// Only the ini path and PHP folder caches are cleared here; _phpExtDirectory keeps its
			// value.
			_phpIniFilePath = _phpDirectory = null;
		}

		/// <summary>
		/// Gets the PHP version.
		/// </summary>
		public string PhpVersion => GetPHPExecutableVersion(PhpExecutable);

		/// <summary>
		/// Merges the given settings into the current ini and saves back to the file it was read
		/// from, only when AddOrUpdateSettings reports a change.
		/// </summary>
		public void AddOrUpdatePHPIniSettings(IEnumerable<PHPIniSetting> settings, IElevatedHost host)
		{
			EnsurePHPIsRegistered();

			PHPIniFile phpIniFile = new PHPIniFile(this.PhpIniFilePath, this.PhpVersion);
			phpIniFile.Parse();
			if (phpIniFile.AddOrUpdateSettings(settings))
			{
				phpIniFile.Save(phpIniFile.FileName, host);
			}
		}

		/// <summary>
		/// Copies an extension DLL into the "ext" folder under PhpDirectory, enables it in the ini
		/// and returns the name of the new entry.
		/// </summary>
		public string AddExtension(string extensionPath, IElevatedHost host)
		{
			EnsurePHPIsRegistered();

			// Only the file name is kept, so "D:\build\php_foo.dll" is copied as
			// "<PhpDirectory>ext\php_foo.dll".
			string extName = Path.GetFileName(extensionPath);
			string dllPath = Path.Combine(this.PhpDirectory, "ext");
			dllPath = Path.Combine(dllPath, extName);
			
			// With overwrite set to false, File.Copy throws when a file of that name already
			// exists in the target folder, and the ini is then left untouched.
			File.Copy(extensionPath, dllPath, false);

			// The entry is created enabled and handed to UpdateExtensions, which parses and saves
			// the ini again on its own.
			PHPIniExtension extension = new PHPIniExtension(extName, true);
			UpdateExtensions(new List<PHPIniExtension>() { extension }, host);

			return extension.Name;
		}

		/// <summary>
		/// Parses the ini, applies the extension entries and saves only when UpdateExtensions
		/// reports a change.
		/// </summary>
		public void UpdateExtensions(IEnumerable<PHPIniExtension> extensions, IElevatedHost host)
		{
			EnsurePHPIsRegistered();

			PHPIniFile phpIniFile = new PHPIniFile(this.PhpIniFilePath, this.PhpVersion);
			phpIniFile.Parse();
			if (phpIniFile.UpdateExtensions(extensions))
			{
				phpIniFile.Save(phpIniFile.FileName, host);
			}
		}

		/// <summary>
		/// Saves only when Remove reports that the setting was present and taken out.
		/// </summary>
		public void RemovePHPIniSetting(PHPIniSetting setting, IElevatedHost host)
		{
			EnsurePHPIsRegistered();

			PHPIniFile phpIniFile = new PHPIniFile(this.PhpIniFilePath, this.PhpVersion);
			phpIniFile.Parse();

			if (phpIniFile.Remove(setting))
			{
				phpIniFile.Save(phpIniFile.FileName, host);
			}
		}

		/// <summary>
		/// Returns the ini path inside phpDir, creating php.ini from a template when neither
		/// candidate exists.
		/// </summary>
		protected string PreparePHPIniFile(string phpDir)
		{
			// first try the correct version (fast cgi)
			var filePath = this.IsFastCgi
				? Path.Combine(phpDir, PhpSapiIniFileName)
				: null;

			// if not found then the default one (php.ini)
			if (!File.Exists(filePath))
			{
				// Reached when not in FastCGI mode, because File.Exists(null) returns false, or
				// when the SAPI file is missing.
				filePath = Path.Combine(phpDir, PhpIniFileName);

				if (!File.Exists(filePath))
				{
					// The "recommended" template is preferred; the "development" one is used only
					// when it is absent.
					string recommended = Path.Combine(phpDir, "php.ini-recommended");
					string development = Path.Combine(phpDir, "php.ini-development");

					if (File.Exists(recommended))
					{
						File.Copy(recommended, filePath);
					}
					else if (File.Exists(development))
					{
						File.Copy(development, filePath);
					}
					else
					{
						// Thrown only when no ini file and neither template exist in phpDir.
						throw new FileNotFoundException(string.Format(Resources.PhpIniFilesDoNotExistError, phpDir));
					}
				}
			}

			// On return the file at this path exists, either found or freshly copied.
			return filePath;
		}

		/// <summary>
		/// Applies the recommended settings mentioned in the Validate baseline.
		/// </summary>
		public virtual void ApplyRecommendedSettings(IReadOnlyList<int> configIssueIndexes, IElevatedHost host)
		{
			// Checked before the ini is opened, so an unregistered PHP throws
			// InvalidOperationException and nothing is read or written.
			EnsurePHPIsRegistered();
			this.ApplyRecommendedPHPIniSettings(configIssueIndexes, host);
		}

		/// <summary>
		/// The ini is parsed once, and every fix below is computed against that same parsed state
		/// before a single save.
		/// </summary>
		private void ApplyRecommendedPHPIniSettings(IReadOnlyList<int> configIssueIndexes, IElevatedHost host)
		{
			PHPIniFile phpIniFile = new PHPIniFile(this.PhpIniFilePath, this.PhpVersion);
			phpIniFile.Parse();

			List<PHPIniSetting> tosetArr = new List<PHPIniSetting>();
			List<PHPIniExtension> extensionsToSet = new List<PHPIniExtension>();
			
			// Index values that match no case are ignored; a repeated index adds the same setting
			// or extension a second time.
			foreach (var configIssueIndex in configIssueIndexes)
			{
				// The "var ... when" form compares by equality at run time, so the Indexes members
				// do not need to be compile-time constants.
				switch (configIssueIndex)
				{
					case var expression when expression == PHPConfigIssue.Indexes.ExtensionDir:
						tosetArr.Add(GetToApplyExtensionDir());
						break;
					case var expression when expression == PHPConfigIssue.Indexes.LogErrors:
						tosetArr.Add(GetToApplyLogErrors());
						break;
					case var expression when expression == PHPConfigIssue.Indexes.ErrorLog:
						tosetArr.Add(GetToApplyErrorLog(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.SessionPath:
						tosetArr.Add(GetToApplySessionPath(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.UploadTemporaryDir:
						tosetArr.Add(GetToApplyUploadTmpDir(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.CgiForceRedirect:
						tosetArr.Add(GetToApplyCgiForceRedirect());
						break;
					case var expression when expression == PHPConfigIssue.Indexes.CgiPathinfo:
						tosetArr.Add(GetToApplyCgiPathInfo());
						break;
					case var expression when expression == PHPConfigIssue.Indexes.FastCgiImpersonate:
						tosetArr.Add(GetToApplyFastCgiImpersonate());
						break;
					case var expression when expression == PHPConfigIssue.Indexes.Timezone:
						tosetArr.Add(GetToApplyDateTimeZone(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.MissingRequiredExtensions:
						// GetToApplyMissingRequiredExtensions is lazy; AddRange enumerates it here
						// against the parsed file.
						extensionsToSet.AddRange(this.GetToApplyMissingRequiredExtensions(phpIniFile));
						break;

					case var expression when expression == PHPConfigIssue.Indexes.XDebugZendExtension:
						extensionsToSet.Add(GetToApplyXDebugZend(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.XDebugFullPath:
						extensionsToSet.Add(GetToApplyXDebugFullPath(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.XDebugDllNotExistsInPHPExtDirectory:
						// The DLL-missing fix changes only the raw path of the existing Xdebug
						// entry, and only when both the entry and a php_xdebug*.dll in the
						// extension folder are found.
						var xdebug = GetXDebugExtension(phpIniFile);
						if (xdebug != null)
						{
							// Returns a full path, or null when no matching DLL exists or the
							// folder cannot be read.
							var newRaw = this.GetExistingXdebugPath();
							if (newRaw != null)
							{
								xdebug.RawPath = Utils.DoubleQuotesWrap(newRaw);
								extensionsToSet.Add(xdebug);
							}
						}
						break;
					case var expression when expression == PHPConfigIssue.Indexes.XDebugRemoteEnable:
						tosetArr.Add(GetToApplyXDebugRemoteEnable(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.XDebugRemoteHandler:
						tosetArr.Add(GetToApplyXDebugRemoteHandler(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.XDebugRemoteHost:
						tosetArr.Add(GetToApplyXDebugRemoteHost(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.XDebugRemotePort:
						tosetArr.Add(this.GetToApplyXDebugRemotePort(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.XDebug3Mode:
						tosetArr.Add(this.GetToApplyXDebug3Mode(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.XDebug3ClientHost:
						tosetArr.Add(this.GetToApplyXDebug3ClientHost(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.XDebug3ClientPort:
						tosetArr.Add(this.GetToApplyXDebug3ClientPort(phpIniFile));
						break;
					case var expression when expression == PHPConfigIssue.Indexes.XDebug3StartWithRequest:
						tosetArr.Add(this.GetToApplyXDebug3StartWithRequest(phpIniFile));
						break;
				}
			}

			// The change flags are OR-ed, so one save happens if any step reported a change.
			bool changed = false;
			if (tosetArr.Count > 0)
			{
				changed |= phpIniFile.AddOrUpdateSettings(tosetArr);
			}

			if (extensionsToSet.Count > 0)
			{
				// remove old extensions which can be screwed
				foreach (var ext in extensionsToSet)
				{
					// Each target extension is first removed by name and then written again by
					// UpdateExtensions on the next line, so the new form and path replace the old
					// entry instead of sitting beside it.
					changed |= phpIniFile.RemoveExtensionByName(ext.Name);
				}

				// add the new extensions
				changed |= phpIniFile.UpdateExtensions(extensionsToSet);
			}

			if (changed)
			{
				// Saved to PhpIniFilePath, the same path the file was parsed from above.
				phpIniFile.Save(PhpIniFilePath, host);
			}
		}

		/// <summary>
		/// The third constructor argument of these builders ("PHP", "Date", "Session", "XDEBUG") is
		/// passed straight to PHPIniSetting.
		/// </summary>
		private static PHPIniSetting GetToApplyCgiForceRedirect() =>
			new PHPIniSetting("cgi.force_redirect", "0", "PHP");

		private static PHPIniSetting GetToApplyCgiPathInfo() => 
			new PHPIniSetting("cgi.fix_pathinfo", "1", "PHP");

		/// <summary>
		/// An existing date.timezone is returned as it is, so applying it writes back the same
		/// value; only when it is absent is a zone from GetPHPTimeZone used, wrapped in double
		/// quotes.
		/// </summary>
		private static PHPIniSetting GetToApplyDateTimeZone(PHPIniFile file)
		{
			PHPIniSetting tosetTimeZone = file.GetSetting("date.timezone");

			if (tosetTimeZone == null)
				tosetTimeZone = new PHPIniSetting("date.timezone", Utils.DoubleQuotesWrap(PhpBaseConfigHelper.GetPHPTimeZone()), "Date");

			return tosetTimeZone;
		}

		/// <summary>
		/// Keeps an existing error_log whose trimmed value Utils.IsAbsoluteFilePath accepts as a
		/// file path; otherwise it points to %WINDIR%\Temp.
		/// </summary>
		private PHPIniSetting GetToApplyErrorLog(PHPIniFile file)
		{
			string phpName = this.PhpName;
			var toset = file.GetSetting("error_log");
			if (toset == null || !Utils.IsAbsoluteFilePath(toset.GetTrimmedValue(), isFile: true))
			{
				// With PhpName "php82" and WINDIR "C:\Windows" this gives
				// "C:\Windows\Temp\php82_errors.log".
				var logPath = Path.Combine(Environment.ExpandEnvironmentVariables(@"%WINDIR%\Temp\"), phpName + "_errors.log");
				toset = new PHPIniSetting("error_log", Utils.DoubleQuotesWrap(logPath), "PHP");
			}

			return toset;
		}

		/// <summary>
		/// Builds the same value that ValidateExtensionDir recommends: PhpDirectory plus "ext",
		/// passed through Utils.EnsureTrailingBackslash, then double-quoted.
		/// </summary>
		private PHPIniSetting GetToApplyExtensionDir()
		{
			string extensionDir = Utils.EnsureTrailingBackslash(Path.Combine(this.PhpDirectory, "ext"));
			return new PHPIniSetting("extension_dir", Utils.DoubleQuotesWrap(extensionDir), "PHP");
		}

		private static PHPIniSetting GetToApplyFastCgiImpersonate() =>
			new PHPIniSetting("fastcgi.impersonate", "1", "PHP");

		private static PHPIniSetting GetToApplyLogErrors() =>
			new PHPIniSetting("log_errors", "On", "PHP");

		/// <summary>
		/// Like the upload folder fix: a value Utils.IsAbsoluteFilePath accepts as a folder is
		/// kept, anything else becomes %WINDIR%\Temp\ in double quotes.
		/// </summary>
		private static PHPIniSetting GetToApplySessionPath(PHPIniFile file)
		{
			var toset = file.GetSetting("session.save_path");
			if (toset == null || !Utils.IsAbsoluteFilePath(toset.GetTrimmedValue(), isFile: false)) // can be e.g. "tcp://localhost:6379"
			{
				var tmpPath = Environment.ExpandEnvironmentVariables(@"%WINDIR%\Temp\");
				toset = new PHPIniSetting("session.save_path", Utils.DoubleQuotesWrap(tmpPath), "Session");
			}

			return toset;
		}

		/// <summary>
		/// Keeps an upload_tmp_dir that Utils.IsAbsoluteFilePath accepts as a folder; otherwise it
		/// is set to %WINDIR%\Temp\ in double quotes.
		/// </summary>
		private static PHPIniSetting GetToApplyUploadTmpDir(PHPIniFile file)
		{
			var toset = file.GetSetting("upload_tmp_dir");
			if (toset == null || !Utils.IsAbsoluteFilePath(toset.GetTrimmedValue(), isFile: false))
			{
				var tmpPath = Environment.ExpandEnvironmentVariables(@"%WINDIR%\Temp\");
				toset = new PHPIniSetting("upload_tmp_dir", Utils.DoubleQuotesWrap(tmpPath), "PHP");
			}

			return toset;
		}

		/// <summary>
		/// Turns each missing or disabled required name into an enabled extension entry; lazy, so
		/// the file is read only when the result is enumerated.
		/// </summary>
		private IEnumerable<PHPIniExtension> GetToApplyMissingRequiredExtensions(PHPIniFile file)
		{
			foreach (var extensionName in this.GetMissingOrDisabledExtensions(file))
			{
				yield return new PHPIniExtension(extensionName, true);
			}
		}

		/// <summary>
		/// Yields nothing when Requirements or its extension list is null.
		/// </summary>
		private IEnumerable<string> GetMissingOrDisabledExtensions(PHPIniFile file)
		{
			if (this.Requirements == null ||
				this.Requirements.Extensions == null)
				yield break;

			foreach (var extension in this.Requirements.Extensions)
			{
				// Names match case-insensitively and only the first matching entry counts, so a
				// disabled first entry is reported even if a later one with the same name is
				// enabled.
				var existing = file.Extensions.FirstOrDefault(ext => string.Equals(ext.Name, extension, StringComparison.OrdinalIgnoreCase));
				if (existing == null || !existing.Enabled)
					yield return extension;
			}
		}

		/// <summary>
		/// Reads ProductVersion from the file's version resource; FileVersionInfo.GetVersionInfo
		/// throws FileNotFoundException when the file does not exist.
		/// </summary>
		protected static string GetPHPExecutableVersion(string phpexePath)
		{
			return FileVersionInfo.GetVersionInfo(phpexePath).ProductVersion;
		}

		/// <summary>
		/// Returns a newly parsed copy on each call; changes to it are not saved unless the caller
		/// saves them.
		/// </summary>
		public PHPIniFile GetPHPIniFile()
		{
			EnsurePHPIsRegistered();

			var phpIni = new PHPIniFile(this.PhpIniFilePath, this.PhpVersion);
			phpIni.Parse();
			return phpIni;
		}

		/// <summary>
		/// Sources are tried in a fixed order and the first one that yields an existing ini wins;
		/// null means none did.
		/// </summary>
		protected string GetPHPIniFilePath()
		{
			string dirPath;

			// particular server setup
			dirPath = GetServerSetPHPDirectory();
			// A subclass-specific folder or file takes precedence over every other source.
			if (TryGetPhpIniFromDirectory(dirPath, out var iniFile))
				return iniFile;

			// check env variable
			dirPath = Environment.GetEnvironmentVariable("PHPRC");
			// PHPRC may be unset, in which case TryGetPhpIniFromDirectory returns false at once.
			if (TryGetPhpIniFromDirectory(dirPath, out iniFile))
				return iniFile;

			// get path from windows registry
			dirPath = GetPHPIniPathFromRegistry(this.PhpExecutable);
			// The registry lookup runs after PHPRC and before the executable's own folder.
			if (TryGetPhpIniFromDirectory(dirPath, out iniFile))
				return iniFile;

			// try php executable directory
			dirPath = Path.GetDirectoryName(this.PhpExecutable);
			// PhpExecutable is used here without expanding environment variables.
			if (TryGetPhpIniFromDirectory(dirPath, out iniFile))
				return iniFile;

			// PhpIniFilePath turns this null into an empty string for callers.
			return null;
		}

		/// <summary>
		/// Gets path to "php.ini" or "php-cgi-fcgi.ini" from a folder path, ini path or any other (executable) file path.
		/// </summary>
		/// <param name="path">Folder path or "ini" path or any (executable) file path.</param>
		/// <param name="phpIniFile">Returns the file path if found.</param>
		/// <returns>Whether the file path was found.</returns>
		private bool TryGetPhpIniFromDirectory(string path, out string phpIniFile)
		{
			// Reset first so that every false return leaves the out value null.
			phpIniFile = null;

			// Null or empty sources are skipped without touching the file system.
			if (string.IsNullOrEmpty(path))
				return false;

			string dirPath;

			// file case
			if (path.EndsWith(".ini", StringComparison.InvariantCultureIgnoreCase) || File.Exists(path))
			{
				// if we are looking for php.ini we should prefer it, if not fastcgi mode is being used
				if (!this.IsFastCgi && path.EndsWith(PhpIniFileName) && File.Exists(path))
				{
					// Outside FastCGI mode an existing path whose text ends in "php.ini" is taken
					// as is; this suffix check is case-sensitive.
					phpIniFile = path;
					return true;
				}
				// Any other .ini or existing file path falls back to searching its folder, e.g.
				// "C:\php\php-cgi.exe" searches "C:\php".
				dirPath = Path.GetDirectoryName(path);
			}
			// directory case
			else if (Directory.Exists(path))
			{
				// An existing folder is searched directly.
				dirPath = path;
			}
			else
			{
				// php binary might not exist, then at least the directory name
				dirPath = Path.GetDirectoryName(path);
			}

			// try find the file in fast cgi mode (if enabled) as it should be the ini to copy and then continue within the folder
			if (this.IsFastCgi)
			{
				// In FastCGI mode "php-cgi-fcgi.ini" is tried first; when it is missing the search
				// continues with php.ini in the same folder.
				phpIniFile = Path.Combine(dirPath, PhpSapiIniFileName);
				if (File.Exists(phpIniFile))
					return true;
			}

			// The out value holds this candidate even when the method returns false.
			phpIniFile = Path.Combine(dirPath, PhpIniFileName);
			return File.Exists(phpIniFile);
		}

		/// <summary>
		/// Looks in HKLM\SOFTWARE\PHP for an IniFilePath value, trying the full product version,
		/// then shorter versions, then no version.
		/// </summary>
		private static string GetPHPIniPathFromRegistry(string executable)
		{
			// The version string can be null, which TryToGetIniFilePath treats like a missing
			// version.
			string versionInfo = GetPHPExecutableVersion(executable);

			// Try to get the version from ProductVersion
			string returnPath = TryToGetIniFilePath(versionInfo);
			// if found version as is, return it
			if (returnPath != null)
				return returnPath;

			// TryToGetIniFilePath may not find the registry key because of odd version/release numbers
			// extract the version numbers and build our own version string
			Version phpVersion = Utils.ExtractVersion(versionInfo);
			// Utils.ExtractVersion gives null when no version can be taken from the string, and
			// then the shortened lookups are skipped.
			if (phpVersion != null)
			{
				// Try the major.minor.build version
				for (int i = 3; i >= 1; --i)
				{
					// Utils.ToStringSafe is called with component counts 3, then 2, then 1, and
					// the first key found wins.
					returnPath = TryToGetIniFilePath(Utils.ToStringSafe(phpVersion, i));
					if (returnPath != null)
						return returnPath;
				}
			}

			// Try without a version.
			returnPath = TryToGetIniFilePath(null);
			// The versionless key is the last registry source tried.
			if (returnPath != null)
				return returnPath;

			// regkey does not exist or does not have a value named "IniFilePath"
			// make sure to return null to signify failure
			return null;
		}

		#region Helper functions
		#region GetPHPIniPathFromRegistry Inner Functions
		/// <summary>
		/// Opens HKLM\SOFTWARE\PHP, or HKLM\SOFTWARE\PHP\&lt;version&gt; when a version is given,
		/// and returns its IniFilePath value.
		/// </summary>
		private static string TryToGetIniFilePath(string version)
		{
			string regSubkeyKey = @"SOFTWARE\PHP";
			if (!string.IsNullOrEmpty(version))
			{
				regSubkeyKey = @"SOFTWARE\PHP\" + version;
			}

			// OpenSubKey returns null when the key does not exist.
			var key = Registry.LocalMachine.OpenSubKey(regSubkeyKey);
			if (key != null)
			{
				// the key exists
				object value = key.GetValue("IniFilePath");
				// A key without an IniFilePath value also yields null.
				if (value != null)
					return (string)value;
			}

			// return null to signify failure
			return null;
		}
		#endregion

		/// <summary>
		/// Maps the machine's standard UTC offset to one PHP zone name, falling back to
		/// "Europe/Dublin" when no entry matches.
		/// </summary>
		private static string GetPHPTimeZone()
		{
			// TimeSpan ticks are 100 nanoseconds, so this is one hour and minute is one minute.
			const long tick = 36000000000;
			const long minute = tick / 60;   // equals to 600000000

			// Keys are offsets in ticks; UTC+5:30 is 5 * 36000000000 + 30 * 600000000 =
			// 198000000000 ticks, the key of "Asia/Kolkata".
			var dict = new Dictionary<long, string>();
			dict.Add(-12 * tick, "Kwajalein");
			dict.Add(-11 * tick, "Pacific/Midway");
			dict.Add(-10 * tick, "Pacific/Honolulu");
			dict.Add(-9 * tick, "America/Anchorage");
			dict.Add(-8 * tick, "America/Los_Angeles");
			dict.Add(-7 * tick, "America/Denver");
			dict.Add(-6 * tick, "America/Tegucigalpa");
			dict.Add(-5 * tick, "America/New_York");
			// Half-hour and quarter-hour offsets get their own keys, so each entry key is distinct
			// and Dictionary.Add does not throw.
			dict.Add(-4 * tick - 30 * minute, "America/Caracas");
			dict.Add(-4 * tick, "America/Halifax");
			dict.Add(-3 * tick - 30 * minute, "America/St_Johns");
			dict.Add(-3 * tick, "America/Sao_Paulo");
			dict.Add(-2 * tick, "Atlantic/South_Georgia");
			dict.Add(-1 * tick, "Atlantic/Azores");
			dict.Add(0 * tick, "Europe/Dublin");
			dict.Add(1 * tick, "Europe/Belgrade");
			dict.Add(2 * tick, "Europe/Minsk");
			dict.Add(3 * tick, "Asia/Kuwait");
			dict.Add(3 * tick + 30 * minute, "Asia/Tehran");
			dict.Add(4 * tick, "Asia/Muscat");
			dict.Add(5 * tick, "Asia/Yekaterinburg");
			dict.Add(5 * tick + 30 * minute, "Asia/Kolkata");
			dict.Add(5 * tick + 45 * minute, "Asia/Katmandu");
			dict.Add(6 * tick, "Asia/Dhaka");
			dict.Add(6 * tick + 30 * minute, "Asia/Rangoon");
			dict.Add(7 * tick, "Asia/Krasnoyarsk");
			dict.Add(8 * tick, "Asia/Brunei");
			dict.Add(9 * tick, "Asia/Seoul");
			dict.Add(9 * tick + 30 * minute, "Australia/Darwin");
			dict.Add(10 * tick, "Australia/Canberra");
			dict.Add(11 * tick, "Asia/Magadan");
			dict.Add(12 * tick, "Pacific/Fiji");
			dict.Add(13 * tick, "Pacific/Tongatapu");

			// Local time is used because the offset and daylight saving state depend on the
			// current date.
			var now = DateTime.Now;
			var tzone = TimeZone.CurrentTimeZone;

			// During daylight saving this offset includes the shift, which is removed below.
			TimeSpan timeSpan = tzone.GetUtcOffset(now);

			if (tzone.IsDaylightSavingTime(now))
			{
				// now is in daylight saving time => update TimeSpan according to delta
				// hopefully all time zones have 1 hour savings
				var daylight = tzone.GetDaylightChanges(now.Year);
				// Subtracting the delta gives the standard offset; for example +2:00 in summer
				// with a one-hour delta becomes +1:00 and maps to "Europe/Belgrade".
				timeSpan -= daylight.Delta;
			}

			// default value
			string returnVal;
			// Offsets missing from the table, such as UTC+14:00, fall back to the default below.
			if (!dict.TryGetValue(timeSpan.Ticks, out returnVal))
				returnVal = "Europe/Dublin";

			return returnVal;
		}

		/// <summary>
		/// Check if given path is valid PHP file/directory.
		/// </summary>
		/// <param name="path">Path to check</param>
		protected bool IsValidPhpDirectory(string path)
		{
			// A path ending in ".ini" is reduced to its folder; any other path is treated as a
			// folder.
			string dir = path;
			if (path != null && path.EndsWith(".ini", StringComparison.InvariantCultureIgnoreCase))   // if file, then directory from path
				dir = Path.GetDirectoryName(path);

			// Path.Combine throws ArgumentNullException when dir is null.
			var iniFilePath = Path.Combine(dir, PhpIniFileName);
			var sapiFilePath = this.IsFastCgi
				? Path.Combine(dir, PhpSapiIniFileName)
				: null;

			// File.Exists(null) returns false, so outside FastCGI mode only php.ini counts.
			return File.Exists(iniFilePath) || File.Exists(sapiFilePath);
		}
		#endregion

		/// <summary>
		/// Gate for every public operation that reads or writes the ini; it throws
		/// InvalidOperationException with a resource message when IsPHPRegistered is false.
		/// </summary>
		protected void EnsurePHPIsRegistered()
		{
			if (!this.IsPHPRegistered())
			{
				throw new InvalidOperationException(Resources.PhpNotRegisteredError);
			}
		}

		/// <summary>
		/// Parses the current ini from PhpIniFilePath and checks it with the overload below.
		/// </summary>
		public IList<PHPConfigIssue> ValidateConfiguration()
		{
			EnsurePHPIsRegistered();

			var file = new PHPIniFile(PhpIniFilePath, PhpVersion);
			file.Parse();
			return ValidateConfiguration(file);
		}

		/// <summary>
		/// Decides whether EnsurePHPIsRegistered lets ini operations run.
		/// </summary>
		protected abstract bool IsPHPRegistered();

		/// <summary>
		/// Collects issues into a new list; an empty list means no check found a problem.
		/// </summary>
		public IList<PHPConfigIssue> ValidateConfiguration(PHPIniFile file)
		{
			IList<PHPConfigIssue> issues = new List<PHPConfigIssue>();
			this.ValidateConfiguration(file, issues);
			return issues;
		}

		/// <summary>
		/// Each check returns null or one issue, and Utils.AddIfNotNull keeps only real issues, so
		/// the list order follows the call order below.
		/// </summary>
		protected virtual void ValidateConfiguration(PHPIniFile file, IList<PHPConfigIssue> configIssues)
		{
			Utils.AddIfNotNull(configIssues, ValidateExtensionDir(file));
			Utils.AddIfNotNull(configIssues, ValidateLogErrors(file));
			Utils.AddIfNotNull(configIssues, ValidateErrorLog(file));
			Utils.AddIfNotNull(configIssues, ValidateSessionPath(file));
			Utils.AddIfNotNull(configIssues, ValidateUploadTmpDir(file));
			Utils.AddIfNotNull(configIssues, ValidateCgiForceRedirect(file));
			Utils.AddIfNotNull(configIssues, ValidateCgiPathInfo(file));
			Utils.AddIfNotNull(configIssues, ValidateFastCgiImpersonate(file));
			Utils.AddIfNotNull(configIssues, ValidateDateTimeZone(file));
			Utils.AddIfNotNull(configIssues, ValidateMissingRequiredExtensions(file));

			// The Xdebug checks run only when an extension entry whose name starts with
			// "php_xdebug" exists, enabled or not.
			var ext = GetXDebugExtension(file);

			if (ext == null)
				return;

			Utils.AddIfNotNull(configIssues, ValidateXDebugIsZendExtension(ext));
			Utils.AddIfNotNull(configIssues, ValidateXDebugFullPath(ext));
			// The setting checks also need file.HasXdebug() to be true; the form and path checks
			// above do not.
			if (file.HasXdebug())
			{
				// file.HasXdebug2() selects the 2.x remote_* checks; otherwise the 3.x mode,
				// client and start checks run.
				if (file.HasXdebug2())
				{
					Utils.AddIfNotNull(configIssues, ValidateXDebugRemoteEnable(file));
					Utils.AddIfNotNull(configIssues, ValidateXDebugRemoteHandler(file));
					Utils.AddIfNotNull(configIssues, ValidateXDebugRemoteHost(file));
					Utils.AddIfNotNull(configIssues, ValidateXDebugRemotePort(file));
				}
				else
				{
					Utils.AddIfNotNull(configIssues, ValidateXDebug3ModeDebug(file));
					Utils.AddIfNotNull(configIssues, ValidateXDebug3ClientHost(file));
					Utils.AddIfNotNull(configIssues, ValidateXDebug3ClientPort(file));
					Utils.AddIfNotNull(configIssues, ValidateXDebug3StartWithRequest(file));
				}
			}
		}

		/// <summary>
		/// Reports only a missing date.timezone; any present value, even an empty one, passes.
		/// </summary>
		private static PHPConfigIssue ValidateDateTimeZone(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var tmz = file.GetSetting("date.timezone");

			// The recommended value comes from GetPHPTimeZone, unquoted here, while
			// GetToApplyDateTimeZone writes it in double quotes.
			if (tmz == null)
			{
				configIssue = new PHPConfigIssue(
					"date.timezone",
					string.Empty,
					GetPHPTimeZone(),
					Resources.ConfigIssueDateTimeZoneNotSet,
					Resources.ConfigIssueDateTimeZoneRecommend, 
					PHPConfigIssue.Indexes.Timezone);
			}
			return configIssue;
		}

		/// <summary>
		/// Checks error_log in two steps: absent or empty first, then not an absolute file path.
		/// </summary>
		private PHPConfigIssue ValidateErrorLog(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			string phpName = this.PhpName;
			var errorLog = file.GetSetting("error_log");
			// The same path GetToApplyErrorLog writes, but without the quotes.
			var recommendedValue = Path.Combine(Environment.ExpandEnvironmentVariables(@"%WINDIR%\Temp\"), phpName + "_errors.log");

			// Check that error_log exists
			if (errorLog == null || string.IsNullOrEmpty(errorLog.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue(
					"error_log", 
					string.Empty, 
					recommendedValue,
					Resources.ConfigIssueErrorLogNotSet, 
					Resources.ConfigIssueErrorLogRecommend, 
					PHPConfigIssue.Indexes.ErrorLog);
			}
			else if (!Utils.IsAbsoluteFilePath(errorLog.GetTrimmedValue(), isFile: true))
			{
				// The current trimmed value is kept in the issue so the caller can show what was
				// found.
				configIssue = new PHPConfigIssue(
					"error_log", 
					errorLog.GetTrimmedValue(), 
					recommendedValue,
					Resources.ConfigIssueErrorLogNotCorrect, 
					Resources.ConfigIssueErrorLogRecommend, 
					PHPConfigIssue.Indexes.ErrorLog);
			}

			return configIssue;
		}

		/// <summary>
		/// Compares extension_dir with PhpDirectory plus "ext", ignoring case.
		/// </summary>
		private PHPConfigIssue ValidateExtensionDir(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var extensionDir = file.GetSetting("extension_dir");
			// With PhpDirectory "C:\php\" this is built from "C:\php\ext" through
			// Utils.EnsureTrailingBackslash.
			var recommendedValue = Utils.EnsureTrailingBackslash(Path.Combine(this.PhpDirectory, "ext"));
			// Check that extension_dir exists
			if (extensionDir == null || string.IsNullOrEmpty(extensionDir.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("extension_dir", string.Empty, recommendedValue,
					Resources.ConfigIssueExtensionDirNotSet, Resources.ConfigIssueExtensionDirRecommend, 
					PHPConfigIssue.Indexes.ExtensionDir);
			}
			else if (!string.Equals(Utils.EnsureBackslashes(Utils.EnsureTrailingBackslash(extensionDir.GetTrimmedValue())), 
				recommendedValue, StringComparison.OrdinalIgnoreCase))
			{
				// The configured value is passed through Utils.EnsureTrailingBackslash and
				// Utils.EnsureBackslashes before the compare, so a missing trailing backslash
				// alone does not raise this issue.
				configIssue = new PHPConfigIssue("extension_dir", extensionDir.GetTrimmedValue(), recommendedValue,
					Resources.ConfigIssueExtensionDirIncorrect, Resources.ConfigIssueExtensionDirRecommend, 
					PHPConfigIssue.Indexes.ExtensionDir);
			}

			return configIssue;
		}

		/// <summary>
		/// Requires fastcgi.impersonate to be exactly "1" after trimming.
		/// </summary>
		private static PHPConfigIssue ValidateFastCgiImpersonate(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var logError = file.GetSetting("fastcgi.impersonate");
			var recommendedValue = "1";

			if (logError == null || string.IsNullOrEmpty(logError.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("fastcgi.impersonate", string.Empty, recommendedValue,
					Resources.ConfigIssueFastCgiImpersonateNotSet, Resources.ConfigIssueFastCgiImpersonateRecommend,
					PHPConfigIssue.Indexes.FastCgiImpersonate);
			}
			else if (!string.Equals(logError.GetTrimmedValue(), recommendedValue, StringComparison.OrdinalIgnoreCase))
			{
				configIssue = new PHPConfigIssue("fastcgi.impersonate", logError.GetTrimmedValue(), recommendedValue,
					Resources.ConfigIssueFastCgiImpersonateNotCorrect, Resources.ConfigIssueFastCgiImpersonateRecommend, 
					PHPConfigIssue.Indexes.FastCgiImpersonate);
			}

			return configIssue;
		}

		/// <summary>
		/// Returns an issue when log_errors is absent or empty, or when it is not "On" in any
		/// letter case.
		/// </summary>
		private static PHPConfigIssue ValidateLogErrors(PHPIniFile file)
		{
			var logError = file.GetSetting("log_errors");
			if (logError == null || string.IsNullOrEmpty(logError.GetTrimmedValue()))
			{
				return new PHPConfigIssue("log_errors", string.Empty, "On", 
					Resources.ConfigIssueLogErrorsNotSet, Resources.ConfigIssueLogErrorsRecommend, 
					PHPConfigIssue.Indexes.LogErrors);
			}

			// Only "On" passes; other values PHP would also treat as on, such as "1", are reported
			// as not correct.
			if (!string.Equals(logError.GetTrimmedValue(), "On", StringComparison.OrdinalIgnoreCase))
			{
				return new PHPConfigIssue("log_errors", logError.GetTrimmedValue(), "On", 
					Resources.ConfigIssueLogErrorsNotCorrect, Resources.ConfigIssueLogErrorsRecommend, 
					PHPConfigIssue.Indexes.LogErrors);
			}

			return null;
		}

		/// <summary>
		/// session.save_path must be an absolute folder path; anything else gets %WINDIR%\Temp\ as
		/// the recommendation.
		/// </summary>
		private static PHPConfigIssue ValidateSessionPath(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var sessionPath = file.GetSetting("session.save_path");
			var recommendedValue = Environment.ExpandEnvironmentVariables(@"%WINDIR%\Temp\");
			if (sessionPath == null || string.IsNullOrEmpty(sessionPath.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("session.save_path", string.Empty, recommendedValue,
					Resources.ConfigIssueSessionPathNotSet, Resources.ConfigIssueSessionPathRecommend, 
					PHPConfigIssue.Indexes.SessionPath);
			}
			else if (!Utils.IsAbsoluteFilePath(sessionPath.GetTrimmedValue(), isFile: false))
			{
				// A value that is not an absolute folder path, such as a network address, is
				// reported with its current text.
				configIssue = new PHPConfigIssue("session.save_path", sessionPath.GetTrimmedValue(), recommendedValue,
					Resources.ConfigIssueSessionPathNotCorrect, Resources.ConfigIssueSessionPathRecommend, 
					PHPConfigIssue.Indexes.SessionPath);
			}

			return configIssue;
		}

		/// <summary>
		/// Same rules as ValidateSessionPath, applied to upload_tmp_dir.
		/// </summary>
		private static PHPConfigIssue ValidateUploadTmpDir(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var uploadTmpDir = file.GetSetting("upload_tmp_dir");
			var recommendedValue = Environment.ExpandEnvironmentVariables(@"%WINDIR%\Temp\");
			if (uploadTmpDir == null || string.IsNullOrEmpty(uploadTmpDir.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("upload_tmp_dir", string.Empty, recommendedValue,
					Resources.ConfigIssueUploadDirNotSet, Resources.ConfigIssueUploadDirRecommend, 
					PHPConfigIssue.Indexes.UploadTemporaryDir);
			}
			else if (!Utils.IsAbsoluteFilePath(uploadTmpDir.GetTrimmedValue(), isFile: false))
			{
				configIssue = new PHPConfigIssue("upload_tmp_dir", uploadTmpDir.GetTrimmedValue(), recommendedValue,
					Resources.ConfigIssueUploadDirNotCorrect, Resources.ConfigIssueUploadDirRecommend, 
					PHPConfigIssue.Indexes.UploadTemporaryDir);
			}

			return configIssue;
		}

		/// <summary>
		/// Applies the full recommended set in one pass, parsing once and saving at most once.
		/// </summary>
		protected void MakeRecommendedPHPIniChanges(IElevatedHost host)
		{
			bool changed = false;

			PHPIniFile phpIniFile = new PHPIniFile(this.PhpIniFilePath, this.PhpVersion);
			phpIniFile.Parse();

			List<PHPIniSetting> recomendedSettings = new List<PHPIniSetting>();
			// The existing-value rules of the GetToApply helpers still hold here, so valid paths
			// and an existing time zone are kept.
			recomendedSettings.Add(GetToApplyExtensionDir());
			recomendedSettings.Add(GetToApplyLogErrors());
			recomendedSettings.Add(GetToApplyErrorLog(phpIniFile));
			recomendedSettings.Add(GetToApplySessionPath(phpIniFile));
			recomendedSettings.Add(GetToApplyUploadTmpDir(phpIniFile));
			recomendedSettings.Add(GetToApplyDateTimeZone(phpIniFile));
			recomendedSettings.Add(GetToApplyCgiForceRedirect());
			recomendedSettings.Add(GetToApplyCgiPathInfo());
			recomendedSettings.Add(GetToApplyFastCgiImpersonate());
			// These three settings are added only here, not by ApplyRecommendedPHPIniSettings.
			recomendedSettings.Add(new PHPIniSetting("fastcgi.logging", "0", "PHP"));
			recomendedSettings.Add(new PHPIniSetting("max_execution_time", "300", "PHP"));
			recomendedSettings.Add(new PHPIniSetting("display_errors", "On", "PHP"));

			List<PHPIniExtension> extensionsToSet = new List<PHPIniExtension>();
			extensionsToSet.Add(new PHPIniExtension("php_curl.dll", true));
			extensionsToSet.Add(new PHPIniExtension("php_gettext.dll", true));
			extensionsToSet.Add(new PHPIniExtension("php_mysql.dll", true));
			extensionsToSet.Add(new PHPIniExtension("php_mysqli.dll", true));
			extensionsToSet.Add(new PHPIniExtension("php_mbstring.dll", true));
			extensionsToSet.Add(new PHPIniExtension("php_openssl.dll", true));
			extensionsToSet.Add(new PHPIniExtension("php_soap.dll", true));
			// From PHP 8.0 the "php_gd.dll" name is used; older versions get "php_xmlrpc.dll" and
			// "php_gd2.dll" instead.
			if (Utils.IsVersionEqualOrHigher(this.PhpVersion, new Version(8, 0)))
			{
				extensionsToSet.Add(new PHPIniExtension("php_gd.dll", true));
			}
			else
			{
				extensionsToSet.Add(new PHPIniExtension("php_xmlrpc.dll", true));
				extensionsToSet.Add(new PHPIniExtension("php_gd2.dll", true));
			}

			// Extensions are updated before settings; either reporting a change triggers the save.
			changed |= phpIniFile.UpdateExtensions(extensionsToSet);
			changed |= phpIniFile.AddOrUpdateSettings(recomendedSettings);

			if (changed)
			{
				phpIniFile.Save(this.PhpIniFilePath, host);
			}
		}

		/// <summary>
		/// cgi.force_redirect must be exactly "0" after trimming.
		/// </summary>
		private static PHPConfigIssue ValidateCgiForceRedirect(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var cgiForceRedirect = file.GetSetting("cgi.force_redirect");

			if (cgiForceRedirect == null || string.IsNullOrEmpty(cgiForceRedirect.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("cgi.force_redirect", string.Empty, "0",
					Resources.ConfigIssueCgiForceRedirectNotSet, Resources.ConfigIssueCgiForceRedirectRecommend,
					PHPConfigIssue.Indexes.CgiForceRedirect);
			}
			else if (!string.Equals(cgiForceRedirect.GetTrimmedValue(), "0", StringComparison.OrdinalIgnoreCase))
			{
				configIssue = new PHPConfigIssue("cgi.force_redirect", cgiForceRedirect.GetTrimmedValue(), "0",
					Resources.ConfigIssueCgiForceRedirectNotCorrect, Resources.ConfigIssueCgiForceRedirectRecommend,
					PHPConfigIssue.Indexes.CgiForceRedirect);
			}

			return configIssue;
		}

		/// <summary>
		/// cgi.fix_pathinfo must be exactly "1" after trimming.
		/// </summary>
		private static PHPConfigIssue ValidateCgiPathInfo(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var cgiPathInfo = file.GetSetting("cgi.fix_pathinfo");
			if (cgiPathInfo == null || string.IsNullOrEmpty(cgiPathInfo.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("cgi.fix_pathinfo", string.Empty, "1",
					Resources.ConfigIssueCgiPathInfoNotSet, Resources.ConfigIssueCgiPathInfoRecommend, 
					PHPConfigIssue.Indexes.CgiPathinfo);
			}
			else if (!string.Equals(cgiPathInfo.GetTrimmedValue(), "1", StringComparison.OrdinalIgnoreCase))
			{
				configIssue = new PHPConfigIssue("cgi.fix_pathinfo", cgiPathInfo.GetTrimmedValue(), "1",
					Resources.ConfigIssueCgiPathInfoNotCorrect, Resources.ConfigIssueCgiPathInfoRecommend, 
					PHPConfigIssue.Indexes.CgiPathinfo);
			}

			return configIssue;
		}

		/// <summary>
		/// Returns the first extension entry whose name starts with "php_xdebug", ignoring case and
		/// regardless of whether it is enabled.
		/// </summary>
		private PHPIniExtension GetXDebugExtension(PHPIniFile file)
		{
			foreach (PHPIniExtension extension in file.Extensions)
			{
				if (extension.Name.StartsWith("php_xdebug", StringComparison.OrdinalIgnoreCase))
				{
					return extension;
				}
			}
			return null;
		}

		/// <summary>
		/// Keeps only the file name of the configured path and places it in PhpExtensionDirectory.
		/// </summary>
		private string GetRecommendedXdebugPath(PHPIniExtension xdebug)
		{
			if (xdebug == null)
				throw new ArgumentNullException("xdebug");
			
			// path to dll can be relative to php extensions path
			// for example c:\php\ext\php_xdebug.dll
			var filename = Utils.GetFileNameSafe(Environment.ExpandEnvironmentVariables(xdebug.GetTrimmedRawPath()));
			// With raw path "ext\php_xdebug.dll" and extension folder "C:\php\ext" this gives
			// "C:\php\ext\php_xdebug.dll".
			return Path.Combine(this.PhpExtensionDirectory, filename);
		}

		/// <summary>
		/// Returns the first php_xdebug*.dll in the extension folder, or null when none is found or
		/// the folder cannot be read.
		/// </summary>
		private string GetExistingXdebugPath()
		{
			try
			{
				// Directory.GetFiles returns full paths, and their order is not defined when
				// several versions are present.
				var paths = Directory.GetFiles(this.PhpExtensionDirectory, "php_xdebug*.dll");
				if (paths.Length > 0)
				{
					// paths[0] is already rooted, so Path.Combine returns it unchanged.
					return Path.Combine(this.PhpExtensionDirectory, paths[0]);
				}
			}
			catch
			{
			}
			// Any exception, such as a missing folder, is swallowed and leads here.
			return null;
		}

		/// <summary>
		/// True only when an Xdebug entry exists and is enabled; the entry is returned either way.
		/// </summary>
		private bool IsXDebugEnabled(PHPIniFile file, out PHPIniExtension xdebugExtension)
		{
			xdebugExtension = GetXDebugExtension(file);
			return xdebugExtension != null && xdebugExtension.Enabled;
		}

		/// <summary>
		/// Checks the directive form of the Xdebug entry: "zend_extension" from PHP 5.3,
		/// "zend_extension_ts" before it.
		/// </summary>
		private PHPConfigIssue ValidateXDebugIsZendExtension(PHPIniExtension xdebug)
		{
			PHPConfigIssue configIssue = null;

			// A plain extension entry is not a PHPIniZendExtension, so the cast gives null and the
			// first branch reports it.
			var zendExtension = xdebug as PHPIniZendExtension;
			// Utils.IsVersionEqualOrHigher compares PhpVersion with 5.3 to choose the expected
			// directive.
			var isPhp53 = Utils.IsVersionEqualOrHigher(this.PhpVersion, new Version(5, 3));

			if (zendExtension == null)
			{
				configIssue = new PHPConfigIssue("php_xdebug", "extension", isPhp53 ? "zend_extension" : "zend_extension_ts",
					Resources.ConfigIssueXDebugZendExtensionNotCorrect, Resources.ConfigIssueXDebugZendExtensionRecommended, 
					PHPConfigIssue.Indexes.XDebugZendExtension);
			}
			else if (isPhp53 && zendExtension.GetText().Trim().StartsWith("zend_extension_ts"))
			{
				// The entry's own line text is checked, so on 5.3 and later a "zend_extension_ts"
				// line is reported.
				configIssue = new PHPConfigIssue("php_xdebug", "zend_extension_ts", "zend_extension",
					Resources.ConfigIssueXDebugZendExtensionNotCorrect, Resources.ConfigIssueXDebugZendExtensionRecommended, 
					PHPConfigIssue.Indexes.XDebugZendExtension);
			}
			else if (!isPhp53 && !zendExtension.GetText().Trim().StartsWith("zend_extension_ts"))
			{
				// Before 5.3 any zend line not starting with "zend_extension_ts" is reported.
				configIssue = new PHPConfigIssue("php_xdebug", "zend_extension", "zend_extension_ts",
					Resources.ConfigIssueXDebugZendExtensionNotCorrect, Resources.ConfigIssueXDebugZendExtensionRecommended, 
					PHPConfigIssue.Indexes.XDebugZendExtension);
			}

			return configIssue;
		}

		/// <summary>
		/// Runs three path checks in order and returns only the first failing one.
		/// </summary>
		private PHPConfigIssue ValidateXDebugFullPath(PHPIniExtension xdebug)
		{
			if (xdebug == null)
				return null;

			// Environment variables are expanded before the rooted check, so
			// "%SystemDrive%\php\ext\php_xdebug.dll" counts as absolute.
			var path = xdebug.GetTrimmedRawPath();
			var pathAbs = Environment.ExpandEnvironmentVariables(path);
			
			// check absolute path
			if (!Path.IsPathRooted(pathAbs))
			{
				// A relative path is answered with the extension folder plus the same file name,
				// in double quotes.
				var recommendedValue = this.GetRecommendedXdebugPath(xdebug);

				return new PHPConfigIssue("php_xdebug", xdebug.RawPath, Utils.DoubleQuotesWrap(recommendedValue),
					Resources.ConfigIssueXDebugFullPathNotCorrect, Resources.ConfigIssueXDebugFullPathRecommended, 
					PHPConfigIssue.Indexes.XDebugFullPath);
			}

			// check spaces
			// path is absolute
			if (path.IndexOf(' ') >= 0 && !Utils.IsDoubleQuotedString(xdebug.RawPath))
			{
				// The check looks at the unexpanded path but tests quoting on RawPath, so
				// "C:\Program Files\php\ext\php_xdebug.dll" without quotes is reported.
				return new PHPConfigIssue("php_xdebug", xdebug.RawPath, Utils.DoubleQuotesWrap(path),
					Resources.ConfigIssueXDebugFullPathNotQuoted, Resources.ConfigIssueXDebugFullPathRecommended, 
					PHPConfigIssue.Indexes.XDebugFullPath);
			}

			// absolute path does not exist
			if (Path.IsPathRooted(pathAbs) && !File.Exists(pathAbs))
			{
				// The recommendation is an existing php_xdebug DLL from the extension folder,
				// quoted, or null when none is there.
				string newRawVal = this.GetExistingXdebugPath();
				if (newRawVal != null)
					newRawVal = Utils.DoubleQuotesWrap(newRawVal);

				// This issue uses its own index, so the apply step swaps in a found DLL instead of
				// rebuilding the path.
				return new PHPConfigIssue("php_xdebug", xdebug.RawPath, newRawVal,
					Resources.ConfigIssueXDebugFullPathNotCorrect, Resources.ConfigIssueXDebugDllDoesNotExistsDescription, 
					PHPConfigIssue.Indexes.XDebugDllNotExistsInPHPExtDirectory);
			}

			return null;
		}

		/// <summary>
		/// Accepts "1" or "on" in any case; the recommendation is "on".
		/// </summary>
		private PHPConfigIssue ValidateXDebugRemoteEnable(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var xdebugRemoteEnable = file.GetSetting("xdebug.remote_enable");

			if (xdebugRemoteEnable == null || string.IsNullOrEmpty(xdebugRemoteEnable.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("xdebug.remote_enable", string.Empty, "on",
					Resources.ConfigIssueXDebugRemoteEnableNotSet, Resources.ConfigIssueXDebugRemoteEnableRecommended, 
					PHPConfigIssue.Indexes.XDebugRemoteEnable);
			}
			else if (!string.Equals(xdebugRemoteEnable.GetTrimmedValue(), "1", StringComparison.OrdinalIgnoreCase)
				  && !string.Equals(xdebugRemoteEnable.GetTrimmedValue(), "on", StringComparison.OrdinalIgnoreCase))
			{
				configIssue = new PHPConfigIssue("xdebug.remote_enable", xdebugRemoteEnable.GetTrimmedValue(), "on",
					Resources.ConfigIssueXDebugRemoteEnableNotCorrect, Resources.ConfigIssueXDebugRemoteEnableRecommended, 
					PHPConfigIssue.Indexes.XDebugRemoteEnable);
			}

			return configIssue;
		}

		/// <summary>
		/// xdebug.remote_handler must be "dbgp", ignoring case.
		/// </summary>
		private static PHPConfigIssue ValidateXDebugRemoteHandler(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var xdebugRemoteHandler = file.GetSetting("xdebug.remote_handler");
			if (xdebugRemoteHandler == null || string.IsNullOrEmpty(xdebugRemoteHandler.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("xdebug.remote_handler", string.Empty, "dbgp",
					Resources.ConfigIssueXDebugRemoteHandlerNotSet, Resources.ConfigIssueXDebugRemoteHandlerRecommended, 
					PHPConfigIssue.Indexes.XDebugRemoteHandler);
			}
			else if (!string.Equals(xdebugRemoteHandler.GetTrimmedValue(), "dbgp", StringComparison.OrdinalIgnoreCase))
			{
				configIssue = new PHPConfigIssue("xdebug.remote_handler", xdebugRemoteHandler.GetTrimmedValue(), "dbgp",
					Resources.ConfigIssueXDebugRemoteHandlerNotCorrect, Resources.ConfigIssueXDebugRemoteHandlerRecommended, 
					PHPConfigIssue.Indexes.XDebugRemoteHandler);
			}

			return configIssue;
		}

		/// <summary>
		/// Checks xdebug.remote_host only when remote_connect_back is absent or exactly "0".
		/// </summary>
		private static PHPConfigIssue ValidateXDebugRemoteHost(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var xdebugRemoteConnectBack = file.GetSetting("xdebug.remote_connect_back");
			// Any other value, including an empty one, counts as enabled and skips the host check.
			if (xdebugRemoteConnectBack != null && xdebugRemoteConnectBack.GetTrimmedValue() != "0")
			{
				// "remote_connect_back" is enabled, the option remote_host is not used.
				return configIssue;
			}

			var xdebugRemoteHost = file.GetSetting("xdebug.remote_host");
			// A missing or empty host is reported with the recommendation shown in double quotes.
			if (xdebugRemoteHost == null || string.IsNullOrEmpty(xdebugRemoteHost.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("xdebug.remote_host", string.Empty, "\"localhost\"",
					Resources.ConfigIssueXDebugRemoteHostNotSet, Resources.ConfigIssueXDebugRemoteHostRecommended, 
					PHPConfigIssue.Indexes.XDebugRemoteHost);
			}
			else
			{
				var remoteHost = xdebugRemoteHost.GetTrimmedValue();
				if (CheckXdebugRemoteHost(remoteHost) == UriHostNameType.Unknown)
				{
					// Try to fix the hostname e.g. IP and port will typically fail and should be fixed.
					// As a result a fixed, a recommended host e.g. localhost, is always returned
					string recommendedHost = GetRecommendedXdebugRemoteHost(file);
					// The quotes are added only for showing values in the issue; the apply step
					// writes the host unquoted.
					configIssue = new PHPConfigIssue("xdebug.remote_host", "\"" + remoteHost + "\"", "\"" + recommendedHost + "\"",
						Resources.ConfigIssueXDebugRemoteHostNotCorrect, Resources.ConfigIssueXDebugRemoteHostRecommended,
						PHPConfigIssue.Indexes.XDebugRemoteHost);
				}
			}

			return configIssue;
		}

		private static UriHostNameType CheckXdebugRemoteHost(string hostname)
		{
			if (hostname != null)
			{
				if (hostname == "127.0.0.1")
					return UriHostNameType.IPv4;

				if (string.Equals(hostname, "localhost", StringComparison.OrdinalIgnoreCase))
					return UriHostNameType.Dns;
			}

			return UriHostNameType.Unknown;
		}

		/// <summary>
		/// Gets the recommended xdebug 'remote_host' / 'client_host' setting.
		/// </summary>
		/// <param name="file">The php.ini file.</param>
		/// <param name="settingsName">
		/// The name of the setting: 'xdebug.remote_host' for 'php_xdebug-2.x.x'
		/// or 'xdebug.client_host' for 'php_xdebug-3.x.x'
		/// </param>
		private static string GetRecommendedXdebugRemoteHost(PHPIniFile file, string settingsName = "xdebug.remote_host")
		{
			// Reads whichever setting name is passed, so the same repair serves Xdebug 2 and 3.
			var xdebugRemoteHost = file.GetSetting(settingsName);
			// Returned unless the configured value is, or can be cut down to, one of the two
			// accepted hosts.
			string recommendedHost = "localhost";  // default

			if (xdebugRemoteHost != null)
			{
				string remoteHost;
				// Assigns and tests in one step; a missing, empty or whitespace value keeps the
				// default.
				if (!string.IsNullOrWhiteSpace(remoteHost = xdebugRemoteHost.GetTrimmedValue()))
				{
					if (CheckXdebugRemoteHost(remoteHost) == UriHostNameType.Unknown)
					{
						string recommended = remoteHost.Trim();
						// The last colon is taken as a port separator; "localhost:9000" is cut to
						// "localhost".
						int portIndex = recommended.LastIndexOf(':');
						// A colon at index 0 is not treated as a separator.
						if (portIndex > 0)
						{
							recommended = recommended.Remove(portIndex);
						}
						if (CheckXdebugRemoteHost(recommended) != UriHostNameType.Unknown)
						{
							recommendedHost = recommended;
						}
					}
					else
					{
						// An already accepted host is kept exactly as configured.
						recommendedHost = remoteHost;
					}
				}
			}
			return recommendedHost;
		}
		
		/// <summary>
		/// Compares xdebug.remote_port as a string with the required port; with no required port
		/// there is nothing to check.
		/// </summary>
		private PHPConfigIssue ValidateXDebugRemotePort(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			// Null-conditional access covers both a missing Requirements object and a missing
			// port.
			if (this.Requirements?.XdebugPort == null)
			{
				return configIssue;
			}

			// String comparison means "9003" matches only the same text, not another spelling of
			// the same number.
			string recommendedValue = this.Requirements.XdebugPort.ToString();
			var remotePort = file.GetSetting("xdebug.remote_port");
			if (remotePort == null || string.IsNullOrEmpty(remotePort.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("xdebug.remote_port", string.Empty, recommendedValue,
					Resources.ConfigIssueXDebugRemotePortNotSet, Resources.ConfigIssueXDebugRemotePortRecommended, 
					PHPConfigIssue.Indexes.XDebugRemotePort);
			}
			else if (!string.Equals(remotePort.GetTrimmedValue(), recommendedValue, StringComparison.OrdinalIgnoreCase))
			{
				configIssue = new PHPConfigIssue("xdebug.remote_port", remotePort.GetTrimmedValue(), recommendedValue,
					Resources.ConfigIssueXDebugRemotePortNotCorrect, Resources.ConfigIssueXDebugRemotePortRecommended, 
					PHPConfigIssue.Indexes.XDebugRemotePort);
			}

			return configIssue;
		}

		/// <summary>
		/// Xdebug 3 version of the port check, using xdebug.client_port.
		/// </summary>
		private PHPConfigIssue ValidateXDebug3ClientPort(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			if (this.Requirements?.XdebugPort == null)
			{
				return configIssue;
			}

			string recommendedValue = this.Requirements.XdebugPort.ToString();
			var clientPort = file.GetSetting("xdebug.client_port");
			if (clientPort == null || string.IsNullOrEmpty(clientPort.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("xdebug.client_port", string.Empty, recommendedValue,
					Resources.ConfigIssueXDebugClientPortNotSet, Resources.ConfigIssueXDebugClientPortRecommended,
					PHPConfigIssue.Indexes.XDebug3ClientPort);
			}
			else if (!string.Equals(clientPort.GetTrimmedValue(), recommendedValue, StringComparison.OrdinalIgnoreCase))
			{
				configIssue = new PHPConfigIssue("xdebug.client_port", clientPort.GetTrimmedValue(), recommendedValue,
					Resources.ConfigIssueXDebugClientPortNotCorrect, Resources.ConfigIssueXDebugClientPortRecommended,
					PHPConfigIssue.Indexes.XDebug3ClientPort);
			}

			return configIssue;
		}

		/// <summary>
		/// Accepts "trigger" or "yes" in any case and recommends "trigger".
		/// </summary>
		private PHPConfigIssue ValidateXDebug3StartWithRequest(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			var xdebugStartWithRequest = file.GetSetting("xdebug.start_with_request");
			if (xdebugStartWithRequest == null || string.IsNullOrEmpty(xdebugStartWithRequest.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("xdebug.start_with_request", string.Empty, "trigger",
					Resources.ConfigIssueXDebugStartWithRequestNotSet, Resources.ConfigIssueXDebugStartWithRequestRecommended,
					PHPConfigIssue.Indexes.XDebug3StartWithRequest);
			}
			else if (!string.Equals(xdebugStartWithRequest.GetTrimmedValue(), "trigger", StringComparison.OrdinalIgnoreCase)
				&& !string.Equals(xdebugStartWithRequest.GetTrimmedValue(), "yes", StringComparison.OrdinalIgnoreCase))
			{
				// Values such as "no" or "default" are reported with the current text.
				configIssue = new PHPConfigIssue("xdebug.start_with_request", xdebugStartWithRequest.GetTrimmedValue(), "trigger",
					Resources.ConfigIssueXDebugStartWithRequestNotCorrect, Resources.ConfigIssueXDebugStartWithRequestRecommended,
					PHPConfigIssue.Indexes.XDebug3StartWithRequest);
			}

			return configIssue;
		}

		/// <summary>
		/// Searches the specified file for configuration issues in the xdebug 3.x.x settings.
		/// </summary>
		/// <param name="file">The php.ini file.</param>
		private PHPConfigIssue ValidateXDebug3ModeDebug(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			// Returns null unless file.HasXdebug3() confirms a 3.x extension.
			if (!file.HasXdebug3())
			{
				return null;
			}
			var xdebugMode = file.GetSetting("xdebug.mode");

			if (xdebugMode == null || string.IsNullOrEmpty(xdebugMode.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("xdebug.mode", string.Empty, "debug",
					Resources.ConfigIssueXDebugModeNotSet, Resources.ConfigIssueXDebugModeRecommended,
					PHPConfigIssue.Indexes.XDebug3Mode);
			}
			else if (!string.Equals(xdebugMode.GetTrimmedValue(), "debug", StringComparison.OrdinalIgnoreCase))
			{
				configIssue = new PHPConfigIssue("xdebug.mode", xdebugMode.GetTrimmedValue(), "debug",
					Resources.ConfigIssueXDebugModeNotCorrect, Resources.ConfigIssueXDebugModeRecommended,
					PHPConfigIssue.Indexes.XDebug3Mode);
			}

			return configIssue;
		}

		/// <summary>
		/// Xdebug 3 version of the remote host check, driven by discover_client_host and
		/// client_host.
		/// </summary>
		private PHPConfigIssue ValidateXDebug3ClientHost(PHPIniFile file)
		{
			PHPConfigIssue configIssue = null;
			PHPIniSetting xdebugDiscoverClientHost = file.GetSetting("xdebug.discover_client_host");

			// As with remote_connect_back, any value other than exactly "0" skips the host check.
			if (xdebugDiscoverClientHost != null && xdebugDiscoverClientHost.GetTrimmedValue() != "0")
			{
				// "discover_client_host" is enabled, the option client_host is not used.
				return configIssue;
			}

			var xdebugClientHost = file.GetSetting("xdebug.client_host");
			if (xdebugClientHost == null || string.IsNullOrEmpty(xdebugClientHost.GetTrimmedValue()))
			{
				configIssue = new PHPConfigIssue("xdebug.client_host", string.Empty, "\"localhost\"",
					Resources.ConfigIssueXDebugClientHostNotSet, Resources.ConfigIssueXDebugClientHostRecommended,
					PHPConfigIssue.Indexes.XDebug3ClientHost);
			}
			else
			{
				var remoteHost = xdebugClientHost.GetTrimmedValue();
				// Same two accepted hosts as for Xdebug 2; anything else is repaired below.
				if (CheckXdebugRemoteHost(remoteHost) == UriHostNameType.Unknown)
				{
					// Try to fix the hostname e.g. IP and port will typically fail and should be fixed.
					// As a result a fixed, a recommended host e.g. localhost, is always returned
					string recommendedHost = GetRecommendedXdebugRemoteHost(file, "xdebug.client_host");
					// Values are shown quoted in the issue, while GetToApplyXDebug3ClientHost
					// writes the host unquoted.
					configIssue = new PHPConfigIssue("xdebug.client_host", "\"" + remoteHost + "\"", "\"" + recommendedHost + "\"",
						Resources.ConfigIssueXDebugClientHostNotCorrect, Resources.ConfigIssueXDebugClientHostRecommended,
						PHPConfigIssue.Indexes.XDebug3ClientHost);
				}
			}

			return configIssue;
		}

		/// <summary>
		/// Reports all missing or disabled required extensions as one issue rather than one per
		/// extension.
		/// </summary>
		private PHPConfigIssue ValidateMissingRequiredExtensions(PHPIniFile file)
		{
			// ToArray runs the lazy enumeration once so the count and the joined list come from
			// the same pass.
			var missingExtensions = this.GetMissingOrDisabledExtensions(file).ToArray();
			if (missingExtensions.Length > 0)
			{
				// The names go into the recommendation text, joined with ", "; current and
				// recommended values are empty.
				return new PHPConfigIssue(
					"missing_required_extensions", 
					string.Empty, 
					string.Empty, 
					Resources.ConfigIssueMissingRequiredExtensions, 
					string.Format(Resources.ConfigIssueMissingRequiredExtensionsRecommended, string.Join(", ", missingExtensions)), 
					PHPConfigIssue.Indexes.MissingRequiredExtensions);
			}
			return null;
		}

		/// <summary>
		/// Returns the Xdebug entry in zend form, creating a PHPIniZendExtension from a plain
		/// entry.
		/// </summary>
		private PHPIniExtension GetToApplyXDebugZend(PHPIniFile file)
		{
			// We don't need to check whether Xdebug extension exists, because this configIssue will not be created at all if Xdebug doesn't exist.
			var xdebug = GetXDebugExtension(file);

			// change the type of the file (extension_ts/extension) compared to the version used
			// logic inside the constructor
			if (xdebug != null && !(xdebug is PHPIniZendExtension))
			{
				// The new entry is enabled and keeps the old name, raw path and line text; the
				// existing entry is not changed.
				xdebug = new PHPIniZendExtension(this.PhpVersion, xdebug.Name, true, xdebug.RawPath, xdebug.GetText());
			}

			return xdebug;
		}

		/// <summary>
		/// Rewrites the raw path of the parsed Xdebug entry in place, always in double quotes.
		/// </summary>
		private PHPIniExtension GetToApplyXDebugFullPath(PHPIniFile file)
		{
			// We don't need to check whether Xdebug extension exists, because this configIssue will not be created at all if Xdebug doesn't exist.
			var xdebug = GetXDebugExtension(file);

			if (xdebug != null)
			{
				string path = xdebug.GetTrimmedRawPath();

				// check absolute path
				string recommendedPath;
				// An absolute file path is kept as is and only gains quotes, which answers the
				// unquoted-path issue.
				if (Utils.IsAbsoluteFilePath(path, isFile: true))
				{
					recommendedPath = path;
				}
				else
				{
					recommendedPath = this.GetRecommendedXdebugPath(xdebug);
				}
				// With a relative "php_xdebug.dll" and extension folder "C:\php\ext" the raw path
				// becomes "\"C:\php\ext\php_xdebug.dll\"".
				xdebug.RawPath = Utils.DoubleQuotesWrap(recommendedPath);
			}

			return xdebug;
		}

		/// <summary>
		/// Writes the repaired host from GetRecommendedXdebugRemoteHost, so it is "localhost"
		/// unless a usable host was found.
		/// </summary>
		private PHPIniSetting GetToApplyXDebugRemoteHost(PHPIniFile file)
		{
			string recommendedHost = GetRecommendedXdebugRemoteHost(file, "xdebug.remote_host");
			return new PHPIniSetting("xdebug.remote_host", recommendedHost, "XDEBUG");
		}

		/// <summary>
		/// Fixed value; the file argument is not read.
		/// </summary>
		private PHPIniSetting GetToApplyXDebugRemoteHandler(PHPIniFile file) => 
			new PHPIniSetting("xdebug.remote_handler", "dbgp", "XDEBUG");

		/// <summary>
		/// Writes "on", one of the two values ValidateXDebugRemoteEnable accepts.
		/// </summary>
		private PHPIniSetting GetToApplyXDebugRemoteEnable(PHPIniFile file) => 
			new PHPIniSetting("xdebug.remote_enable", "on", "XDEBUG");

		/// <summary>
		/// Returns the required port as the new xdebug.remote_port value.
		/// </summary>
		private PHPIniSetting GetToApplyXDebugRemotePort(PHPIniFile file)
		{
			// Null when no port is required; the validator raises no issue in that case.
			if (this.Requirements?.XdebugPort == null)
			{
				return null;
			}

			return new PHPIniSetting("xdebug.remote_port", this.Requirements.XdebugPort.ToString(), "XDEBUG");
		}

		/// <summary>
		/// Sets xdebug.mode to "debug", the only value ValidateXDebug3ModeDebug accepts.
		/// </summary>
		private PHPIniSetting GetToApplyXDebug3Mode(PHPIniFile file) =>
			new PHPIniSetting("xdebug.mode", "debug", "XDEBUG");

		/// <summary>
		/// Same host repair as for Xdebug 2, reading and writing xdebug.client_host.
		/// </summary>
		private PHPIniSetting GetToApplyXDebug3ClientHost(PHPIniFile file)
		{
			string recommendedHost = GetRecommendedXdebugRemoteHost(file, "xdebug.client_host");
			return new PHPIniSetting("xdebug.client_host", recommendedHost, "XDEBUG");
		}

		/// <summary>
		/// Returns the required port as xdebug.client_port, or null when Requirements gives no
		/// port.
		/// </summary>
		private PHPIniSetting GetToApplyXDebug3ClientPort(PHPIniFile file)
		{
			if (this.Requirements?.XdebugPort == null)
			{
				return null;
			}

			return new PHPIniSetting("xdebug.client_port", this.Requirements.XdebugPort.ToString(), "XDEBUG");
		}

		/// <summary>
		/// Writes "trigger", the value the validator recommends.
		/// </summary>
		private PHPIniSetting GetToApplyXDebug3StartWithRequest(PHPIniFile file) =>
			new PHPIniSetting("xdebug.start_with_request", "trigger", "XDEBUG");
	}
}
