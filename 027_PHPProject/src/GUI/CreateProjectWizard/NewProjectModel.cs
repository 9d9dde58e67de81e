/*
 * Holds the wizard's choices for a new project as WPF dependency properties and keeps a read-only
 * IsValid flag current. Changes to the name, directory or exclude wildcards run
 * RecalculateIsValid, which moves to the UI thread and recomputes validity from the name and
 * directory checks. Every dependency property change is also forwarded through PropertyChanged so
 * pages can refresh their error markers. The constructor fills defaults from the creator service
 * and the IDE's projects location setting.
 */
using Renvilia.PHP.Nodes.Frameworks;
using System;
using System.IO;
using System.Windows;

namespace PHP.Project.GUI.CreateProjectWizard
{
    internal sealed class NewProjectModel : DependencyObject
    {
        #region Dependency properties

        /// <summary>
        /// Registered read-only, so only code holding this key can set IsValid; it defaults to
        /// false until the first validation runs.
        /// </summary>
        private static readonly DependencyPropertyKey IsValidPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(IsValid),
            typeof(bool),
            typeof(NewProjectModel),
            new PropertyMetadata(false));

        public static readonly DependencyProperty IsValidProperty = IsValidPropertyKey.DependencyProperty;

        /// <summary>
        /// The metadata carries only a change callback, so the name starts as null and every change
        /// triggers revalidation.
        /// </summary>
        public static readonly DependencyProperty ProjectNameProperty = DependencyProperty.Register(
            nameof(ProjectName),
            typeof(string),
            typeof(NewProjectModel),
            new PropertyMetadata(RecalculateIsValid));

        public static readonly DependencyProperty ProjectDirProperty = DependencyProperty.Register(
            nameof(ProjectDir),
            typeof(string),
            typeof(NewProjectModel),
            new PropertyMetadata(RecalculateIsValid));

        /// <summary>
        /// Framework and Platform have no change callback, so changing them never updates IsValid.
        /// </summary>
        public static readonly DependencyProperty FrameworkProperty = DependencyProperty.Register(
            nameof(Framework),
            typeof(IPhpFramework),
            typeof(NewProjectModel));

        public static readonly DependencyProperty PlatformProperty = DependencyProperty.Register(
            nameof(Platform),
            typeof(PlatformModel),
            typeof(NewProjectModel));

        /// <summary>
        /// Wildcard changes also trigger revalidation, although Validate reads only the name and
        /// directory.
        /// </summary>
        public static readonly DependencyProperty ExcludeFilesWildcardProperty = DependencyProperty.Register(
            nameof(ExcludeFilesWildcard),
            typeof(string[]),
            typeof(NewProjectModel),
            new PropertyMetadata(RecalculateIsValid));

        #endregion


        /// <summary>
        /// Suggests project name.
        /// </summary>
        static string DefaultProjectName => "PhpProject1";

        /// <summary>
        /// Raised on any changed of the property of this object.
        /// </summary>
        public event EventHandler<DependencyPropertyChangedEventArgs> PropertyChanged;

        /// <summary>
        /// Creates the new model.
        /// </summary>
        public NewProjectModel(IProjectCreatorService creator, bool isFromExistingCode, string projectDir = null, string projectName = null)
        {
            // The creator is assigned before any property is set because setting ProjectName runs
            // a validation that calls ProjectCreator.
            this.ProjectCreator = creator ?? throw new ArgumentNullException(nameof(creator));
            this.IsFromExistingCode = isFromExistingCode;

            // Setting the name fires the first validation. Example: with no arguments, the name
            // becomes PhpProject1 and the directory becomes the IDE projects location joined with
            // PhpProject1.
            this.ProjectName = projectName ?? DefaultProjectName;
            this.ProjectDir = projectDir ?? Path.Combine(GetDefaultProjectsFolder(), this.ProjectName);

            // The template file follows whether the creator reports a CPS project type: Cps if it
            // does, Legacy otherwise.
            this.ProjectTemplateFile = creator.HasCpsProjectType()
                ? PhpProjectTemplateFile.Cps
                : PhpProjectTemplateFile.Legacy;
        }

        #region Properties

