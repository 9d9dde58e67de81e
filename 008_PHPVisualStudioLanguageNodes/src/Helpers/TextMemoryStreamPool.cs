using System.IO;
using Renvilia.PHP.Utilities;

namespace Renvilia.Text
{
    /// <summary>
    /// Pool of <see cref="MemoryStream"/> instances; a stream is emptied when it goes back.
    /// </summary>
    public static class MemoryStreamPool
    {
        static readonly ObjectPool<MemoryStream> s_pool = new ObjectPool<MemoryStream>(() => new MemoryStream(), stream => stream.SetLength(0));

        public static MemoryStream Allocate() => s_pool.Allocate();

        /// <summary>
        /// Returns the stream to the pool; a closed stream is dropped.
        /// </summary>
        public static void Free(MemoryStream obj)
        {
            if (obj != null && obj.CanWrite)
            {
                s_pool.Free(obj);
            }
        }

        /// <summary>
        /// Gets the content of the stream and returns it to the pool.
        /// </summary>
        public static byte[] GetArrayAndFree(MemoryStream obj)
        {
            var result = obj.ToArray();
            Free(obj);
            return result;
        }
    }
}
