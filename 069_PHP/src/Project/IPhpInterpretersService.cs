/*
 * Declares a GUID-tagged service contract with a parameterless change event and a dialog method
 * taking a message and a callback.
 */
using System;
using System.Runtime.InteropServices;

namespace PHP.Project
{
	[Guid("EAF2C972-EECF-41E4-AD73-CDDED567AA45")]
	public interface IPhpInterpretersService
	{
		event Action InterpretersChanged;
		void ShowInvalidPhpDialog(string message, Action beforeActionCallback);
	}
}
