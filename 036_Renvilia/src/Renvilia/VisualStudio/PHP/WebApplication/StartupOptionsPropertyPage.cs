/*
 * Two-way binding between the project's start options object and the page's controls.
 * UpdateObjects copies each stored value into its control. Setting a control raises its change
 * handler, and each handler writes the control's state back to the properties object and turns
 * dependent controls on or off. The server radio handler also calls CheckServersAvailability,
 * which turns off servers that cannot be found. That same check runs again whenever the PHP
 * interpreter list changes. The publish-profile combo holds PublishProfileItem objects, and
 * selecting one calls its own OnSelected, which either saves a profile name or opens the publish
 * dialog and reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Permissions;
using System.Windows.Forms;
using static Renvilia.VisualStudio.Shell.Services;
using PHP.Project;
using PHP.VisualStudio.Configuration;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    internal partial class StartupOptionsPropertyPage : UserControl
    {
        /// <summary>
        /// Used both to launch the install page and as the manual fallback inside the error text
        /// when launching fails.
        /// </summary>
        private const string IISExpressInstallUrl = "http://www.microsoft.com/web/gallery/install.aspx?appid=IISExpress";

        /// <summary>
        /// The one settings object that UpdateObjects reads from and that every change handler
        /// writes to.
        /// </summary>
        private readonly PHPStartOptionsPropertyPage properties;

        public StartupOptionsPropertyPage(PHPStartOptionsPropertyPage properties)
        {
            // Assigned before InitializeComponent, because that call attaches the change handlers
            // and all of them write through this field.
            this.properties = properties;

            InitializeComponent();
            InitializeFont();
            // The subscription added here is removed in the Disposed handler, so the interpreter
            // service does not keep calling a dead page.
            HookOptionsPage(remove: false);

            this.Disposed += this.StartupOptionsPropertyPage_Disposed;
        }

        private void StartupOptionsPropertyPage_Disposed(object sender, EventArgs e)
        {
            HookOptionsPage(remove: true);
        }

        void HookOptionsPage(bool remove)
        {
            var package = PWAPackage.Instance;
            if (package == null)
                return;

            var phpinterpreters = package.GetPhpInterpretersService();
            if (phpinterpreters != null)
            {
                // A fresh delegate still removes the earlier one, because delegate equality
                // compares target and method, not instance.
                var update = new Action(interpreters_InterpretersChanged);

                if (remove)
                    phpinterpreters.InterpretersChanged -= update;
                else
                    phpinterpreters.InterpretersChanged += update;
            }
        }

        private void interpreters_InterpretersChanged()
        {
            try
            {
                // The event may arrive on another thread. The method re-enters itself on the UI
                // thread before touching controls. Any exception, for example from Invoke after
                // the handle is gone, is swallowed.
                if (InvokeRequired)
                {
                    this.Invoke(new Action(interpreters_InterpretersChanged));
                }
                else
                {
                    CheckServersAvailability();
                }
            }
            catch
            {
            }
        }

        private void licensing_LicenseChanged()
        {
            try
            {
                if (InvokeRequired)
                {
                    this.Invoke(new Action(licensing_LicenseChanged));
                }
                else
                {
                    UpdateObjects();
                }
            }
            catch
            {
            }
        }

        void InitializeFont()
        {
            Font font;

            try
            {
                // If the font cannot be created, the method returns and the designer fonts stay.
                font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            }
            catch
            {
                return;
            }

            this.SuspendLayout();

            // Only the top-level controls are set. Child controls that have no font of their own
            // pick this one up through WinForms' ambient Font.
            foreach (Control/*!*/control in this.Controls)
            {
                control.Font = font;
            }

            this.ResumeLayout();
        }

        /// <summary>
        /// The function assures that page has actual values.
        /// </summary>
        internal void UpdateObjects()
        {
            // Each assignment below raises the control's change handler, but only when the value
            // actually differs. That handler writes the same value back to properties and updates
            // the enabled state of dependent controls.
            this.SeletedStartAtion = this.properties.StartAction;
            this.textSpecificPage.Text = this.properties.SpecificPage;
            this.textStartUrl.Text = this.properties.StartURL;
            this.checkServerSettingsGlobally.Checked = !this.properties.SaveServerSettingsInUserFile;

            this.SelectedServer = this.properties.Server;
            this.textServerUrl.Text = this.properties.CustomServerURL;

            this.checkPublishBeforeDebug.Checked = this.properties.PublishEvent == PublishEventEnum.BeforeRun;

            this.textIISProjectUrl.Text = this.properties.IisProjectURL;

            this.radioPHPDevAutoassignPort.Checked = this.properties.PHPDevAutomaticPort;
            // Both port radios are set explicitly, so exactly one ends up checked whatever their
            // prior state.
            this.radioPHPDevCustomPort.Checked = !this.properties.PHPDevAutomaticPort;
            // Round-trips through textPHPDevCustomPort_TextChanged, which parses the text back
            // into the same port.
            this.textPHPDevCustomPort.Text = this.properties.PHPDevPort.ToString();
            this.txtRoutingScript.Text = this.properties.PHPDevRouting ?? string.Empty;
            this.txtPHPDevHostName.Text = this.properties.PHPDevHostName ?? string.Empty;

            // Runs after checkPublishBeforeDebug is set, but the combo's Enabled state still comes
            // from the server and checkbox handlers.
            PopulatePublishProfileCombo(this.properties, this.comboPublishProfileName);

            this.checkDebuggersPHP.Checked = this.properties.PHPDebugging;
            this.checkDebuggersJS.Checked = this.properties.JsDebugging;
            this.checkSilverlight.Checked = this.properties.SilverlightDebugging;

            var licensed = ILicensingService.HasLicense("9DD0D70B-6760-4C96-B1DC-03AAF937D95A");
            // The three debugger checkboxes are editable only when HasLicense returns true for
            // this id. Otherwise, the activation link is shown in their place.
            this.checkDebuggersPHP.Enabled = this.checkDebuggersJS.Enabled = this.checkSilverlight.Enabled = licensed;
            this.linkActivateProfessionalForDebug.Visible = !licensed;
        }

        private static void PopulatePublishProfileCombo(PHPStartOptionsPropertyPage properties, ComboBox comboPublishProfileName)
        {
            var project = properties.Project.PublishableProject;
            // With no publishable project the combo is hidden and its old items are left as they
            // are.
            if (project == null)
            {
                comboPublishProfileName.Visible = false;
                return;
            }

            var savedProfile = properties.PublishBeforeDebugProfile;
            PublishProfileItem selectedItem = null;

            var items = new List<PublishProfileItem>();

            // The "new profile" entry has sort priority 1, so after Sort it lands below every real
            // profile name.
            items.Add(new PublishNewProfile(Resources.NewPublishProfile_ComboItem));

            // actual profiles:
            foreach (var name in PWAPackage.Instance.PublishService.GetPublishProfileNames(project))
            {
                // Blank names are skipped. Matching is case-insensitive: a saved "prod" selects a
                // listed "Prod". If two names match, the later one wins.
                if (!string.IsNullOrEmpty(name))
                {
                    var item = new PublishProfileName(name);
                    items.Add(item);
                    if (string.Equals(name, savedProfile, StringComparison.InvariantCultureIgnoreCase))
                        selectedItem = item;
                }
            }

            // When no listed name matches, the stored name is cleared, so a profile that no longer
            // exists is not used for publishing.
            if (selectedItem == null)
            {
                // reset saved out-of-scope profile name:
                properties.PublishBeforeDebugProfile = null;
            }

            // Example: names "Staging" and "Prod" plus the new-profile entry sort to Prod,
            // Staging, then the new-profile entry.
            items.Sort();

            comboPublishProfileName.Items.Clear();
            comboPublishProfileName.Items.AddRange(items.ToArray());
            // A null selectedItem leaves the combo with no selection.
            comboPublishProfileName.SelectedItem = selectedItem;
        }

        private StartActionEnum SeletedStartAtion
        {
            get
            {
                // Radios are tested in this order. If none is checked, the getter falls back to
                // CurrentPage.
                if (this.radioCurrentPage.Checked) return StartActionEnum.CurrentPage;
                else if (this.radioSpecificPage.Checked) return StartActionEnum.SpecificPage;
                else if (this.radioStartUrl.Checked) return StartActionEnum.StartUrl;
                else if (this.radioDontOpenPage.Checked) return StartActionEnum.DontOpenPage;

                return StartActionEnum.CurrentPage; // default
            }
            set
            {
                switch (value)
                {
                    // Any value outside the four cases checks radioCurrentPage.
                    default:
                    case StartActionEnum.CurrentPage: this.radioCurrentPage.Checked = true; break;
                    case StartActionEnum.SpecificPage: this.radioSpecificPage.Checked = true; break;
                    case StartActionEnum.StartUrl: this.radioStartUrl.Checked = true; break;
                    case StartActionEnum.DontOpenPage: this.radioDontOpenPage.Checked = true; break;
                }
            }
        }

        private ServerEnum SelectedServer
        {
            get
            {
                // With no server radio checked the getter reports Custom, but the setter's default
                // case checks PHPDev for unknown values.
                if (this.radioCustomServer.Checked) return ServerEnum.Custom;

                if (this.radioPHPDev.Checked) return ServerEnum.PHPDev;

                if (this.radioIISExpress.Checked) return ServerEnum.IISExpress;
                
                return ServerEnum.Custom; // default
            }
            set
            {
                switch (value)
                {
                    default:
                    case ServerEnum.PHPDev: this.radioPHPDev.Checked = true; break;
                    case ServerEnum.IISExpress: this.radioIISExpress.Checked = true; break;
                    case ServerEnum.Custom: this.radioCustomServer.Checked = true; break;
                }
            }
        }

        #region Page controls events

        /// <summary>
        /// Shared by all four start-action radios. A switch raises it twice, once for the radio
        /// losing the check and once for the one gaining it, and each call writes the current
        /// selection.
        /// </summary>
        private void radioStartAction_CheckedChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            // Only the text box belonging to the checked radio, with its example label, stays
            // editable.
            this.textSpecificPage.Enabled = this.lblSpecificPageExample.Enabled = this.radioSpecificPage.Checked;
            this.textStartUrl.Enabled = this.lblStartUrlExample.Enabled = this.radioStartUrl.Checked;

            this.properties.StartAction = this.SeletedStartAtion;
        }

        private void textSpecificPage_TextChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            this.properties.SpecificPage = this.textSpecificPage.Text;
        }

        private void textStartUrl_TextChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            this.properties.StartURL = this.textStartUrl.Text;
        }

        private void textServerUrl_TextChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            this.properties.CustomServerURL = this.textServerUrl.Text;
        }

        private void radioServer_CheckedChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            this.properties.Server = this.SelectedServer;

            this.labelCustomServerUrl.Enabled = this.textServerUrl.Enabled = this.lblCustomUrlExample.Enabled = this.radioCustomServer.Checked;

            this.lblIISProjectUrl.Enabled = this.textIISProjectUrl.Enabled = this.lblIISProjectUrlExample.Enabled = this.radioIISExpress.Checked;


            // The whole PHP dev server group follows radioPHPDev, except the custom port box,
            // which also needs radioPHPDevCustomPort checked.
            this.lblRoutingScript.Enabled = this.txtRoutingScript.Enabled = this.lblPHPDevHostName.Enabled = this.txtPHPDevHostName.Enabled =
                this.lblPHPDevHostNameExample.Enabled = this.radioPHPDevAutoassignPort.Enabled = 
                this.radioPHPDevCustomPort.Enabled = this.lblPHPDevPortExample.Enabled =
                this.lblPHPDevRouterExample.Enabled = this.radioPHPDev.Checked;
            this.textPHPDevCustomPort.Enabled = this.radioPHPDev.Checked && this.radioPHPDevCustomPort.Checked;

            // Publishing before debug applies only to a custom server, and only when
            // Utils.IsWapProject returns false for the project.
            this.checkPublishBeforeDebug.Enabled = this.radioCustomServer.Checked && !Utils.IsWapProject(properties.Project);
            // The same rule is repeated in checkPublishBeforeDebug_CheckedChanged, so the combo
            // state stays right whichever control changes last.
            this.comboPublishProfileName.Enabled = checkPublishBeforeDebug.Checked && this.radioCustomServer.Checked;
            this.btnManagePublishProfile_UpdateState();

            // Runs last, so a server that cannot be found is disabled even after the lines above
            // enabled it.
            this.CheckServersAvailability();
        }

        private void CheckServersAvailability()
        {
            // Only the radios' Enabled state changes here. A radio that is already checked stays
            // checked.
            if (PhpConfiguration.FindIISExpress() != null)
                this.radioIISExpress.Enabled = true;
            else
                this.radioIISExpress.Enabled = false;

			if (this.properties.Project != null && ProjectServerHelpers.FindPHPDevPath(this.properties.Project) != null)
				this.radioPHPDev.Enabled = true;
			else
				this.radioPHPDev.Enabled = false;

            // Each install or help link is visible exactly when its server radio is disabled.
            this.linkIISExpressInstall.Visible = !this.radioIISExpress.Enabled;
            this.linkPHPDevServerNotAvailable.Visible = !this.radioPHPDev.Enabled;
        }

        private void textPHPDevCustomPort_TextChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            int port;
            // Text that does not parse leaves PHPDevPort at its last value. This includes an empty
            // box, a value too large for int, and pasted text, which the KeyPress filter does not
            // see.
            if (int.TryParse(this.textPHPDevCustomPort.Text.Trim(), out port))
            {
                this.properties.PHPDevPort = port;
            }
        }

        
        private void textPHPDevCustomPort_KeyPress(object/*!*/ sender, KeyPressEventArgs/*!*/ e)
        {
            // allow only unsigned integer numbers in the text box
            if (!Char.IsControl(e.KeyChar) && !Char.IsNumber(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// A code access security demand for full trust before starting an external process.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        private void linkIISExpressInstall_LinkClicked(object/*!*/ sender, LinkLabelLinkClickedEventArgs/*!*/ e)
        {
            try
            {
                // Passing a URL to Process.Start hands it to the system's default handler,
                // normally the browser.
                Process.Start(IISExpressInstallUrl);
            }
            catch
            {
                Utils.ShowErrorMessage(PWAPackage.Instance, "Web could not be opened. Please install IIS Express manually from following location:\\n" + IISExpressInstallUrl);
            }
        }

        private void radioPHPDevCustomPort_CheckedChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            // Shared by both port radios. Auto-assign checked stores true, custom checked stores
            // false.
            this.properties.PHPDevAutomaticPort = this.radioPHPDevAutoassignPort.Checked;
            // Unlike radioServer_CheckedChanged, this does not also test radioPHPDev.
            this.textPHPDevCustomPort.Enabled = this.lblPHPDevPortExample.Enabled = this.radioPHPDevCustomPort.Checked;
        }

        private void checkServerSettingsGlobally_CheckedChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            // The checkbox is the inverse of the stored flag: checked means server settings are
            // not kept in the user file.
            this.properties.SaveServerSettingsInUserFile = !this.checkServerSettingsGlobally.Checked;
        }
        #endregion

        private void linkPHPDevServerNotAvailable_LinkClicked(object/*!*/ sender, LinkLabelLinkClickedEventArgs/*!*/ e)
        {
            PWAPackage.Instance.GetPhpInterpretersService().ShowInvalidPhpDialog();
        }

        private void textIISExpressProjectUrl_TextChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            this.properties.IisProjectURL = this.textIISProjectUrl.Text;
        }

        private void StartupOptionsPropertyPage_Load(object/*!*/ sender, EventArgs/*!*/ e)
        {

        }

        private void checkPublishBeforeDebug_CheckedChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            // Unchecking maps to Never, not to any other publish event.
            this.properties.PublishEvent = checkPublishBeforeDebug.Checked
                ? PublishEventEnum.BeforeRun
                : PublishEventEnum.Never;

            comboPublishProfileName.Enabled = checkPublishBeforeDebug.Checked && radioCustomServer.Checked;
            btnManagePublishProfile_UpdateState();
        }

        /// <summary>
        /// Raised only for selections made by the user, not when code sets SelectedItem.
        /// Repopulating the combo therefore does not re-enter this handler.
        /// </summary>
        private void comboPublishProfileName_SelectionChangeCommitted(object/*!*/ sender, EventArgs/*!*/ e)
        {
            var item = comboPublishProfileName.SelectedItem;
            if (item == null)
            {
                // reset saved out-of-scope profile name
                properties.PublishBeforeDebugProfile = null;
            }
            else
            {
                // item.OnSelected().
                if (item is PublishProfileItem profile)
                {
                    // Each item type decides what choosing it means, from saving a name to opening
                    // the new-profile dialog.
                    profile.OnSelected(comboPublishProfileName, properties);
                }
                else
                {
                    Debug.Fail("Unknown item " + item.GetType().FullName);
                }
            }

            btnManagePublishProfile_UpdateState();
        }

        private void btnManagePublishProfile_UpdateState()
        {
            // The manage button needs an enabled combo, a profile item selected, and a non-empty
            // stored profile name, so the new-profile entry alone does not enable it.
            btnManagePublishProfile.Enabled = comboPublishProfileName.Enabled &&
                                              comboPublishProfileName.SelectedItem is PublishProfileItem &&
                                              !string.IsNullOrEmpty(properties.PublishBeforeDebugProfile);
        }

        private void btnManagePublishProfile_Click(object/*!*/ sender, EventArgs/*!*/ e)
        {
            // The false flag, together with the stored name, opens the dialog for the existing
            // profile.
            PWAPackage.Instance.PublishService.ShowPublishDialog(properties.Project.PublishableProject, false, properties.PublishBeforeDebugProfile);

            // Rereads the names afterwards. If the stored profile is no longer listed,
            // PopulatePublishProfileCombo clears it.
            PopulatePublishProfileCombo(this.properties, this.comboPublishProfileName);

            this.btnManagePublishProfile_UpdateState();
        }

        private void comboPublishProfileName_SelectedIndexChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            this.btnManagePublishProfile_UpdateState();
        }

        private void txtRoutingScript_TextChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            this.properties.PHPDevRouting = this.txtRoutingScript.Text;
        }

        private void linkActivateProfessionalForDebug_LinkClicked(object/*!*/ sender, LinkLabelLinkClickedEventArgs/*!*/ e)
        {
            ILicensingService.PopupProductWindow("9DD0D70B-6760-4C96-B1DC-03AAF937D95A", "debug");
        }

        private void checkDebuggersPHP_CheckedChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            properties.PHPDebugging = checkDebuggersPHP.Checked;
        }

        private void checkDebuggersJS_CheckedChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            properties.JsDebugging = checkDebuggersJS.Checked;
        }

        private void txtPHPDevHostName_TextChanged(object sender, EventArgs e)
        {
			properties.PHPDevHostName = txtPHPDevHostName.Text;
        }

        private void checkSilverlight_CheckedChanged(object/*!*/ sender, EventArgs/*!*/ e)
        {
            properties.SilverlightDebugging = checkSilverlight.Checked;
        }

        /// <summary>
        /// The combo shows each entry's name through ToString. Sorting uses sortPriority first,
        /// lower first, then the name.
        /// </summary>
        private abstract class PublishProfileItem : IComparable
        {
            private readonly string name;
            protected readonly int sortPriority;

            public abstract void OnSelected(ComboBox combo, PHPStartOptionsPropertyPage properties);

            protected PublishProfileItem(string name, int sortPriority = 0)
            {
                this.name = name;
                this.sortPriority = sortPriority;
            }

            public override string ToString() => name;

            #region IComparable

            public int CompareTo(object obj)
            {
                // Comparing with anything other than a PublishProfileItem throws
                // InvalidCastException from this cast.
                var item = (PublishProfileItem)obj;
                // Example: a profile name (priority 0) against the new-profile entry (priority 1)
                // gives 0 - 1 = -1, so the name sorts first.
                return (sortPriority == item.sortPriority)
                    ? string.Compare(name, ((PublishProfileItem)obj).name)
                    : sortPriority - item.sortPriority;
            }

            #endregion
        }

        private sealed class PublishNewProfile : PublishProfileItem
        {
            public PublishNewProfile(string text) : base(text, sortPriority: 1)
            {
            }

            public override void OnSelected(ComboBox combo, PHPStartOptionsPropertyPage properties)
            {
                // The true flag with a null name asks the dialog for a new profile. The dialog
                // returns that profile's name, or an empty or null value.
                var result = PWAPackage.Instance.PublishService.ShowPublishDialog(properties.Project.PublishableProject, true, null);
                // An empty result keeps the previously stored profile, and the repopulate below
                // reselects it instead of leaving this entry selected.
                if (!string.IsNullOrEmpty(result))
                {
                    properties.PublishBeforeDebugProfile = result;
                }
                PopulatePublishProfileCombo(properties, combo);
            }
        }

        private sealed class PublishNoProfile : PublishProfileItem
        {
            public PublishNoProfile(string text) : base(text)
            {
            }

            public override void OnSelected(ComboBox combo, PHPStartOptionsPropertyPage properties)
            {
                // Choosing this entry stores no profile.
                properties.PublishBeforeDebugProfile = null;
            }
        }

        private sealed class PublishProfileName : PublishProfileItem
        {
            public PublishProfileName(string name) : base(name)
            {
            }

            public override void OnSelected(ComboBox combo, PHPStartOptionsPropertyPage properties)
            {
                // The displayed name is the stored profile name.
                properties.PublishBeforeDebugProfile = this.ToString();
            }
        }
    }
}
