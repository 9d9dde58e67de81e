/*
 * Property-grid object for a file in a PHP project. It exposes the item's MSBuild item type as a
 * PhalangerBuildAction, maps that onto the standard prjBuildAction used by automation, and
 * forwards SubType to the owning PhalangerFileNode. The BuildAction getter and setter both go
 * through PhalangerBuildAction, so the item type name is the one stored value.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using VSLangProj;
using VSLangProj2;
using VSLangProj80;
using Microsoft.VisualStudioTools.Project;
using Microsoft.VisualStudioTools.Project.Automation;
using System.CodeDom;

namespace PHP.Project.Phalanger
{
    [ComVisible(true), CLSCompliant(false)]
    [Guid("AF853779-0009-4B0E-A540-F6E851BBE2A0")]
    public class PhalangerFileNodeProperties : SingleFileGeneratorNodeProperties
    {
        #region ctors
        internal PhalangerFileNodeProperties(HierarchyNode node)
            : base(node)
        {
        }
        #endregion

        #region SingleFileGenerator overrides

        /// <summary>
        /// Gets the url of the file associated with the node.
        /// </summary>
        [Browsable(false)]
        public string Url
        {
            get
            {
                return "file:///" + this.HierarchyNode.Url;
            }
        }

        #region PHP properties
        /// <summary>
        /// The additional type information if any.
        /// </summary>
        [Browsable(false)]
        public string SubType
        {
            get
            {
                // The cast throws InvalidCastException when the node is not a PhalangerFileNode;
                // the setter has the same requirement.
                return ((PhalangerFileNode)this.Node).SubType;
            }
            set
            {
                ((PhalangerFileNode)this.Node).SubType = value;
            }
        }
        #endregion

        #region properties
        [SRCategoryAttribute("Advanced")]
        [LocDisplayName("BuildAction")]
        [SRDescriptionAttribute("BuildActionDescription")]
        public virtual PHP.Project.Phalanger.PhalangerBuildAction PhalangerBuildAction
        {
            get
            {
                string buildAction = this.HierarchyNode.ItemNode.ItemTypeName;
                // An item whose type name is null or empty reads as None.
                if (buildAction == null || buildAction.Length == 0)
                {
                    return PhalangerBuildAction.None;
                }
                else
                {
                    // Enum.Parse here is case-sensitive and throws ArgumentException when the item
                    // type is not a member name of PhalangerBuildAction.
                    return (PhalangerBuildAction)Enum.Parse(typeof(PhalangerBuildAction), buildAction);
                }
            }
            set
            {
                // Stores the enum member's name as the item type, so None becomes the item type
                // name None.
                this.HierarchyNode.ItemNode.ItemTypeName = value.ToString();
            }
        }


        /// <summary>
        /// Returns/Sets the build action on the file node
        /// </summary>
        [Browsable(false)]
        public override VSLangProj.prjBuildAction BuildAction
        {
            get
            {
                switch (this.PhalangerBuildAction)
                {
                    // These three PHP-specific actions are reported to automation as Compile; any
                    // other value falls back to the base property's answer.
                    case PhalangerBuildAction.ApplicationDefinition:
                    case PhalangerBuildAction.Page:
                    case PhalangerBuildAction.Resource:
                        return prjBuildAction.prjBuildActionCompile;
                    default:
                        return base.BuildAction;
                }
            }
            set
            {
                // The incoming value's enum name, such as prjBuildActionCompile, is parsed as a
                // PhalangerBuildAction name, so the assignment succeeds only when
                // PhalangerBuildAction has a member with exactly that name; otherwise Enum.Parse
                // throws.
                this.PhalangerBuildAction = (PhalangerBuildAction)Enum.Parse(typeof(PhalangerBuildAction), value.ToString());
            }
        }
        #endregion
        #endregion
    }
}
