/*
 * A description attribute that treats its argument as a resource key; Description returns the
 * string for that key from the features resource manager, or the key itself when no resource
 * matches.
 */
using System;

namespace PHP.VisualStudio.Language.OptionPages
{
    [AttributeUsage(AttributeTargets.All)]
    class OptionDescAttribute : System.ComponentModel.DescriptionAttribute
    {
        public string FeatureTag { get; set; }

        public override string Description
        {
            get
            {
                return resx.GetString(this.DescriptionValue) ?? this.DescriptionValue;
            }
        }

        public static System.Resources.ResourceManager resx { get { return Renvilia.VisualStudio.Resources.Features.ResourceManager; } }

        public OptionDescAttribute(string resourceId) : base(resourceId)
        {
        }
    }
}
