/*
 * Represents warning-suppression tags registered under five names. Three flags classify the tag by
 * its Name alone.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("suppress", documentation: "@suppress ${1:code}")]
    [DocEntryTag("suppresswarnings", link: "https://phpmd.org/documentation/suppress-warnings.html")]
    [DocEntryTag("phpstan-ignore", documentation: "@phpstan-ignore ${1:identifier}", link: "https://phpstan.org/user-guide/ignoring-errors#ignoring-in-code-using-phpdocs")]
    [DocEntryTag("phpstan-ignore-line")]
    [DocEntryTag("phpstan-ignore-next-line")]
    public sealed class SuppressWarningTag : CommonTag
    {
        /// <summary>
        /// "suppress" and "phpstan-ignore" both count as a plain ignore. "suppresswarnings" sets
        /// none of the three flags.
        /// </summary>
        public bool IsIgnore => Name == "suppress" || Name == "phpstan-ignore";
        public bool IsIgnoreLine => Name == "phpstan-ignore-line";
        public bool IsIgnoreNextLine => Name == "phpstan-ignore-next-line";
    }
}
