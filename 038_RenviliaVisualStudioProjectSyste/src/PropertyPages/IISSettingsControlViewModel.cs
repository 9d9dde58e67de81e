/*
 * Binds the IIS and IIS Express settings of the selected launch profile to the settings control.
 * Assigning CurrentSettings fills in default bindings, refreshes every bound property and
 * validates the application URL. After that, the property setters edit the profile's ServerBinding
 * directly. Enabling SSL asks the port provider for a port and remembers the last one, so toggling
 * does not allocate ports repeatedly. The SSL URL that is displayed is cached for the copy
 * command, and validation errors flow through the base class's error store.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Renvilia.VisualStudio.ProjectSystem.Helpers;
using Renvilia.VisualStudio.ProjectSystem.IISSettings;
using Renvilia.VisualStudio.ProjectSystem.Wrappers;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.Shell;
using static Renvilia.VisualStudio.ProjectSystem.IISSettings.IWritableLaunchSettingsExtensions;

namespace Renvilia.VisualStudio.ProjectSystem.PropertyPages
{
    internal class IISSettingsControlViewModel : BaseControlViewModel
    {
        private const string ApplicationUrlPropertyName = "ApplicationUrl";
        private const string SupportSSLPropertyName = "SupportsSSL";
        private const string SSLEnabledPropertyName = "SSLEnabled";
        private const string SSLUrlPropertyName = "SSLUrl";

        private readonly ISocketUtilities _socketUtilities;
        private readonly ISSLPortProvider _sslPortProvider;
        private readonly IUnconfiguredProjectCommonServices _unconfiguredProjectServices;

        /// <summary>
        /// Memo of the last SSL port obtained or turned off. Zero means none, and it is reset
        /// whenever a new profile is assigned.
        /// </summary>
        private int _lastRetrievedSSLPort = 0;
        /// <summary>
        /// The last non-empty SSL URL computed by SSLUrl, which is what the copy command places on
        /// the clipboard.
        /// </summary>
        private string _lastDisplayableSSLUrl = null;

        /// <summary>
        /// True while CurrentSettings is being applied, so SSLEnabled writes coming from bindings
        /// during the refresh do not change the port.
        /// </summary>
        public bool Loading { get; private set; }

        private IWritableLaunchSettings _currentSettings;

        public IWritableLaunchSettings CurrentSettings
        {
            get { return _currentSettings; }
            set
            {
                _currentSettings = value;
                // Set before anything else so the notifications below cannot trigger port changes.
                // The finally block restores it even if the Ensure calls throw.
                Loading = true;
                try
                {
                    ClearErrors();
                    _lastRetrievedSSLPort = 0;
                    bool needsNotification = false;
                    if (IsIISProfile)
                    {
                        // IIS profiles get defaults from the project name and IIS Express profiles
                        // from the socket utilities. Either call returns true when it filled in
                        // defaults.
                        needsNotification = _currentSettings.EnsureIISSettings(_unconfiguredProjectServices.Project.GetProjectName());
                    }
                    else 
                    {
                        needsNotification = _currentSettings.EnsureIISExpressSettings(_socketUtilities);
                    }
                    NotifyPropertyChanged(ApplicationUrlPropertyName);
                    NotifyPropertyChanged(SupportSSLPropertyName);
                    NotifyPropertyChanged(SSLEnabledPropertyName);
                    NotifyPropertyChanged(SSLUrlPropertyName);
                    ValidateApplicationUrl();
                    if (needsNotification)
                    {
                        // If we've set some default values, we have to notify of ApplicationUrl change after a while. Otherwise the notification is ignored.
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => 
                        {
                            NotifyPropertyChanged(ApplicationUrlPropertyName);
                        }, DispatcherPriority.ApplicationIdle);
                    }
                }
                finally
                {
                    Loading = false;
                }
            }
        }

        /// <summary>
        /// Null settings or a null active profile give false, which routes everything to the IIS
        /// Express bindings.
        /// </summary>
        public bool IsIISProfile => string.Equals(CurrentSettings?.ActiveProfile?.CommandName, "IIS", StringComparison.OrdinalIgnoreCase);

        public bool SupportsSSL => !IsIISProfile;

        public bool Use64BitEnabled => !IsIISProfile;

        public string ApplicationUrl
        {
            get { return GetServerBinding()?.ApplicationUrl; }
            set
            {
                // Ignores writes when there are no settings or the value is unchanged by ordinal
                // comparison, which avoids revalidation and a redundant notification.
                if (CurrentSettings != null && !string.Equals(ApplicationUrl, value, StringComparison.Ordinal))
                {
                    GetServerBinding().ApplicationUrl = value;
                    ValidateApplicationUrl();
                    NotifyPropertyChanged(ApplicationUrlPropertyName);
                }
            }
        }

        public bool SSLEnabled
        {
            get
            {
                // Reads only the IIS Express binding; a missing binding and port 0 both mean
                // disabled.
                return (CurrentSettings?.IISExpressBindings()?.SSLPort ?? 0) != 0;
            }
            set
            {
                // The port changes only when the value differs and no load is in progress. The two
                // notifications at the end always fire, so the view re-reads the real state.
                if (value != SSLEnabled)
                {
                    if (!Loading)
                    {
                        ServerBinding settings = CurrentSettings?.IISExpressBindings();
                        if (settings != null)
                        {
                            if (value)
                            {
                                // We re-use the last port value, if possible so that rapid on/off clicks don't keep re-allocating new ports
                                // However, we lose this memo across settings/projects or when the app restarts. That is okay as we don't
                                // otherwise save settings when they are set to off, and don't want to prematurely save settings
                                if (_lastRetrievedSSLPort != 0)
                                {
                                    settings.SSLPort = _lastRetrievedSSLPort;
                                }
                                else
                                {
                                    if (!ValidateApplicationUrl())
                                    {
                                        // Without a valid URL no port is requested, and the first
                                        // recorded URL error becomes the exception message.
                                        throw new Exception(GetErrorsForProperty(ApplicationUrlPropertyName)[0]);
                                    }

                                    // Blocks the caller until the provider returns a port for the
                                    // current URL, which is then stored both in the memo and on
                                    // the binding.
                                    _unconfiguredProjectServices.ThreadingService.ExecuteSynchronously(async () =>
                                    {
                                        _lastRetrievedSSLPort = await _sslPortProvider.GetAvailableSSLPortAsync(ApplicationUrl);
                                    });
                                    settings.SSLPort = _lastRetrievedSSLPort;
                                }
                            }
                            else
                            {
                                // Turning SSL off keeps the port. With SSLPort 44300, turning it
                                // off sets the memo to 44300 and the binding to 0, and turning it
                                // on again restores 44300 without calling the provider.
                                _lastRetrievedSSLPort = settings.SSLPort;
                                settings.SSLPort = 0;
                            }
                        }
                    }
                }
                NotifyPropertyChanged(SSLEnabledPropertyName);
                NotifyPropertyChanged(SSLUrlPropertyName);
            }
        }
        public string SSLUrl
        {
            get
            {
                int sslPort = CurrentSettings?.IISExpressBindings()?.SSLPort ?? 0;
                if (sslPort != 0)
                {
                    try
                    {
                        // Reading this property also validates the URL, which updates the URL
                        // errors as a side effect.
                        if (ValidateApplicationUrl())
                        {
                            _lastDisplayableSSLUrl = UriUtilities.MakeSecureUrl(ApplicationUrl, sslPort);
                            return _lastDisplayableSSLUrl;
                        }
                    }
                    catch
                    { }
                }
                // No port, an invalid URL, or any exception while building the URL yields an empty
                // string and leaves the cached copy value unchanged.
                return string.Empty;
            }
        }

        public IISSettingsControlViewModel(ISocketUtilities socketUtils, ISSLPortProvider sslPortProvider, IUnconfiguredProjectCommonServices unconfiguredProjectServices)
        {
            _socketUtilities = socketUtils;
            _sslPortProvider = sslPortProvider;
            _unconfiguredProjectServices = unconfiguredProjectServices;
        }

        private ICommand _copySSLUrlCommand;
        public ICommand CopySSLUrlCommand
        {
            get
            {
                // Created once per view model. The command copies whichever SSL URL was last
                // displayed and does nothing if there is none.
                return LazyInitializer.EnsureInitialized(ref _copySSLUrlCommand, () =>
                {
                    return new DelegateCommand((p) =>
                    {
                        if (!string.IsNullOrEmpty(_lastDisplayableSSLUrl))
                        {
                            SafeClipboard.SetText(_lastDisplayableSSLUrl);
                        }
                    });
                });
            }
        }

        public string CopyHyperlinkText => Resources.CopyHyperlinkText;

        public string ApplicationUrlWatermark => Resources.ApplicationUrlWatermark;

        public ServerBinding GetServerBinding()
        {
            // The profile type chooses which binding set every URL read and edit goes through.
            if (IsIISProfile)
            {
                return CurrentSettings?.IISBindings();
            }
            else
            {
                return CurrentSettings?.IISExpressBindings();
            }
        }

        public bool ValidateApplicationUrl()
        {
            if (string.IsNullOrEmpty(ApplicationUrl))
            {
                AddError(ApplicationUrlPropertyName, IsIISProfile ? Resources.IISMissingAppUrl : Resources.IISExpressMissingAppUrl);
                return false;
            }
            try
            {
                var uri = new Uri(ApplicationUrl, UriKind.Absolute);
                if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                {
                    AddError(ApplicationUrlPropertyName, Resources.AppUrlsCantContainQueryStringOrFragment);
                    return false;
                }
            }
            catch (UriFormatException ex)
            {
                AddError(ApplicationUrlPropertyName, string.Format(Resources.InvalidAppUrl, ex.Message));
                return false;
            }
            RemoveErrors(ApplicationUrlPropertyName);
            return true;
        }

        internal class NameValue<T>
        {
            public string Name { get; set; }
            public T Value { get; set; }
        }
    }
}
