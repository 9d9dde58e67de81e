using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Editor.Htmlx {
    /// <summary>
    /// Type which caches errors for another type
    /// </summary>
    public interface IErrorCache<T> {
        /// <summary>
        /// return cached errors for a version of text. if you request a different version it's okay to return null
        /// </summary>
        IList<T> GetErrors(ITextSnapshot version);
    }

    /// <summary>
    /// Type which caches tokens for another type
    /// </summary>
    public interface ITokenCache<T> {
        /// <summary>
        /// return cached tokens for a version of text.
        /// </summary>
        IList<T> GetTokens(ITextSnapshot version);
    }
}
