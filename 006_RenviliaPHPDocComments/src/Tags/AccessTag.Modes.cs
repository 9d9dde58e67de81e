/*
 * Maps a visibility word to PhpMemberAttributes by comparing it, ignoring case, with IsPublic,
 * IsPrivate and IsProtected in that order.
 */
using Renvilia.PHP.Syntax;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    partial class AccessTag
    {
        /// <summary>
        /// Gets the visibility named by <paramref name="str"/>: <c>public</c>, <c>private</c> or <c>protected</c>, ignoring case.
        /// </summary>
        static bool IsAccessString(ReadOnlySpan<char> str, out PhpMemberAttributes attributes)
        {
            if (str.Equals(IsPublic.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                attributes = PhpMemberAttributes.Public;
                return true;
            }

            if (str.Equals(IsPrivate.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                attributes = PhpMemberAttributes.Private;
                return true;
            }

            if (str.Equals(IsProtected.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                attributes = PhpMemberAttributes.Protected;
                return true;
            }

            // Any other text, the empty text included, gives None and false.
            attributes = PhpMemberAttributes.None;
            return false;
        }
    }
}
