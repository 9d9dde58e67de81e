namespace Renvilia.PHP.Nodes.Environments.CLI
{
    partial class CliEnvironmentControl
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CliEnvironmentControl));
            this.blcmdline = new System.Windows.Forms.Label();
            this.lblworkinfdir = new System.Windows.Forms.Label();
            this.textCmdArgs = new System.Windows.Forms.TextBox();
            this.textWorkingDir = new System.Windows.Forms.TextBox();
            this.lblphpargs = new System.Windows.Forms.Label();
            this.textPhpOptions = new System.Windows.Forms.TextBox();
            this.btnBrowseWorkingDir = new System.Windows.Forms.Button();
            this.tooltips = new System.Windows.Forms.ToolTip(this.components);
            this.browseWorkingDir = new System.Windows.Forms.FolderBrowserDialog();
            this.SuspendLayout();
            // 
            // blcmdline
            // 
            resources.ApplyResources(this.blcmdline, "blcmdline");
            this.blcmdline.Name = "blcmdline";
            // 
            // lblworkinfdir
            // 
            resources.ApplyResources(this.lblworkinfdir, "lblworkinfdir");
            this.lblworkinfdir.Name = "lblworkinfdir";
            // 
            // textCmdArgs
            // 
            resources.ApplyResources(this.textCmdArgs, "textCmdArgs");
            this.textCmdArgs.Name = "textCmdArgs";
            this.tooltips.SetToolTip(this.textCmdArgs, resources.GetString("textCmdArgs.ToolTip"));
            this.textCmdArgs.TextChanged += new System.EventHandler(this.control_TextChanged);
            // 
            // textWorkingDir
            // 
            this.textWorkingDir.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.textWorkingDir.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystemDirectories;
            resources.ApplyResources(this.textWorkingDir, "textWorkingDir");
            this.textWorkingDir.Name = "textWorkingDir";
            this.tooltips.SetToolTip(this.textWorkingDir, resources.GetString("textWorkingDir.ToolTip"));
            this.textWorkingDir.TextChanged += new System.EventHandler(this.control_TextChanged);
            // 
            // lblphpargs
            // 
            resources.ApplyResources(this.lblphpargs, "lblphpargs");
            this.lblphpargs.Name = "lblphpargs";
            // 
            // textPhpOptions
            // 
            resources.ApplyResources(this.textPhpOptions, "textPhpOptions");
            this.textPhpOptions.Name = "textPhpOptions";
            this.tooltips.SetToolTip(this.textPhpOptions, resources.GetString("textPhpOptions.ToolTip"));
            this.textPhpOptions.TextChanged += new System.EventHandler(this.control_TextChanged);
            // 
            // btnBrowseWorkingDir
            // 
            resources.ApplyResources(this.btnBrowseWorkingDir, "btnBrowseWorkingDir");
            this.btnBrowseWorkingDir.Name = "btnBrowseWorkingDir";
            this.btnBrowseWorkingDir.UseVisualStyleBackColor = true;
            this.btnBrowseWorkingDir.Click += new System.EventHandler(this.btnBrowseWorkingDir_Click);
            // 
            // tooltips
            // 
            this.tooltips.ShowAlways = true;
            // 
            // CliEnvironmentControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnBrowseWorkingDir);
            this.Controls.Add(this.textPhpOptions);
            this.Controls.Add(this.textWorkingDir);
            this.Controls.Add(this.textCmdArgs);
            this.Controls.Add(this.lblphpargs);
            this.Controls.Add(this.lblworkinfdir);
            this.Controls.Add(this.blcmdline);
            this.Name = "CliEnvironmentControl";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label blcmdline;
        private System.Windows.Forms.Label lblworkinfdir;
        private System.Windows.Forms.TextBox textCmdArgs;
        private System.Windows.Forms.TextBox textWorkingDir;
        private System.Windows.Forms.Label lblphpargs;
        private System.Windows.Forms.TextBox textPhpOptions;
        private System.Windows.Forms.Button btnBrowseWorkingDir;
        private System.Windows.Forms.ToolTip tooltips;
        private System.Windows.Forms.FolderBrowserDialog browseWorkingDir;
    }
}
