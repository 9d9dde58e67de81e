/*
 * Registers the dataProvider tag, which reads its leading method name through MethodRefTag
 * parsing.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("dataProvider", "@dataProvider ${1:provider}")]
    public sealed class DataProviderTag : MethodRefTag
    {
    }
}
