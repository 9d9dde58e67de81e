/*
 * Forwards allocation, release and array extraction of pooled memory streams to the pool of the
 * same name in Renvilia.Text.
 */
using Renvilia.Text;
using System.IO;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    /// <summary>
    /// Shortcut methods for pooled <see cref="MemoryStream"/>.
    /// </summary>
    public static class MemoryStreamPool
    {
        public static MemoryStream Allocate() => Renvilia.Text.MemoryStreamPool.Allocate();

        public static void Free(MemoryStream obj) => Renvilia.Text.MemoryStreamPool.Free(obj);

        /// <summary>
        /// Returns the stream's bytes and gives the stream back to the pool, so the caller must not
        /// use it afterwards.
        /// </summary>
        public static byte[] GetArrayAndFree(MemoryStream obj) => Renvilia.Text.MemoryStreamPool.GetArrayAndFree(obj);
    }
}
