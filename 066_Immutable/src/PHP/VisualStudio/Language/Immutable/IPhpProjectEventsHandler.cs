using System;
using System.Runtime.InteropServices;

namespace PHP.VisualStudio.Language.Immutable
{
    /// <summary>
    /// The fixed Guid gives this interface a stable COM identity, so COM callers can find it by
    /// that identifier.
    /// </summary>
    [Guid("357BAB70-F2D1-4DAA-8781-F0EA91085F11")]
    public interface IPhpProjectEventsHandler
    {
        // Project events.

        void OnBeforeFileRenameFromSolutionExplorer(object project, string fname);
        /// <summary>
        /// Unlike the before-rename callback, which gets one name, this one receives both the old
        /// and new names.
        /// </summary>
        void OnAfterFileRenameFromSolutionExplorer(object project, string oldname, string newname);
    }
}
