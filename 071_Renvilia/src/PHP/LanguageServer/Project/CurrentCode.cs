using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.LanguageServer.Text;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Source text together with its token collection; both are set by the caller.
    /// </summary>
    class CurrentCode
    {
        /// <summary>
        /// Text contents of the code.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Tokens.
        /// </summary>
        public TokensCollection Tokens { get; set; }
    }
}
