namespace PHP.Project.OptionPages
{
    partial class ProjectEventsPropertyControl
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
            this.wpfhost = new System.Windows.Forms.Integration.ElementHost();
            this.SuspendLayout();
            // 
            // wpfhost
            // 
            this.wpfhost.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wpfhost.Location = new System.Drawing.Point(0, 0);
            this.wpfhost.Name = "wpfhost";
            this.wpfhost.Size = new System.Drawing.Size(557, 320);
            this.wpfhost.TabIndex = 0;
            this.wpfhost.Text = "wpfhost";
            this.wpfhost.Child = new ProjectEventsControl();
            // 
            // ProjectEventsPropertyControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.wpfhost);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "ProjectEventsPropertyControl";
            this.Size = new System.Drawing.Size(557, 320);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Integration.ElementHost wpfhost;
    }
}
