/*
 * Property-grid object for publishable PHP files. It adds a Publishable switch on top of the
 * inherited item-type properties and forwards it to the node's IsPublishable.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project
{
    [ComVisible(true), CLSCompliant(false)]
    public class PHPPublishableFileNodeProperties : PHPFileNodeProperties
    {
        #region ctors

        internal PHPPublishableFileNodeProperties(FileNode node)
            : base(node)
        {
        }

        #endregion ctors

        [SRCategory("Misc")]
        [DisplayName("Publishable")]
        [Description("Whether to include this item into publish process.")]
        public bool Publishable { get { return ((PHPPublishableFileNode)Node).IsPublishable; } set { ThrowIfSetNotSupported(); ((PHPPublishableFileNode)Node).IsPublishable = value; } }
    }
}
