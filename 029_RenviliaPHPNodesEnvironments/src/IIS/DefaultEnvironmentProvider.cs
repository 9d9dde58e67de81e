/*
 * Supplies the default PHP environment id for a project from the IIS Express PHP configuration; it
 * is exported for MEF and ordered before the DefaultPhpInterpreter provider.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using Renvilia.PHP.Nodes.Environments.Config;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
	#region DefaultEnvironmentProvider

	[Export(typeof(IDefaultPhpEnvironmentProvider))]
	[Name("DefaultIISSite")]
	[Order(Before = "DefaultPhpInterpreter")]
	internal class DefaultEnvironmentProvider : IDefaultPhpEnvironmentProvider
	{
		/// <summary>
		/// The IIS Server is preferring the IIS Express PHP instance.
		/// </summary>
		public PhpEnvironmentId? GetDefaultId(IProjectFolder folder)
		{
			PhpEnvironmentId? defaultId = null;
			// Null is returned when there is no IIS Express PHP configuration or no php exe for
			// the folder.
			var server = IISServerConfiguration.GetConfig(requireIISExpressPhp: true);
			if (server == null)
			{
				return defaultId;
			}

			var exepath = server.GetPhpExeForProject(folder);
			if (!string.IsNullOrEmpty(exepath))
			{
				// The version comes from the exe's file product version, so the file must exist at
				// exepath.
				var exeversion = PhpVersion.ParseVersion(FileVersionInfo.GetVersionInfo(exepath).ProductVersion);
				defaultId = new PhpEnvironmentId
				{
					Type = EnvironmentType.Instance,
					HostName = ProjectProperties.KnownHost.IISExpress,
					RuntimeName = "PHP",
					RuntimeVersion = exeversion,
					Path = exepath
				};
			}

			return defaultId;
		}
	}

	#endregion
}
