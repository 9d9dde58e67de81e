/*
 * Declares the operation that runs a wizard and, when it succeeds, returns the resulting model
 * through an out parameter.
 */
using System;
using System.Collections.Generic;
using EnvDTE;

namespace Renvilia.VisualStudio.Azure
{
	public interface IWizardInvoker
	{
		bool TryInvokeWizard(IServiceProvider serviceProvider, Dictionary<string, string> replacementsDictionary, out IPHPModel wizardModel);
	}
}
