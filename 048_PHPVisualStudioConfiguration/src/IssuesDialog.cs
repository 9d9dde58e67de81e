/*
 * Shows the PHP configuration issues reported by an IPhpConfiguration and lets the user apply the
 * recommended values for the ones they check. ShowIssues first asks the global Visual Studio
 * service provider for a licensing service and opens the dialog only when the issues feature is
 * licensed. The constructor reads the issue list once, before the controls are built. The Load
 * handler fills the list from it. Check changes decide whether OK is enabled, and OK passes the
 * IssueIndex of each checked issue to ApplyRecommendedSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Renvilia.PHP.Nodes.Environments.Config;
using PHP.VisualStudio.Language.Immutable;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.Configuration
{
    internal class IssuesDialog : Form
    {
        /// <summary>
        /// Returns true only when the dialog closes with DialogResult.OK. It returns false, without
        /// opening the dialog, when the licensing service is missing or the feature is not
        /// licensed.
        /// </summary>
        public static bool ShowIssues(IWin32Window wnd, IPhpConfiguration config)
        {
            var licensing = (ILicensingService)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(ILicensingService));
            if (licensing == null)
            {
                MessageBox.Show(wnd, Resources.LicensingMissing);
                return false;
            }

            Guid CenterIssues = new Guid("9DD0D70B-6760-4C96-B1DC-03AAF937D95A");
            // When the feature is not licensed, the product dialog for that GUID is shown in place
            // of the issues dialog.
            if (!licensing.Contains(CenterIssues))
            {
                licensing.PopupProductDialog(CenterIssues, "issues");
                return false;
            }

            using (IssuesDialog dlg = new IssuesDialog(config))
            {
                // With a null owner window, the dialog is shown without an owner.
                return ((wnd != null) ? dlg.ShowDialog(wnd) : dlg.ShowDialog()) == DialogResult.OK;
            }
        }

        private IssuesDialog(IPhpConfiguration config)
        {
            if (config == null) throw new ArgumentNullException("config");
            this.config = config;
            this.issues = config.GetConfigIssues();
            this.InitializeComponent();
            // Calling the handler directly fills the detail boxes with the placeholder text,
            // because nothing is selected yet.
            this.listIssues_SelectedIndexChanged(this.listIssues, EventArgs.Empty);
        }

        private void IssuesDialog_Load(object sender, EventArgs e)
        {
            this.listIssues.SuspendLayout();

            foreach (PHPConfigIssue issue in this.issues)
            {
                ListViewItem item = new ListViewItem(issue.SettingName);
                if (String.IsNullOrEmpty(issue.CurrentValue))
                {
                    item.SubItems.Add("<none>");
                }
                else
                {
                    item.SubItems.Add(issue.CurrentValue);
                }

                var recommended = issue.RecommendedValue;
                if (recommended != null)
                {
                    item.SubItems.Add(recommended);
                }
                else
                {
                    // When there is no recommended value, "N/A" is drawn in red.
                    // UseItemStyleForSubItems must be false, or the sub-item colours would be
                    // ignored.
                    item.SubItems.Add("N/A", Color.Red, Color.WhiteSmoke, null);
                    item.UseItemStyleForSubItems = false;
                }
                item.Tag = issue;
                item.ToolTipText = issue.IssueDescription;
                this.listIssues.Items.Add(item);
            }

            // With no issues, OK becomes the only way out: it is enabled and relabelled, and
            // Cancel is disabled.
            if (this.issues.Count == 0)
            {
                this.btnOk.Enabled = true;
                this.btnOk.Text = "&OK";
                this.btnCancel.Enabled = false;
            }

            this.listIssues.ResumeLayout();
        }

        private void listIssues_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.listIssues.SelectedItems.Count == 0)
            {
                this.textDescription.Text = "<select an issue to see details here>";
                this.textRecommendation.Text = String.Empty;
            }
            else
            {
                PHPConfigIssue issue = (PHPConfigIssue)this.listIssues.SelectedItems[0].Tag;
                this.textDescription.Text = issue.IssueDescription;
                this.textRecommendation.Text = issue.Recommendation;
            }
        }

        private void listIssues_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // OK is enabled when at least one issue is checked (or the list is empty), and only if
            // no checked issue lacks a recommended value. For example, checking two issues where
            // one has a null RecommendedValue disables OK.
            bool recommendNotPossible = false;
            foreach (ListViewItem item in this.listIssues.CheckedItems)
            {
                recommendNotPossible |= (((PHPConfigIssue)item.Tag).RecommendedValue == null);
            }

            this.btnOk.Enabled = (listIssues.Items.Count == 0 || listIssues.CheckedItems.Count > 0) && !recommendNotPossible;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Collects the IssueIndex of each checked issue, not its position in the list.
            ArrayList selectedIndices = new ArrayList();
            foreach (ListViewItem item in this.listIssues.CheckedItems)
            {
                selectedIndices.Add(((PHPConfigIssue)item.Tag).IssueIndex);
            }
            try
            {
                this.config.ApplyRecommendedSettings(selectedIndices);
                this.Close();
            }
            catch (Exception ex)
            {
                // btnOk carries DialogResult.OK, which would close the modal form. Resetting it to
                // None keeps the dialog open so the error can be shown and the user can change the
                // selection.
                this.DialogResult = System.Windows.Forms.DialogResult.None;
                MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IssuesDialog));
            this.listIssues = new System.Windows.Forms.ListView();
            this.columnSetting = new System.Windows.Forms.ColumnHeader();
            this.columnCurrent = new System.Windows.Forms.ColumnHeader();
            this.columnRecommended = new System.Windows.Forms.ColumnHeader();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.lblDesc0 = new System.Windows.Forms.Label();
            this.lblRec0 = new System.Windows.Forms.Label();
            this.textRecommendation = new System.Windows.Forms.TextBox();
            this.textDescription = new System.Windows.Forms.TextBox();
            this.lblTitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listIssues
            // 
            this.listIssues.AllowColumnReorder = true;
            resources.ApplyResources(this.listIssues, "listIssues");
            this.listIssues.CheckBoxes = true;
            this.listIssues.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnSetting,
            this.columnCurrent,
            this.columnRecommended});
            this.listIssues.FullRowSelect = true;
            this.listIssues.GridLines = true;
            this.listIssues.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listIssues.MultiSelect = false;
            this.listIssues.Name = "listIssues";
            this.listIssues.ShowItemToolTips = true;
            this.listIssues.UseCompatibleStateImageBehavior = false;
            this.listIssues.View = System.Windows.Forms.View.Details;
            this.listIssues.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.listIssues_ItemChecked);
            this.listIssues.SelectedIndexChanged += new System.EventHandler(this.listIssues_SelectedIndexChanged);
            // 
            // columnSetting
            // 
            resources.ApplyResources(this.columnSetting, "columnSetting");
            // 
            // columnCurrent
            // 
            resources.ApplyResources(this.columnCurrent, "columnCurrent");
            // 
            // columnRecommended
            // 
            resources.ApplyResources(this.columnRecommended, "columnRecommended");
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOk
            // 
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Name = "btnOk";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // lblDesc0
            // 
            resources.ApplyResources(this.lblDesc0, "lblDesc0");
            this.lblDesc0.Name = "lblDesc0";
            // 
            // lblRec0
            // 
            resources.ApplyResources(this.lblRec0, "lblRec0");
            this.lblRec0.Name = "lblRec0";
            // 
            // textRecommendation
            // 
            resources.ApplyResources(this.textRecommendation, "textRecommendation");
            this.textRecommendation.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textRecommendation.Name = "textRecommendation";
            this.textRecommendation.ReadOnly = true;
            this.textRecommendation.TabStop = false;
            // 
            // textDescription
            // 
            resources.ApplyResources(this.textDescription, "textDescription");
            this.textDescription.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textDescription.Name = "textDescription";
            this.textDescription.ReadOnly = true;
            this.textDescription.TabStop = false;
            // 
            // lblTitle
            // 
            resources.ApplyResources(this.lblTitle, "lblTitle");
            this.lblTitle.Name = "lblTitle";
            // 
            // IssuesDialog
            // 
            this.AcceptButton = this.btnOk;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.textDescription);
            this.Controls.Add(this.textRecommendation);
            this.Controls.Add(this.lblRec0);
            this.Controls.Add(this.lblDesc0);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.listIssues);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "IssuesDialog";
            this.Load += new System.EventHandler(this.IssuesDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Both fields are set once in the constructor. The issues list is the source of every row
        /// and of the indices sent back to config.
        /// </summary>
        private readonly IPhpConfiguration config;
        private readonly IList<PHPConfigIssue> issues;

        // components
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.ListView listIssues;
        private System.Windows.Forms.ColumnHeader columnSetting;
        private System.Windows.Forms.ColumnHeader columnCurrent;
        private System.Windows.Forms.ColumnHeader columnRecommended;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOk;
        private Label lblDesc0;
        private Label lblRec0;
        private TextBox textRecommendation;
        private TextBox textDescription;
        private Label lblTitle;
    }
}
