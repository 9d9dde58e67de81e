namespace Renvilia.VisualStudio.PHP.WebApplication {
	partial class StartupOptionsPropertyPage {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Renvilia.VisualStudio.PHP.WebApplication.StartupOptionsPropertyPage));
			this.hr1 = new System.Windows.Forms.Label();
			this.lblStartAction = new System.Windows.Forms.Label();
			this.panelStartAction = new System.Windows.Forms.Panel();
			this.lblStartUrlExample = new System.Windows.Forms.Label();
			this.lblSpecificPageExample = new System.Windows.Forms.Label();
			this.textStartUrl = new System.Windows.Forms.TextBox();
			this.textSpecificPage = new System.Windows.Forms.TextBox();
			this.radioDontOpenPage = new System.Windows.Forms.RadioButton();
			this.radioStartUrl = new System.Windows.Forms.RadioButton();
			this.radioSpecificPage = new System.Windows.Forms.RadioButton();
			this.radioCurrentPage = new System.Windows.Forms.RadioButton();
			this.lblServers = new System.Windows.Forms.Label();
			this.hr2 = new System.Windows.Forms.Label();
			this.panelServers = new System.Windows.Forms.Panel();
			this.btnManagePublishProfile = new System.Windows.Forms.Button();
			this.comboPublishProfileName = new System.Windows.Forms.ComboBox();
			this.checkPublishBeforeDebug = new System.Windows.Forms.CheckBox();
			this.lblIISProjectUrl = new System.Windows.Forms.Label();
			this.linkPHPDevServerNotAvailable = new System.Windows.Forms.LinkLabel();
			this.linkIISExpressInstall = new System.Windows.Forms.LinkLabel();
			this.panelPHPDev = new System.Windows.Forms.Panel();
			this.txtPHPDevHostName = new System.Windows.Forms.TextBox();
			this.txtRoutingScript = new System.Windows.Forms.TextBox();
			this.lblPHPDevHostName = new System.Windows.Forms.Label();
			this.lblRoutingScript = new System.Windows.Forms.Label();
			this.textPHPDevCustomPort = new System.Windows.Forms.TextBox();
			this.lblPHPDevHostNameExample = new System.Windows.Forms.Label();
			this.radioPHPDevCustomPort = new System.Windows.Forms.RadioButton();
			this.lblPHPDevRouterExample = new System.Windows.Forms.Label();
			this.lblPHPDevPortExample = new System.Windows.Forms.Label();
			this.radioPHPDevAutoassignPort = new System.Windows.Forms.RadioButton();
			this.checkServerSettingsGlobally = new System.Windows.Forms.CheckBox();
			this.textIISProjectUrl = new System.Windows.Forms.TextBox();
			this.textServerUrl = new System.Windows.Forms.TextBox();
			this.lblIISProjectUrlExample = new System.Windows.Forms.Label();
			this.lblCustomUrlExample = new System.Windows.Forms.Label();
			this.labelCustomServerUrl = new System.Windows.Forms.Label();
			this.radioIISExpress = new System.Windows.Forms.RadioButton();
			this.radioPHPDev = new System.Windows.Forms.RadioButton();
			this.radioCustomServer = new System.Windows.Forms.RadioButton();
			this.lblDebuggers = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.panelDebuggers = new System.Windows.Forms.Panel();
			this.checkSilverlight = new System.Windows.Forms.CheckBox();
			this.linkActivateProfessionalForDebug = new System.Windows.Forms.LinkLabel();
			this.checkDebuggersJS = new System.Windows.Forms.CheckBox();
			this.checkDebuggersPHP = new System.Windows.Forms.CheckBox();
			this.toolTipHints = new System.Windows.Forms.ToolTip(this.components);
			this.panelStartAction.SuspendLayout();
			this.panelServers.SuspendLayout();
			this.panelPHPDev.SuspendLayout();
			this.panelDebuggers.SuspendLayout();
			this.SuspendLayout();
			// 
			// hr1
			// 
			resources.ApplyResources(this.hr1, "hr1");
			this.hr1.BackColor = System.Drawing.SystemColors.ControlDark;
			this.hr1.Name = "hr1";
			// 
			// lblStartAction
			// 
			resources.ApplyResources(this.lblStartAction, "lblStartAction");
			this.lblStartAction.Name = "lblStartAction";
			// 
			// panelStartAction
			// 
			resources.ApplyResources(this.panelStartAction, "panelStartAction");
			this.panelStartAction.Controls.Add(this.lblStartUrlExample);
			this.panelStartAction.Controls.Add(this.lblSpecificPageExample);
			this.panelStartAction.Controls.Add(this.textStartUrl);
			this.panelStartAction.Controls.Add(this.textSpecificPage);
			this.panelStartAction.Controls.Add(this.radioDontOpenPage);
			this.panelStartAction.Controls.Add(this.radioStartUrl);
			this.panelStartAction.Controls.Add(this.radioSpecificPage);
			this.panelStartAction.Controls.Add(this.radioCurrentPage);
			this.panelStartAction.Name = "panelStartAction";
			// 
			// lblStartUrlExample
			// 
			resources.ApplyResources(this.lblStartUrlExample, "lblStartUrlExample");
			this.lblStartUrlExample.Name = "lblStartUrlExample";
			// 
			// lblSpecificPageExample
			// 
			resources.ApplyResources(this.lblSpecificPageExample, "lblSpecificPageExample");
			this.lblSpecificPageExample.Name = "lblSpecificPageExample";
			// 
			// textStartUrl
			// 
			resources.ApplyResources(this.textStartUrl, "textStartUrl");
			this.textStartUrl.Name = "textStartUrl";
			this.textStartUrl.TextChanged += new System.EventHandler(this.textStartUrl_TextChanged);
			// 
			// textSpecificPage
			// 
			resources.ApplyResources(this.textSpecificPage, "textSpecificPage");
			this.textSpecificPage.Name = "textSpecificPage";
			this.textSpecificPage.TextChanged += new System.EventHandler(this.textSpecificPage_TextChanged);
			// 
			// radioDontOpenPage
			// 
			resources.ApplyResources(this.radioDontOpenPage, "radioDontOpenPage");
			this.radioDontOpenPage.Name = "radioDontOpenPage";
			this.radioDontOpenPage.UseVisualStyleBackColor = true;
			this.radioDontOpenPage.CheckedChanged += new System.EventHandler(this.radioStartAction_CheckedChanged);
			// 
			// radioStartUrl
			// 
			resources.ApplyResources(this.radioStartUrl, "radioStartUrl");
			this.radioStartUrl.Name = "radioStartUrl";
			this.radioStartUrl.UseVisualStyleBackColor = true;
			this.radioStartUrl.CheckedChanged += new System.EventHandler(this.radioStartAction_CheckedChanged);
			// 
			// radioSpecificPage
			// 
			resources.ApplyResources(this.radioSpecificPage, "radioSpecificPage");
			this.radioSpecificPage.Name = "radioSpecificPage";
			this.radioSpecificPage.UseVisualStyleBackColor = true;
			this.radioSpecificPage.CheckedChanged += new System.EventHandler(this.radioStartAction_CheckedChanged);
			// 
			// radioCurrentPage
			// 
			resources.ApplyResources(this.radioCurrentPage, "radioCurrentPage");
			this.radioCurrentPage.Name = "radioCurrentPage";
			this.radioCurrentPage.UseVisualStyleBackColor = true;
			this.radioCurrentPage.CheckedChanged += new System.EventHandler(this.radioStartAction_CheckedChanged);
			// 
			// lblServers
			// 
			resources.ApplyResources(this.lblServers, "lblServers");
			this.lblServers.Name = "lblServers";
			// 
			// hr2
			// 
			resources.ApplyResources(this.hr2, "hr2");
			this.hr2.BackColor = System.Drawing.SystemColors.ControlDark;
			this.hr2.Name = "hr2";
			// 
			// panelServers
			// 
			resources.ApplyResources(this.panelServers, "panelServers");
			this.panelServers.Controls.Add(this.btnManagePublishProfile);
			this.panelServers.Controls.Add(this.comboPublishProfileName);
			this.panelServers.Controls.Add(this.checkPublishBeforeDebug);
			this.panelServers.Controls.Add(this.lblIISProjectUrl);
			this.panelServers.Controls.Add(this.linkPHPDevServerNotAvailable);
			this.panelServers.Controls.Add(this.linkIISExpressInstall);
			this.panelServers.Controls.Add(this.panelPHPDev);
			this.panelServers.Controls.Add(this.checkServerSettingsGlobally);
			this.panelServers.Controls.Add(this.textIISProjectUrl);
			this.panelServers.Controls.Add(this.textServerUrl);
			this.panelServers.Controls.Add(this.lblIISProjectUrlExample);
			this.panelServers.Controls.Add(this.lblCustomUrlExample);
			this.panelServers.Controls.Add(this.labelCustomServerUrl);
			this.panelServers.Controls.Add(this.radioIISExpress);
			this.panelServers.Controls.Add(this.radioPHPDev);
			this.panelServers.Controls.Add(this.radioCustomServer);
			this.panelServers.Name = "panelServers";
			// 
			// btnManagePublishProfile
			// 
			resources.ApplyResources(this.btnManagePublishProfile, "btnManagePublishProfile");
			this.btnManagePublishProfile.Name = "btnManagePublishProfile";
			this.btnManagePublishProfile.UseVisualStyleBackColor = true;
			this.btnManagePublishProfile.Click += new System.EventHandler(this.btnManagePublishProfile_Click);
			// 
			// comboPublishProfileName
			// 
			this.comboPublishProfileName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			resources.ApplyResources(this.comboPublishProfileName, "comboPublishProfileName");
			this.comboPublishProfileName.Name = "comboPublishProfileName";
			this.comboPublishProfileName.SelectedIndexChanged += new System.EventHandler(this.comboPublishProfileName_SelectedIndexChanged);
			this.comboPublishProfileName.SelectionChangeCommitted += new System.EventHandler(this.comboPublishProfileName_SelectionChangeCommitted);
			// 
			// checkPublishBeforeDebug
			// 
			resources.ApplyResources(this.checkPublishBeforeDebug, "checkPublishBeforeDebug");
			this.checkPublishBeforeDebug.Name = "checkPublishBeforeDebug";
			this.checkPublishBeforeDebug.UseVisualStyleBackColor = true;
			this.checkPublishBeforeDebug.CheckedChanged += new System.EventHandler(this.checkPublishBeforeDebug_CheckedChanged);
			// 
			// lblIISProjectUrl
			// 
			resources.ApplyResources(this.lblIISProjectUrl, "lblIISProjectUrl");
			this.lblIISProjectUrl.Name = "lblIISProjectUrl";
			// 
			// linkPHPDevServerNotAvailable
			// 
			resources.ApplyResources(this.linkPHPDevServerNotAvailable, "linkPHPDevServerNotAvailable");
			this.linkPHPDevServerNotAvailable.Name = "linkPHPDevServerNotAvailable";
			this.linkPHPDevServerNotAvailable.TabStop = true;
			this.linkPHPDevServerNotAvailable.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkPHPDevServerNotAvailable_LinkClicked);
			// 
			// linkIISExpressInstall
			// 
			resources.ApplyResources(this.linkIISExpressInstall, "linkIISExpressInstall");
			this.linkIISExpressInstall.Name = "linkIISExpressInstall";
			this.linkIISExpressInstall.TabStop = true;
			this.linkIISExpressInstall.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkIISExpressInstall_LinkClicked);
			// 
			// panelPHPDev
			// 
			this.panelPHPDev.Controls.Add(this.txtPHPDevHostName);
			this.panelPHPDev.Controls.Add(this.txtRoutingScript);
			this.panelPHPDev.Controls.Add(this.lblPHPDevHostName);
			this.panelPHPDev.Controls.Add(this.lblRoutingScript);
			this.panelPHPDev.Controls.Add(this.textPHPDevCustomPort);
			this.panelPHPDev.Controls.Add(this.lblPHPDevHostNameExample);
			this.panelPHPDev.Controls.Add(this.radioPHPDevCustomPort);
			this.panelPHPDev.Controls.Add(this.lblPHPDevRouterExample);
			this.panelPHPDev.Controls.Add(this.lblPHPDevPortExample);
			this.panelPHPDev.Controls.Add(this.radioPHPDevAutoassignPort);
			resources.ApplyResources(this.panelPHPDev, "panelPHPDev");
			this.panelPHPDev.Name = "panelPHPDev";
			// 
			// txtPHPDevHostName
			// 
			resources.ApplyResources(this.txtPHPDevHostName, "txtPHPDevHostName");
			this.txtPHPDevHostName.Name = "txtPHPDevHostName";
			this.toolTipHints.SetToolTip(this.txtPHPDevHostName, resources.GetString("txtPHPDevHostName.ToolTip"));
			this.txtPHPDevHostName.TextChanged += new System.EventHandler(this.txtPHPDevHostName_TextChanged);
			// 
			// txtRoutingScript
			// 
			resources.ApplyResources(this.txtRoutingScript, "txtRoutingScript");
			this.txtRoutingScript.Name = "txtRoutingScript";
			this.toolTipHints.SetToolTip(this.txtRoutingScript, resources.GetString("txtRoutingScript.ToolTip"));
			this.txtRoutingScript.TextChanged += new System.EventHandler(this.txtRoutingScript_TextChanged);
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
			// textPHPDevCustomPort
			// 
			resources.ApplyResources(this.textPHPDevCustomPort, "textPHPDevCustomPort");
			this.textPHPDevCustomPort.Name = "textPHPDevCustomPort";
			this.textPHPDevCustomPort.TextChanged += new System.EventHandler(this.textPHPDevCustomPort_TextChanged);
			this.textPHPDevCustomPort.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textPHPDevCustomPort_KeyPress);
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
			this.radioPHPDevCustomPort.CheckedChanged += new System.EventHandler(this.radioPHPDevCustomPort_CheckedChanged);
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
			this.radioPHPDevAutoassignPort.CheckedChanged += new System.EventHandler(this.radioPHPDevCustomPort_CheckedChanged);
			// 
			// checkServerSettingsGlobally
			// 
			resources.ApplyResources(this.checkServerSettingsGlobally, "checkServerSettingsGlobally");
			this.checkServerSettingsGlobally.Name = "checkServerSettingsGlobally";
			this.checkServerSettingsGlobally.UseVisualStyleBackColor = true;
			this.checkServerSettingsGlobally.CheckedChanged += new System.EventHandler(this.checkServerSettingsGlobally_CheckedChanged);
			// 
			// textIISProjectUrl
			// 
			resources.ApplyResources(this.textIISProjectUrl, "textIISProjectUrl");
			this.textIISProjectUrl.Name = "textIISProjectUrl";
			this.textIISProjectUrl.TextChanged += new System.EventHandler(this.textIISExpressProjectUrl_TextChanged);
			// 
			// textServerUrl
			// 
			resources.ApplyResources(this.textServerUrl, "textServerUrl");
			this.textServerUrl.Name = "textServerUrl";
			this.textServerUrl.TextChanged += new System.EventHandler(this.textServerUrl_TextChanged);
			// 
			// lblIISProjectUrlExample
			// 
			resources.ApplyResources(this.lblIISProjectUrlExample, "lblIISProjectUrlExample");
			this.lblIISProjectUrlExample.Name = "lblIISProjectUrlExample";
			// 
			// lblCustomUrlExample
			// 
			resources.ApplyResources(this.lblCustomUrlExample, "lblCustomUrlExample");
			this.lblCustomUrlExample.Name = "lblCustomUrlExample";
			// 
			// labelCustomServerUrl
			// 
			resources.ApplyResources(this.labelCustomServerUrl, "labelCustomServerUrl");
			this.labelCustomServerUrl.Name = "labelCustomServerUrl";
			// 
			// radioIISExpress
			// 
			resources.ApplyResources(this.radioIISExpress, "radioIISExpress");
			this.radioIISExpress.Name = "radioIISExpress";
			this.radioIISExpress.UseVisualStyleBackColor = true;
			this.radioIISExpress.CheckedChanged += new System.EventHandler(this.radioServer_CheckedChanged);
			// 
			// radioPHPDev
			// 
			resources.ApplyResources(this.radioPHPDev, "radioPHPDev");
			this.radioPHPDev.Name = "radioPHPDev";
			this.radioPHPDev.UseVisualStyleBackColor = true;
			this.radioPHPDev.CheckedChanged += new System.EventHandler(this.radioServer_CheckedChanged);
			// 
			// radioCustomServer
			// 
			resources.ApplyResources(this.radioCustomServer, "radioCustomServer");
			this.radioCustomServer.Name = "radioCustomServer";
			this.radioCustomServer.UseVisualStyleBackColor = true;
			this.radioCustomServer.CheckedChanged += new System.EventHandler(this.radioServer_CheckedChanged);
			// 
			// lblDebuggers
			// 
			resources.ApplyResources(this.lblDebuggers, "lblDebuggers");
			this.lblDebuggers.Name = "lblDebuggers";
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.BackColor = System.Drawing.SystemColors.ControlDark;
			this.label2.Name = "label2";
			// 
			// panelDebuggers
			// 
			resources.ApplyResources(this.panelDebuggers, "panelDebuggers");
			this.panelDebuggers.Controls.Add(this.checkSilverlight);
			this.panelDebuggers.Controls.Add(this.linkActivateProfessionalForDebug);
			this.panelDebuggers.Controls.Add(this.checkDebuggersJS);
			this.panelDebuggers.Controls.Add(this.checkDebuggersPHP);
			this.panelDebuggers.Name = "panelDebuggers";
			// 
			// checkSilverlight
			// 
			resources.ApplyResources(this.checkSilverlight, "checkSilverlight");
			this.checkSilverlight.Name = "checkSilverlight";
			this.toolTipHints.SetToolTip(this.checkSilverlight, resources.GetString("checkSilverlight.ToolTip"));
			this.checkSilverlight.UseVisualStyleBackColor = true;
			this.checkSilverlight.CheckedChanged += new System.EventHandler(this.checkSilverlight_CheckedChanged);
			// 
			// linkActivateProfessionalForDebug
			// 
			resources.ApplyResources(this.linkActivateProfessionalForDebug, "linkActivateProfessionalForDebug");
			this.linkActivateProfessionalForDebug.Name = "linkActivateProfessionalForDebug";
			this.linkActivateProfessionalForDebug.TabStop = true;
			this.linkActivateProfessionalForDebug.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkActivateProfessionalForDebug_LinkClicked);
			// 
			// checkDebuggersJS
			// 
			resources.ApplyResources(this.checkDebuggersJS, "checkDebuggersJS");
			this.checkDebuggersJS.Name = "checkDebuggersJS";
			this.toolTipHints.SetToolTip(this.checkDebuggersJS, resources.GetString("checkDebuggersJS.ToolTip"));
			this.checkDebuggersJS.UseVisualStyleBackColor = true;
			this.checkDebuggersJS.CheckedChanged += new System.EventHandler(this.checkDebuggersJS_CheckedChanged);
			// 
			// checkDebuggersPHP
			// 
			resources.ApplyResources(this.checkDebuggersPHP, "checkDebuggersPHP");
			this.checkDebuggersPHP.Checked = true;
			this.checkDebuggersPHP.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkDebuggersPHP.Name = "checkDebuggersPHP";
			this.toolTipHints.SetToolTip(this.checkDebuggersPHP, resources.GetString("checkDebuggersPHP.ToolTip"));
			this.checkDebuggersPHP.UseVisualStyleBackColor = true;
			this.checkDebuggersPHP.CheckedChanged += new System.EventHandler(this.checkDebuggersPHP_CheckedChanged);
			// 
			// toolTipHints
			// 
			this.toolTipHints.AutoPopDelay = 20000;
			this.toolTipHints.InitialDelay = 500;
			this.toolTipHints.ReshowDelay = 100;
			this.toolTipHints.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
			// 
			// StartupOptionsPropertyPage
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.panelDebuggers);
			this.Controls.Add(this.lblDebuggers);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.panelServers);
			this.Controls.Add(this.lblServers);
			this.Controls.Add(this.hr2);
			this.Controls.Add(this.panelStartAction);
			this.Controls.Add(this.lblStartAction);
			this.Controls.Add(this.hr1);
			this.Name = "StartupOptionsPropertyPage";
			this.Load += new System.EventHandler(this.StartupOptionsPropertyPage_Load);
			this.panelStartAction.ResumeLayout(false);
			this.panelStartAction.PerformLayout();
			this.panelServers.ResumeLayout(false);
			this.panelServers.PerformLayout();
			this.panelPHPDev.ResumeLayout(false);
			this.panelPHPDev.PerformLayout();
			this.panelDebuggers.ResumeLayout(false);
			this.panelDebuggers.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label hr1;
		private System.Windows.Forms.Label lblStartAction;
		private System.Windows.Forms.Panel panelStartAction;
		private System.Windows.Forms.RadioButton radioCurrentPage;
		private System.Windows.Forms.TextBox textStartUrl;
		private System.Windows.Forms.TextBox textSpecificPage;
		private System.Windows.Forms.RadioButton radioDontOpenPage;
		private System.Windows.Forms.RadioButton radioStartUrl;
		private System.Windows.Forms.RadioButton radioSpecificPage;
		private System.Windows.Forms.Label lblServers;
		private System.Windows.Forms.Label hr2;
		private System.Windows.Forms.Panel panelServers;
		private System.Windows.Forms.TextBox textServerUrl;
		private System.Windows.Forms.Label labelCustomServerUrl;
		private System.Windows.Forms.RadioButton radioCustomServer;
		private System.Windows.Forms.Label lblStartUrlExample;
		private System.Windows.Forms.Label lblSpecificPageExample;
		private System.Windows.Forms.Label lblCustomUrlExample;
		private System.Windows.Forms.Panel panelPHPDev;
		private System.Windows.Forms.TextBox textPHPDevCustomPort;
		private System.Windows.Forms.RadioButton radioPHPDevCustomPort;
		private System.Windows.Forms.RadioButton radioPHPDevAutoassignPort;
		private System.Windows.Forms.CheckBox checkServerSettingsGlobally;
		private System.Windows.Forms.RadioButton radioPHPDev;
		private System.Windows.Forms.RadioButton radioIISExpress;
		private System.Windows.Forms.LinkLabel linkIISExpressInstall;
		private System.Windows.Forms.Label lblPHPDevPortExample;
		private System.Windows.Forms.LinkLabel linkPHPDevServerNotAvailable;
		private System.Windows.Forms.Label lblIISProjectUrl;
		private System.Windows.Forms.TextBox textIISProjectUrl;
		private System.Windows.Forms.Label lblIISProjectUrlExample;
		private System.Windows.Forms.CheckBox checkPublishBeforeDebug;
		private System.Windows.Forms.ComboBox comboPublishProfileName;
		private System.Windows.Forms.Button btnManagePublishProfile;
		private System.Windows.Forms.TextBox txtRoutingScript;
		private System.Windows.Forms.Label lblRoutingScript;
		private System.Windows.Forms.Label lblDebuggers;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Panel panelDebuggers;
		private System.Windows.Forms.LinkLabel linkActivateProfessionalForDebug;
		private System.Windows.Forms.CheckBox checkDebuggersPHP;
		private System.Windows.Forms.ToolTip toolTipHints;
		private System.Windows.Forms.CheckBox checkDebuggersJS;
		private System.Windows.Forms.Label lblPHPDevRouterExample;
		private System.Windows.Forms.TextBox txtPHPDevHostName;
		private System.Windows.Forms.Label lblPHPDevHostName;
		private System.Windows.Forms.Label lblPHPDevHostNameExample;
		private System.Windows.Forms.CheckBox checkSilverlight;
	}
}
