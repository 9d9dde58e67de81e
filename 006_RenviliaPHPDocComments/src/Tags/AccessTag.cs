/*
 * Access-mode doc tag, registered under @access and under the bare @public, @private and
 * @protected names. Parse stores the mode once in _attributes. Access masks that value to its
 * access bits, and AccessString maps it back to a keyword.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Syntax;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// <c>@access mode</c> tag.
    /// </summary>
    [DocEntryTag("access")]
    [DocEntryTag("private")]
    [DocEntryTag("protected")]
    [DocEntryTag("public")]
    public sealed partial class AccessTag : CommonTag
    {
        PhpMemberAttributes _attributes;
        const string IsPublic = "public";
        const string IsPrivate = "private";
        const string IsProtected = "protected";

        /// <summary>
        /// Gets access mode.
        /// According to <c>@access</c> tag.
        /// </summary>
        public PhpMemberAttributes Access => _attributes & PhpMemberAttributes.AccessMask;

        /// <summary>
        /// Gets name of the access mode.
        /// </summary>
        public string AccessString
        {
            // Only Private and Protected get their own keyword; every other value, including an
            // unset mode, reads as public.
            get
            {
                switch (this.Access)
                {
                    case PhpMemberAttributes.Private:
                        return IsPrivate;
                    case PhpMemberAttributes.Protected:
                        return IsProtected;
                    default:
                        return IsPublic;
                }
            }
        }

        internal override void Parse(DocParser parser)
        {
            var origin = parser.State;

            if (!IsAccessString(Name.AsSpan(), out _attributes))
            {
                if (parser.TryReadWord(out var str))
                {
                    if (!IsAccessString(str, out _attributes))
                    {
                        parser.State = origin; // tokens were read in vain, bad access mode specified
                    }
                }
            }
        }

        public override string ToString()
        {
            return $"@access {AccessString} {Text}";
        }
    }
}
