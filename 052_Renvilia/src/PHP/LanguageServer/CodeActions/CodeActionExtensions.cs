/*
 * Attaches an error to a code action as its only diagnostic, mapped through the text mapping, and
 * marks the action as a quick fix unless it already has a kind.
 */
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.LanguageServer.Utils;

namespace Renvilia.PHP.LanguageServer.CodeActions
{
    static class CodeActionExtensions
    {
        public static CodeAction WithDiagnostic(this CodeAction codeAction, CommonError error, TextMapping tm)
        {
            if (error != null)
            {
                codeAction.diagnostics = new Diagnostic[] { error.ToDiagnostic(tm, null) };

                codeAction.kind ??= "quickfix";
            }

            return codeAction;
        }
    }
}
