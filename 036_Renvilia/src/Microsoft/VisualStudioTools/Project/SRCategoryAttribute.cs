/*
 * Property-grid category attribute that passes its category text to SR.GetString as a key, so the
 * category shown comes from SR's resources.
 */
using System;
using System.Text;

namespace Microsoft.VisualStudioTools.Project
{
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class SRCategoryAttribute : System.ComponentModel.CategoryAttribute
    {
        public SRCategoryAttribute(string category) : base(category)
        {
        }

        protected override string GetLocalizedString(string value)
        {
            return SR.GetString(value);
        }
    }
}
