/*
 * Exposes two attached relationships, Contains and ContainedBy, as static instances created once
 * with the class. Each private class returns one fixed string for both its name and its display
 * name.
 */
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Progression
{
    /// <summary>
    /// All the relationships PHP can use
    /// </summary>
    static class Relationships
    {
        public static IAttachedRelationship Contains { get; } = new ContainsAttachedRelationship();
        public static IAttachedRelationship ContainedBy { get; } = new ContainedByAttachedRelationship();

        private sealed class ContainsAttachedRelationship : IAttachedRelationship
        {
            public string Name { get { return "Contains"; } }
            public string DisplayName { get { return "Contains"; } }
        }

        private sealed class ContainedByAttachedRelationship : IAttachedRelationship
        {
            public string Name { get { return "ContainedBy"; } }
            public string DisplayName { get { return "ContainedBy"; } }
        }
    }
}
