namespace Renvilia.VisualStudio.Wizards.ImportProjectWizard
{
    partial class SourcePage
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
            this.hr1 = new System.Windows.Forms.Label();
            this.lblSourceFrom = new System.Windows.Forms.Label();
            this.comboSources = new System.Windows.Forms.ComboBox();
            this.lblSourceDesc = new System.Windows.Forms.Label();
            this.lblPath = new System.Windows.Forms.Label();
            this.txtPath = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.lblProjectName = new System.Windows.Forms.Label();
            this.txtProjectName = new System.Windows.Forms.TextBox();
            this.tooltipInfo = new System.Windows.Forms.ToolTip(this.components);
            this.lblExclude = new System.Windows.Forms.Label();
            this.txtExcludePattern = new System.Windows.Forms.TextBox();
            this.flowpanel = new System.Windows.Forms.FlowLayoutPanel();
            this.panelPublish = new System.Windows.Forms.Panel();
            this.btnManageProfiles = new System.Windows.Forms.Button();
            this.comboProfiles = new System.Windows.Forms.ComboBox();
            this.lblPublish = new System.Windows.Forms.Label();
            this.panelPath = new System.Windows.Forms.Panel();
            this.panelName = new System.Windows.Forms.Panel();
            this.panelExcluded = new System.Windows.Forms.Panel();
            this.flowpanel.SuspendLayout();
            this.panelPublish.SuspendLayout();
            this.panelPath.SuspendLayout();
            this.panelName.SuspendLayout();
            this.panelExcluded.SuspendLayout();
            this.SuspendLayout();
            // 
            // hr1
            // 
            this.hr1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.hr1.BackColor = System.Drawing.SystemColors.ControlDark;
            this.hr1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.hr1.Location = new System.Drawing.Point(16, 91);
            this.hr1.Margin = new System.Windows.Forms.Padding(4, 8, 4, 8);
            this.hr1.Name = "hr1";
            this.hr1.Size = new System.Drawing.Size(516, 1);
            this.hr1.TabIndex = 6;
            // 
            // lblSourceFrom
            // 
            this.lblSourceFrom.AutoSize = true;
            this.lblSourceFrom.Location = new System.Drawing.Point(16, 26);
            this.lblSourceFrom.Margin = new System.Windows.Forms.Padding(8);
            this.lblSourceFrom.Name = "lblSourceFrom";
            this.lblSourceFrom.Size = new System.Drawing.Size(44, 13);
            this.lblSourceFrom.TabIndex = 7;
            this.lblSourceFrom.Text = "Source:";
            // 
            // comboSources
            // 
            this.comboSources.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboSources.DropDownHeight = 160;
            this.comboSources.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboSources.FormattingEnabled = true;
            this.comboSources.IntegralHeight = false;
            this.comboSources.Location = new System.Drawing.Point(124, 23);
            this.comboSources.Name = "comboSources";
            this.comboSources.Size = new System.Drawing.Size(373, 21);
            this.comboSources.TabIndex = 1;
            this.comboSources.SelectedIndexChanged += new System.EventHandler(this.comboSources_SelectedIndexChanged);
            // 
            // lblSourceDesc
            // 
            this.lblSourceDesc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSourceDesc.Location = new System.Drawing.Point(121, 55);
            this.lblSourceDesc.Margin = new System.Windows.Forms.Padding(8);
            this.lblSourceDesc.Name = "lblSourceDesc";
            this.lblSourceDesc.Padding = new System.Windows.Forms.Padding(4);
            this.lblSourceDesc.Size = new System.Drawing.Size(411, 33);
            this.lblSourceDesc.TabIndex = 7;
            this.lblSourceDesc.Text = "...";
            // 
            // lblPath
            // 
            this.lblPath.AutoSize = true;
            this.lblPath.Location = new System.Drawing.Point(0, 8);
            this.lblPath.Margin = new System.Windows.Forms.Padding(8);
            this.lblPath.Name = "lblPath";
            this.lblPath.Size = new System.Drawing.Size(60, 13);
            this.lblPath.TabIndex = 7;
            this.lblPath.Text = "Local path:";
            // 
            // txtPath
            // 
            this.txtPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtPath.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.txtPath.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystemDirectories;
            this.txtPath.Location = new System.Drawing.Point(105, 5);
            this.txtPath.Margin = new System.Windows.Forms.Padding(3, 12, 3, 12);
            this.txtPath.MaxLength = 512;
            this.txtPath.Name = "txtPath";
            this.txtPath.Size = new System.Drawing.Size(373, 20);
            this.txtPath.TabIndex = 2;
            this.txtPath.TextChanged += new System.EventHandler(this.txtPath_TextChanged);
            // 
            // btnBrowse
            // 
            this.btnBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowse.Location = new System.Drawing.Point(484, 2);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(29, 23);
            this.btnBrowse.TabIndex = 3;
            this.btnBrowse.Text = "...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // lblProjectName
            // 
            this.lblProjectName.AutoSize = true;
            this.lblProjectName.Location = new System.Drawing.Point(0, 8);
            this.lblProjectName.Margin = new System.Windows.Forms.Padding(8);
            this.lblProjectName.Name = "lblProjectName";
            this.lblProjectName.Size = new System.Drawing.Size(72, 13);
            this.lblProjectName.TabIndex = 7;
            this.lblProjectName.Text = "Project name:";
            // 
            // txtProjectName
            // 
            this.txtProjectName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtProjectName.Location = new System.Drawing.Point(105, 5);
            this.txtProjectName.Margin = new System.Windows.Forms.Padding(3, 12, 3, 12);
            this.txtProjectName.MaxLength = 512;
            this.txtProjectName.Name = "txtProjectName";
            this.txtProjectName.Size = new System.Drawing.Size(373, 20);
            this.txtProjectName.TabIndex = 4;
            this.txtProjectName.TextChanged += new System.EventHandler(this.txtProjectName_TextChanged);
            // 
            // tooltipInfo
            // 
            this.tooltipInfo.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            // 
            // lblExclude
            // 
            this.lblExclude.AutoSize = true;
            this.lblExclude.Location = new System.Drawing.Point(0, 8);
            this.lblExclude.Margin = new System.Windows.Forms.Padding(8);
            this.lblExclude.Name = "lblExclude";
            this.lblExclude.Size = new System.Drawing.Size(69, 13);
            this.lblExclude.TabIndex = 7;
            this.lblExclude.Text = "Exclude files:";
            // 
            // txtExcludePattern
            // 
            this.txtExcludePattern.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtExcludePattern.Location = new System.Drawing.Point(105, 5);
            this.txtExcludePattern.Margin = new System.Windows.Forms.Padding(3, 12, 3, 12);
            this.txtExcludePattern.MaxLength = 512;
            this.txtExcludePattern.Name = "txtExcludePattern";
            this.txtExcludePattern.Size = new System.Drawing.Size(373, 20);
            this.txtExcludePattern.TabIndex = 5;
            // 
            // flowpanel
            // 
            this.flowpanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.flowpanel.Controls.Add(this.panelPublish);
            this.flowpanel.Controls.Add(this.panelPath);
            this.flowpanel.Controls.Add(this.panelName);
            this.flowpanel.Controls.Add(this.panelExcluded);
            this.flowpanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowpanel.Location = new System.Drawing.Point(0, 96);
            this.flowpanel.Margin = new System.Windows.Forms.Padding(0);
            this.flowpanel.Name = "flowpanel";
            this.flowpanel.Padding = new System.Windows.Forms.Padding(19, 19, 19, 0);
            this.flowpanel.Size = new System.Drawing.Size(557, 289);
            this.flowpanel.TabIndex = 8;
            this.flowpanel.WrapContents = false;
            // 
            // panelPublish
            // 
            this.panelPublish.Controls.Add(this.btnManageProfiles);
            this.panelPublish.Controls.Add(this.comboProfiles);
            this.panelPublish.Controls.Add(this.lblPublish);
            this.panelPublish.Location = new System.Drawing.Point(19, 19);
            this.panelPublish.Margin = new System.Windows.Forms.Padding(0);
            this.panelPublish.Name = "panelPublish";
            this.panelPublish.Size = new System.Drawing.Size(513, 42);
            this.panelPublish.TabIndex = 3;
            // 
            // btnManageProfiles
            // 
            this.btnManageProfiles.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnManageProfiles.Location = new System.Drawing.Point(484, 3);
            this.btnManageProfiles.Name = "btnManageProfiles";
            this.btnManageProfiles.Size = new System.Drawing.Size(29, 23);
            this.btnManageProfiles.TabIndex = 9;
            this.btnManageProfiles.Text = "...";
            this.btnManageProfiles.UseVisualStyleBackColor = true;
            this.btnManageProfiles.Click += new System.EventHandler(this.btnManageProfiles_Click);
            // 
            // comboProfiles
            // 
            this.comboProfiles.DropDownHeight = 160;
            this.comboProfiles.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboProfiles.FormattingEnabled = true;
            this.comboProfiles.IntegralHeight = false;
            this.comboProfiles.Location = new System.Drawing.Point(105, 5);
            this.comboProfiles.Name = "comboProfiles";
            this.comboProfiles.Size = new System.Drawing.Size(373, 21);
            this.comboProfiles.TabIndex = 8;
            this.comboProfiles.SelectedIndexChanged += new System.EventHandler(this.comboProfiles_SelectedIndexChanged);
            // 
            // lblPublish
            // 
            this.lblPublish.AutoSize = true;
            this.lblPublish.Location = new System.Drawing.Point(0, 8);
            this.lblPublish.Margin = new System.Windows.Forms.Padding(8);
            this.lblPublish.Name = "lblPublish";
            this.lblPublish.Size = new System.Drawing.Size(78, 13);
            this.lblPublish.TabIndex = 7;
            this.lblPublish.Text = "Remote profile:";
            // 
            // panelPath
            // 
            this.panelPath.Controls.Add(this.lblPath);
            this.panelPath.Controls.Add(this.btnBrowse);
            this.panelPath.Controls.Add(this.txtPath);
            this.panelPath.Location = new System.Drawing.Point(19, 61);
            this.panelPath.Margin = new System.Windows.Forms.Padding(0);
            this.panelPath.Name = "panelPath";
            this.panelPath.Size = new System.Drawing.Size(513, 42);
            this.panelPath.TabIndex = 0;
            // 
            // panelName
            // 
            this.panelName.Controls.Add(this.lblProjectName);
            this.panelName.Controls.Add(this.txtProjectName);
            this.panelName.Location = new System.Drawing.Point(19, 103);
            this.panelName.Margin = new System.Windows.Forms.Padding(0);
            this.panelName.Name = "panelName";
            this.panelName.Size = new System.Drawing.Size(513, 42);
            this.panelName.TabIndex = 1;
            // 
            // panelExcluded
            // 
            this.panelExcluded.Controls.Add(this.txtExcludePattern);
            this.panelExcluded.Controls.Add(this.lblExclude);
            this.panelExcluded.Location = new System.Drawing.Point(19, 145);
            this.panelExcluded.Margin = new System.Windows.Forms.Padding(0);
            this.panelExcluded.Name = "panelExcluded";
            this.panelExcluded.Size = new System.Drawing.Size(513, 42);
            this.panelExcluded.TabIndex = 2;
            // 
            // SourcePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = false;
            this.Controls.Add(this.flowpanel);
            this.Controls.Add(this.comboSources);
            this.Controls.Add(this.lblSourceDesc);
            this.Controls.Add(this.lblSourceFrom);
            this.Controls.Add(this.hr1);
            this.Name = "SourcePage";
            this.Padding = new System.Windows.Forms.Padding(8);
            this.Size = new System.Drawing.Size(557, 385);
            this.flowpanel.ResumeLayout(false);
            this.panelPublish.ResumeLayout(false);
            this.panelPublish.PerformLayout();
            this.panelPath.ResumeLayout(false);
            this.panelPath.PerformLayout();
            this.panelName.ResumeLayout(false);
            this.panelName.PerformLayout();
            this.panelExcluded.ResumeLayout(false);
            this.panelExcluded.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label hr1;
        private System.Windows.Forms.Label lblSourceFrom;
        private System.Windows.Forms.ComboBox comboSources;
        private System.Windows.Forms.Label lblSourceDesc;
        private System.Windows.Forms.Label lblPath;
        private System.Windows.Forms.TextBox txtPath;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Label lblProjectName;
        private System.Windows.Forms.TextBox txtProjectName;
        private System.Windows.Forms.ToolTip tooltipInfo;
        private System.Windows.Forms.Label lblExclude;
        private System.Windows.Forms.TextBox txtExcludePattern;
        private System.Windows.Forms.FlowLayoutPanel flowpanel;
        private System.Windows.Forms.Panel panelPath;
        private System.Windows.Forms.Panel panelName;
        private System.Windows.Forms.Panel panelExcluded;
        private System.Windows.Forms.Panel panelPublish;
        private System.Windows.Forms.Button btnManageProfiles;
        private System.Windows.Forms.ComboBox comboProfiles;
        private System.Windows.Forms.Label lblPublish;
    }
}