        /// <summary>
        /// Name of the project.
        /// </summary>
        public string ProjectName
        {
            get => (string)GetValue(ProjectNameProperty);
            set => SetValue(ProjectNameProperty, value);
        }

        /// <summary>
        /// Full path of the project directory.
        /// </summary>
        public string ProjectDir
        {
            get => (string)GetValue(ProjectDirProperty);
            set => SetValue(ProjectDirProperty, value);
        }

        /// <summary>
        /// Wildcards what to exclude from the project.
        /// </summary>
        public string[] ExcludeFilesWildcard
        {
            // A null stored value is returned as an empty array, so callers can enumerate the
            // result without a null check.
            get => (string[])GetValue(ExcludeFilesWildcardProperty) ?? Array.Empty<string>();
            set => SetValue(ExcludeFilesWildcardProperty, value);
        }

        /// <summary>
        /// Platform information model.
        /// </summary>
        public PlatformModel Platform
        {
            get => (PlatformModel)GetValue(PlatformProperty);
            set => SetValue(PlatformProperty, value);
        }

        /// <summary>
        /// IPhpFramework instance or <c>null</c> reference.
        /// </summary>
        public IPhpFramework Framework
        {
            get => (IPhpFramework)GetValue(FrameworkProperty);
            set => SetValue(FrameworkProperty, value);
        }

        /// <summary>
        /// The PHP project has files or will be empty project.
        /// </summary>
        public bool IsFromExistingCode { get; }

        /// <summary>
        /// Creates new PHP project according to selected options.
        /// </summary>
        public IProjectCreatorService ProjectCreator { get; }

        /// <summary>
        /// PHP Project file type to create.
        /// </summary>
        public PhpProjectTemplateFile ProjectTemplateFile { get; set; }

        #endregion

        #region Validation

        /// <summary>
        /// Gets value indicating the properties are set correctly.
        /// 
        /// Cannot be set outside.
        /// </summary>
        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            private set => SetValue(IsValidPropertyKey, value);
        }

        private static string GetDefaultProjectsFolder()
        {
            // Reads the Projects location from the IDE options through DTE. If the category or the
            // item is missing, or its value is not a string, the method falls back to a folder
            // under the personal documents folder.
            var properties = Renvilia.VisualStudio.Shell.Services.DTE.Properties["Environment", "ProjectsAndSolution"];
            if (properties != null)
            {
                var pathprop = properties.Item("ProjectsLocation");
                if (pathprop != null)
                {
                    if (pathprop.Value is string path)
                    {
                        return path;
                    }
                }
            }
            
            // default, use "My Documents"
#pragma warning disable 618
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Visual Studio\\Projects");
        }

        /// <summary>
        /// Shared callback for the name, directory and wildcard properties. Off the UI thread it
        /// re-enters itself through a synchronous Dispatcher.Invoke, so Validate and the IsValid
        /// write happen on the object's dispatcher thread.
        /// </summary>
        static void RecalculateIsValid(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d.Dispatcher.CheckAccess())
            {
                if (d is NewProjectModel w)
                {
                    w.Validate();
                }
            }
            else
            {
                d.Dispatcher.Invoke(() => { RecalculateIsValid(d, e); });
            }
        }

        /// <summary>
        /// Runs for every dependency property change, including writes to IsValid itself, so
        /// subscribers also see validity changes.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            this.PropertyChanged?.Invoke(this, e);
        }

        public bool IsProjectNameValid => ValidateProjectName(ProjectName);

        /// <summary>
        /// For an existing-code project the directory must already exist; for an empty project any
        /// syntactically valid path passes.
        /// </summary>
        public bool IsProjectDirValid => ValidateProjectDir(ProjectDir) && (!IsFromExistingCode || Directory.Exists(ProjectDir));

        /// <summary>
        /// Stores and returns the result. Because &amp;&amp; short-circuits, the directory is not
        /// checked once the name has failed.
        /// </summary>
        bool Validate() => IsValid = IsProjectNameValid && IsProjectDirValid;

        bool ValidateProjectDir(string dir) => Microsoft.VisualStudioTools.CommonUtils.IsValidPath(dir);

        bool ValidateProjectName(string name) => this.ProjectCreator.IsValidProjectName(name);

        #endregion
    }
}
