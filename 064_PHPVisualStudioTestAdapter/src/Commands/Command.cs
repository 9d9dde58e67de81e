/*
 * Turns a subclass into a Visual Studio menu command. The subclass supplies a numeric ID, and
 * CreateCommand builds an OleMenuCommand keyed by MenuGroup and that ID. Both invoke and
 * status-query events are sent to overridable hooks that do nothing by default.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.TestAdapter;

namespace PHP.VisualStudio.TestAdapter.Commands
{
    abstract class Command
    {
        public abstract int CommandID { get; }

        public OleMenuCommand CreateCommand()
        {
            // MenuGroup and CommandID are read only here, so any overrides must already return
            // their final values when this is called.
            OleMenuCommand result = new OleMenuCommand(OnInvoke, new CommandID(MenuGroup, CommandID));
            result.BeforeQueryStatus += OnQueryStatus;
            return result;
        }

        public virtual Guid MenuGroup
        {
            get { return new Guid("F224225A-8E65-43EF-83EB-CB8F0D6A9B2F"); }
        }

        private void OnInvoke(object sender, EventArgs e)
        {
            // The cast expects the sender to be the OleMenuCommand built in CreateCommand.
            DoCommand((OleMenuCommand)sender);
        }

        protected virtual void DoCommand(OleMenuCommand olemenu)
        {
        }

        private void OnQueryStatus(object sender, EventArgs e)
        {
            QueryStatus((OleMenuCommand)sender);
        }

        protected virtual void QueryStatus(OleMenuCommand olemenu)
        {
        }
    }
}
