/*
 * Creates the IIS COM version manager by ProgID, asks it for the version object of the requested
 * product type, and wraps that object; it returns null if the type, the object or any step is
 * missing or throws.
 */
using System;
using System.Runtime.InteropServices;
using IIS.AdministrationSlim.Version;

namespace PHP.VisualStudio.Configuration.Version
{
	public static class IISVersionHelper
	{
		internal static IisVersion CreateIISObject(IisProductType type)
		{         
			IISVersionManager manager = null;
			try
			{
				var t = Type.GetTypeFromProgID("Microsoft.IIS.VersionManager");
				if (t != null)
				{
					manager = (IISVersionManager)Activator.CreateInstance(t);
					IIISVersion versionObj = ((IIISVersionManager)manager).GetVersionObject("", (int)type);
					if (versionObj == null)
					{
						return null;
					}
					// Express requests get the IisExpressVersion wrapper, and every other product
					// type gets the base IisVersion.
					if (type == IisProductType.IisProdTypeExpress)
					{
						return new IisExpressVersion(versionObj);
					}
					return new IisVersion(versionObj);
				}
				else
				{
					return null;
				}
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				// This runs on every exit path, including the early returns and the catch, so the
				// COM manager is released once it has been created.
				if (manager != null)
				{
					Marshal.FinalReleaseComObject(manager);
					manager = null;
				}
			}
		}
	}
}
