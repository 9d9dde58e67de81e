using System;
using System.Runtime.InteropServices;


namespace PHP.VisualStudio.Language.Immutable
{
    /// <summary>
    /// Interface for resolving library name to corresponding XML documentation
    /// </summary>
    [Guid("16692279-B695-45CA-B488-BB4AF6773BB1")]
    public interface IDocDataProvider
    {
        /// <summary>
        /// Handlers take a library name and return its documentation; with several subscribers,
        /// raising the event yields only the last handler's result.
        /// </summary>
        event Func<string, DocDataInfo> DocDataResolver;

        DocDataInfo GetDocData(string libraryName);
    }
}
