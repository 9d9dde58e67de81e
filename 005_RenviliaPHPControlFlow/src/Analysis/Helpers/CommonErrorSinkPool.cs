/*
 * Shared pool of CommonErrorSink instances, whose reset callback empties each sink's list.
 */
using Renvilia.PHP.Utilities;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    internal static class CommonErrorSinkPool
    {
        public static readonly ObjectPool<CommonErrorSink> s_pool = new ObjectPool<CommonErrorSink>(
            () => new CommonErrorSink(),
            o => o.Clear());
    }
}
