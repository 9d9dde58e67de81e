using System.Runtime.InteropServices;
using System.Windows.Media;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Images of the IDE's image catalog.
    /// </summary>
    public static class ImageUtils
    {
        /// <summary>
        /// Renders the moniker as a WPF image of the given logical size; a non-zero background
        /// (0xAABBGGRR) is blended in. Returns null when the image service offers no image.
        /// </summary>
        public static ImageSource ToImageSource(this ImageMoniker moniker, int width = 16, int height = 16, uint background = 0)
        {
            var imgsvc = Services.ImageService;
            if (imgsvc == null)
            {
                return null;
            }

            var attr = new ImageAttributes
            {
                Flags = unchecked((uint)_ImageAttributesFlags.IAF_RequiredFlags),
                ImageType = (uint)_UIImageType.IT_Bitmap,
                Format = (uint)_UIDataFormat.DF_WPF,
                LogicalWidth = width,
                LogicalHeight = height,
                StructSize = Marshal.SizeOf(typeof(ImageAttributes)),
            };

            if (background != 0)
            {
                attr.Flags |= unchecked((uint)_ImageAttributesFlags.IAF_Background);
                attr.Background = background;
            }

            object data = null;
            imgsvc.GetImage(moniker, attr)?.get_Data(out data);

            if (data is ImageSource src)
            {
                src.Freeze();
                return src;
            }

            return null;
        }
    }
}
