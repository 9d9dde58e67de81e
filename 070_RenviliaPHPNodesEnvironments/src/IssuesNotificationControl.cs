/*
 * Shows a one-line summary of the environment's issues, with each issue's description in a
 * tooltip, and a link that opens the issues wizard. The issues are fetched when the control loads
 * and fetched again right after the wizard is opened from the link. The control hides itself
 * whenever the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// Tells about the issues of the environment (<see cref="IPhpEnvironment.Validate"/>) and opens
    /// the issues wizard to resolve them. Hidden when there are none.
    /// </summary>
    internal class IssuesNotificationControl : UserControl
    {
        readonly IPhpEnvironment _env;

        public IssuesNotificationControl(IPhpEnvironment env, IProjectSettingsStorage settings)
        {
            _env = env;

            InitializeComponent();
        }

        /// <summary>
        /// The issues, or none if the environment fails to check itself.
        /// </summary>
        IList<IEnvironmentIssue> GetIssues()
            => Renvilia.VisualStudio.Shell.GuardedOperations.Call(_env, () => _env?.Validate()?.ToList(), null) ?? new List<IEnvironmentIssue>();

        /// <summary>
        /// With two issues whose short texts are "A" and "B", the label reads "2 issues found: A;
        /// B". AutoEllipsis on the label cuts a long list at the label's width.
        /// </summary>
        void Refresh(IList<IEnvironmentIssue> issues)
        {
            lblIssues.Text = issues.Count == 1
                ? "1 issue found: " + issues[0].ShortText
                : issues.Count + " issues found: " + string.Join("; ", issues.Select(i => i.ShortText));
            toolTip.SetToolTip(lblIssues, string.Join(Environment.NewLine, issues.Select(i => i.Description)));
            // With zero issues the label text becomes "0 issues found: ", but the whole control is
            // hidden.
            this.Visible = issues.Count != 0;
        }

        private void IssuesNotificationControl_Load(object sender, EventArgs e) => Refresh(GetIssues());

        private void linkResolve_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // If the service is unavailable, the link does nothing and the issues are not read
            // again.
            var creator = Renvilia.VisualStudio.Shell.Services.ProjectCreatorService;
            if (creator != null)
            {
                creator.OpenIssuesWizard(_env);
                // Reading the issues again lets fixes made in the wizard update the notice or hide
                // it.
                Refresh(GetIssues());
            }
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;

        private Label lblIssues;
        private LinkLabel linkResolve;
        private ToolTip toolTip;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblIssues = new Label();
            this.linkResolve = new LinkLabel();
            this.toolTip = new ToolTip(this.components);
            this.SuspendLayout();
            // 
            // lblIssues
            // 
            this.lblIssues.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblIssues.AutoEllipsis = true;
            this.lblIssues.ForeColor = System.Drawing.Color.DarkRed;
            this.lblIssues.Location = new System.Drawing.Point(3, 3);
            this.lblIssues.Name = "lblIssues";
            this.lblIssues.Size = new System.Drawing.Size(300, 17);
            // 
            // linkResolve
            // 
            this.linkResolve.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.linkResolve.AutoSize = true;
            this.linkResolve.Location = new System.Drawing.Point(310, 3);
            this.linkResolve.Name = "linkResolve";
            this.linkResolve.TabIndex = 0;
            this.linkResolve.TabStop = true;
            this.linkResolve.Text = "Resolve...";
            this.linkResolve.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkResolve_LinkClicked);
            // 
            // IssuesNotificationControl
            // 
            this.Controls.Add(this.lblIssues);
            this.Controls.Add(this.linkResolve);
            this.Name = "IssuesNotificationControl";
            this.Size = new System.Drawing.Size(380, 23);
            this.Load += new EventHandler(this.IssuesNotificationControl_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
