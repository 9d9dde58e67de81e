/*
 * Property-grid object for a PHP assembly reference that adds a read-only Hint Path entry
 * alongside the base reference properties. The value is read fresh from the reference item's
 * HintPath metadata on each get.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudioTools.Project.Automation;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project.Phalanger
{
    [CLSCompliant(false), ComVisible(true)]
    public class PhalangerAssemblyReferenceNodeProperties : ReferenceNodeProperties
    {
        internal PhalangerAssemblyReferenceNodeProperties(PhalangerAssemblyReferenceNode node) : base(node) { }

        #region Properties

        [DisplayName("Hint Path")]
        [Category("Misc")]
        [Description("Value of Hint Path attribute.")]
        [Browsable(true)]
        [AutomationBrowsable(false)]
        public string HintPath
        {
            get
            {
                string result = ((PhalangerAssemblyReferenceNode)this.Node).ItemNode.GetMetadata("HintPath");

                // Missing or empty metadata is shown as the literal text <empty> rather than a
                // blank cell, so this getter never returns null or an empty string.
                if (string.IsNullOrEmpty(result))
                    result = "<empty>";

                return result;
            }
        }
        #endregion Properties
    }
}
