namespace PHP.VisualStudio
{
    using Microsoft.VisualStudio.ComponentModelHost;
    using Microsoft.VisualStudio.Editor;
    using Microsoft.VisualStudio.OLE.Interop;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.Text.Editor;

    /// <summary>
    /// Text view helpers of the PHP-in-HTML editor.
    /// </summary>
    public static class TextViewUtils
    {
        /// <summary>
        /// The document window that shows <paramref name="textView"/>, from the site of its view
        /// adapter; null when there is no view or it is not in a window frame.
        /// </summary>
        public static IVsWindowFrame GetWindowFrame(ITextView textView)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (textView == null)
            {
                return null;
            }
            var componentModel = Package.GetGlobalService(typeof(SComponentModel)) as IComponentModel;
            var vsTextView = componentModel?.GetService<IVsEditorAdaptersFactoryService>().GetViewAdapter(textView);
            if (vsTextView is IObjectWithSite objectWithSite)
            {
                var serviceProviderGuid = typeof(IServiceProvider).GUID;
                objectWithSite.GetSite(ref serviceProviderGuid, out var site);
                if (site != System.IntPtr.Zero)
                {
                    try
                    {
                        var serviceProvider = new ServiceProvider((IServiceProvider)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(site));
                        return serviceProvider.GetService(typeof(SVsWindowFrame)) as IVsWindowFrame;
                    }
                    finally
                    {
                        System.Runtime.InteropServices.Marshal.Release(site);
                    }
                }
            }
            return null;
        }
    }
}
