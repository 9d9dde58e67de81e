using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Wizards
{
    /// <summary>
    /// Contains utility functions.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// GUID of the PHP project package.
        /// </summary>
        public const string PhpProjectPkgGuidString = "9DD0D70B-6760-4C96-B1DC-03AAF937D95A";

        /// <summary>
        /// Sets is running mode all together and loads PHP package
        /// </summary>
        public static void EnsurePHPProjectPackageLoaded()
        {
            // The package is loaded if it is not loaded yet, so the commands raised afterwards
            // have a handler.
            Guid guid = new Guid(PhpProjectPkgGuidString);

            // Load PHP Project package if it is not event called.
            IVsPackage package;
            ((IVsShell)Package.GetGlobalService(typeof(SVsShell))).LoadPackage(ref guid, out package);
        }

        /// <summary>
        /// Used to prevent the compiler to complain.
        /// </summary>
        /// <param name="task">Task, which does not need to be awaited</param>
        public static async void DoNotWait(Task task)
        {
            // The caller gets no exception. A task failure is only traced, so it cannot crash the
            // host through the synchronization context that was current when this was called.
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }
    }
}
