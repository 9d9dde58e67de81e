namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// Creates the controllers that run Composer.
    /// </summary>
    public static class ComposerControllerFactory
    {
        /// <summary>
        /// A controller for the project in <paramref name="projectDir"/>.
        /// </summary>
        /// <param name="projectDir">The folder Composer runs in.</param>
        /// <param name="cachePath">Composer's cache folder (COMPOSER_CACHE_DIR); null leaves Composer's own.</param>
        /// <param name="isPrivateLookup">Unused: the controller has no lookup of its own.</param>
        /// <param name="configurationProvider">Gives the PHP executable and php.ini for each command.</param>
        /// <param name="composerFilename">The project file Composer reads (COMPOSER); null for composer.json.</param>
        /// <param name="repositoryCachePath">Unused: the repository client keeps no cache on disk.</param>
        /// <param name="phpIni">The php.ini used when the configuration names none.</param>
        public static IComposerController Create(string projectDir, string cachePath, bool isPrivateLookup, IComposerLaunchConfigurationProvider configurationProvider,
            string composerFilename = null, string repositoryCachePath = null, string phpIni = null)
        {
            return new ComposerController(projectDir, cachePath, configurationProvider, composerFilename, phpIni);
        }
    }
}
