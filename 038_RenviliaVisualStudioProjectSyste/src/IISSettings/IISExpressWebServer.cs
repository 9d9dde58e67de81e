/*
 * Asks the local IIS service for the solution's default config file path, throwing a COMException
 * with E_UNEXPECTED when the service is missing or the query fails.
 */
using System.Runtime.InteropServices;
using Renvilia.VisualStudio.ProjectSystem.Helpers;
using Microsoft.VisualStudio;

namespace Renvilia.VisualStudio.ProjectSystem.IISSettings
{
    internal class IISExpressWebServer
    {
        public static string GetSolutionLevelApplicationHostConfigPath(IVsWebProjectServices webProjectServices)
        {
            // A missing service throws before the call is made; a failed HRESULT skips the return
            // and reaches the throw below.
            if (ErrorHandler.Succeeded((webProjectServices.GetIVsLocalIISService2() ?? throw new COMException("CantFindIISService", VSConstants.E_UNEXPECTED)).GetDefaultConfigFileForSolution(out var configPath)))
            {
                return configPath;
            }

            throw new COMException("CantGetApplcationHostConfigFile", VSConstants.E_UNEXPECTED);
        }
    }
}
