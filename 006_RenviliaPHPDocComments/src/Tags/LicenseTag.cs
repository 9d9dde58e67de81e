/*
 * Registers the license tag; the licence text stays unparsed in Text.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("license", "@license ${1:MIT}")]
    public sealed class LicenseTag : CommonTag
    {
    }
}
