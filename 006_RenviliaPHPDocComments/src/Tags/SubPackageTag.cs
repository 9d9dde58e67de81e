/*
 * Exposes a subpackage tag's text as SubPackageName, returned as-is with no validation.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("subpackage", documentation: "@subpackage ${1:category}")]
    public sealed class SubPackageTag : CommonTag
    {
        public string SubPackageName => Text;
    }
}
