/*
 * Exposes a feature's localized or tag-derived display name.
 */
namespace Renvilia.VisualStudio.Features
{
    internal sealed class PhpFeaturesProvider : IPhpFeaturesProvider
    {
        public string DisplayName(PhpFeature feature) => feature.DisplayName;
    }
}
