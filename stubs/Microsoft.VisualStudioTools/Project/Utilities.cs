// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: asking source control whether a file may be edited, written from the PHP project package's calls.
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudioTools.Project
{
    public static class Utilities
    {
        /// <summary>
        /// Asks the IDE (source control) whether <paramref name="fileName"/> may be edited,
        /// checking it out where needed; <paramref name="showUI"/> false asks without any dialog.
        /// True when the file may be edited, or when there is no one to ask.
        /// </summary>
        public static bool QueryEditFile(IServiceProvider site, string fileName, bool showUI)
        {
            var queryEdit = site?.GetService(typeof(SVsQueryEditQuerySave)) as IVsQueryEditQuerySave2;
            if (queryEdit == null)
            {
                return true;
            }
            var flags = showUI ? 0u : (uint)tagVSQueryEditFlags.QEF_SilentMode;
            if (ErrorHandler.Failed(queryEdit.QueryEditFiles(flags, 1, new[] { fileName }, null, null, out uint result, out _)))
            {
                return false;
            }
            return result == (uint)tagVSQueryEditResult.QER_EditOK;
        }
    }
}
