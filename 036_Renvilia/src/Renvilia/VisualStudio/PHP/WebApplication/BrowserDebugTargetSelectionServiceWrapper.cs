/*
 * Adapts an object of the web tools' BrowserDebugTargetSelection type, reached only through
 * reflection, to IBrowserDebugTargetSelectionService. TryCreate loads that assembly by name,
 * checks that the given object is an instance of the expected type and gathers the type's public
 * methods. It turns any mismatch or exception into a null result, so callers can fall back to
 * another implementation. The private constructor keeps the MethodInfo whose name matches each
 * interface method, and every interface method forwards through call.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Reflection;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// A wrapper to the VS Web Tools BrowserDebugTargetSelection class.
    /// </summary>
    internal class BrowserDebugTargetSelectionServiceWrapper : IBrowserDebugTargetSelectionService
    {
        /// <summary>
        /// The wrapped instance; each stored MethodInfo is invoked on it.
        /// </summary>
        private readonly object _bdts;
        private readonly MethodInfo _selectDefaultBrowserMethodInfo;
        private readonly MethodInfo _getIVsProjectCfgDebugTargetSelectionMethodInfo;
        private readonly MethodInfo _getViewInBrowserMenuTextMethodInfo;

        /// <summary>
        /// Try creating an instance of this class.
        /// </summary>
        /// <param name="bdts">
        /// It should be an instance of BrowserDebugTargetSelection, but we aren't
        /// assuming it is so this method gracefully handles it not being one. In that case
        /// the method returns null.
        /// </param>
        internal static IBrowserDebugTargetSelectionService TryCreate(object bdts)
        {
            try
            {
                // Loaded by simple name; a load failure throws and is turned into null by the
                // catch below.
                Assembly assembly = Assembly.Load("Microsoft.VisualStudio.Web.Application");
                if (assembly is null)
                {
                    return null;
                }

                Type tBrowserDebugTargetSelection =
                            assembly.GetType("Microsoft.VisualStudio.Web.Application.BrowserDebugTargetSelection");
                // A null or foreign bdts fails IsInstanceOfType, so no wrapper is created for it.
                if (tBrowserDebugTargetSelection is null || !tBrowserDebugTargetSelection.IsInstanceOfType(bdts))
                {
                    return null;
                }
                MethodInfo[] mis = tBrowserDebugTargetSelection.GetMethods();
                if (mis is null)
                {
                    return null;
                }
                return new BrowserDebugTargetSelectionServiceWrapper(bdts, ref mis);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private BrowserDebugTargetSelectionServiceWrapper(object instance, ref MethodInfo[] mis)
        {
            _bdts = instance;
            // Matching uses the method name only; if the type has several methods with the same
            // name, the last one listed is kept.
            foreach (MethodInfo mi in mis)
            {
                switch (mi.Name)
                {
                    case nameof(IBrowserDebugTargetSelectionService.GetIVsProjectCfgDebugTargetSelection):
                        _getIVsProjectCfgDebugTargetSelectionMethodInfo = mi;
                        break;
                    case nameof(IBrowserDebugTargetSelectionService.GetViewInBrowserMenuText):
                        _getViewInBrowserMenuTextMethodInfo = mi;
                        break;
                    case nameof(IBrowserDebugTargetSelectionService.SelectDefaultBrowser):
                        _selectDefaultBrowserMethodInfo = mi;
                        break;
                }
            }
        }

        public int GetIVsProjectCfgDebugTargetSelection(
            out IVsProjectCfgDebugTargetSelection projectCfgDebugTargetSelection)
        {
            return call(_getIVsProjectCfgDebugTargetSelectionMethodInfo, out projectCfgDebugTargetSelection);
        }

        public int GetViewInBrowserMenuText(out string menuText)
        {
            return call(_getViewInBrowserMenuTextMethodInfo, out menuText);
        }

        public int SelectDefaultBrowser(out IVsDocumentPreviewer selectedPreviewer)
        {
            return call(_selectDefaultBrowserMethodInfo, out selectedPreviewer);
        }

        /// <summary>
        /// Passes a one-slot argument array starting as null; Invoke copies the out value back into
        /// args[0], which is cast to T, and the boxed return value is converted to the int result
        /// code.
        /// </summary>
        private int call<T>(MethodInfo mi, out T p)
        {
            object[] args = new object[1];
            object result = mi.Invoke(_bdts, args);
            p = (T)args[0];
            return Convert.ToInt32(result);
        }
    }
}
