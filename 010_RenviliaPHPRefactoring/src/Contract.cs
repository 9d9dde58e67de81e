using System;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// Simplifies parameter checking of method arguments.
    /// </summary>
    internal static class Contract
    {
        /// <exception cref="ArgumentNullException">value is <B>null</B>.</exception>
        public static void ThrowIfNull<T>(T value) where T : class
        {
            // The exception names the type argument rather than the parameter, e.g. "TypeDecl" for
            // a null declaration.
            if (value is null)
            {
                ArgumentNullExceptionHelper<T>();
            }
        }

        private static void ArgumentNullExceptionHelper<T>() where T : class
        {
            throw new ArgumentNullException(typeof(T).Name);
        }
    }
}
