using Renvilia.PHP.Nodes.TypeRef;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Explicitly implemented by routines accepting optimized parameters defined in PHPDOC.
    /// <c>@param $x int|string</c>
    /// </summary>
    internal interface IHasParamsWithType
    {
        /// <summary>
        /// Gets associated type name for parameter at given index.
        /// </summary>
        /// <param name="binding"></param>
        /// <param name="pindex"></param>
        /// <returns><c>null</c> if no type defined for parameter.</returns>
        TypeNameAndContext GetParamDocType(ICallSiteContext binding, int pindex);
    }
}
