/*
 * Exports a factory that hands out Visual Studio wrappers built over one imported service
 * provider. The debugger, shell and solution wrappers are created on first request and reused
 * afterwards. Project wrappers are new on each call but share the cached solution wrapper. The
 * threading wrapper and solution events listener come from MEF and are returned as given.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.WebTools.Shared.VS.VisualStudio;

namespace Renvilia.VisualStudio.ProjectSystem.Wrappers
{
    [Export(typeof(IVsWrappersFactory))]
    internal class VsWrappersFactory : IVsWrappersFactory
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly Microsoft.VisualStudio.Shell.IAsyncServiceProvider _asyncServiceProvider;
        private readonly ISolutionEventsListener _solutionEventsListener;

        private IVsDebuggerWrapper _vsDebuggerWrapper;
        private IVsShellWrapper _vsShellWrapper;
        private IVsSolutionWrapper _vsSolutionWrapper;
        private IVsThreadingWrapper _vsThreadingWrapper;

        /// <summary>
        /// The one imported provider serves for both synchronous and async lookups; the synchronous
        /// one is null when the object is not an IServiceProvider.
        /// </summary>
        [ImportingConstructor]
        public VsWrappersFactory([Import(typeof(SVsServiceProvider))] Microsoft.VisualStudio.Shell.IAsyncServiceProvider asyncServiceProvider, IVsThreadingWrapper threadingWrapper, ISolutionEventsListener solutionEventsListener)
        {
            _serviceProvider = asyncServiceProvider as IServiceProvider;
            _asyncServiceProvider = asyncServiceProvider;
            _vsThreadingWrapper = threadingWrapper;
            _solutionEventsListener = solutionEventsListener;
        }

        /// <summary>
        /// Creates the debugger wrapper once and reuses it on later calls.
        /// </summary>
        public IVsDebuggerWrapper GetVsDebuggerWrapper() => _vsDebuggerWrapper ?? (_vsDebuggerWrapper = new VsDebuggerWrapper(_serviceProvider));
        /// <summary>
        /// A null hierarchy throws; otherwise the new wrapper gets the shared solution wrapper.
        /// </summary>
        public IVsProjectWrapper GetVsProjectWrapper(IVsHierarchy hierarchy)
        {
            if (hierarchy == null) throw new System.ArgumentNullException();

            return new VsProjectWrapper(_serviceProvider, hierarchy, GetVsSolutionWrapper());
        }

        public IVsShellWrapper GetVsShellWrapper() => _vsShellWrapper ?? (_vsShellWrapper = new VsShellWrapper());
        /// <summary>
        /// Creates the solution wrapper once; it is built on the first call, whose caller must be
        /// on the UI thread because its constructor checks this.
        /// </summary>
        public IVsSolutionWrapper GetVsSolutionWrapper() => _vsSolutionWrapper ?? (_vsSolutionWrapper = new VsSolutionWrapper(_serviceProvider, _solutionEventsListener));
        public ISolutionEventsListener GetSolutionEventsListener() => _solutionEventsListener;

        public IVsThreadingWrapper GetVsThreadingWrapper() => _vsThreadingWrapper;
        /// <summary>
        /// Fetches service S through the async provider and returns it as interface I.
        /// </summary>
        public async Task<I> GetServiceAsync<S, I>()
            where S : class
            where I : class
        {
            return await _asyncServiceProvider.GetServiceAsync<S, I>();
        }
    }
}
