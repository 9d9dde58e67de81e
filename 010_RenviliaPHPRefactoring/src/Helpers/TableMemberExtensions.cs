using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Refactoring
{
    internal static class TableMemberExtensions
    {
        /// <summary>
        /// Whether a derived type can override (redeclare) the member: it is neither private nor final.
        /// </summary>
        public static bool IsOverrideable(this ITableTypeMember member)
        {
            var attrs = member.MemberAttributes;
            return !attrs.IsFinal() && attrs.Visibility() != PhpMemberAttributes.Private;
        }
    }
}
