namespace Renvilia.PHP.Nodes.Environments
{
    partial class PhpConsoleStartupControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PhpConsoleStartupControl));
            this.groupStartup = new System.Windows.Forms.GroupBox();
            this.lblStartupExample = new System.Windows.Forms.Label();
            this.textMainFile = new System.Windows.Forms.TextBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.groupStartup.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupStartup
            // 
            resources.ApplyResources(this.groupStartup, "groupStartup");
            this.groupStartup.Controls.Add(this.lblStartupExample);
            this.groupStartup.Controls.Add(this.textMainFile);
            this.groupStartup.Name = "groupStartup";
            this.groupStartup.TabStop = false;
            // 
            // lblStartupExample
            // 
            resources.ApplyResources(this.lblStartupExample, "lblStartupExample");
            this.lblStartupExample.Name = "lblStartupExample";
            // 
            // textMainFile
            // 
            resources.ApplyResources(this.textMainFile, "textMainFile");
            this.textMainFile.Name = "textMainFile";
            this.textMainFile.TextChanged += new System.EventHandler(this.textMainFile_TextChanged);
            // 
            // PhpConsoleStartupControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupStartup);
            this.Name = "PhpConsoleStartupControl";
            this.groupStartup.ResumeLayout(false);
            this.groupStartup.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox groupStartup;
        private System.Windows.Forms.TextBox textMainFile;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Label lblStartupExample;
    }
}
