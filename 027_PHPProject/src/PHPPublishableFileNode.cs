/*
 * A PHP file node whose "Publishable" MSBuild metadata decides whether the file takes part in
 * publishing. The value is exposed through the custom property ID and through a property-grid
 * object. An empty or absent value counts as publishable, so only "False" ever needs to be stored.
 */
using System;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project
{
    internal class PHPPublishableFileNode : PHPFileNode
    {
        private const string PublishableMetadataName = "Publishable";

        /// <summary>
        /// A node-specific property ID that GetProperty answers directly, without involving the
        /// base class.
        /// </summary>
        private const int PublishablePropId = 60001;

        internal PHPPublishableFileNode(CommonProjectNode root, ProjectElement e)
            : base(root, e)
        {
        }

        public override object GetProperty(int propId)
        {
            if (propId == PublishablePropId)
            {
                return IsPublishable;
            }

            return base.GetProperty(propId);
        }

        public bool IsPublishable
        {
            get { return GetPublishable(); }
            set { SetPublishable(value); }
        }

        /// <summary>
        /// Gets the file's 'Publishable' metadata value, which should always be "true" or "false".
        /// Defaults to true.
        /// </summary>
        private bool GetPublishable()
        {
            if (this.ItemNode == null)
            {
                // A node with no MSBuild item reports not publishable.
                return false;
            }

            string publishable = this.ItemNode.GetMetadata(PublishableMetadataName);
            if (!string.IsNullOrEmpty(publishable))
            {
                // Any stored text other than "True", in any casing, reads as false. For example,
                // "yes" gives false.
                return Boolean.TrueString.Equals(publishable, StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        /// <summary>
        /// Sets the file's 'Publishable' metadata value which should always be "true" or "false".
        /// </summary>
        private void SetPublishable(bool value)
        {
            if (this.ItemNode != null)
            {
                // True is written as null rather than a string, relying on the empty-means-true
                // default in GetPublishable.
                this.ItemNode.SetMetadata(PublishableMetadataName, value ? null : Boolean.FalseString);
            }
        }

        protected override NodeProperties CreatePropertiesObject()
        {
            // Linked and non-member files keep the base property set, which has no Publishable
            // property.
            if (IsLinkFile || IsNonMemberItem)
            {
                return base.CreatePropertiesObject();
            }

            return new PHPPublishableFileNodeProperties(this);
        }
    }
}
