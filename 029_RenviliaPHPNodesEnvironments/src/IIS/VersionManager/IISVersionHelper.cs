using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using IIS.AdministrationSlim.Version;
using Renvilia.VisualStudio.Shell;

#nullable enable

namespace Renvilia.PHP.Nodes.Environments.IIS.VersionManager
{
    /// <summary>
    /// Product types of the version manager.
    /// </summary>
    internal enum IisProductType
    {
        Iis = 1,
        IisExpress = 2,
    }

    /// <summary>
    /// Creates the version object of the installed web server through the version manager COM
    /// server, on the UI thread like every other call on it.
    /// </summary>
    internal static class IISVersionHelper
    {
        /// <summary>
        /// Null when the version manager is not registered, has no version of the product, or
        /// fails.
        /// </summary>
        public static IisVersion? CreateIISObject(IisProductType type)
            => ShellUtils.GetUIThread().Invoke(() => Create(type));

        public static Task<IisVersion?> CreateIISObjectAsync(IisProductType type)
            => ShellUtils.GetUIThread().InvokeAsync(() => Create(type));

        static IisVersion? Create(IisProductType type)
        {
            object? manager = null;
            try
            {
                var t = Type.GetTypeFromProgID("Microsoft.IIS.VersionManager");
                if (t == null)
                    return null;

                manager = Activator.CreateInstance(t);
                var version = ((IIISVersionManager)manager).GetVersionObject("", (int)type);
                if (version == null)
                    return null;

                return type == IisProductType.IisExpress ? new IisExpressVersion(version) : new IisVersion(version);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (manager != null && Marshal.IsComObject(manager))
                    Marshal.FinalReleaseComObject(manager);
            }
        }
    }
}
