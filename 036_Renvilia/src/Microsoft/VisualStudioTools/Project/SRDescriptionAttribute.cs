/*
 * Description attribute whose constructor text is used as an SR.GetString key, with the looked-up
 * string replacing the stored description.
 */
using System;
using System.Text;
using System.Resources;

namespace Microsoft.VisualStudioTools.Project
{
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class SRDescriptionAttribute : System.ComponentModel.DescriptionAttribute
    {
        private bool _replaced;

        public SRDescriptionAttribute(string description) : base(description)
        {
        }

        public override string Description
        {
            get
            {
                // The flag limits the lookup to the first read; later reads return the stored
                // result without calling SR again.
                if (!_replaced)
                {
                    _replaced = true;
                    DescriptionValue = SR.GetString(base.Description);
                }

                return base.Description;
            }
        }
    }
}
