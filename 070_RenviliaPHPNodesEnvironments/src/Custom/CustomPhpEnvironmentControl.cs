/*
 * Lets the user edit the custom server's URL and Xdebug port, which are stored in the project
 * settings. The constructor fills both text boxes from the settings. Each box's TextChanged
 * handler turns its text into a value and passes a validation action and a save action to Apply.
 * Apply either marks the box with the validation message or clears the mark and saves.
 */
using System;
using System.Windows.Forms;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments.Custom
{
    /// <summary>
    /// Settings of the custom server: its URL and the port its Xdebug connects to. Every edit that
    /// passes the setting's validation (an absolute URL, a port in range) is saved at once; one that does not is marked.
    /// </summary>
    internal class CustomPhpEnvironmentControl : UserControl
    {
        readonly IProjectSettingsStorage _settings;

        public CustomPhpEnvironmentControl(CustomPhpEnvironment env, IProjectSettingsStorage settings)
        {
            InitializeComponent();

            txtUrl.Text = CustomEnvironmentSettings.CustomServerUrl(settings);
            txtXdebugPort.Text = CustomEnvironmentSettings.XdebugPort(settings).ToString();

            // assigned after loading, so filling the boxes writes nothing back
            _settings = settings;
        }

        void txtUrl_TextChanged(object sender, EventArgs e)
        {
            if (_settings == null) return;

            // The same trimmed text is both validated and saved, so a URL typed with surrounding
            // spaces is stored without them.
            var url = txtUrl.Text.Trim();
            Apply(txtUrl, () => ProjectProperties.CustomServerUrl.ThrowIfInvalid(url), () => _settings.SetProperty(ProjectProperties.CustomServerUrl, url));
        }

        void txtXdebugPort_TextChanged(object sender, EventArgs e)
        {
            if (_settings == null) return;

            // Text that is not an int, such as an empty box, letters or 99999999999 (beyond
            // Int32), is marked and nothing is saved. A number that parses still goes through the
            // setting's own check below.
            if (!int.TryParse(txtXdebugPort.Text.Trim(), out var port))
            {
                errorProvider.SetError(txtXdebugPort, "Enter a port number.");
                return;
            }

            Apply(txtXdebugPort, () => ProjectProperties.CustomXdebugPort.ThrowIfInvalid(port), () => _settings.SetProperty(ProjectProperties.CustomXdebugPort, port));
        }

        /// <summary>
        /// Only an ArgumentException or FormatException from validate counts as invalid input. Any
        /// other exception leaves the event handler, and exceptions from save are not caught here.
        /// </summary>
        void Apply(Control control, Action validate, Action save)
        {
            try
            {
                validate();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
            {
                errorProvider.SetError(control, ex.Message);
                return;
            }

            // Setting the error to an empty string removes the mark left by an earlier invalid
            // edit of the same box.
            errorProvider.SetError(control, string.Empty);
            save();
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;

        private Label lblUrl;
        private TextBox txtUrl;
        private Label lblXdebugPort;
        private TextBox txtXdebugPort;
        private ErrorProvider errorProvider;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblUrl = new Label();
            this.txtUrl = new TextBox();
            this.lblXdebugPort = new Label();
            this.txtXdebugPort = new TextBox();
            this.errorProvider = new ErrorProvider(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // lblUrl
            // 
            this.lblUrl.AutoSize = true;
            this.lblUrl.Location = new System.Drawing.Point(3, 6);
            this.lblUrl.Name = "lblUrl";
            this.lblUrl.Text = "Server URL:";
            // 
            // txtUrl
            // 
            this.txtUrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtUrl.Location = new System.Drawing.Point(100, 3);
            this.txtUrl.Name = "txtUrl";
            this.txtUrl.Size = new System.Drawing.Size(280, 20);
            this.txtUrl.TabIndex = 0;
            this.txtUrl.TextChanged += new EventHandler(this.txtUrl_TextChanged);
            // 
            // lblXdebugPort
            // 
            this.lblXdebugPort.AutoSize = true;
            this.lblXdebugPort.Location = new System.Drawing.Point(3, 32);
            this.lblXdebugPort.Name = "lblXdebugPort";
            this.lblXdebugPort.Text = "Xdebug port:";
            // 
            // txtXdebugPort
            // 
            this.txtXdebugPort.Location = new System.Drawing.Point(100, 29);
            this.txtXdebugPort.Name = "txtXdebugPort";
            this.txtXdebugPort.Size = new System.Drawing.Size(60, 20);
            this.txtXdebugPort.TabIndex = 1;
            this.txtXdebugPort.TextChanged += new EventHandler(this.txtXdebugPort_TextChanged);
            // 
            // CustomPhpEnvironmentControl
            // 
            this.Controls.Add(this.lblUrl);
            this.Controls.Add(this.txtUrl);
            this.Controls.Add(this.lblXdebugPort);
            this.Controls.Add(this.txtXdebugPort);
            this.Name = "CustomPhpEnvironmentControl";
            this.Size = new System.Drawing.Size(400, 56);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
