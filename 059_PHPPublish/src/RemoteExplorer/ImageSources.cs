using System.Collections.Concurrent;
using System.Windows.Media;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Renvilia.VisualStudio.Shell;

namespace PHP.Publish.RemoteExplorer
{
    /// <summary>
    /// Icons of the nodes of the remote explorer, drawn by the IDE's image service against the
    /// window's background colour so that they follow the theme.
    /// </summary>
    internal static class ImageSources
    {
        private static readonly ConcurrentDictionary<ImageMoniker, ImageSource> s_images = new ConcurrentDictionary<ImageMoniker, ImageSource>();

        /// <summary>
        /// The background, 0xAABBGGRR as the image service takes it; 0 for none.
        /// </summary>
        private static uint s_background;

        /// <summary>
        /// Takes the colour of a solid <paramref name="background"/>; the icons drawn against the
        /// previous one are dropped. False for any other brush.
        /// </summary>
        public static bool TrySetBackgroundColor(Brush background)
        {
            if (background is SolidColorBrush solid)
            {
                var c = solid.Color;
                s_background = (uint)(c.A << 24 | c.B << 16 | c.G << 8 | c.R);
                s_images.Clear();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The icon of a node: a folder, a file, or a file deleted locally; none for the placeholder of a folder not listed yet.
        /// </summary>
        public static ImageSource GetImage(TreeNodeModel node)
        {
            ImageMoniker moniker;
            if (node is FolderNodeModel)
                moniker = KnownMonikers.FolderClosed;
            else if (node is PendingFileChangeModel pending && pending.IsDeleted)
                moniker = KnownMonikers.DeleteDocument;
            else if (node is FileNodeModel)
                moniker = KnownMonikers.Document;
            else
                return null;

            return s_images.GetOrAdd(moniker, m => m.ToImageSource(background: s_background));
        }
    }
}
