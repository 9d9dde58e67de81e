namespace Renvilia.VisualStudio.Features
{
    /// <summary>
    /// Provides the user friendly names of <see cref="PhpFeature"/>s.
    /// </summary>
    public interface IPhpFeaturesProvider
    {
        /// <summary>
        /// Gets the localized name of the feature.
        /// </summary>
        string DisplayName(PhpFeature feature);
    }
}
