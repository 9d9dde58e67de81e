/*
 * A category attribute that treats its argument as a resource key and shows the string for that
 * key from the features resource manager; a missing key gives null, so the key itself stays the
 * category.
 */
using System;

namespace PHP.VisualStudio.Language.OptionPages
{
    [AttributeUsage(AttributeTargets.All)]
    class OptionCategoryAttribute : System.ComponentModel.CategoryAttribute
    {
        public static System.Resources.ResourceManager resx { get { return Renvilia.VisualStudio.Resources.Features.ResourceManager; } }

        protected override string GetLocalizedString(string value)
        {
            return resx.GetString(value);
        }

        public OptionCategoryAttribute(string resourceId) : base(resourceId)
        {
        }
    }
}
