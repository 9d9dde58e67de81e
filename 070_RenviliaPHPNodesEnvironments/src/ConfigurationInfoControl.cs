using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// User control with information about PHP configuration.
    /// e.g. link to php.ini
    /// </summary>
    public class ConfigurationInfoControl : UserControl
    {
        #region Fields 
        /// <summary>
        /// Related PHP Environment.
        /// </summary>
        readonly IPhpEnvironment _env;

        /// <summary>
        /// Local copy of config path to not touch the environment every second.
        /// </summary>
        string _phpini;

        #endregion
        #region Tools
        [DllImport("shell32.dll")]
        public static extern IntPtr FindExecutable(string lpFile, string lpDirectory, [Out] StringBuilder lpResult);
        /// <summary>
        /// Resolves the php.ini of the related environment.
        /// </summary>
        string ResolvePhpIni()
        {
            // Configuration is read through a guarded call that yields null on failure, so a
            // broken environment hides the control rather than throwing.
            var conf = Renvilia.VisualStudio.Shell.GuardedOperations.Call(_env, () => _env.Configuration, null);
            if (conf != null)
            {
                try
                {
                    var file = conf.PhpIniFile;
                    // Only an existing file is returned, so the link is never shown for a stale
                    // path.
                    if (file != null && System.IO.File.Exists(file))
                    {
                        return file;
                    }
                }
                catch
                {
                }
            }

            return null;
        }
        #endregion

        public ConfigurationInfoControl(IPhpEnvironment env, IProjectSettingsStorage settings)
        {
            this._env = env;

            InitializeComponent();
        }

        /// <summary>
        /// Hides the UI when php.ini file cannot be resolved.
        /// </summary>
        private void ConfigurationInfoControl_Load(object sender, EventArgs e)
        {
            // The path is resolved once on load and cached, so clicks do not query the environment
            // again.
            _phpini = ResolvePhpIni();
            linkPhpIni.Text = _phpini;
            // When no php.ini resolves, the whole control stays hidden and the link never holds a
            // null path.
            this.Visible = (_phpini != null);
        }

        /// <summary>
        /// Opens php.ini file in a system editor, otherwise Notepad.
        /// </summary>
        private void linkPhpIni_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var fp = _phpini;
            if (fp != null && fp.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
            {
                var sb = new StringBuilder(1024);
                // FindExecutable returns a value above 32 on success. On any smaller value, or an
                // empty result, the fallback below is used instead.
                var r = FindExecutable(fp, null, sb);
                var exe = sb.ToString();
                // An empty string or a return value of 32 or less both mean no associated program
                // was found, so Notepad is used.
                if (string.IsNullOrEmpty(exe) || r.ToInt64() <= 32)
                {
                    exe = "notepad.exe";
                }

                var elevate = false;

                // we need to ensure PHP Tools will notice the change we might make through notepad
                try
                {
                    var finfo = new System.IO.FileInfo(fp);
                    finfo.LastWriteTimeUtc = DateTime.UtcNow;       // touch
                }
                catch
                {
                    // accessing file property failed, run as admin
                    elevate = true;
                }

                // The path is quoted so that paths with spaces reach the editor as one argument.
                var psi = new System.Diagnostics.ProcessStartInfo(exe, "\"" + fp + "\"");
                if (elevate)
                {
                    // "runas" asks the shell to start the editor elevated, so the edit can still
                    // be saved when the touch failed.
                    psi.Verb = "runas";
                }

                // A refused elevation prompt or a missing editor makes Start throw, and the click
                // then does nothing.
                try
                {
                    System.Diagnostics.Process.Start(psi);
                }
                catch
                {
                }
            }
        }


        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label lblPhpIni;
        private System.Windows.Forms.LinkLabel linkPhpIni;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigurationInfoControl));
            this.lblPhpIni = new System.Windows.Forms.Label();
            this.linkPhpIni = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // lblPhpIni
            // 
            resources.ApplyResources(this.lblPhpIni, "lblPhpIni");
            this.lblPhpIni.Name = "lblPhpIni";
            // 
            // linkPhpIni
            // 
            resources.ApplyResources(this.linkPhpIni, "linkPhpIni");
            this.linkPhpIni.Name = "linkPhpIni";
            this.linkPhpIni.TabStop = true;
            this.linkPhpIni.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkPhpIni_LinkClicked);
            // 
            // ConfigurationInfoControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.linkPhpIni);
            this.Controls.Add(this.lblPhpIni);
            this.Name = "ConfigurationInfoControl";
            this.Load += new System.EventHandler(this.ConfigurationInfoControl_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
