/*
 * Relays interpreter-change notifications from the package's interpreter options page to this
 * service's own subscribers, and passes invalid-interpreter dialog requests on together with the
 * package. InterpretersChanged stays silent until Initialize wires the relay.
 */
using System;
using PHP.Project.OptionPages;
using PHP.Project.OptionPages.PHPToolsOptions;

namespace PHP.Project
{
	class PhpInterpretersService : IPhpInterpretersService
	{
		readonly PHPProjectPackage _package;

		public PhpInterpretersService(PHPProjectPackage package)
		{
			if (package == null) throw new ArgumentNullException("package");
			_package = package;
		}

		public event Action InterpretersChanged;

		/// <summary>
		/// Each call adds another handler, so calling this twice raises InterpretersChanged twice
		/// per change.
		/// </summary>
		public void Initialize()
		{
			var interpreterPage = _package.GetDialogPage<InterpreterPage>();
			if (interpreterPage != null) // NOTE: Can happen if using a restricted VS Shell
				interpreterPage.InterpretersChanged += InvokeInterpretersChanged;
		}

		void InvokeInterpretersChanged()
		{
			// Copying to a local keeps a concurrent unsubscribe from nulling the delegate between
			// the check and the call.
			var interpretersChanged = InterpretersChanged;
			if (interpretersChanged != null)
				interpretersChanged();
		}

		public void ShowInvalidPhpDialog(string message, Action beforeActionCallback)
		{
			InvalidPhpDialog.ShowInvalidPhpDialog(_package, message, beforeActionCallback);
		}
	}
}
