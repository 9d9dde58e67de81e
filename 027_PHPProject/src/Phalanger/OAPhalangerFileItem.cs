/*
 * Automation object for a PHP project file item that changes one kind of open request. When the
 * requested view kind equals one particular GUID string and the underlying PhalangerFileNode
 * reports a WinForms designer subtype, the file is opened with a fixed, different view-kind GUID.
 * Every other request passes to the base OAFileItem unchanged.
 */
using System;
using System.CodeDom.Compiler;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project.Automation;
using VSLangProj;
using VSLangProj2;
using VSLangProj80;
using System.Runtime.InteropServices;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project.Phalanger
{
    [Guid("820C6F3A-CB07-4AA8-8E73-018B1BA51352")]
    public class OAPhalangerFileItem : OAFileItem
    {
        internal OAPhalangerFileItem(OAProject project, FileNode node) : base(project, node)
        {

        }

        public override EnvDTE.Window Open(string viewKind)
        {
            // The node cast is evaluated only when the view kind matches, because &&
            // short-circuits; it throws if the node is not a PhalangerFileNode.
            if (String.Compare(viewKind, "{00000000-0000-0000-0000-000000000000}") == 0 &&
                ((PhalangerFileNode)this.Node).IsWinFormsDesignerSubType)
            {
                return base.Open("{7651A702-06E5-11D1-8EBD-00A0C90F26EA}");
            }
            else
            {
                return base.Open(viewKind);
            }
        }
    }
}
