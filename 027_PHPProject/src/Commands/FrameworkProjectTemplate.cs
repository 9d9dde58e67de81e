/*
 * Turns the PHP frameworks offered by installed providers into templates for the new-project
 * dialog, and supplies a settings store that keeps nothing. DefaultProjectTemplatesUIProvider
 * collects frameworks from every IPhpFrameworkProvider extension and keeps those that can create a
 * new project. It wraps each one in a FrameworkProjectTemplate, whose display values and
 * compatibility check are read from the wrapped framework.
 */
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.Project.Commands
{
    /// <summary>
    /// Every read-only member forwards to the wrapped framework, apart from Order, which is fixed
    /// at 0. PreviewImage and Language are the only settable members, and nothing here assigns
    /// them.
    /// </summary>
    internal class FrameworkProjectTemplate : IProjectTemplateUI
    {
        private readonly IPhpFramework _framework;
        public FrameworkProjectTemplate(IPhpFramework framework)
        {
            this._framework = framework;
        }

        public IPhpFramework Framework => _framework;

        public string Name => _framework.Name;

        public string Description => _framework.Description;

        public string LearnMoreLink => _framework.Url;

        public string PreviewImage { get; set; }

        /// <summary>
        /// Uses `as`, so the icon is null rather than an exception when the framework's IconImage
        /// is not a string.
        /// </summary>
        public string Icon => _framework.IconImage as string;

        public int Order => 0;

        public string Language { get; set; }

        /// <summary>
        /// Puts each requirement's string form on its own line, for example two requirements give
        /// "A\nB"; no requirements give an empty string.
        /// </summary>
        public string Requirements => string.Join("\n", _framework.Requirements.AsEnumerable());

        /// <summary>
        /// Stops at the first requirement whose Validate fails against the platform's runtime
        /// version and executable, and discards the reason it reports. A framework with no
        /// requirements is compatible with every platform.
        /// </summary>
        public bool IsCompatibleWith(IPlatformInfo platform)
        {
            foreach (var requirement in _framework.Requirements)
            {
                if (!requirement.Validate(platform.RuntimeVersion, platform.Executable, out var _))
                {
                    return false;
                }
            }

            return true;
        }
    }

    internal class DefaultProjectTemplatesUIProvider : IProjectTemplatesUIProvider
    {
        public IEnumerable<IProjectTemplateUI> GetInstallableProjectTemplates()
        {
            // The query is lazy, so the providers are asked for their frameworks again each time
            // the result is enumerated.
            return Services.ComponentModel.GetExtensions<IPhpFrameworkProvider>()
                .SelectMany(p => p.GetFrameworks())
                .Where(p => p.CanCreateNewProject)
                .Select(p => new FrameworkProjectTemplate(p));
        }
    }

    /// <summary>
    /// Reads return default(T), such as null for strings or 0 for ints, and writes and removals are
    /// discarded. PropertyChanged fires only when a subclass calls OnPropertyChanged.
    /// </summary>
    internal class DummyProjectSettingsStorage : IProjectSettingsStorage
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
