/*
 * Debug-only checks that throw when a reference is null or a condition fails.
 */
namespace Renvilia.PHP.ControlFlow
{
    internal static class Contract
    {
        /// <summary>
        /// Callers built without DEBUG drop these calls and their argument evaluation entirely.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void RequiresNotNull<T>(T obj) where T : class
        {
            if (obj == null)
            {
                throw new System.ArgumentNullException(typeof(T).Name);
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void Assert(bool condition)
        {
            if (!condition)
            {
                throw new System.ArgumentException();
            }
        }
    }
}
