using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.WebTools.Shared.VS.VisualStudio;

namespace Renvilia.VisualStudio.ProjectSystem.Wrappers
{
    /// <summary>
    /// Hands out the wrappers over the IDE's services, so the rest of the project system does not
    /// talk to the shell directly.
    /// </summary>
    internal interface IVsWrappersFactory
    {
        IVsDebuggerWrapper GetVsDebuggerWrapper();

        IVsProjectWrapper GetVsProjectWrapper(IVsHierarchy hierarchy);

        IVsShellWrapper GetVsShellWrapper();

        IVsSolutionWrapper GetVsSolutionWrapper();

        ISolutionEventsListener GetSolutionEventsListener();

        IVsThreadingWrapper GetVsThreadingWrapper();

        Task<I> GetServiceAsync<S, I>() where S : class where I : class;
    }

    /// <summary>
    /// A project of the open solution.
    /// </summary>
    internal interface IVsProjectWrapper
    {
        IVsHierarchy ProjectHierarchy { get; }

        IVsSolutionWrapper Solution { get; }

        Guid ProjectGuid { get; }

        bool IsWebProject { get; }

        string DisplayName { get; }

        string ProjectDirectory { get; }
    }

    /// <summary>
    /// The open solution.
    /// </summary>
    internal interface IVsSolutionWrapper
    {
        bool IsLoaded { get; }

        List<IVsProjectWrapper> GetStartupProjects();

        string GetSolutionFile(bool forceRefresh = false);

        string GetSolutionFolder(bool forceRefresh = false);

        IList<IVsProjectWrapper> GetWebProjects();
    }

    /// <summary>
    /// The IDE shell: packages, browsers, command UI.
    /// </summary>
    internal interface IVsShellWrapper
    {
        string GetVsLocalAppDataPath();

        IEnumerable<IVsDocumentPreviewer> GetDefaultBrowsers(bool skipInternal);

        Task<bool> IsVsRunningElevatedAsync();

        IVsPackage LoadPackage(Guid pkgGuid);

        void UpdateCommandUIAsync(bool immediate);

        Task<object> LoadPackageAsync(Guid pkgGuid);
    }

    /// <summary>
    /// The debugger options the launchers read.
    /// </summary>
    internal interface IVsDebuggerWrapper
    {
        bool IsJavaScriptDebuggingOnLaunchEnabled();

        void SetEnableJavaScriptDebuggingOnLaunch(bool enableJavascript);

        bool NotifyBeforeLaunchWithoutJavaScriptDebugger();

        bool IsIntegratedConsoleEnabled();
    }

    /// <summary>
    /// Switches to the IDE's main thread.
    /// </summary>
    internal interface IThreadSwitcher
    {
        IThreadAwaitable SwitchToMainThreadAsync();
    }

    /// <summary>
    /// The IDE's main thread and its task factory.
    /// </summary>
    internal interface IVsThreadingWrapper : IThreadSwitcher
    {
        bool IsOnUIThread { get; }

        JoinableTaskFactory JoinableTaskFactory { get; }

        JoinableTask RunAsync(Func<Task> asyncFunction);

        void ThrowIfNotOnUIThread();
    }

    internal interface IThreadAwaitable
    {
        IThreadAwaiter GetAwaiter();
    }

    internal interface IThreadAwaiter : INotifyCompletion
    {
        bool IsCompleted { get; }

        void GetResult();
    }
}
