using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PHP.Project
{
    /// <summary>
    /// PHP project settings (interface for cross assembly calling):
    /// </summary>
    [Guid("BF3F12CA-64BE-49B0-AA69-22B91DEE2B46")]
    public interface IPhpOptionsService
    {
        /// <summary>
        /// Port the XDebug listener is configured to use.
        /// </summary>
        int GetXDebugPort();

        /// <summary>
        /// Reports which file groups are included in analysis, through three separate flags.
        /// </summary>
        void GetAnalysisTargets(out bool opened, out bool userfiles, out bool vendorfiles);

        /// <summary>
        /// Local property. Gets the "Global PhpExecutable" value.
        /// The backup choice if a project doesn't specify a PHP executable.
        /// </summary>
        string GlobalPhpExecutable { get; }

        /// <summary>
        /// Local property.
        /// Gets the array of paths to PHP executables found in current PATH.
        /// Do not use <see cref="Environment"/> to get current PATH as it might be
        /// from now deprecated internal flow for running local interpreter.
        /// </summary>
        string[] GlobalPhpExecutables { get; }
    }
}
