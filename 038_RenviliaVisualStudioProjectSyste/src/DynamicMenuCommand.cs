using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// A menu command that stands for up to <c>maxCount</c> entries with consecutive command IDs
    /// starting at its own. The entry's index (0 for the first) is passed to
    /// <see cref="QueryStatusCommand"/> and <see cref="ExecCommand"/>.
    /// </summary>
    internal abstract class DynamicMenuCommand : OleMenuCommand
    {
        private readonly int _maxCount;

        protected DynamicMenuCommand(CommandID id, int maxCount)
            : base(OnInvoke, null, OnBeforeQueryStatus, id)
        {
            _maxCount = maxCount;
        }

        /// <summary>
        /// Sets the entry's text and state; returns false when there is no entry at the index.
        /// </summary>
        public abstract bool QueryStatusCommand(int cmdIndex, EventArgs e);

        public abstract bool ExecCommand(int cmdIndex, EventArgs e);

        public override bool DynamicItemMatch(int cmdId)
        {
            if (cmdId >= CommandID.ID && cmdId < CommandID.ID + _maxCount)
            {
                MatchedCommandId = cmdId;
                return true;
            }

            MatchedCommandId = 0;
            return false;
        }

        private int CurrentIndex => MatchedCommandId == 0 ? 0 : MatchedCommandId - CommandID.ID;

        private static void OnBeforeQueryStatus(object sender, EventArgs e)
        {
            if (sender is DynamicMenuCommand command)
            {
                command.QueryStatusCommand(command.CurrentIndex, e);
            }
        }

        private static void OnInvoke(object sender, EventArgs e)
        {
            if (sender is DynamicMenuCommand command)
            {
                command.ExecCommand(command.CurrentIndex, e);
            }
        }
    }
}
