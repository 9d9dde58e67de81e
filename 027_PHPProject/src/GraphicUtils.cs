/*
 * Converts images into frozen WPF image sources. A GDI+ bitmap is copied through a temporary GDI
 * handle, and an image moniker is rendered by the shell's image service at a requested logical
 * size. The brush overload packs a solid color into a uint and passes it to the uint overload,
 * which adds the background flag only when that value is nonzero.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Renvilia.VisualStudio.Shell;

namespace PHP.Project
{

	internal static class GraphicUtils
	{
		[DllImport("gdi32.dll")]
		public static extern bool DeleteObject(IntPtr hObject);

		/// Converts System.Drawing.Bitmap to usable format for WPF image control
		public static BitmapSource ToBitmapSource(this Bitmap bmp)
		{
			var handle = IntPtr.Zero;
			BitmapSource r = null;

			try
			{
				// GetHbitmap creates a GDI bitmap handle that the caller owns; the finally block
				// releases it with DeleteObject once the WPF copy exists.
				handle = bmp.GetHbitmap();
				var options = BitmapSizeOptions.FromEmptyOptions();
				r = Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, Int32Rect.Empty, options);

				// Freezing makes the source read-only so it can be used from threads other than
				// the one that created it.
				r.Freeze();
			}
			finally
			{
				DeleteObject(handle);
			}

			return r;
		}

		/// Gets moniker image of the given size.
		/// A solid color background brush is used as the image background.
		public static System.Windows.Media.ImageSource ToImageSource(this ImageMoniker moniker, int width, int height, System.Windows.Media.Brush background)
		{
			uint bk = 0;// default transparency
			if (background is System.Windows.Media.SolidColorBrush clr)
			{
				var c = clr.Color;
				// Packs the color as 0xAABBGGRR with alpha forced to 0xff, e.g. R=0x10, G=0x20,
				// B=0x30 gives 0xff302010. Brushes that aren't solid leave bk at 0, which the
				// other overload treats as no background.
				bk = (uint)c.R | ((uint)c.G << 8) | ((uint)c.B << 16) | 0xff000000;// opaque
			}

			return ToImageSource(moniker, width, height, bk);
		}

		/// Render ImageMoniker as image source
		public static System.Windows.Media.ImageSource ToImageSource(this ImageMoniker moniker, int width, int height, uint background = 0)
		{
			var imgsvc = Services.ImageService;
			if (imgsvc != null)
			{
				object data = null;

				var attr = new ImageAttributes
				{
					Flags = 0x0F,
					ImageType = 1, // _UIImageType.IT_Bitmap
					Format = 3, // _UIDataFormat.DF_WPF
					LogicalHeight = height,
					LogicalWidth = width,
					StructSize = Marshal.SizeOf(typeof(ImageAttributes)),
				};

				// A value of zero leaves the background flag unset, so the image is rendered
				// without a background color.
				if (background != 0)
				{
					attr.Flags |= unchecked((uint)_ImageAttributesFlags.IAF_Background);
					attr.Background = background;
				}

				// If the service returns no image, data stays null and the method returns null;
				// the same happens when the data isn't an ImageSource.
				imgsvc.GetImage(moniker, attr)
					?.get_Data(out data);

				if (data is System.Windows.Media.ImageSource src)
				{
					src.Freeze();
					return src;
				}
			}

			return null;
		}
	}
}
