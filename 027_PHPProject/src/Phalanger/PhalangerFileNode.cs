using System;
using Microsoft.VisualStudioTools.Project;
using Microsoft.VisualStudioTools.Project.Automation;

namespace PHP.Project.Phalanger
{
    /// <summary>
    /// A file of a Phalanger project: its SubType metadata says whether it opens in the Windows
    /// Forms designer.
    /// </summary>
    internal class PhalangerFileNode : PHPFileNode
    {
        private OAPhalangerFileItem _automationObject;

        public PhalangerFileNode(CommonProjectNode root, ProjectElement e)
            : base(root, e)
        {
        }

        /// <summary>The SubType metadata of the item (Form, UserControl, Component, Code ...).</summary>
        public string SubType
        {
            get => ItemNode.GetMetadata(ProjectFileConstants.SubType);
            set => ItemNode.SetMetadata(ProjectFileConstants.SubType, value);
        }

        /// <summary>Whether the file is a form, a user control or a component, which the designer opens.</summary>
        public bool IsWinFormsDesignerSubType
        {
            get
            {
                var subType = SubType;
                return string.Equals(subType, "Form", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(subType, "UserControl", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(subType, "Component", StringComparison.OrdinalIgnoreCase);
            }
        }

        protected override NodeProperties CreatePropertiesObject()
        {
            if (IsLinkFile || IsNonMemberItem)
            {
                return base.CreatePropertiesObject();
            }
            return new PhalangerFileNodeProperties(this);
        }

        public override object GetAutomationObject()
            => _automationObject ?? (_automationObject = new OAPhalangerFileItem((OAProject)ProjectMgr.GetAutomationObject(), this));
    }
}
