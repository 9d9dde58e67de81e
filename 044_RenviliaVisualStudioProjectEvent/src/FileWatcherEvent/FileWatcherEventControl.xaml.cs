/*
 * Mask editor shared by the files-changed and file-saved events. It shows the binding's
 * FileMaskParameter value trimmed, or '*.*' when none is set, and writes each edit back trimmed.
 */
using System;
using System.Windows.Controls;
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio.ProjectEvents.FileWatcherEvent;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.VisualStudio.ProjectEvents.FileWatcherEvent
{
    /// <summary>
    /// Interaction logic for FileWatcherEventControl.xaml
    /// </summary>
    public partial class FileWatcherEventControl : UserControl
    {
        ProjectActionBinding Binding { get; }
        IProject Project { get; }

        public FileWatcherEventControl(IProject project, ProjectActionBinding binding)
        {
            Binding = binding ?? throw new ArgumentNullException(nameof(binding));
            Project = project ?? throw new ArgumentNullException(nameof(project));

            this.InitializeComponent();

            if (binding.TryGetParameter(FileWatcherEvent.FileMaskParameter, out var filter) && !string.IsNullOrEmpty(filter))
            {
                FilePattern.Text = filter.Trim();
            }
            else
            {
                // '*.*' is the display default; both events treat it like an empty mask, meaning
                // no filtering.
                FilePattern.Text = "*.*";
            }
        }

        private void FilePattern_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Each text change overwrites the parameter, so the binding holds the current trimmed
            // text.
            Binding.Parameters[FileWatcherEvent.FileMaskParameter] = FilePattern.Text.Trim();
        }

    }
}
