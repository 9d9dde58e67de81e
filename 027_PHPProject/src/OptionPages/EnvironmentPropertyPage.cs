/*
 * A property page base that builds an EnvironmentPropertyControl, plus a CLI page derived from it
 * with its own COM Guid.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudioTools.Project;
using System;
using System.Runtime.InteropServices;

namespace PHP.Project.OptionPages
{
    /// <summary>
    /// Abstract, so each concrete page supplies its own name and Guid.
    /// </summary>
    internal abstract class EnvironmentPropertyPage : BasePropertyPage<EnvironmentPropertyControl>
    {
        /// <summary>
        /// Forwards the caller's name together with a factory that builds the control from this
        /// page.
        /// </summary>
        public EnvironmentPropertyPage(string name)
            : base(name, (self) => new EnvironmentPropertyControl(self))
        {
        }
    }

    /// <summary>
    /// For CLI projects.
    /// </summary>
    [Guid("4F60C6A0-F5A8-4442-8C95-3A0A30CFF4B2")]
    class CliPropertyPage : EnvironmentPropertyPage
    {
        /// <summary>
        /// Fixes the name to CLI.
        /// </summary>
        public CliPropertyPage() : base("CLI") { }
    }
}
