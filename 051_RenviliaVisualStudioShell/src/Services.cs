using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Project;
using PHP.VisualStudio.Language.Immutable;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell.OutputWindow;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Access to the IDE's services and to the services the extension's packages offer.
    /// </summary>
    public static class Services
    {
        /// <summary>
        /// The IDE's global service provider.
        /// </summary>
        public static IServiceProvider GlobalProvider => ServiceProvider.GlobalProvider;

        /// <summary>
        /// Gets the service of type <typeparamref name="T"/> from the global provider, or <c>null</c>.
        /// </summary>
        public static T GetService<T>() where T : class => GetService<T, T>(GlobalProvider);

        /// <summary>
        /// Gets the service of type <typeparamref name="T"/> from <paramref name="serviceProvider"/>, or <c>null</c>.
        /// </summary>
        public static T GetService<T>(IServiceProvider serviceProvider) where T : class => GetService<T, T>(serviceProvider);

        /// <summary>
        /// Gets the service registered as <typeparamref name="S"/> from the global provider, as <typeparamref name="T"/>, or <c>null</c>.
        /// </summary>
        public static T GetService<T, S>() where T : class => GetService<T, S>(GlobalProvider);

        /// <summary>
        /// Gets the service registered as <typeparamref name="S"/> from <paramref name="serviceProvider"/>, as <typeparamref name="T"/>, or <c>null</c>.
        /// </summary>
        public static T GetService<T, S>(IServiceProvider serviceProvider) where T : class
        {
            return serviceProvider?.GetService(typeof(S)) as T;
        }

        /// <summary>
        /// Gets the service of type <typeparamref name="T"/> asynchronously, loading its package if needed; <c>null</c> if none.
        /// </summary>
        public static async Task<T> GetServiceAsync<T>() where T : class
        {
            return await AsyncServiceProvider.GlobalProvider.GetServiceAsync(typeof(T)) as T;
        }

        static IComponentModel s_componentModel;

        /// <summary>
        /// The MEF component model of the IDE.
        /// </summary>
        public static IComponentModel ComponentModel => s_componentModel ?? (s_componentModel = GetService<IComponentModel, SComponentModel>());

        public static EnvDTE.DTE DTE => GetService<EnvDTE.DTE, SDTE>();

        public static IVsShell IVsShell => GetService<IVsShell, SVsShell>();

        public static IVsStatusbar IVsStatusbar => GetService<IVsStatusbar, SVsStatusbar>();

        public static IVsUIShell IVsUIShell => GetService<IVsUIShell, SVsUIShell>();

        public static IVsMonitorSelection IVsMonitorSelection => GetService<IVsMonitorSelection, SVsShellMonitorSelection>();

        public static IVsRunningDocumentTable VsRunningDocumentTable => GetService<IVsRunningDocumentTable, SVsRunningDocumentTable>();

        public static IVsImageService2 ImageService => GetService<IVsImageService2, SVsImageService>();

        /// <summary>
        /// The feedback service (exported by the feedback package), or <c>null</c> while none is loaded.
        /// </summary>
        public static IFeedbackService IFeedbackService => ComponentModel?.GetService<IFeedbackService>();

        /// <summary>
        /// The licensing service offered by the licensing package, or <c>null</c> while none is offered.
        /// </summary>
        public static ILicensingService ILicensingService => GetService<ILicensingService>();

        public static IPhpOptionsService PhpOptionsService => GetService<IPhpOptionsService>();

        public static IProjectCreatorService ProjectCreatorService => GetService<IProjectCreatorService>();

        static ITelemetryTracker s_telemetry;

        /// <summary>
        /// The telemetry tracker (from the exported <see cref="ITelemetryTrackerProvider"/>), or <c>null</c> while none is exported.
        /// </summary>
        public static ITelemetryTracker Telemetry => s_telemetry ?? (s_telemetry = ComponentModel?.GetService<ITelemetryTrackerProvider>()?.GetTelemetry());

        static IPhpFeatureTracking s_featureTracking;

        /// <summary>
        /// Counts the uses of features; one instance for the process.
        /// </summary>
        public static IPhpFeatureTracking FeatureTracking
        {
            get
            {
                if (s_featureTracking == null)
                {
                    System.Threading.Interlocked.CompareExchange(ref s_featureTracking, new PhpFeatureTracking(), null);
                }

                return s_featureTracking;
            }
        }

        static IOutputPaneProvider s_outputPaneProvider;

        /// <summary>
        /// The output window panes; one provider for the process.
        /// </summary>
        public static IOutputPaneProvider OutputPaneProvider
        {
            get
            {
                if (s_outputPaneProvider == null)
                {
                    System.Threading.Interlocked.CompareExchange(ref s_outputPaneProvider, new OutputPaneProvider(), null);
                }

                return s_outputPaneProvider;
            }
        }
    }
}
