using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace PHP.Project.ImportWizard
{
    /// <summary>
    /// The settings of a project made from a folder: its name, its folder and its kind, and the writing
    /// of its project file.
    /// </summary>
    internal class ImportSettings : INotifyPropertyChanged
    {
        string _projectName = "PhpProject1";
        string _sourcePath;
        bool _isValid;

        IProjectCreatorService Creator { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        public ImportSettings(PHPToolsPackage package)
        {
            Creator = new ProjectCreatorService(package);
            _sourcePath = GetDefaultProjectsFolder(package);
            UpdateIsValid();
        }

        /// <summary>
        /// Name of the project and of its project file.
        /// </summary>
        public string ProjectName
        {
            get => _projectName;
            set { _projectName = value; OnPropertyChanged(nameof(ProjectName)); UpdateIsValid(); }
        }

        /// <summary>
        /// The folder whose files the project holds, where the project file is written.
        /// </summary>
        public string SourcePath
        {
            get => _sourcePath;
            set { _sourcePath = value; OnPropertyChanged(nameof(SourcePath)); UpdateIsValid(); }
        }

        /// <summary>
        /// Wildcards of the files left out of the project.
        /// </summary>
        public string[] ExcludeFilesWildcard { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The project is a Microsoft web application project.
        /// </summary>
        public bool IsMSWAP { get; set; }

        /// <summary>
        /// The project is of the newer project system.
        /// </summary>
        public bool IsCPS { get; set; }

        /// <summary>
        /// PHP version (major.minor) the project runs on, or <c>null</c> for the newest one.
        /// </summary>
        public string RuntimeVersion { get; set; }

        /// <summary>
        /// The name is a valid project name and the folder a valid path.
        /// </summary>
        public bool IsValid
        {
            get => _isValid;
            private set { if (_isValid != value) { _isValid = value; OnPropertyChanged(nameof(IsValid)); } }
        }

        public void SetInitialProjectName(string name) => ProjectName = name;

        public void SetInitialSourcePath(string path) => SourcePath = path;

        public void UpdateIsValid() => IsValid = Creator.IsValidProjectName(ProjectName) && Microsoft.VisualStudioTools.CommonUtils.IsValidPath(SourcePath);

        /// <summary>
        /// Writes the project file of the folder's files, with the given project properties, into the folder.
        /// </summary>
        /// <returns>Full path of the project file.</returns>
        public string CreateProject(IDictionary<string, object> settings = null)
        {
            var properties = new Dictionary<string, object>(settings ?? new Dictionary<string, object>());
            if (!string.IsNullOrEmpty(RuntimeVersion) && !properties.ContainsKey(Renvilia.PHP.Nodes.Project.ProjectProperties.RuntimeVersion.Key))
            {
                properties[Renvilia.PHP.Nodes.Project.ProjectProperties.RuntimeVersion.Key] = RuntimeVersion;
            }

            var template = IsCPS ? PhpProjectTemplateFile.CpsProject : IsMSWAP ? PhpProjectTemplateFile.MpfMsWebProject : PhpProjectTemplateFile.MpfProject;
            var document = Creator.CreateProjectFromFolder(template, SourcePath, ProjectName, properties, ExcludeFilesWildcard);

            var path = Path.Combine(SourcePath, ProjectName + PhpConstants.ProjFileExtension);
            document.Save(path);
            return path;
        }

        /// <summary>
        /// The IDE's projects location, else a folder under the user's documents.
        /// </summary>
        static string GetDefaultProjectsFolder(PHPToolsPackage package)
        {
            try
            {
                if (Renvilia.VisualStudio.Shell.Services.DTE?.Properties["Environment", "ProjectsAndSolution"]?.Item("ProjectsLocation")?.Value is string path)
                {
                    return path;
                }
            }
            catch (Exception)
            {
                // no IDE settings
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Visual Studio", "Projects");
        }

        void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
