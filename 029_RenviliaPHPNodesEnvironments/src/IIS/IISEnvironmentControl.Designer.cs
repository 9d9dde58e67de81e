namespace Renvilia.PHP.Nodes.Environments.IIS
{
	partial class IISEnvironmentControl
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

		#region Windows Controls Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IISEnvironmentControl));
			this.lblIISProjectUrl = new System.Windows.Forms.Label();
			this.textIISProjectUrl = new System.Windows.Forms.TextBox();
			this.lblOtherSettings = new System.Windows.Forms.Label();
			this.checkEnableSSL = new System.Windows.Forms.CheckBox();
			this.textIISProjectSSLUrl = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// lblIISProjectUrl
			// 
			resources.ApplyResources(this.lblIISProjectUrl, "lblIISProjectUrl");
			this.lblIISProjectUrl.Name = "lblIISProjectUrl";
			// 
			// textIISProjectUrl
			// 
			resources.ApplyResources(this.textIISProjectUrl, "textIISProjectUrl");
			this.textIISProjectUrl.Name = "textIISProjectUrl";
			this.textIISProjectUrl.TextChanged += new System.EventHandler(this.textIISProjectUrl_TextChanged);
			// 
			// lblOtherSettings
			// 
			resources.ApplyResources(this.lblOtherSettings, "lblOtherSettings");
			this.lblOtherSettings.Name = "lblOtherSettings";
			// 
			// checkEnableSSL
			// 
			resources.ApplyResources(this.checkEnableSSL, "checkEnableSSL");
			this.checkEnableSSL.Name = "checkEnableSSL";
			this.checkEnableSSL.UseVisualStyleBackColor = true;
			this.checkEnableSSL.CheckedChanged += new System.EventHandler(this.checkEnableSSL_CheckedChanged);
			// 
			// textIISProjectSSLUrl
			// 
			resources.ApplyResources(this.textIISProjectSSLUrl, "textIISProjectSSLUrl");
			this.textIISProjectSSLUrl.Name = "textIISProjectSSLUrl";
			this.textIISProjectSSLUrl.ReadOnly = true;
			// 
			// IISEnvironmentControl
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.textIISProjectSSLUrl);
			this.Controls.Add(this.checkEnableSSL);
			this.Controls.Add(this.lblOtherSettings);
			this.Controls.Add(this.lblIISProjectUrl);
			this.Controls.Add(this.textIISProjectUrl);
			this.Name = "IISExpressEnvironmentControl";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label lblIISProjectUrl;
		private System.Windows.Forms.TextBox textIISProjectUrl;
		private System.Windows.Forms.Label lblOtherSettings;
		private System.Windows.Forms.CheckBox checkEnableSSL;
		private System.Windows.Forms.TextBox textIISProjectSSLUrl;
	}
}
