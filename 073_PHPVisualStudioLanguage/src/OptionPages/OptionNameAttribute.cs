using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Resources;
using System;
using System.ComponentModel;
using System.Resources;
using System.Text;

namespace PHP.VisualStudio.Language.OptionPages
{
	/// <summary>
	/// Presents localized strings for visual studio option pages. Also handles missing licenses.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
	internal class OptionNameAttribute : DisplayNameAttribute
	{
		public string FeatureTag
		{
			get;
			set;
		}

		/// <summary>
		/// The resource id is shown as is when no localized string exists.
		/// </summary>
		public override string DisplayName
		{
			get
			{
				// localized string:
				var value = resx.GetString(DisplayNameValue) ?? DisplayNameValue;

				// try to obtain license information:
				PhpFeature feature;
				if (KnownPhpFeatures.TryGetFeatureByTagName(FeatureTag, out feature))
				{
					// The licence tier is added only for features that are not community and not
					// licensed; an unknown tag leaves the name unchanged.
					if (!feature.Availability.IsCommunity() && !PhpLanguage.IsPackageLicensed(feature, quiet: true))
					{
						// add license category:
						value += " (" + feature.DisplayLicenseCategory.ToUpper() + ")";
					}
				}

				return value;
			}
		}

		/// <summary>
		/// Resources.
		/// </summary>
		public static ResourceManager resx => Features.ResourceManager;

		public OptionNameAttribute(string resourceId) : base(resourceId)
		{

		}
	}
}
