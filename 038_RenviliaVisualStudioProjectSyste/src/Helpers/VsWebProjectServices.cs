/*
 * Exposes the local IIS service from the Visual Studio service provider through MEF, so callers
 * import IVsWebProjectServices instead of querying services themselves.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Web.Application;

namespace Renvilia.VisualStudio.ProjectSystem.Helpers
{
    [Export(typeof(IVsWebProjectServices))]
    internal class VsWebProjectServices : IVsWebProjectServices
    {
        private SVsServiceProvider ServiceProvider { get; }

        [ImportingConstructor]
        public VsWebProjectServices(SVsServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        public IVsLocalIISService GetIVsLocalIISService()
        {
            return ServiceProvider.GetService<IVsLocalIISService, IVsLocalIISService>();
        }

        public IVsLocalIISService2 GetIVsLocalIISService2()
        {
            // The service is looked up under its IVsLocalIISService registration and returned
            // through the IVsLocalIISService2 interface, which carries the solution-level config
            // query.
            return ServiceProvider.GetService<IVsLocalIISService, IVsLocalIISService2>();
        }
    }
}
