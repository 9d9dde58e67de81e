using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.Project.Immutable
{
    /// <summary>
    /// PHP project with Composer support.
    /// </summary>
    [Guid("ECBBE7AE-5626-4ACD-BBB6-8EEE43A5713D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IComposerEnabledProject
    {
        /// <summary>
        /// Downloads and installs a module via composer and adds the module to autoload.php.
        /// </summary>
        /// <param name="packageName">Module's name.</param>
        /// <param name="versionRange">Module's version; null takes the version Composer picks.</param>
        /// <param name="development">Whether the module is a development requirement.</param>
        /// <returns>Whether operation has succeeded.</returns>
        Task<bool> InstallModuleAsync(string packageName, string versionRange = null, bool development = false);

        /// <summary>
        /// Updates installed modules.
        /// </summary>
        /// <returns>Whether operation has succeeded.</returns>
        Task<bool> UpdateModulesAsync(CancellationToken cancellation = default(CancellationToken));

        /// <summary>
        /// Updates selected module.
        /// </summary>
        /// <param name="packageName">Updated module name.</param>
        /// <returns>Whether operation has succeeded.</returns>
        Task<bool> UpdateModuleAsync(string packageName, CancellationToken cancellation = default(CancellationToken));

        /// <summary>
        /// Uninstalls a module via composer and removes the module from autoload.php.
        /// </summary>
        /// <param name="packageName">Module's name.</param>
        /// <returns>Whether operation has succeeded.</returns>
        Task<bool> UninstallModuleAsync(string packageName);

        /// <summary>
        /// Installs all missing modules.
        /// </summary>
        /// <returns>Whether operation has succeeded.</returns>
        Task<bool> InstallMissingModulesAsync();

        /// <summary>
        /// Returns whether the specified module is installed in this project.
        /// </summary>
        /// <param name="packageName">Module's name.</param>
        bool IsModuleInstalled(string packageName);

        /// <summary>
        /// Returns the absolute path to the specified module.
        /// </summary>
        /// <param name="packageName">Module's name.</param>
        /// <returns>The module's absolute path or <B>null</B> if the module is not installed.</returns>
        /// <exception cref="ArgumentException">Thrown if the project does not know the module.</exception>
        string GetModuleTargetPath(string packageName);

        /// <summary>
        /// Returns the version of the specified module.
        /// </summary>
        /// <param name="packageName">Module's name.</param>
        /// <returns>The module's version or <B>null</B> if the module is not installed.</returns>
        /// <exception cref="ArgumentException">Thrown if the project does not know the module.</exception>
        string GetModuleVersion(string packageName);

        /// <summary>
        /// Relative paths to project folders with vendor files.
        /// </summary>
        Task<string[]> GetComposerDirectoriesAsync();

        /// <summary>
        /// Whether some modules are missing.
        /// </summary>
        bool HasMissingModules { get; }

        /// <summary>
        /// Whether project has modules.
        /// </summary>
        bool HasModules { get; }

        /// <summary>
        /// Whether current state is that the commands illegal for this state should be suppressed.
        /// </summary>
        bool IsCurrentStateASuppressCommandsMode { get; }
    }
}
