/*
 * Connects the project's resource strings to code and to component-model attributes, so property
 * grids can show localized names, descriptions and categories. Each attribute takes a resource key
 * as its constructor argument and looks it up through the shared resource manager in the current
 * UI culture.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text;

namespace PHP.Project.Composer {
    /// <summary>
    /// Strongly-typed localizable resource bundle class.
    /// </summary>
    internal sealed class PHPSR : Project.Composer.Resources {
        public static string ProductName => Renvilia.VisualStudio.Resources.Product.PhpToolsForVs;

        public static string GetString(string name)
        {
            return ResourceManager.GetString(name);
        }
    }

    /// <summary>
    /// Display name useful for localization connected with PHP
    /// </summary>
    [AttributeUsage(AttributeTargets.Class |
        AttributeTargets.Field |
        AttributeTargets.Property,
        Inherited = false, AllowMultiple = false)]
    sealed class PHPSRDisplayNameAttribute : DisplayNameAttribute {
        public PHPSRDisplayNameAttribute(string name) : base(name) { }

        public override string DisplayName {
            get {
                // Falls back to the key itself when no resource of that name exists, so an
                // unlocalized key still displays as plain text.
                return PHPSR.ResourceManager.GetString(DisplayNameValue, CultureInfo.CurrentUICulture) ?? DisplayNameValue;
            }
        }
    }

    /// <summary>
    /// Description attribute useful for localization connected with PHP
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    sealed class PHPSRDescriptionAttribute : DescriptionAttribute {
        public PHPSRDescriptionAttribute(string description) : base(description) { }

        public override string Description {
            get {
                // Same fallback as the display name: the raw description text is returned when the
                // lookup yields null.
                return PHPSR.ResourceManager.GetString(DescriptionValue, CultureInfo.CurrentUICulture) ?? DescriptionValue;
            }
        }
    }

    /// <summary>
    /// Category attribute useful for localization connected with PHP
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    sealed class PHPSRCategoryAttribute : CategoryAttribute {
        public PHPSRCategoryAttribute(string category) : base(category) { }

        protected override string GetLocalizedString(string value) {
            // Returns null when the key is missing; no fallback is applied in this override.
            return PHPSR.ResourceManager.GetString(value, CultureInfo.CurrentUICulture);
        }
    }
}
