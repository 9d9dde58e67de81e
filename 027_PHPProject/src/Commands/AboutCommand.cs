/*
 * Menu command that opens the about box. Before the menu is drawn, the status handler sets the
 * item's caption from resources and marks it enabled, supported and visible. When the item is
 * invoked, the command gets the licensing service from the owning package and asks it to show the
 * dialog.
 */
using System;
using Renvilia.LicensePackage;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudioTools;

namespace PHP.Project.Commands
{
    /// <summary>
    /// AboutCommand command
    /// </summary>
    internal sealed class AboutCommand : Command
    {
        private readonly Microsoft.VisualStudio.Shell.Package _package;
        private readonly uint _commandId;

        public AboutCommand(Microsoft.VisualStudio.Shell.Package package, uint commandId)
        {
            // A null package throws here, at construction, so DoCommand can rely on having a
            // package to cast.
            _package = package ?? throw new ArgumentNullException(nameof(package));
            _commandId = commandId;
        }

        public override EventHandler BeforeQueryStatus => QueryStatusMethod;

        private void QueryStatusMethod(object sender, EventArgs args)
        {
            (sender as OleMenuCommand).Text = Resources.AboutMenuText;

            (sender as OleMenuCommand).Enabled = (sender as OleMenuCommand).Supported = (sender as OleMenuCommand).Visible = true;
        }

        public override void DoCommand(object sender, EventArgs args)
        {
            // The cast assumes the package passed in is a PHPToolsPackage; any other package type
            // makes this cast throw.
            var licensingService = ((PHPToolsPackage)_package).LicensingSingleton;
            // When the package holds no licensing service, the command does nothing and raises no
            // error.
            licensingService?.ShowAboutBox();
        }

        public override int CommandId => (int)_commandId;
    }
}
