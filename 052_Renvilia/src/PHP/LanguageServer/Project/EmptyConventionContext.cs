/*
 * A single shared context that holds no conventions: IsEmpty is true, FullPath is null, and every
 * lookup fails with a null value.
 */
using Renvilia.Utils.EditorConfig;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Empty Editor Config convention context.
    /// </summary>
    internal sealed class EmptyConventionContext : IConventionContext
    {
        public static IConventionContext Instance { get; } = new EmptyConventionContext();
        /// <summary>
        /// The private constructor makes Instance the only object of this type.
        /// </summary>
        private EmptyConventionContext() { }
        public bool IsEmpty => true;
        public string FullPath => null;
        public bool TryGetConvention(string convention, out string value)
        {
            value = null;
            return false;
        }
    }
}
