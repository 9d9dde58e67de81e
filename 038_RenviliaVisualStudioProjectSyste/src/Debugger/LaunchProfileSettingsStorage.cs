/*
 * Wraps a project settings storage and answers some property keys from the active launch profile
 * or its IIS Express bindings. Reads of the remaining keys, and every write and removal, go to the
 * wrapped storage. Change events raised by the wrapped storage are raised again from this object.
 * WebDebugProjectLauncher builds one from the current launch-settings snapshot when the debug
 * session should not use the project's own environment.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.ProjectSystem.IISSettings;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using System;
using System.Linq;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    class LaunchProfileSettingsStorage : IProjectSettingsStorage
    {
        readonly IProjectSettingsStorage _settings;
        readonly ILaunchSettings _launchSettings;

        /// <summary>
        /// Read on every access, so each lookup follows the snapshot's current active profile.
        /// </summary>
        ILaunchProfile ActiveProfile => _launchSettings.ActiveProfile;
        private IProjectSettingsStorage settings;
        private object currentSnapshot;

        public event EventHandler<ProjectPropertyChangedEventArgs> PropertyChanged;

        public LaunchProfileSettingsStorage(IProjectSettingsStorage settings, ILaunchSettings launchSettings)
        {
            _settings = settings;

            // forward events from the underlying storage
            _settings.PropertyChanged += _settings_PropertyChanged;

            _launchSettings = launchSettings;
        }

        /// <summary>
        /// Sets the lowercase fields and also the underscored fields used by GetProperty and
        /// event forwarding.
        /// </summary>
        public LaunchProfileSettingsStorage(IProjectSettingsStorage settings, object currentSnapshot)
        {
            this.settings = settings;
            this.currentSnapshot = currentSnapshot;

            _settings = settings;
            _settings.PropertyChanged += _settings_PropertyChanged;
            // The as cast leaves _launchSettings null when the snapshot is not an ILaunchSettings.
            _launchSettings = currentSnapshot as ILaunchSettings;
        }

        void _settings_PropertyChanged(object sender, ProjectPropertyChangedEventArgs e)
        {
            // Re-raises the wrapped storage's change with this object as the sender.
            GuardedOperations.RaiseEvent(this, PropertyChanged, e);
        }

        public T GetProperty<T>(PropertyKey<T> key)
        {
            if (key == (IPropertyKey)ProjectProperties.EnvironmentName)
            {
                var hostName = ActiveProfile.LaunchProfileToHostName();
                // An empty host means the profile's command name mapped to no known host.
                if (hostName.IsEmpty)
                    throw new InvalidOperationException("Current launch profile cannot use this commandName.");

                return (T)(object)hostName.HostId;
            }
            else if (key == (IPropertyKey)ProjectProperties.IISProjectUrl)
            {
                return (T)(object)_launchSettings.IISExpressBindings()?.ApplicationUrl;
            }
            else if (key == (IPropertyKey)ProjectProperties.IISExpressSslEnabled)
            {
                // SSL counts as enabled whenever SSLPort is not 0.
                return (T)(object)(_launchSettings.IISExpressBindings()?.SSLPort != 0);
            }
            else if (key == (IPropertyKey)ProjectProperties.IISExpressSecurePort)
            {
                return (T)(object)_launchSettings.IISExpressBindings()?.SSLPort;
            }
            else if (key == (IPropertyKey)ProjectProperties.PHPDevHostName)
            {
                return ActiveProfile.PHPDevHostName<T>();
            }
            else if (key == (IPropertyKey)ProjectProperties.PHPDevPort)
            {
                return ActiveProfile.PHPDevPort<T>();
            }
            else if (key == (IPropertyKey)ProjectProperties.PHPDevAutoPort)
            {
                return ActiveProfile.PHPDevAutoPort<T>();
            }
            else if (key == (IPropertyKey)ProjectProperties.PHPDevRouting)
            {
                return ActiveProfile.PHPDevRouting<T>();
            }
            else if (key == (IPropertyKey)ProjectProperties.CustomServerUrl)
            {
                return ActiveProfile.CustomServerUrl<T>();
            }
            else if (key == (IPropertyKey)ProjectProperties.CustomXdebugPort)
            {
                return ActiveProfile.CustomXdebugPort<T>();
            }
            else if (key == (IPropertyKey)ProjectProperties.EnvironmentVariables)
            {
                // Project-level variables come first and the profile's follow: ["A=1"] and ["B=2"]
                // give ["A=1", "B=2"]; a missing side contributes nothing.
                var vars = _settings.GetProperty(ProjectProperties.EnvironmentVariables) ?? Array.Empty<string>();
                var vars2 = ActiveProfile?.EnvironmentVariables() ?? Array.Empty<string>();

                return (T)(object)vars.Concat(vars2).ToArray();
            }
            else if (key == (IPropertyKey)ProjectProperties.StartupFile)
            {
                // A startupFile set in the profile overrides the project's value; an empty or
                // missing one falls back to it.
                var current = ActiveProfile.StartupFile();
                if (string.IsNullOrEmpty(current))
                    return (T)(object)_settings.GetProperty(ProjectProperties.StartupFile);
                else
                    return (T)(object)current;
            }
            // Every other key is read unchanged from the wrapped storage.
            return _settings.GetProperty(key);
        }

        public void RemoveProperty(IPropertyKey key)
        {
            _settings.RemoveProperty(key);
        }

        public void SetProperty<T>(PropertyKey<T> key, T value, bool user = false)
        {
            // Writes always go to the wrapped storage, so a later read of a profile-backed key can
            // still return the profile's value instead of the one just written.
            _settings.SetProperty(key, value, user);
        }
    }
}
