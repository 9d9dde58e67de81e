/*
 * Creates the wizard invoker only when both required Visual Studio packages report as installed.
 * It loads an implementation assembly from the folder of this assembly and creates its
 * WizardInvoker type by reflection. Callers must handle a null result.
 */
using System;
using System.Reflection;
using System.IO;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.VisualStudio.Azure
{
	public static class WizardFactory
	{
		const string AzureWebSiteToolsGuid = "842377a1-ba0e-49be-ba8a-61f6101ce0da";
		const string MsWebProjectGuid = "AAB75614-2F8F-4DA6-B0A6-763C6DBB2969";

		static bool AreRequirementsInstalled()
		{
			return ShellUtils.IsPackageInstalled(AzureWebSiteToolsGuid) && ShellUtils.IsPackageInstalled(MsWebProjectGuid);
		}

		public static IWizardInvoker Create()
		{
			if (!AreRequirementsInstalled()) return null;

			string implementationdll = Path.Combine(Path.GetDirectoryName(typeof(WizardFactory).Assembly.Location), "Renvilia.VisualStudio.Azure.Implementation.dll");

			Assembly impl = null;
			try
			{
				impl = Assembly.LoadFile(implementationdll);
			}
			catch { }
			if (impl != null)
				return (IWizardInvoker)Activator.CreateInstance(impl.GetType("Renvilia.VisualStudio.Azure.WizardInvoker"));
			else
				return null;
		}
	}
}
