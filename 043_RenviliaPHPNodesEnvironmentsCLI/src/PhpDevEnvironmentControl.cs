/*
 * Edits the built-in server's host name, port, port mode and routing script for a project. The
 * constructor fills the controls from stored settings and only then keeps the settings store and
 * calls Apply; every later edit event goes through FireGetsDirty to Apply, which writes all fields
 * back at once. Because the store is assigned after the controls are filled, the change events
 * raised while loading find it null and write nothing.
 */
using PHP.VisualStudio.Configuration;
using Renvilia.PHP.Nodes.Project;
using System;
using System.Windows.Forms;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
    /// <summary>
    /// Settings of local(dev) PHP
    /// </summary>
    internal class PhpDevEnvironmentControl : UserControl
    {
        readonly PhpDevEnvironment _env;
        readonly IProjectSettingsStorage _settings;

        public PhpDevEnvironmentControl(PhpDevEnvironment env, IProjectSettingsStorage settings)
        {
            _env = env;

            InitializeComponent();

            // load settings

            var customPort = PhpDevEnvironmentSettings.Port(settings);
            // A negative stored port leaves the box empty; zero or more is shown as digits.
            txtPHPDevCustomPort.Text = customPort >= 0 ? customPort.ToString() : "";

            txtPHPDevHostName.Text = PhpDevEnvironmentSettings.HostName(settings);

            txtRoutingScript.Text = PhpDevEnvironmentSettings.Routing(settings);

            var autoport = PhpDevEnvironmentSettings.AutoPort(settings);
            radioPHPDevAutoassignPort.Checked = autoport;
            // Setting both radios fires radio_CheckedChanged, which enables or disables the custom
            // port box to match.
            radioPHPDevCustomPort.Checked = !autoport;

            _settings = settings;

            Apply();
        }

        void FireGetsDirty()
        {
            Apply();
        }

        void Apply()
        {
            if (_settings != null)
            {
                // Decides whether the host name, auto-port and routing values go to the user file;
                // the port below always passes false instead.
                var userFile = PhpDevEnvironmentSettings.SaveServerSettingsInUserFile(_settings);

                _settings.SetProperty(ProjectProperties.PHPDevHostName, txtPHPDevHostName.Text.Trim(), userFile);
                _settings.SetProperty(ProjectProperties.PHPDevAutoPort, radioPHPDevAutoassignPort.Checked, userFile);

                int x;
                // Empty or non-numeric text leaves the stored port unchanged rather than clearing
                // it.
                if (Int32.TryParse(txtPHPDevCustomPort.Text, out x))
                {
                    _settings.SetProperty(ProjectProperties.PHPDevPort, x, false);
                }
                _settings.SetProperty(ProjectProperties.PHPDevRouting, txtRoutingScript.Text, userFile);
            }
        }

        private void radio_CheckedChanged(object sender, EventArgs e)
        {
            // The custom port box and its example label are usable only while the custom-port
            // radio is checked.
            txtPHPDevCustomPort.Enabled = lblPHPDevPortExample.Enabled = radioPHPDevCustomPort.Checked;
            FireGetsDirty();
        }

        private void textPHPDevCustomPort_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Lets control keys such as backspace through and swallows every keystroke that is not
            // a numeric character.
            if (!(char.IsControl(e.KeyChar) || char.IsNumber(e.KeyChar)))
            {
                e.Handled = true;
            }
        }

        private void textPHPDevCustomPort_TextChanged(object sender, EventArgs e)
        {
            FireGetsDirty();
        }

        private void txtRoutingScript_TextChanged(object sender, EventArgs e)
        {
            FireGetsDirty();
        }

        private void txtPHPDevHostName_TextChanged(object sender, EventArgs e)
        {
            FireGetsDirty();
        }

        private void checkServerSettingsGlobally_CheckedChanged(object sender, EventArgs e)
        {
            FireGetsDirty();
        }

        #region Component Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The container owns the tooltip component created in InitializeComponent.
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: sizes, texts and tooltips come from the control's resources, and the
        /// text and radio events are wired to the handlers above.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PhpDevEnvironmentControl));
            this.tooltips = new System.Windows.Forms.ToolTip(this.components);
            this.txtPHPDevHostName = new System.Windows.Forms.TextBox();
            this.txtRoutingScript = new System.Windows.Forms.TextBox();
            this.panelPHPDev = new System.Windows.Forms.Panel();
            this.lblPHPDevHostName = new System.Windows.Forms.Label();
            this.lblRoutingScript = new System.Windows.Forms.Label();
            this.txtPHPDevCustomPort = new System.Windows.Forms.TextBox();
            this.lblPHPDevHostNameExample = new System.Windows.Forms.Label();
            this.radioPHPDevCustomPort = new System.Windows.Forms.RadioButton();
            this.lblPHPDevRouterExample = new System.Windows.Forms.Label();
            this.lblPHPDevPortExample = new System.Windows.Forms.Label();
            this.radioPHPDevAutoassignPort = new System.Windows.Forms.RadioButton();
            this.panelPHPDev.SuspendLayout();
            this.SuspendLayout();
            // 
            // tooltips
            // 
            this.tooltips.ShowAlways = true;
            // 
            // txtPHPDevHostName
            // 
            resources.ApplyResources(this.txtPHPDevHostName, "txtPHPDevHostName");
            this.txtPHPDevHostName.Name = "txtPHPDevHostName";
            this.tooltips.SetToolTip(this.txtPHPDevHostName, resources.GetString("txtPHPDevHostName.ToolTip"));
            this.txtPHPDevHostName.TextChanged += new System.EventHandler(this.txtPHPDevHostName_TextChanged);
            // 
            // txtRoutingScript
            // 
            resources.ApplyResources(this.txtRoutingScript, "txtRoutingScript");
            this.txtRoutingScript.Name = "txtRoutingScript";
            this.tooltips.SetToolTip(this.txtRoutingScript, resources.GetString("txtRoutingScript.ToolTip"));
            this.txtRoutingScript.TextChanged += new System.EventHandler(this.txtRoutingScript_TextChanged);
            // 
            // panelPHPDev
            // 
            this.panelPHPDev.Controls.Add(this.txtPHPDevHostName);
            this.panelPHPDev.Controls.Add(this.txtRoutingScript);
            this.panelPHPDev.Controls.Add(this.lblPHPDevHostName);
            this.panelPHPDev.Controls.Add(this.lblRoutingScript);
            this.panelPHPDev.Controls.Add(this.txtPHPDevCustomPort);
            this.panelPHPDev.Controls.Add(this.lblPHPDevHostNameExample);
            this.panelPHPDev.Controls.Add(this.radioPHPDevCustomPort);
            this.panelPHPDev.Controls.Add(this.lblPHPDevRouterExample);
            this.panelPHPDev.Controls.Add(this.lblPHPDevPortExample);
            this.panelPHPDev.Controls.Add(this.radioPHPDevAutoassignPort);
            resources.ApplyResources(this.panelPHPDev, "panelPHPDev");
            this.panelPHPDev.Name = "panelPHPDev";
            // 
            // lblPHPDevHostName
            // 
            resources.ApplyResources(this.lblPHPDevHostName, "lblPHPDevHostName");
            this.lblPHPDevHostName.Name = "lblPHPDevHostName";
            // 
            // lblRoutingScript
            // 
            resources.ApplyResources(this.lblRoutingScript, "lblRoutingScript");
            this.lblRoutingScript.Name = "lblRoutingScript";
            // 
            // txtPHPDevCustomPort
            // 
            resources.ApplyResources(this.txtPHPDevCustomPort, "txtPHPDevCustomPort");
            this.txtPHPDevCustomPort.Name = "txtPHPDevCustomPort";
            this.txtPHPDevCustomPort.TextChanged += new System.EventHandler(this.textPHPDevCustomPort_TextChanged);
            this.txtPHPDevCustomPort.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textPHPDevCustomPort_KeyPress);
            // 
            // lblPHPDevHostNameExample
            // 
            resources.ApplyResources(this.lblPHPDevHostNameExample, "lblPHPDevHostNameExample");
            this.lblPHPDevHostNameExample.Name = "lblPHPDevHostNameExample";
            // 
            // radioPHPDevCustomPort
            // 
            resources.ApplyResources(this.radioPHPDevCustomPort, "radioPHPDevCustomPort");
            this.radioPHPDevCustomPort.Name = "radioPHPDevCustomPort";
            this.radioPHPDevCustomPort.UseVisualStyleBackColor = true;
            this.radioPHPDevCustomPort.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // lblPHPDevRouterExample
            // 
            resources.ApplyResources(this.lblPHPDevRouterExample, "lblPHPDevRouterExample");
            this.lblPHPDevRouterExample.Name = "lblPHPDevRouterExample";
            // 
            // lblPHPDevPortExample
            // 
            resources.ApplyResources(this.lblPHPDevPortExample, "lblPHPDevPortExample");
            this.lblPHPDevPortExample.Name = "lblPHPDevPortExample";
            // 
            // radioPHPDevAutoassignPort
            // 
            resources.ApplyResources(this.radioPHPDevAutoassignPort, "radioPHPDevAutoassignPort");
            this.radioPHPDevAutoassignPort.Name = "radioPHPDevAutoassignPort";
            this.radioPHPDevAutoassignPort.UseVisualStyleBackColor = true;
            this.radioPHPDevAutoassignPort.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // PhpDevEnvironmentControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelPHPDev);
            this.Name = "PhpDevEnvironmentControl";
            this.panelPHPDev.ResumeLayout(false);
            this.panelPHPDev.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolTip tooltips;
        private System.Windows.Forms.Panel panelPHPDev;
        private System.Windows.Forms.TextBox txtPHPDevHostName;
        private System.Windows.Forms.TextBox txtRoutingScript;
        private System.Windows.Forms.Label lblPHPDevHostName;
        private System.Windows.Forms.Label lblRoutingScript;
        private System.Windows.Forms.TextBox txtPHPDevCustomPort;
        private System.Windows.Forms.Label lblPHPDevHostNameExample;
        private System.Windows.Forms.RadioButton radioPHPDevCustomPort;
        private System.Windows.Forms.Label lblPHPDevRouterExample;
        private System.Windows.Forms.Label lblPHPDevPortExample;
        private System.Windows.Forms.RadioButton radioPHPDevAutoassignPort;

        #endregion
    }
}
