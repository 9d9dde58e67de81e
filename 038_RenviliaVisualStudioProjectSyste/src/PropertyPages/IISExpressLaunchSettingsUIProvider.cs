/*
 * Supplies the launch-profile editor UI for profiles whose command name is IISExpress, in projects
 * matching the capability expression. The control and its view model are built lazily on the first
 * CustomUI read and kept for the provider's lifetime. Profile selections are then pushed into that
 * view model, which performs all binding edits.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Renvilia.VisualStudio.ProjectSystem.Helpers;
using Renvilia.VisualStudio.ProjectSystem.IISSettings;

namespace Renvilia.VisualStudio.ProjectSystem.PropertyPages
{
    [Export(typeof(ILaunchSettingsUIProvider))]
    [AppliesTo("LaunchProfiles & PHPWebApp & !Managed")]
    [Order(1000)]
    internal class IISExpressLaunchSettingsUIProvider : ILaunchSettingsUIProvider
    {
        private readonly ISocketUtilities _socketUtilities;
        private readonly ISSLPortProvider _sslPortProvider;
        private readonly IUnconfiguredProjectCommonServices _unconfiguredProjectServices;
        private IISSettingsControl _settingsControl;
        private IISSettingsControlViewModel _settingControlViewModel;

        public string CommandName => "IISExpress";

        public string FriendlyName => Resources.IISExpressLaunchName;

        public UserControl CustomUI
        {
            get
            {
                // Built once, and later reads return the same control, so the view model and its
                // state persist when switching between profiles.
                if (_settingsControl == null)
                {
                    _settingsControl = new IISSettingsControl();
                    _settingControlViewModel = new IISSettingsControlViewModel(_socketUtilities, _sslPortProvider, _unconfiguredProjectServices);
                    _settingsControl.DataContext = _settingControlViewModel;
                }

                return _settingsControl;
            }
        }

        [ImportingConstructor]
        public IISExpressLaunchSettingsUIProvider(IUnconfiguredProjectCommonServices unconfiguredProjectServices, ISocketUtilities socketUtilities, ISSLPortProvider sslPortProvider)
        {
            _unconfiguredProjectServices = unconfiguredProjectServices;
            _socketUtilities = socketUtilities;
            _sslPortProvider = sslPortProvider;
        }

        public bool ShouldEnableProperty(string propertyName)
        {
            // The comparison is case-insensitive: Executable and the remote-debug property are
            // disabled for this profile type, and every other property is enabled.
            return !string.Equals(propertyName, "Executable", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(propertyName, BaseControlViewModel.RemoteDebugPropertyName, StringComparison.OrdinalIgnoreCase);
        }

        public void ProfileSelected(IWritableLaunchSettings curSettings)
        {
            // A profile selected before CustomUI has ever been read is not passed on, because no
            // view model exists yet.
            if (_settingControlViewModel != null)
            {
                _settingControlViewModel.CurrentSettings = curSettings;
            }
        }
    }
}
