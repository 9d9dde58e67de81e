using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Configuration;
using System;
using System.IO;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
	/// <summary>
	/// Per-project IIS settings. The project URL takes precedence: its scheme and port decide SSL
	/// and the ports before any stored property is read.
	/// </summary>
	internal class IISEnvironmentSettings
	{
		#region Urls & Ports constants

		string DefaultIISURL
		{
			get
			{
				string defaultUrlToUse;

				// Use the unsecure URL from the IIS site's binding.  If this is not possible, use the default IIS URL
				Uri iisUnsecureUrl = _env.GetUnsecureUrlFromExistingBinding();
				// Order of choice: the stored project URL (see IISProjectUrl), then the site's
				// existing http binding, then a generated default.
				if (iisUnsecureUrl == null)
				{
					if (_env.IsIISExpress)
					{
						// Use default IIS Express url
						int port = TcpUtils.GetAvailablePort(_env.Project.ProjectName ?? _env.Project.ProjectDir ?? "");
						defaultUrlToUse = string.Format("http://localhost:{0}/", port);
					}
					else
					{
						var projectName = _env.Project.ProjectName;
						if (string.IsNullOrEmpty(projectName))
							projectName = new DirectoryInfo(_env.Project.ProjectDir).Name;

						defaultUrlToUse = string.Format("http://localhost/{0}", projectName);
					}
				}
				else
				{
					defaultUrlToUse = iisUnsecureUrl.AbsoluteUri;
				}

				return defaultUrlToUse;
			}
		}

		#endregion

		readonly IProjectSettingsStorage _settings;
		readonly BaseIISEnvironment _env;

		public IISEnvironmentSettings(IProjectSettingsStorage settings, BaseIISEnvironment env)
		{
			_settings = settings;
			_env = env;
		}

		public bool IsUserScope =>
			_settings.GetProperty<bool>(ProjectProperties.SaveServerSettingsInUserFile);

		public string NonSecureUrl
		{
			get
			{
				var iisProjectUri = GetIISProjectUri();

				if (iisProjectUri != null && iisProjectUri.Scheme == Uri.UriSchemeHttps)
					return "http://localhost:" + this.NonSecurePort;

				return this.IISProjectUrl;
			}
		}

		public bool IsSslEnabled
		{
			get
			{
				var iisProjectUri = GetIISProjectUri();

				if (iisProjectUri != null && iisProjectUri.Scheme == Uri.UriSchemeHttps)
					return true;


				// An explicit stored value wins over the binding; null means it was never set.
				var sslEnabled = _settings.GetProperty<bool?>(ProjectProperties.IISExpressSslEnabled);
				if (sslEnabled == null)
				{
					// Default to true if there is an existing secure binding
					sslEnabled = _env.GetSecureUrlFromExistingBinding() != null;
				}

				return sslEnabled.Value;
			}
			set
			{
				// With an https project URL, SSL is already on through the URL, so nothing is
				// stored.
				if (value)
				{
					// Cannot disable if URL is already secure
					var iisProjectUri = GetIISProjectUri();
					if (iisProjectUri != null && iisProjectUri.Scheme == Uri.UriSchemeHttps)
						return;

					_settings.SetProperty<bool?>(ProjectProperties.IISExpressSslEnabled, true, false);
					// Stores the port so later reads take it instead of going back to the binding
					// or to generation.
					_settings.SetProperty<int?>(ProjectProperties.IISExpressSecurePort, this.SecurePort, this.IsUserScope);
				}
				else
				{
					_settings.SetProperty<bool?>(ProjectProperties.IISExpressSslEnabled, false, false);
				}
			}
		}

		public int SecurePort
		{
			get
			{
				// Try to use the binding on the project url
				var iisProjectUri = GetIISProjectUri();
				if (iisProjectUri != null && iisProjectUri.Scheme == Uri.UriSchemeHttps)
				{
					return iisProjectUri.Port;
				}

				// Order: the https project URL's port, then the stored port, then the existing
				// secure binding, then a generated port.
				var sslPort = _settings.GetProperty<int?>(ProjectProperties.IISExpressSecurePort);
				if (sslPort == null)
				{
					// Use the ssl port from the binding (eg. in a web.config applicationHost.config), or generate/update
					Uri iisSecureUrl = _env.GetSecureUrlFromExistingBinding();
					if (iisSecureUrl != null)
					{
						sslPort = iisSecureUrl.Port;
					}
					else
					{
						sslPort = _env.GenerateSecurePort();
					}
				}

				return sslPort.Value;
			}
		}

		public int NonSecurePort
		{
			get
			{
				// Try to use the binding on the project url
				var iisProjectUri = GetIISProjectUri();
				if (iisProjectUri != null && iisProjectUri.Scheme == Uri.UriSchemeHttp)
				{
					return iisProjectUri.Port;
				}

				return _settings.GetProperty<int>(ProjectProperties.IISExpressPort);
			}
		}

		public string SecureUrl
		{
			get
			{
				// Try to use the IISProjectUrl
				var iisProjectUri = GetIISProjectUri();
				if (iisProjectUri != null && iisProjectUri.Scheme == Uri.UriSchemeHttps)
				{
					return iisProjectUri.AbsoluteUri;
				}

				if (IsSslEnabled)
					return "https://localhost:" + this.SecurePort;

				return string.Empty;
			}
		}

		public string IISProjectUrl
		{
			get
			{
				var projectUrl = _settings.GetProperty<string>(ProjectProperties.IISProjectUrl);
				// A blank or whitespace-only value counts as unset; stored values are returned
				// trimmed.
				if (string.IsNullOrWhiteSpace(projectUrl))
				{
					return DefaultIISURL;
				}

				return projectUrl.Trim();
			}
			set
			{
				var projectUrl = value.Trim();

				Uri projectUri;
				Uri.TryCreate(projectUrl, UriKind.Absolute, out projectUri);

				if (projectUri != null && projectUri.Scheme == Uri.UriSchemeHttps)
				{
					//if the value is a secure URI, check to see if the current one is a non-secure one.  
					//If so, Migrate the old values; project url has already been checked and migrated by the UI
					var iisUri = GetIISProjectUri();
					if (iisUri != null && iisUri.Scheme == Uri.UriSchemeHttp)
					{
						int securePort = SecurePort;
						projectUrl = projectUrl.Replace(projectUri.Port.ToString(), securePort.ToString());
					}

					// Read while the stored URL is still http, so the old http port is kept for
					// NonSecureUrl. This must happen before the new URL is stored below.
					_settings.SetProperty(ProjectProperties.IISExpressPort, NonSecurePort, IsUserScope);
				}
				else
				{
					var iisUri = GetIISProjectUri();
					if (projectUri != null && projectUri.Scheme == Uri.UriSchemeHttp &&
						iisUri != null && iisUri.Scheme == Uri.UriSchemeHttps)
					{
						projectUrl = projectUrl.Replace(projectUri.Port.ToString(), NonSecurePort.ToString());
					}
				}

				_settings.SetProperty<string>(ProjectProperties.IISProjectUrl, projectUrl, IsUserScope);
			}
		}

		public Uri GetIISProjectUri()
		{
			Uri uri;
			// Null when the URL is not absolute.
			Uri.TryCreate(this.IISProjectUrl, UriKind.Absolute, out uri);
			return uri;
		}

		public bool IsSSLImplicitlyEnabled
		{
			get
			{
				// Check if URL is already secure
				var iisProjectUri = GetIISProjectUri();
				if (iisProjectUri != null && iisProjectUri.Scheme == Uri.UriSchemeHttps)
				{
					return true;
				}

				return false;
			}
		}

		public string WebRoot =>
			_settings.GetProperty<string>(ProjectProperties.WebRoot);
	}
}
