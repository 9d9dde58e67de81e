/*
 * Describes a PHP setup served by IIS or IIS Express, built around a php-cgi executable path and a
 * project folder. URL, port, SSL and web-root values come from an IISEnvironmentSettings object.
 * That object holds this environment and calls back into it for existing site bindings. Site
 * bindings and validation go through SiteConfig, which builds an IISSiteConfiguration on first use
 * or falls back to a dummy. Values read from php.ini come from the validated site configuration
 * when there is one, and otherwise from the pure configuration of the executable. Read failures
 * become null, empty or default results.
 */
using Renvilia.PHP.Nodes.Environments.Config;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Shell;
using PHP.Project.Immutable;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
	/// <summary>
	/// IIS Environment.
	/// </summary>
	internal abstract class BaseIISEnvironment : IPhpEnvironment, IWebEnvironmentLauncher, IPhpEnvironmentLauncher, IPathMappingProvider, IPhpConfiguration, IWellKnownPhpEnvironment
	{
		readonly IProjectFolder _project;
		readonly string _phpCgiExePath;
		/// <summary>
		/// Filled on the first read of RuntimeVersion and reused after that.
		/// </summary>
		System.Version _phpVersion;
		readonly IISEnvironmentSettings _settings;
		IISSiteConfiguration _iisSiteConfig;

		public abstract string Name { get; }

		public abstract bool IsIISServiceInstalled { get; }

		public IProjectFolder Project => _project;

		public virtual bool IsIISExpress { get; } = false;

		protected ISiteConfiguration SiteConfig
		{
			get
			{
				// When no server configuration is found, the dummy is returned without being
				// cached, so each later access calls GetConfig again.
				if (_iisSiteConfig == null)
				{
					var config = IISServerConfiguration.GetConfig(IsIISExpress);
					if (config != null)
						_iisSiteConfig = new IISSiteConfiguration(this, config);
					else
						return DummySiteConfiguration.Instance;
				}

				return _iisSiteConfig;
			}
		}

		public IISServerConfiguration Config => SiteConfig.GetSiteConfig();

		public BaseIISEnvironment(IISServerConfiguration iis, IProjectFolder project, string phpCgiExePath)
			: this(project, phpCgiExePath)
		{
			if (iis == null)
				throw new ArgumentNullException("iis");

			// Runs after the chained constructor, so _settings already exists when the given
			// configuration is stored.
			_iisSiteConfig = new IISSiteConfiguration(this, iis);
		}

		public BaseIISEnvironment(IProjectFolder project, string phpCgiExePath)
		{
			_project = project;
			_phpCgiExePath = phpCgiExePath ?? throw new ArgumentNullException("phpCgiExePath");

			// Passing this lets the settings object ask this environment for existing bindings
			// when it builds default URLs and ports.
			_settings = new IISEnvironmentSettings(project.Settings, this);
		}

		#region IPhpEnvironment overrides

		public PhpEnvironmentId Id => new PhpEnvironmentId(Type, this.Name, this.RuntimeName, this.RuntimeVersion, this.PhpExePath);

		public string PhpExePath => _phpCgiExePath;

		/// <summary>
		/// php.ini is expected beside the executable, so a path ending in php\php-cgi.exe gives
		/// php\php.ini in the same folder.
		/// </summary>
		public string PhpIniFile => System.IO.Path.Combine(Path.GetDirectoryName(_phpCgiExePath), "php.ini");

		public string PhpErrorLogFile
		{
			get
			{
				try
				{
					PHPIniFile phpIni;
					if (SiteConfig.IsValidated)
						phpIni = SiteConfig.GetSiteConfig().GetPHPIniSettings();
					else
						phpIni = new PhpPureConfiguration(PhpExePath, true).GetPHPIniSettings();

					var setting = phpIni.GetSetting("error_log");

					if (setting != null)
					{
						// A missing error_log setting, or any exception while reading php.ini,
						// yields null.
						return setting.GetTrimmedValue();
					}
				}
				catch { }

				return null;
			}
		}

		public virtual string RuntimeName => "PHP";

		public virtual System.Version RuntimeVersion => _phpVersion ?? (_phpVersion = Renvilia.PHP.Nodes.Environments.Config.PhpVersion.ProductVersion(FileVersionInfo.GetVersionInfo(_phpCgiExePath)));

		public event EventHandler<EnvironmentOutputEventArgs> OutputDataReceived;

		public EnvironmentType Type => EnvironmentType.IIS;

		public IPhpConfiguration Configuration => this;

		public bool? AllowShortTags => null;

		/// <summary>
		/// Gives true for a short_open_tag value of "on" in any case or "1", false for any other
		/// value such as "Off", and null when the setting is missing or reading fails.
		/// </summary>
		bool? TryGetShortTagsSetting()
		{
			try
			{
				PHPIniFile phpIni = null;

				if (SiteConfig.IsValidated)
					phpIni = SiteConfig.GetSiteConfig().GetPHPIniSettings();
				else
					phpIni = new PhpPureConfiguration(PhpExePath, true).GetPHPIniSettings();

				var setting = phpIni.GetSetting("short_open_tag");

				if (setting != null)
				{
					string settingValue = setting.GetTrimmedValue();

					return
						string.Equals(settingValue, "on", StringComparison.OrdinalIgnoreCase) ||
						settingValue == "1";
				}
			}
			catch { }

			return null;
		}

		public IPhpEnvironmentLauncher Launcher => this;

		/// <summary>
		/// Scripts run through the web server only.
		/// </summary>
		public IPhpProcess RunScript(string scriptPath, string scriptArguments = null, IEnumerable<KeyValuePair<string, string>> env = null)
			=> throw new NotSupportedException();

		/// <summary>
		/// The extensions that php.ini enables; empty when it cannot be read.
		/// </summary>
		public IList<string> Extensions
		{
			get
			{
				try
				{
					var phpIni = SiteConfig.IsValidated
						? SiteConfig.GetSiteConfig().GetPHPIniSettings()
						: new PhpPureConfiguration(PhpExePath, true).GetPHPIniSettings();

					// Names of disabled extensions are left out.
					return phpIni.Extensions.Where(e => e.Enabled).Select(e => e.Name).ToList();
				}
				catch (Exception)
				{
					return Array.Empty<string>();
				}
			}
		}

		public bool IsInstalled => IsPhpInstalled;

		public virtual bool? Is64Bit => null;

		public virtual bool? IsDevelopment => null;

		/// <summary>
		/// Only checks that the executable file exists; neither php.ini nor IIS is looked at.
		/// </summary>
		public virtual bool IsPhpInstalled => System.IO.File.Exists(_phpCgiExePath);

		public virtual IEnumerable<IEnvironmentIssue> Validate()
		{
			return this.SiteConfig.Validate();
		}

		/// <summary>
		/// Returning -1 and doing nothing on close are the defaults a derived class may override.
		/// </summary>
		public virtual int LaunchServer() => -1;

		public virtual void CloseServer()
		{ return; }

		internal string NonSecureUrl => _settings.NonSecureUrl;

		internal int NonSecurePort => _settings.NonSecurePort;

		#endregion

		#region IWebEnvironment overrides

		public string RemoteUrl => _settings.IISProjectUrl;

		public KillOnStopEnum KillOnStop => KillOnStopEnum.Process;

		public bool RequiresXdebugQueryParameter => true;

		#endregion

		public bool SslEnabled => _settings.IsSslEnabled;

		public int SslPort => _settings.SecurePort;

		public int GenerateSecurePort() => SiteConfig.GenerateSslPort();

		public Uri GetUnsecureUrlFromExistingBinding()
		{
			try
			{
				// Any failure becomes null, which IISEnvironmentSettings treats as no binding,
				// falling back to generated defaults.
				return SiteConfig.GetUnsecureUrl();
			}
			catch (System.Exception)
			{
				return null;
			}
		}

		public Uri GetSecureUrlFromExistingBinding()
		{
			try
			{
				return SiteConfig.GetSecureUrl();
			}
			catch (System.Exception)
			{
				return null;
			}
		}

		public string WebRoot
		{
			get
			{
				string projectWebRoot = _settings.WebRoot;
				// An empty web root means the project directory itself. A value such as "public"
				// is combined under it, while a rooted value replaces it, as Path.Combine does.
				if (string.IsNullOrEmpty(projectWebRoot))
					return this.Project.ProjectDir;
				else
					return System.IO.Path.Combine(this.Project.ProjectDir, projectWebRoot);
			}
		}

		public int XdebugPort
		{
			get
			{
				try
				{
					PHPIniFile phpIni = null;

					if (SiteConfig.IsValidated)
						phpIni = SiteConfig.GetSiteConfig().GetPHPIniSettings();
					else
						phpIni = new PhpPureConfiguration(PhpExePath, true).GetPHPIniSettings();

					return phpIni.GetXdebugRemotePort(out var _);
				}
				catch (System.Exception e)
				{
					// The exception is reported and the getter falls through to the default port.
					TrackHelpers.TrackException(e);
				}

				// Default port
				return 9003;
			}
		}

		public override int GetHashCode() => _phpCgiExePath.GetHashCode();

		#region Fire events

		/// <summary>
		/// The null check lets output be fired when there are no subscribers.
		/// </summary>
		internal void FireOutputDataReceived(EnvironmentOutputEventArgs args) => OutputDataReceived?.Invoke(this, args);

		#endregion

		public IEnumerable<string[]> GetPathMapping()
		{
			return null;
		}

		public virtual bool IsWellKnown => false;
	}
}
