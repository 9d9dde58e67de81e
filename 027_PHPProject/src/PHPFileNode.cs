/*
 * Gives PHP files in the project tree their icons, property pages, rename label and the "set as
 * startup file" command. GetIconMoniker picks an icon from the node's state and extension.
 * CreatePropertiesObject attaches PHPFileNodeProperties, which exposes the MSBuild item type as an
 * editable property and as a build-action enum. For SetAsStartupFile, QueryStatusOnNode enables
 * the command and ExecCommandOnNode handles it. It writes the path from GetRelativePath into the
 * project's StartupFile property.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudioTools.Project;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PHP.Project
{
    internal class PHPFileNode : CommonFileNode
    {
        /// <summary>
        /// Constructor for the FileNode
        /// </summary>
        /// <param name="root">Root of the hierarchy</param>
        /// <param name="e">Associated project element</param>
        internal PHPFileNode(CommonProjectNode root, ProjectElement e)
            : base(root, e)
        {

        }

        /// <summary>
        /// Returned by GetIconMoniker for files the project manager treats as code files.
        /// </summary>
        protected override Microsoft.VisualStudio.Imaging.Interop.ImageMoniker CodeFileIconMoniker => Renvilia.VisualStudio.Imaging.PHPToolsMonikers.PhpFileNode;

        /// <summary>
        /// The checks run in a fixed order, so an excluded file shows the hidden icon even if it is
        /// also missing from disk. The open argument is not consulted.
        /// </summary>
        protected override Microsoft.VisualStudio.Imaging.Interop.ImageMoniker GetIconMoniker(bool open)
        {
            if (ItemNode.IsExcluded)
            {
                return Microsoft.VisualStudio.Imaging.KnownMonikers.HiddenFile;
            }
            
            //check to see if the file exists on disk..
            if (!File.Exists(Url))
            {
                // A file listed in the project but absent on disk gets a warning icon before any
                // extension-based choice.
                return Microsoft.VisualStudio.Imaging.KnownMonikers.DocumentWarning;
            }
            else if (IsFormSubType)
            {
                return FormFileIconMoniker;
            }
            else
            {
                if (ProjectMgr.IsCodeFile(FileName))
                {
                    return CodeFileIconMoniker;
                }
                else if (string.Equals(Path.GetExtension(FileName), ".tpl", StringComparison.OrdinalIgnoreCase))
                {
                    return Renvilia.VisualStudio.Imaging.PHPToolsMonikers.SmartyNode;
                }
                else if (string.Equals(Path.GetExtension(FileName), ".twig", StringComparison.OrdinalIgnoreCase))
                {
                    return Renvilia.VisualStudio.Imaging.PHPToolsMonikers.TwigNode;
                }
                else
                {
                    // Non-code files with any other extension get a default moniker rather than a
                    // specific icon.
                    return default(Microsoft.VisualStudio.Imaging.Interop.ImageMoniker);
                }
            }
        }

        public override object GetAutomationObject()
        {
            return base.GetAutomationObject();
        }

        protected override NodeProperties CreatePropertiesObject()
        {
            // Linked files and items that are not project members keep the base property set,
            // without the ItemType/BuildAction properties.
            if (IsLinkFile || IsNonMemberItem)
            {
                return base.CreatePropertiesObject();
            }

            return new PHPFileNodeProperties(this);
        }

        protected override void DoDefaultAction()
        {
            base.DoDefaultAction();
        }

        
        public override string GetEditLabel()
        {
            // Linked files return null here instead of their caption.
            if (IsLinkFile)
            {
                return null;
            }
            return base.Caption;
        }

        internal override int ExecCommandOnNode(Guid guidCmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (this.ProjectMgr == null)
            {
                // The cast and the SetProjectProperty call below both depend on the project
                // manager, so a node detached from its project fails early.
                throw new InvalidOperationException();
            }

            if (((int)cmd) == PHP.Project.Immutable.Commands.SetAsStartupFile.ID && guidCmdGroup == PHP.Project.Immutable.Commands.SetAsStartupFile.Guid)
            {
                // The cast assumes every project hosting this node is a PHPProjectNode.
                var phpproj = (PHPProjectNode)this.ProjectMgr;

                // build relative path from project directory ([Project]\dir\subdir) without root dire (Project\)
	            var relativePath = GetRelativePath();

                // The stored value is relative to the project root, for example "src\index.php",
                // not a full disk path.
                phpproj.SetProjectProperty("StartupFile", relativePath);
                return VSConstants.S_OK;
            }

            // Every other command goes to the shared file-node handling.
            return base.ExecCommandOnNode(guidCmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
        }

        /// <summary>
        /// Sets the property of the node. 
        /// </summary>
        /// <param name="propid">ID of the property</param>
        /// <param name="value">Value to set</param>
        /// <returns>Success value from SetProperty</returns>
        public override int SetProperty(int propid, object value)
        {
            
            return base.SetProperty(propid, value);
        }

        internal override int QueryStatusOnNode(Guid guidCmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
        {
            if (((int)cmd) == PHP.Project.Immutable.Commands.SetAsStartupFile.ID && guidCmdGroup == PHP.Project.Immutable.Commands.SetAsStartupFile.Guid)
            {
                // The command is reported as supported and enabled for every PHP file node, with
                // no check of the file's type or state.
                result |= QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                return VSConstants.S_OK;
            }

            return base.QueryStatusOnNode(guidCmdGroup, cmd, pCmdText, ref result);
        }

		/// <summary>
		/// Gets file path relative to Project root (without Project base directory).
		/// </summary>
		/// <returns></returns>
		internal string GetRelativePath()
		{
			// Only the file name is taken from the Include metadata. The directory part is rebuilt
			// from the captions of the parent nodes in the hierarchy.
			var r = Path.GetFileName(ItemNode.GetMetadata("Include"));
			// Example: a.php under folders src\lib gives "a.php", then "lib\a.php", then
			// "src\lib\a.php". The walk stops at the project node, so the project's own folder is
			// never prefixed.
			for (var n = this.Parent; n != null && !(n is ProjectNode); n = n.Parent)
			{
				r = Path.Combine(n.Caption, r);
			}
			return r;
		}
    }

    /// <summary>
    /// Property-grid object for ordinary PHP file nodes. It reads and writes the item type on the
    /// node's MSBuild item.
    /// </summary>
    [CLSCompliant(false), ComVisible(true)]
    public class PHPFileNodeProperties : FileNodeProperties
    {
        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="PHPFileNodeProperties"/> class.
        /// </summary>
        /// <param name="node">The node.</param>
        internal PHPFileNodeProperties(FileNode node)
            : base(node)
        {
        }


        #endregion

        #region properties

        /// <summary>
        /// Gets or sets the build action (item type) for this node.
        /// </summary>
        [SRCategory("Advanced")]
        [SRDisplayName("BuildAction")]
        [SRDescription("BuildActionDescription")]
        [TypeConverter(typeof(BuildActionStringConverter))]
        public string ItemType
        {
            get
            {
                // The raw MSBuild item type name is shown. The converter in the attributes
                // supplies the list of choices.
                return this.HierarchyNode.ItemNode.ItemTypeName;
            }

            set
            {
                HierarchyNode.ItemNode.ItemTypeName = value;
            }
        }

        /// <summary>
        /// Returns/Sets the buildAction
        /// </summary>
        [Browsable(false)]
        public VSLangProj.prjBuildAction BuildAction
        {
            get
            {
                // An item type the converter does not map to a prjBuildAction falls back to
                // Content.
                object type = BuildActionTypeConverter.Instance.ConvertFromString(HierarchyNode.ItemNode.ItemTypeName);
                if (type is VSLangProj.prjBuildAction)
                    return (VSLangProj.prjBuildAction)type;
                return VSLangProj.prjBuildAction.prjBuildActionContent;
            }

            set
            {
                // The enum is written back as its item type name, so this and ItemType change the
                // same underlying value.
                this.HierarchyNode.ItemNode.ItemTypeName =
                    BuildActionTypeConverter.Instance.ConvertToString(value);
            }
        }

        /// <summary>
        /// Gets the source control status for this node 
        /// </summary>
        [Browsable(false)]
        public string SourceControlStatus
        {
            get
            {
                // The first ten characters of the state icon enum name are dropped, and the rest
                // is shown as the status text.
                return HierarchyNode.StateIconIndex.ToString().Substring(10);
            }
        }

        #endregion

        #region helper methods

        /// <summary>
        /// Throws a NotSupportedException if the file node cannot be modified
        /// </summary>
        protected void ThrowIfSetNotSupported()
        {
            // Setters call this first, so nodes without an MSBuild item throw
            // NotSupportedException before anything is written.
            if (this.HierarchyNode.ItemNode == null)
            {
                throw new NotSupportedException();
            }            
        }

        #endregion

    }
}
