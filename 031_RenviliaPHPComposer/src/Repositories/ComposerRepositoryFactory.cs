using System;

namespace Renvilia.PHP.Composer.Repositories
{
    /// <summary>
    /// Creates clients of a Composer package repository (the packagist JSON API).
    /// </summary>
    public static class ComposerRepositoryFactory
    {
        /// <summary>
        /// The address of the repository that <see cref="CreateDefault"/> searches.
        /// </summary>
        public static Uri RepositoryUrl { get; set; } = new Uri("https://packagist.org/");

        public static IRepository CreateDefault()
        {
            return new PackagistRepository(RepositoryUrl);
        }
    }
}
