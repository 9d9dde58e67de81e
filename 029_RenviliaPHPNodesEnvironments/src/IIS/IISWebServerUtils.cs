/*
 * Static access to the Visual Studio local IIS service, used for IIS Express config paths and
 * install checks. The service properties resolve the service on every access and throw a
 * COMException with a fixed HRESULT when the service, or its second interface, is unavailable.
 * ErrorHandler.ThrowOnFailure turns failed HRESULTs from the service calls into exceptions, so
 * callers get exceptions rather than status codes.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Web.Application;
using Renvilia.VisualStudio.Shell;

#nullable enable

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    internal static class IISWebServerUtils
    {
        /// <summary>
        /// Retrieves IIS service or throws COMException if not available.
        /// </summary>
        public static IVsLocalIISService VsLocalIISService =>
            Services.GetService<IVsLocalIISService, IVsLocalIISService>() ??
            throw new COMException(string.Format(Resources.ServiceNotAvailable, nameof(IVsLocalIISService)), unchecked((int)0x8000FFFF));

        /// <summary>
        /// Casts the base service; throws if the second interface is not implemented.
        /// </summary>
        private static IVsLocalIISService2 VsLocalIISService2 =>
            VsLocalIISService as IVsLocalIISService2 ??
            throw new COMException(string.Format(Resources.ServiceNotAvailable, nameof(IVsLocalIISService2)), unchecked((int)0x8000FFFF));

        /// <summary>
        /// Resolves the solution-level config path, then asks for the IIS Express service bound to
        /// that file; the out value may be null.
        /// </summary>
        private static IVsIISExpressService? IISExpressService
        {
            get
            {
                var service = VsLocalIISService2;
                var path = GetSolutionLevelApplicationHostConfigPath(service);

                ErrorHandler.ThrowOnFailure(service.GetIISExpressServiceForConfigFile(path, out var iisExpressService));

                return iisExpressService;
            }
        }

        /// <summary>
        /// The optional argument lets IISExpressService reuse the service it already fetched
        /// instead of resolving it again.
        /// </summary>
        private static string GetSolutionLevelApplicationHostConfigPath(IVsLocalIISService2? iisService = null)
        {
            ErrorHandler.ThrowOnFailure((iisService ?? VsLocalIISService2).GetDefaultConfigFileForSolution(out var path));

            return path;
        }

        public static string GetIisExpressHostConfigPath() => GetSolutionLevelApplicationHostConfigPath();

        public static void EnsureIisExpressConfigFileIsCreated()
        {
            // Does nothing when no IIS Express service is returned for the config file.
            IISExpressService?.EnsureApplicationHostConfigFileIsCreated();
        }

        public static bool IsIISInstalled()
        {
            bool isInstalled;
            ErrorHandler.ThrowOnFailure(VsLocalIISService.IsIISInstalled(out isInstalled));
            return isInstalled;
        }

        public static bool IsIISExpressInstalled()
        {
            bool isInstalled;
            ErrorHandler.ThrowOnFailure(VsLocalIISService.IsIISExpressInstalled(out isInstalled));
            return isInstalled;
        }
    }
}
