/*
 * Supplies Composer with a PHP executable and a php.ini path for a target folder. The constructor
 * builds a temporary project reference over the folder and asks the environment resolver service
 * for that project's CLI environment on the UI thread. It then stores the path of that
 * environment. GetConfigurationAsync later pairs the stored path with an ini file prepared for CLI
 * tasks.
 */
#region Using Directives

using System;
using System.Threading.Tasks;

using Microsoft.VisualStudio.Shell.Interop;

using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Environments.Config;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Renvilia.PHP.Composer;
using PHP.VisualStudio.Language.Nodes;

#endregion

namespace PHP.Project.Commands
{
    class ComposerLaunchProvider : IComposerLaunchConfigurationProvider
    {
        string _phpExe;
        string _targetPath;

        /// <summary>
        /// Throws InvalidOperationException when a project reference is created but no CLI
        /// environment path resolves for it. If the reference itself comes back null, construction
        /// still succeeds and leaves no executable path.
        /// </summary>
        public ComposerLaunchProvider(string targetPath)
        {
            _targetPath = targetPath;

			if (string.IsNullOrEmpty(this._phpExe))
			{
                // The reference is created with an empty string array and backed by
                // DummyProjecySettingsStorage, which returns default for every property and drops
                // every write.
                var project = ComponentModel.GetService<INodesFactoryService>().CreateReferenceFromFolder(_targetPath, "Pre-CreateProject", new DummyProjecySettingsStorage(), null, true, new string[0]);
                if (project != null)
                {
                    this._phpExe = GetProjectPhpExePath(project);
                    if (string.IsNullOrEmpty(this._phpExe))
                    {
                        throw new InvalidOperationException("php.exe could not be found.");
                    }
                }
			}
        }

        /// <summary>
        /// With no executable path, both properties come back null, because
        /// PreparePhpIniForComposer returns null for a null or empty path.
        /// </summary>
        public async Task<Renvilia.PHP.Composer.ComposerLaunchConfiguration> GetConfigurationAsync()
        {
            return new Renvilia.PHP.Composer.ComposerLaunchConfiguration
            {
                PathToPhpExecutable = this._phpExe,
                PathToPhpIni = PreparePhpIniForComposer(this._phpExe),
            };
        }

        static string PreparePhpIniForComposer(string phpExe)
        {
            if (string.IsNullOrEmpty(phpExe))
            {
                return null;
            }

            var phpconfig = new PhpPureConfiguration(phpExe);
            // Any exception thrown while reading the ini file path is swallowed, and preparation
            // of the ini still runs.
            try
            {
                var fn = phpconfig.PhpIniFilePath;
            }
            catch (Exception)
            {
            }

            return phpconfig.PreparePHPIniForCliTasks();
        }

		/// <summary>
		/// When the resolver service is not available, logs an entry through the feedback service
		/// and returns null.
		/// </summary>
		public static IPhpEnvironmentResolverService GetResolveEnvironmentService()
		{
			// resolve
			var svc = ComponentModel.GetService<IPhpEnvironmentResolverService>();
			if (svc == null)
			{
				IFeedbackService.LogEntry(true, "PHPProject", "IPhpEnvironmentResolverService failed.");
				return null;
			}
			return svc;
		}

		public static string GetProjectPhpExePath(Renvilia.PHP.Nodes.Project.IProject project)
		{
			var svc = GetResolveEnvironmentService();
			if (svc != null)
			{
                // Resolution runs inside the UI thread helper's Invoke, and its result is handed
                // back to the calling code.
                var env = ShellUtils.GetUIThread().Invoke(() =>
                {
                    return svc.ResolveCliEnvironment(project);
                });
                if (env != null)
				{
                    return env.Id.Path;
                }
            }

			return null;
		}
    }

    /// <summary>
    /// Project settings storage that keeps nothing: every read returns default(T), and every set or
    /// remove call does nothing.
    /// </summary>
    class DummyProjecySettingsStorage : Renvilia.PHP.Nodes.Project.IProjectSettingsStorage
    {
        public event EventHandler<Renvilia.PHP.Nodes.Project.ProjectPropertyChangedEventArgs> PropertyChanged;

        protected virtual void OnPropertyChanged(Renvilia.PHP.Nodes.Project.ProjectPropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        public T GetProperty<T>(Renvilia.PHP.Nodes.Project.PropertyKey<T> key)
        {
            return default(T);
        }

        public void RemoveProperty(Renvilia.PHP.Nodes.Project.IPropertyKey key)
        {
            
        }

        public void SetProperty<T>(Renvilia.PHP.Nodes.Project.PropertyKey<T> key, T value, bool user = false)
        {
            
        }
    }
}
