using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Renvilia.LicensePackage.UI
{
    internal static class BitmapExtensions
    {
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Converts a GDI+ bitmap into a frozen WPF image, usable as a window icon.
        /// </summary>
        public static BitmapSource ToBitmapSource(this Bitmap bmp)
        {
            var handle = bmp.GetHbitmap();
            try
            {
                var source = Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                // GetHbitmap hands over a GDI object that the caller must delete.
                DeleteObject(handle);
            }
        }
    }
}
