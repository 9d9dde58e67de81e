/*
 * Argument guard: ThrowIfNull throws ArgumentNullException when a reference argument is null,
 * naming paramName or, when none is given, the type name of T.
 */
using System;
using System.Runtime.CompilerServices;

namespace Renvilia.PHP.Formatter.Helpers
{
    /// <summary>
    /// Contracts of the formatter.
    /// </summary>
    static class Contract
    {
        public static void ThrowIfNull<T>(T value, string paramName = null)
            where T : class
        {
            if (value == null)
            {
                ArgumentNullExceptionHelper<T>(paramName);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ArgumentNullExceptionHelper<T>(string paramName = null)
            where T : class
        {
            // For example, ThrowIfNull<string>(null) with no name reports the parameter as String.
            throw new ArgumentNullException(paramName ?? typeof(T).Name);
        }
    }
}
