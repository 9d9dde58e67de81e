/*
 * Carries no DocEntryTag attribute and adds nothing to CommonTag.
 */
using Renvilia.PHP.DocComments.Parser;

namespace Renvilia.PHP.DocComments.Tags
{
    public class UnknownTag : CommonTag
    {
    }
}
