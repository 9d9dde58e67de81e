/*
 * A folder node for PHP projects that adds one command to the shared command group: opening a
 * command prompt in the folder. The command is handled only when the owning project is a
 * PHPProjectNode. Every other command, or a project of another type, falls through to the base
 * folder handling.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project
{
    internal class PHPFolderNode : CommonFolderNode
    {
        #region fields

        private const uint OpenCommandPromptFolderCmdId = 0x10002;

        private CommonProjectNode _project;

        #endregion

        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="PHPFolderNode"/> class.
        /// </summary>
        /// <param name="root">The root.</param>
        /// <param name="element">The element.</param>
        internal PHPFolderNode(CommonProjectNode root, ProjectElement element)
            : base(root, element)
        {
            _project = root;
        }
        #endregion

        internal override int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Only the shared command group is inspected. Commands from other groups go straight
            // to the base class.
            if (cmdGroup == this.ProjectMgr.SharedCommandGuid)
            {
                switch (cmd)
                {
                    case OpenCommandPromptFolderCmdId:
                        if (this.ProjectMgr is PHPProjectNode)
                        {
                            // The prompt opens at FullPathToChildren, the folder's own directory
                            // on disk.
                            return ((PHPProjectNode)this.ProjectMgr).OpenCommandPrompt(this.FullPathToChildren, null);
                        }
                        // Breaking out, rather than returning, lets a non-PHP project still reach
                        // the base handler.
                        break;
                    default:
                        break;
                }
            }
                        
            return base.ExecCommandOnNode(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
        }
    }
}
