/*
 * Edits an IIS environment's project URL and SSL choice, writing each change straight into project
 * settings through its own IISEnvironmentSettings. Text and checkbox events go through ApplySafe
 * to Apply, which stores the values and calls Initialize again so the SSL checkbox and secure URL
 * match the new URL.
 */
using Renvilia.PHP.Nodes.Project;
using System;
using System.Windows.Forms;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
	internal partial class IISEnvironmentControl : System.Windows.Forms.UserControl
	{
		readonly BaseIISEnvironment _env;
		readonly IISEnvironmentSettings _settings;
		private bool _initialized = false;

		public IISEnvironmentControl(BaseIISEnvironment env, IProjectSettingsStorage settings)
		{
			_env = env;

			InitializeComponent();

			_settings = new IISEnvironmentSettings(settings, _env);

			// _initialized is still false here, so change events raised while the controls are
			// filled reach Apply and return without writing settings.
			Initialize();

			_initialized = true;
		}

		private void Initialize()
		{
			bool isIisEx = _env.IsIISExpress;

			//iis
			lblOtherSettings.Visible = isIisEx;
			checkEnableSSL.Visible = isIisEx;
			textIISProjectSSLUrl.Visible = isIisEx;

			// The URL box is filled only on first load so the user's typing is not overwritten.
			if (!_initialized)
			{
				textIISProjectUrl.Text = _settings.IISProjectUrl;
			}
			checkEnableSSL.Checked = _settings.IsSslEnabled || _settings.IsSSLImplicitlyEnabled;
			// An https project URL forces SSL on, so the box is checked and locked.
			checkEnableSSL.Enabled = !_settings.IsSSLImplicitlyEnabled;
			textIISProjectSSLUrl.Text = _settings.SecureUrl;

		}

		private void ApplySafe()
		{
			GuardedOperations.Call(this, () => { Apply(); });
		}

		private void Apply()
		{
			if (!_initialized)
			{
				return;
			}

			//iis
			_settings.IISProjectUrl = textIISProjectUrl.Text;
			_settings.IsSslEnabled = checkEnableSSL.Checked;

			Initialize();
		}

		private void textIISProjectUrl_TextChanged(object sender, EventArgs e)
		{
			ApplySafe();
		}

		private void btnInstall_Click(object sender, EventArgs e)
		{
			ApplySafe();
		}

		private void checkEnableSSL_CheckedChanged(object sender, EventArgs e)
		{
			ApplySafe();
		}
	}
}
