/*
 * Builds the PHP formatter for a view and buffer only when code formatting is licensed; otherwise
 * it returns null, and callers must skip formatting.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Ast;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    internal class PhpFormatterProvider
    {
        public static IPhpFormatter GetFormatter(ITextView view, ITextBuffer buffer)
        {
            if (PhpLanguage.IsPackageLicensed(KnownPhpFeatures.CodeFormatting, true))
            {
                // Usage is recorded only on the licensed path. The options combine the view's
                // editor options with the global code node of the buffer's AST.
                TrackHelpers.TrackFeature(KnownPhpFeatures.CodeFormatting);
                return new NewPhpFormatter(view, buffer, PhpFormattingOptions.FromEditorOptions(view.Options,
                    GlobalCodeNode.GetNode(AstProvider.GetProvider(buffer).Ast)));
            }

            return null;
        }
    }
}
