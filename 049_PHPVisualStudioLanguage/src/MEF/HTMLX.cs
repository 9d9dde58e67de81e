/*
 * Declares an empty internal sealed class with no members.
 */
namespace PHP.VisualStudio.Language.MEF
{
    internal sealed class HTMLX
    {
    }
}
