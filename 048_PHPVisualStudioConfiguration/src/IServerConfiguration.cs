using System.Collections.Generic;
using Renvilia.PHP.Config.IISExpress;
using Renvilia.PHP.Nodes.Environments.Config;

namespace PHP.VisualStudio.Configuration
{
	/// <summary>
	/// Adds version listing, selection and installation on top of the php.ini operations.
	/// </summary>
	public interface IServerConfiguration : IPhpConfiguration
	{
		/// <summary>
		/// Gets the list of available php versions.
		/// </summary>
		IList<PHPVersion> GetAllPHPVersions();

		/// <summary>
		/// Selects the php version to be used by the server.
		/// </summary>
		void SelectPHPVersion(string phpCgiExe);

		/// <summary>
		/// Installs the selected PHP to the server.
		/// </summary>
		/// <param name="makeRecommendedPhpIniSettings">If set on true, the recommended settings will 
		/// be adjusted in php.ini file.</param>
		void InstallPHP(string phpCgiExe, bool makeRecommendedPhpIniSettings);
	}
}
