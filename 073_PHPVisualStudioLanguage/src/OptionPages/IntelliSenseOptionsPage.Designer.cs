namespace PHP.VisualStudio.Language.OptionPages
{
    partial class IntelliSenseOptionsPage
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Control Designer generated code

        private System.Windows.Forms.Panel panelHorizontalLine1;
        private System.Windows.Forms.Label lblCompletionSelection;
        private System.Windows.Forms.Label lblCommitCharacters;
        private System.Windows.Forms.TextBox txtCommitCharacters;
        private System.Windows.Forms.CheckBox checkSpacebarCommits;
        private System.Windows.Forms.ToolTip tooltip1;
        private System.Windows.Forms.CheckBox checkPreselectVariable;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label lblIntelliSenseMember;
        private System.Windows.Forms.CheckBox checkRecentMember;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label lblAutoImport;
        private System.Windows.Forms.Label lblCompleteUnknonwTypes;
        private System.Windows.Forms.ComboBox cbAutoImportCompletionAction;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IntelliSenseOptionsPage));
            this.panelHorizontalLine1 = new System.Windows.Forms.Panel();
            this.lblCompletionSelection = new System.Windows.Forms.Label();
            this.lblCommitCharacters = new System.Windows.Forms.Label();
            this.txtCommitCharacters = new System.Windows.Forms.TextBox();
            this.checkSpacebarCommits = new System.Windows.Forms.CheckBox();
            this.tooltip1 = new System.Windows.Forms.ToolTip(this.components);
            this.checkPreselectVariable = new System.Windows.Forms.CheckBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lblIntelliSenseMember = new System.Windows.Forms.Label();
            this.checkRecentMember = new System.Windows.Forms.CheckBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.lblAutoImport = new System.Windows.Forms.Label();
            this.lblCompleteUnknonwTypes = new System.Windows.Forms.Label();
            this.cbAutoImportCompletionAction = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // panelHorizontalLine1
            // 
            resources.ApplyResources(this.panelHorizontalLine1, "panelHorizontalLine1");
            this.panelHorizontalLine1.BackColor = global::System.Drawing.Color.Silver;
            this.panelHorizontalLine1.Name = "panelHorizontalLine1";
            // 
            // lblCompletionSelection
            // 
            resources.ApplyResources(this.lblCompletionSelection, "lblCompletionSelection");
            this.lblCompletionSelection.Name = "lblCompletionSelection";
            // 
            // lblCommitCharacters
            // 
            resources.ApplyResources(this.lblCommitCharacters, "lblCommitCharacters");
            this.lblCommitCharacters.Name = "lblCommitCharacters";
            // 
            // txtCommitCharacters
            // 
            resources.ApplyResources(this.txtCommitCharacters, "txtCommitCharacters");
            this.txtCommitCharacters.Name = "txtCommitCharacters";
            this.tooltip1.SetToolTip(this.txtCommitCharacters, resources.GetString("txtCommitCharacters.ToolTip"));
            this.txtCommitCharacters.TextChanged += new global::System.EventHandler(this.txtCommitCharacters_TextChanged);
            // 
            // checkSpacebarCommits
            // 
            resources.ApplyResources(this.checkSpacebarCommits, "checkSpacebarCommits");
            this.checkSpacebarCommits.Checked = true;
            this.checkSpacebarCommits.CheckState = global::System.Windows.Forms.CheckState.Checked;
            this.checkSpacebarCommits.Name = "checkSpacebarCommits";
            this.tooltip1.SetToolTip(this.checkSpacebarCommits, resources.GetString("checkSpacebarCommits.ToolTip"));
            this.checkSpacebarCommits.UseVisualStyleBackColor = true;
            this.checkSpacebarCommits.CheckedChanged += new global::System.EventHandler(this.checkSpacebarCommits_CheckedChanged);
            // 
            // checkPreselectVariable
            // 
            resources.ApplyResources(this.checkPreselectVariable, "checkPreselectVariable");
            this.checkPreselectVariable.Name = "checkPreselectVariable";
            this.tooltip1.SetToolTip(this.checkPreselectVariable, resources.GetString("checkPreselectVariable.ToolTip"));
            this.checkPreselectVariable.UseVisualStyleBackColor = true;
            this.checkPreselectVariable.CheckedChanged += new global::System.EventHandler(this.checkPreselectVariable_CheckedChanged);
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.BackColor = global::System.Drawing.Color.Silver;
            this.panel1.Name = "panel1";
            // 
            // lblIntelliSenseMember
            // 
            resources.ApplyResources(this.lblIntelliSenseMember, "lblIntelliSenseMember");
            this.lblIntelliSenseMember.Name = "lblIntelliSenseMember";
            // 
            // checkRecentMember
            // 
            resources.ApplyResources(this.checkRecentMember, "checkRecentMember");
            this.checkRecentMember.Name = "checkRecentMember";
            this.checkRecentMember.UseVisualStyleBackColor = true;
            this.checkRecentMember.CheckedChanged += new global::System.EventHandler(this.checkRecentMember_CheckedChanged);
            // 
            // panel2
            // 
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.BackColor = global::System.Drawing.Color.Silver;
            this.panel2.Name = "panel2";
            // 
            // lblAutoImport
            // 
            resources.ApplyResources(this.lblAutoImport, "lblAutoImport");
            this.lblAutoImport.Name = "lblAutoImport";
            // 
            // lblCompleteUnknonwTypes
            // 
            resources.ApplyResources(this.lblCompleteUnknonwTypes, "lblCompleteUnknonwTypes");
            this.lblCompleteUnknonwTypes.Name = "lblCompleteUnknonwTypes";
            // 
            // cbAutoImportCompletionAction
            // 
            resources.ApplyResources(this.cbAutoImportCompletionAction, "cbAutoImportCompletionAction");
            this.cbAutoImportCompletionAction.DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbAutoImportCompletionAction.FormattingEnabled = true;
            this.cbAutoImportCompletionAction.Name = "cbAutoImportCompletionAction";
            this.cbAutoImportCompletionAction.SelectedIndexChanged += new global::System.EventHandler(this.cbCompleteInaccessibleAction_SelectedIndexChanged);
            // 
            // IntelliSenseOptionsPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.cbAutoImportCompletionAction);
            this.Controls.Add(this.checkRecentMember);
            this.Controls.Add(this.checkPreselectVariable);
            this.Controls.Add(this.checkSpacebarCommits);
            this.Controls.Add(this.txtCommitCharacters);
            this.Controls.Add(this.lblCommitCharacters);
            this.Controls.Add(this.lblCompleteUnknonwTypes);
            this.Controls.Add(this.lblAutoImport);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.lblIntelliSenseMember);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.lblCompletionSelection);
            this.Controls.Add(this.panelHorizontalLine1);
            this.Name = "IntelliSenseOptionsPage";
            this.Load += new global::System.EventHandler(this.IntelliSenseOptionsPage_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
