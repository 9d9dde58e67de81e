using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project
{
    /// <summary>
    /// Folder node whose property page reports whether the files beneath it are published.
    /// </summary>
    internal sealed class PHPPublishableFolderNode : PHPFolderNode
    {
        internal PHPPublishableFolderNode(CommonProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        /// <summary>
        /// Supplies the folder properties object, which adds the read-only Publishable value.
        /// </summary>
        protected override NodeProperties CreatePropertiesObject()
        {
            return new PHPPublishableFolderNodeProperties(this);
        }
    }

    /// <summary>
    /// Exposed to COM so the Properties window and automation can read the folder's publish state.
    /// </summary>
    [CLSCompliant(false), ComVisible(true)]
    public class PHPPublishableFolderNodeProperties : FolderNodeProperties
    {
        #region nested types

        /// <summary>
		/// Whether publishable.
		/// </summary>
		public enum PublishableEnum { False, True, DifferentValues }

		#endregion

		#region fields

		private const string PublishableMetadataName = "Publish";

		#endregion

		#region ctor

		/// <summary>
		/// Initializes a new instance of the <see cref="PHPPublishableFolderNodeProperties"/> class.
		/// </summary>
		/// <param name="node">The node.</param>
		internal PHPPublishableFolderNodeProperties(CommonFolderNode node)
			: base(node)
		{
		}

		#endregion

		#region properties

		/// <summary>
		/// Gets a value indicating whether to include item into publish or not.
		/// </summary>
		/// <value>A value indicating whether to include item into publish or not.</value>
		[SRCategory("Misc")]
		[DisplayName("Publishable")]
		[Description("Whether all the files in this folder are included into the publish process.")]
		public PublishableEnum Publishable { get { return GetPublishable(); } }

		#endregion

		# region helper methods

		/// <summary>
		/// Gets the state of the property
		/// </summary>
		/// <returns>
		/// PublishableEnum.True, if all children files are marked to publish
		/// PublishableEnum.False, if none child file is marked to publish
		/// PublishableEnum.DifferentValues, if some files are marked to publish
		/// </returns>
		private PublishableEnum GetPublishable()
		{
			// A folder excluded from the project reports False without looking at its children.
			if (HierarchyNode.ItemNode.IsExcluded)
			{
				return PublishableEnum.False;
			}

			bool trueFound = false;
			bool falseFound = false;

			// Walks the subtree with an explicit stack, not recursion, so deep folder trees cannot
			// exhaust the call stack.
			Stack<PHPPublishableFolderNode> folders = new Stack<PHPPublishableFolderNode>();
			folders.Push((PHPPublishableFolderNode)Node);

			while (folders.Count > 0)
			{
				PHPPublishableFolderNode folder = folders.Pop();

				for (HierarchyNode child = folder.FirstChild; child != null; child = child.NextSibling)
				{
					PHPPublishableFileNode publishableChild;
					if ((publishableChild = child as PHPPublishableFileNode) != null)
					{
						if (publishableChild.IsPublishable)
						{
							trueFound = true;
						}
						else
						{
							falseFound = true;
						}

						// Stops as soon as both states have been seen, because nothing deeper can
						// change the answer.
						if (falseFound && trueFound)
						{
							return PublishableEnum.DifferentValues;
						}
					}
					else
					{
						PHPFolderNode childFolder;
						// Only publishable folders are descended into; other child nodes are
						// skipped.
						if ((childFolder = child as PHPPublishableFolderNode) != null)
						{
							folders.Push((PHPPublishableFolderNode)childFolder);
						}
					}
				}
			}

			// Reached only when no mix was found. A folder with no publishable files at any depth
			// also gets True here.
			if (!falseFound)
			{
				return PublishableEnum.True;
			}

			return PublishableEnum.False;
		}

		#endregion
    }
}
