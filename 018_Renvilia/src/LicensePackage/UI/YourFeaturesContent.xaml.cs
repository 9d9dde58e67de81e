using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Resources;

namespace Renvilia.LicensePackage.UI
{
    /// <summary>
    /// Interaction logic for YourFeaturesContent.xaml: the known features, whether each is free or
    /// paid, and how often it was used.
    /// </summary>
    internal partial class YourFeaturesContent : UserControl, IAboutDialogContent
    {
        /// <summary>
        /// One row of the list.
        /// </summary>
        internal sealed class FeatureItem
        {
            public string Name { get; }
            public string Category { get; }
            public int Count { get; }

            /// <summary>
            /// Shown for a feature that was never used; <c>null</c> otherwise.
            /// </summary>
            public string Hint => Count == 0 ? Licensing.FeatureNeverTried : null;

            public FeatureItem(PhpFeature feature, int count)
            {
                Name = feature.DisplayName;
                Category = feature.DisplayLicenseCategory;
                Count = count;
            }
        }

        IActivationService Service { get; }

        /// <summary>
        /// Most used first, then by name.
        /// </summary>
        public IReadOnlyList<FeatureItem> Features { get; }

        public string Title => Licensing.YourFeaturesTitle;

        internal YourFeaturesContent(IActivationService service, IPhpFeatureTracking tracking)
        {
            this.Service = service ?? throw new ArgumentNullException(nameof(service));
            if (tracking == null) throw new ArgumentNullException(nameof(tracking));

            this.Features = tracking.GetFeatureCounts()
                .Select(pair => new FeatureItem(pair.Key, pair.Value))
                .OrderByDescending(item => item.Count)
                .ThenBy(item => item.Name, StringComparer.CurrentCulture)
                .ToArray();

            this.DataContext = this;
            this.InitializeComponent();
        }
    }
}
