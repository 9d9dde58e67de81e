using Microsoft.VisualStudio.Web.Application;

namespace Renvilia.VisualStudio.ProjectSystem.Helpers
{
    /// <summary>
    /// The IDE's local web server services.
    /// </summary>
    internal interface IVsWebProjectServices
    {
        IVsLocalIISService GetIVsLocalIISService();

        IVsLocalIISService2 GetIVsLocalIISService2();
    }
}
