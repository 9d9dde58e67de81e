using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    internal static class ConditionBranchEnum
    {
        /// <summary>
        /// Convert branch to its negative version.
        /// </summary>
        public static ConditionBranch NegativeBranch(this ConditionBranch branch)
        {
            // Negation assumes opposite branches are stored as opposite signed values, so zero
            // maps to itself.
            return (ConditionBranch)(-(int)branch);
        }
    }
}
