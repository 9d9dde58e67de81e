// Stand-in for Microsoft.VisualStudio.Web.Application: only the members that the project calls.
namespace Microsoft.VisualStudio.Web.Application
{
    /// <summary>
    /// The IDE's service over the local web servers; methods return an HRESULT.
    /// </summary>
    public interface IVsLocalIISService
    {
        int IsIISInstalled(out bool isInstalled);

        int IsIISExpressInstalled(out bool isInstalled);
    }

    public interface IVsLocalIISService2 : IVsLocalIISService
    {
        /// <summary>
        /// The applicationHost.config that the open solution uses.
        /// </summary>
        int GetDefaultConfigFileForSolution(out string configFilePath);

        int GetIISExpressServiceForConfigFile(string configFilePath, out IVsIISExpressService iisExpressService);
    }

    /// <summary>
    /// The lightweight web server bound to one applicationHost.config.
    /// </summary>
    public interface IVsIISExpressService
    {
        void EnsureApplicationHostConfigFileIsCreated();
    }
}
