/*
 * Presents a project's start and server options as a property page whose editable values live in
 * private fields. LoadSettings reads each value from the project through
 * PHPProjectPropertiesHelper, then has the hosted StartupOptionsPropertyPage control refresh from
 * the public properties. Those properties are what the control edits: each setter marks the page
 * dirty only when the value differs, and most string setters trim their input. Apply first runs
 * ValidateProperties, which throws on bad URLs, ports or a missing IIS Express. It then writes
 * start and debugging values to the user project file, the save-in-user-file flag to the project
 * file, and server values through the delegate from ServerSettingsSetter.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project;
using PHP.VisualStudio.Configuration;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Property page with the project start options.
    /// </summary>
    [Guid("0D22758A-45B4-4826-B6D6-04C9106DA211")]
    public class PHPStartOptionsPropertyPage : BasePropertyPage
    {
        /// <summary>
        /// The WinForms control returned by Control; it is built in the constructor with a
        /// reference back to this page so it can read and set the public properties below.
        /// </summary>
        readonly StartupOptionsPropertyPage _control;

        //  Properties
        StartActionEnum startAction;
        /// <summary>
        /// Backing fields are filled by LoadSettings and written by Apply; the control changes them
        /// only through the public properties, which is where IsDirty gets set.
        /// </summary>
        string specificPageValue;
        string startUrlValue;
        ServerEnum server;   // server (not saved to user file settings by default)
        bool saveServerSettingsInUserFile;
        int phpDevPort;
        string phpDevRouting;
        string phpDevHostName;
        string iisProjectUrl;
        /// <summary>
        /// Holds the IIS project URL as it was loaded and is not touched by the IisProjectURL
        /// setter, so ValidateProperties can hand EnsureIISBinding both the previous and the edited
        /// URL.
        /// </summary>
        string oldIisProjectUrl;
        string customServerUrl;
        PublishEventEnum publishEvent;
        string publishBeforeDebugProfile;
        /// <summary>
        /// These initial values (automatic port, PHP and script debugging on) only apply until
        /// LoadSettings overwrites them; while phpDevAutoPort is true, ValidateProperties skips the
        /// port range check.
        /// </summary>
        bool phpDevAutoPort = true;
        bool phpDebugging = true;
        bool jsDebugging = true;
        bool silverlightDebugging = false;

        public override string Name
        {
            get { return Resources.StartupOptions; }
        }

        public override Control Control
        {
            get { return _control; }
        }

        public PHPStartOptionsPropertyPage()
        {
            _control = new StartupOptionsPropertyPage(this);
        }

        /// <summary>
        /// Loads settings from Project File.
        /// </summary>
        public override void LoadSettings()
        {
            // Loading is raised for the whole read and cleared in finally, which also runs on the
            // early return when Project is null or if a helper throws.
            Loading = true;
            // Out flags from the port and IIS URL getters, OR-ed into IsDirty once loading
            // finishes.
            bool old_status1, old_status2;
            try
            {
                // With no project nothing is read and IsDirty is left as it was, because the
                // return skips the final OR.
                if (this.Project == null)
                {
                    return;
                }

                //  Load
                this.startAction = PHPProjectPropertiesHelper.GetStartActionProperty(Project);
                // Loaded strings are trimmed as the setters trim edits; TrimString keeps null as
                // null.
                this.startUrlValue = TrimString(PHPProjectPropertiesHelper.GetStartUrlProperty(Project));
                this.specificPageValue = TrimString(PHPProjectPropertiesHelper.GetSpecificPageProperty(Project));
                this.saveServerSettingsInUserFile = PHPProjectPropertiesHelper.SaveServerSettingsInUserFileProperty(Project);
                this.customServerUrl = TrimString(PHPProjectPropertiesHelper.GetCustomServerUrlProperty(Project));

                //  Server settings
                this.publishEvent = PHPProjectPropertiesHelper.GetPublishEventProperty(Project);
                this.publishBeforeDebugProfile = PHPProjectPropertiesHelper.GetPublishBeforeDebugProfileProperty(Project);

                this.server = PHPProjectPropertiesHelper.GetDebugServerProperty(Project);
                this.phpDevPort = PHPProjectPropertiesHelper.GetPHPDevPortProperty(Project, out old_status2);   // read first - computes name
                this.phpDevAutoPort = PHPProjectPropertiesHelper.GetPHPDevAutoPortProperty(Project);
                this.phpDevRouting = PHPProjectPropertiesHelper.GetPHPDevRoutingProperty(Project);
                this.phpDevHostName = PHPProjectPropertiesHelper.GetPHPDevHostNameProperty(Project);
                this.iisProjectUrl = oldIisProjectUrl = PHPProjectPropertiesHelper.GetIISProjectUrlProperty(Project, out old_status1);  // read last - computes name
                this.phpDebugging = PHPProjectPropertiesHelper.GetPHPDebuggingProperty(Project);
                this.jsDebugging = PHPProjectPropertiesHelper.GetJsDebuggingProperty(Project);
                this.silverlightDebugging = PHPProjectPropertiesHelper.GetSilverlightDebuggingProperty(Project);

                // The control is refreshed while Loading is still set, after every field has been
                // read.
                this._control.UpdateObjects();
            }
            finally
            {
                Loading = false;
            }

            // If either getter reports true, for example the IIS URL getter setting old_status1,
            // the page opens already dirty even though the user changed nothing.
            IsDirty |= old_status1 | old_status2;
        }
                
        /// <summary>
        /// Validation runs before any write, so a thrown ArgumentException or
        /// OperationCanceledException leaves both project files and IsDirty unchanged.
        /// </summary>
        public override void Apply()
        {
            //  Validates properties first
            ValidateProperties();

            //  Save properties to ProjectFile
            this.SetUserProperty(StartOptionsPropertyPageTag.StartAction.ToString(), startAction.ToString());
            // Start page, start URL and the debugging flags always go to the user project file,
            // whatever SaveServerSettingsInUserFile says.
            this.SetUserProperty(StartOptionsPropertyPageTag.SpecificPageValue.ToString(), specificPageValue);
            this.SetUserProperty(StartOptionsPropertyPageTag.StartUrlValue.ToString(), startUrlValue);

            //  Server settings
            Project.SetProjectProperty(StartOptionsPropertyPageTag.SaveServerSettingsInUserFile.ToString(), saveServerSettingsInUserFile.ToString());

            // Server values go through this delegate rather than straight to a file; the
            // SaveServerSettingsInUserFile flag is written to the project file just before the
            // delegate is obtained.
            Action<string, string> setter = PHPProjectPropertiesHelper.ServerSettingsSetter(Project);

            setter(StartOptionsPropertyPageTag.Server.ToString(), server.ToString());
            setter(StartOptionsPropertyPageTag.CustomServerUrl.ToString(), customServerUrl);

            setter(StartOptionsPropertyPageTag.PublishEvent.ToString(), publishEvent.ToString());
            setter(StartOptionsPropertyPageTag.PublishBeforeDebugProfile.ToString(), publishBeforeDebugProfile);

            //  IISExpress
            setter(StartOptionsPropertyPageTag.PHPDevAutoPort.ToString(), phpDevAutoPort.ToString());
            // The port is written as decimal text even when automatic port is on, so a manual
            // value survives switching back and forth.
            setter(StartOptionsPropertyPageTag.PHPDevPort.ToString(), phpDevPort.ToString());
            setter(StartOptionsPropertyPageTag.PHPDevRouting.ToString(), phpDevRouting);
            setter(StartOptionsPropertyPageTag.PHPDevHostName.ToString(), phpDevHostName);

            //  IIS
            setter(StartOptionsPropertyPageTag.IISProjectUrl.ToString(), iisProjectUrl);

            //  Debug
            this.SetUserProperty(StartOptionsPropertyPageTag.PHPDebugging.ToString(), phpDebugging.ToString());
            this.SetUserProperty(StartOptionsPropertyPageTag.JsDebugging.ToString(), jsDebugging.ToString());
            this.SetUserProperty(StartOptionsPropertyPageTag.SilverlightDebugging.ToString(), silverlightDebugging.ToString());

            // Reached only when every write returns normally; an exception from a setter call
            // leaves the page dirty.
            IsDirty = false;
        }

        /// <summary>
        /// Sets project.user's property.
        /// </summary>
        /// <param name="name">property name</param>
        /// <param name="value">property value</param>
        public void SetUserProperty(string name, string value)
        {
            // Thin wrapper over the project's user-file property store, used by Apply for the
            // per-user start and debugging values.
            this.Project.SetUserProjectProperty(name, value);
        }

        /// <summary>
        /// Gets project.user's property.
        /// </summary>
        /// <param name="name">property name</param>
        /// <returns>property value</returns>
        public string GetUserProperty(string name)
        {
            return this.Project.GetUserProjectProperty(name);
        }

        #region Properties

        // Properties that are serialized to PWA properties.
        // Their names must match with StartupOptionsPropertyPage.
        // Properties appear in Property grid in the UI.
        // Properties must be a good type. "bool" is shown as checkbox... string, int, enum, not strings,...

        /// <summary>
        /// Validates page properties before its applied.
        /// Throws exception in case of invalid state.
        /// </summary>
        private void ValidateProperties()
        {
            // Only the URL matching the chosen start action is checked, and an empty value passes;
            // e.g. "index.php" is accepted as a relative specific page.
            if (startAction == StartActionEnum.SpecificPage)
            {
                Uri uri;

                if (!String.IsNullOrEmpty(specificPageValue))
                {
                    if (!Uri.TryCreate(specificPageValue, UriKind.Relative, out uri))
                    {
                        throw new ArgumentException(string.Format(Resources.InvalidAddressUrl, specificPageValue));
                    }
                }
            }
            else if (startAction == StartActionEnum.StartUrl)
            {
                Uri uri;

                if (!String.IsNullOrEmpty(startUrlValue))
                {
                    // The start URL must be absolute, so "localhost/app" without a scheme throws
                    // here.
                    if (!Uri.TryCreate(startUrlValue, UriKind.Absolute, out uri))
                    {
                        throw new ArgumentException(string.Format(Resources.InvalidAddressUrl, startUrlValue));
                    }
                }
            }

            //  validate server settings
            if (server == ServerEnum.Custom)
            {
                // A custom server URL is optional; when given it must be absolute.
                if (!String.IsNullOrEmpty(customServerUrl))
                {
                    Uri uri;
                    if (!Uri.TryCreate(customServerUrl, UriKind.Absolute, out uri))
                    {
                        throw new ArgumentException(string.Format(Resources.InvalidAddressUrl, customServerUrl));
                    }
                }
            }
            else if (server == ServerEnum.IISExpress)
            {
                // IIS Express needs a project URL: blank, non-absolute or non-http values throw,
                // so an https URL is rejected too.
                var project_url = this.iisProjectUrl;
                if (string.IsNullOrWhiteSpace(project_url)) // project_url must not be null at this point
                    throw new ArgumentException(Resources.ProjectUrlNotSet);

                Uri project_uri;
                if (!Uri.TryCreate(project_url, UriKind.Absolute, out project_uri))
                    throw new ArgumentException(string.Format(Resources.InvalidAddressUrl, project_url));

                if (!"http".Equals(project_uri.Scheme, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException(string.Format(Resources.OnlyHTTPSchemeAllowed, project_url));

                // With both arguments null this lookup only checks that IIS Express is present,
                // before any binding is touched.
                var serverIIS = PhpConfiguration.FindIISExpress(null, null);

                if (serverIIS == null) throw new ArgumentException("IIS Express was not found.");

                // Passes the loaded URL, the edited URL, the project folder and the project file
                // name without extension; e.g. a project at C:\src\Site\Site.phpproj gives
                // "C:\src\Site" and "Site". A null result throws OperationCanceledException rather
                // than ArgumentException.
                var siteinfo = IISConfigurationHelper.EnsureIISBinding(
                    serverIIS,
                    oldIisProjectUrl,
                    project_url,
                    Path.GetDirectoryName(this.Project.Url),
                    Path.GetFileNameWithoutExtension(this.Project.Url),
                    false);
                if (siteinfo == null) throw new OperationCanceledException("IIS Express binding is not configured.");

                // Find the IISExpress site
                var iisExpress = PhpConfiguration.FindIISExpress(siteinfo.Name, null);
                // The second lookup uses the site name returned by the binding step, so it runs
                // only after the binding exists.
                if (iisExpress == null)
                    throw new ArgumentException("IIS Express was not found for site " + siteinfo.Name + ".");

                // When PHP is not set up for that site, a warning box is shown and validation ends
                // without an exception, so Apply goes on to save the values.
                if (!IISConfigurationHelper.EnsurePHPInstall(iisExpress, this.Project, false, true))
                {
                    VsShellUtilities.ShowMessageBox(
                        PWAPackage.Instance,
                        "PHP has not been installed on the server.",
                        PWAPackage.Instance.GetProductName(),
                        OLEMSGICON.OLEMSGICON_WARNING,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    return;
                }
            }
            else if (server == ServerEnum.PHPDev && !phpDevAutoPort)
            {
                // Checked only for a manual port: e.g. 70000 or -1 throws, while 0 passes.
                if (phpDevPort < 0 || phpDevPort > 65535)
                {
                    throw new ArgumentException("Invalid server port. Valid port values are 0 to 65535.");
                }
            }
        }

        /// <summary>
        /// Trims string before saving to project file.
        /// </summary>
        /// <param name="str">string to be trimmed</param>
        /// <returns>trimmed string</returns>
        string TrimString(string str)
        {
            // Null passes through, so an unset property stays unset rather than becoming an empty
            // string.
            if (str == null) return null;
            return str.Trim();
        }

        /// <summary>
        /// The setters in this region compare before assigning, so setting the current value again
        /// leaves IsDirty alone.
        /// </summary>
        [DisplayName("Start action")]
        [SRDescription("StartActionDescription")]
        public StartActionEnum StartAction
        {
            get { return startAction; }
            set
            {
                if (this.startAction != value)
                {
                    this.startAction = value;
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("Specific page - page")]
        public string SpecificPage
        {
            get { return specificPageValue; }
            set
            {
                // The raw value is compared before trimming, so setting " a" when the field holds
                // "a" still marks the page dirty while storing the same "a".
                if (this.specificPageValue != value)
                {
                    this.specificPageValue = TrimString(value);
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("Start URL - URL")]
        public string StartURL
        {
            get { return startUrlValue; }
            set
            {
                if (this.startUrlValue != value)
                {
                    this.startUrlValue = TrimString(value);
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("Server Settings in User file")]
        public bool SaveServerSettingsInUserFile
        {
            get
            {
                return this.saveServerSettingsInUserFile;
            }
            set
            {
                if (this.saveServerSettingsInUserFile != value)
                {
                    this.saveServerSettingsInUserFile = value;
                    this.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Selects which branch ValidateProperties checks: the custom URL, the IIS Express binding,
        /// or the PHPDev port.
        /// </summary>
        [DisplayName("Server")]
        public ServerEnum Server
        {
            get
            {
                return server;
            }
            set
            {
                if (this.server != value)
                {
                    this.server = value;
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("Custom server - URL")]
        public string CustomServerURL
        {
            get { return customServerUrl; }
            set
            {
                if (this.customServerUrl != value)
                {
                    this.customServerUrl = TrimString(value);
                    this.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Saved through the server-settings delegate as the enum name, e.g. "BeforeRun".
        /// </summary>
        [DisplayName("Custom server - publish before debug")]
        public PublishEventEnum PublishEvent
        {
            get { return this.publishEvent; }
            set
            {
                if (this.publishEvent != value)
                {
                    this.publishEvent = value;
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("Custom server - publish before debug - profile name")]
        public string PublishBeforeDebugProfile
        {
            get { return this.publishBeforeDebugProfile; }
            set
            {
                if (this.publishBeforeDebugProfile != value)
                {
                    this.publishBeforeDebugProfile = value;
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("PHPDev - Automatic Port")]
        public bool PHPDevAutomaticPort
        {
            get
            {
                return this.phpDevAutoPort;
            }
            set
            {
                if (this.phpDevAutoPort != value)
                {
                    this.phpDevAutoPort = value;
                    this.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// This setter does no range check; out-of-range ports are rejected only in
        /// ValidateProperties, and only when automatic port is off.
        /// </summary>
        [DisplayName("PHPDev - port")]
        public int PHPDevPort
        {
            get
            {
                return phpDevPort;
            }
            set
            {
                if (this.phpDevPort != value)
                {
                    this.phpDevPort = value;
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("PHPDev - routing script")]
        public string PHPDevRouting
        {
            get { return phpDevRouting; }
            set
            {
                if (this.phpDevRouting != value)
                {
                    // Blank input is stored as null, so setting "   " over a null field stores
                    // null yet still marks the page dirty.
                    this.phpDevRouting = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("PHPDev - Host Name")]
        public string PHPDevHostName
        {
            get { return phpDevHostName; }
            set
            {
                if (this.phpDevHostName != value)
                {
                    this.phpDevHostName = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("IIS - Project URL")]
        public string IisProjectURL
        {
            get { return this.iisProjectUrl; }
            set
            {
                var s = TrimString(value);
                if (this.iisProjectUrl != s)
                {
                    this.iisProjectUrl = s;
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("PHP Debugging")]
        public bool PHPDebugging
        {
            get
            {
                return this.phpDebugging;
            }
            set
            {
                if (this.phpDebugging != value)
                {
                    this.phpDebugging = value;
                    this.IsDirty = true;
                }
            }
        }

        [DisplayName("Java Script Debugging")]
        public bool JsDebugging
        {
            get
            {
                return this.jsDebugging;
            }
            set
            {
                if (this.jsDebugging != value)
                {
                    this.jsDebugging = value;
                    this.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Saved to the user file as bool.ToString() text, "True" or "False", as the other
        /// debugging flags are.
        /// </summary>
        [DisplayName("Silverlight Debugging")]
        public bool SilverlightDebugging
        {
            get
            {
                return this.silverlightDebugging;
            }
            set
            {
                if (this.silverlightDebugging != value)
                {
                    this.silverlightDebugging = value;
                    this.IsDirty = true;
                }
            }
        }

        #endregion
    }
}
