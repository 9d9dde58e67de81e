/*
 * A minimal IProjectFolder that only holds a settable project name, project directory and settings
 * store, plus a framework collection that starts out empty.
 */
using System.Collections.ObjectModel;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.Utils.EditorConfig;

namespace PHP.VisualStudio.Language.Nodes.Project.Helpers
{
    /// <summary>
    /// Dummy <see cref="IProjectFolder"/> to expose <see cref="ProjectName"/> and <see cref="ProjectDir"/>.
    /// </summary>
    public sealed class DummyProjectFolder : IProjectFolder
    {
        public ObservableCollection<IPhpFramework> Frameworks { get; } = new ObservableCollection<IPhpFramework>();

        /// <summary>
        /// Both arguments are optional and stay null when left out.
        /// </summary>
        public DummyProjectFolder(string projectName = null, string projectDir = null)
        {
            ProjectName = projectName;
            ProjectDir = projectDir;
        }

        public string ProjectName { get; set; }

        public string ProjectDir { get; set; }

        public IProjectSettingsStorage Settings { get; set; }
    }
}
