/*
 * Editor control for a CmdAction binding. The constructor shows the binding's "cmd" script,
 * showing a blank or missing script as empty, and every edit is written back to the same
 * parameter.
 */
using System;
using System.Windows.Controls;
using Renvilia.PHP.ProjectEvents;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.VisualStudio.ProjectEvents.CmdAction
{
    /// <summary>
    /// Interaction logic for CmdActionControl.xaml
    /// </summary>
    public partial class CmdActionControl : UserControl
    {
        ProjectActionBinding Binding { get; }
        IProject Project { get; }

        public CmdActionControl(IProject project, ProjectActionBinding binding)
        {
            // Both arguments are required; a null one throws ArgumentNullException.
            Binding = binding ?? throw new ArgumentNullException(nameof(binding));
            Project = project ?? throw new ArgumentNullException(nameof(project));

            this.InitializeComponent();

            if (binding.TryGetParameter(CmdAction.CmdParameterName, out var cmdtext) && !string.IsNullOrWhiteSpace(cmdtext))
            {
                CmdText.Text = cmdtext;
            }
            else
            {
                CmdText.Text = string.Empty;
            }
        }

        private void CmdText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Only trailing whitespace is trimmed, so leading indentation and inner blank lines of
            // the script are kept.
            Binding.Parameters[CmdAction.CmdParameterName] = CmdText.Text.TrimEnd();
        }
    }
}
