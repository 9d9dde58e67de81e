/*
 * Holds a source file and routine pair as a value key, matching file paths regardless of case
 * while routine ids must match exactly.
 */
using System;
using System.Collections.Concurrent;

namespace PHP.VisualStudio.Language.Nodes.Project.Helpers
{
    public struct DynamicPropertySource : IEquatable<DynamicPropertySource>
    {
        #region Fields

        public readonly string SourceFile;
        public readonly string RoutineId;
        
        #endregion

        /// <summary>
        /// A null for either argument throws ArgumentNullException.
        /// </summary>
        public DynamicPropertySource(string sourceFile, string routineId)
        {
            SourceFile = sourceFile??throw new ArgumentNullException(nameof(sourceFile));
            RoutineId = routineId ?? throw new ArgumentNullException(nameof(routineId));
        }

        #region IEquatable

        public bool Equals(DynamicPropertySource other) =>
            string.Equals(SourceFile, other.SourceFile, StringComparison.InvariantCultureIgnoreCase) &&
            string.Equals(RoutineId, other.RoutineId, StringComparison.Ordinal);

        /// <summary>
        /// Each part uses the same comparer as Equals, so "A.php" and "a.php" with one routine id
        /// hash alike.
        /// </summary>
        public override int GetHashCode() =>
            StringComparer.Ordinal.GetHashCode(RoutineId) ^
            StringComparer.InvariantCultureIgnoreCase.GetHashCode(SourceFile);

        /// <summary>
        /// Null or any other type compares unequal.
        /// </summary>
        public override bool Equals(object obj)=> obj is DynamicPropertySource s
                ? Equals(s)
                : false;
        #endregion
    }
}
