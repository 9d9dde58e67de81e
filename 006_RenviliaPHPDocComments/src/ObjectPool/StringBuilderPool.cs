#nullable enable

using System.Text;

namespace Renvilia.PHP.DocComments.ObjectPool
{
    /// <summary>
    /// Static member holder of pool of <see cref="StringBuilder"/>.
    /// </summary>
    public static class StringBuilderPool
    {
        /// <summary>
        /// Gets <see cref="StringBuilder"/> from the pool.
        /// </summary>
        public static StringBuilder Allocate() => ObjectPools.StringBuilder.Allocate();

        /// <summary>
        /// Gets string value out of the <see cref="StringBuilder"/> and returns it to the pool.
        /// </summary>
        public static string GetStringAndFree(StringBuilder? sb) => sb.GetStringAndFree();
    }
}
